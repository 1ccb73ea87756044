unit plugin;

interface

implementation

// Lista pól bieżącej tabeli.
procedure foncreate;
var
  pola: TTable;
begin
  pola := BinDB.GetTable('DESCRIBE ' + ActiveHomeTableName, 0, 0);
  while not pola.EOF do
  begin
    SetValue(lista, '@' + pola.FieldByName['Field']);
    pola.Next;
  end;
  pola.Free;
end;

end.
