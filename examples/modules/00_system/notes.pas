unit notes;
interface
implementation

{ Delete of a workspace note: asks first, then removes the row and its line in the list. }
procedure Delete(id: string);
begin
  if MyMessageBox(Lang('Czy usunąć notatkę?', ''), Lang('Notatki', ''), MB_YESNO + MB_ICONQUESTION) = 6 then
  begin
    BinDB.ExecSQL('DELETE FROM dk_notes WHERE id=' + id);
    ExecuteJS('deleterow', id);
  end;
end;

end.
