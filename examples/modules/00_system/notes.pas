unit notes;
interface
implementation

// Usunięcie notatki pulpitu: po potwierdzeniu usuwa rekord i jego wiersz z listy.
procedure Delete(id: string);
begin
  if MyMessageBox(Lang('Czy usunąć notatkę?', ''), Lang('Notatki', ''), MB_YESNO + MB_ICONQUESTION) = 6 then
  begin
    BinDB.ExecSQL('DELETE FROM dk_notes WHERE id=' + id);
    ExecuteJS('deleterow', id);
  end;
end;

end.
