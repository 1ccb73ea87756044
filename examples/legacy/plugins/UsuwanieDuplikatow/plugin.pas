unit plugin;

interface

implementation

// Obie listy: pusta pozycja i pola bieżącej tabeli.
procedure foncreate;
var
  pola: TTable;
begin
  SetValue(lista, '@');
  SetValue(lista2, '@');
  pola := BinDB.GetTable('DESCRIBE ' + ActiveHomeTableName, 0, 0);
  while not pola.EOF do
  begin
    SetValue(lista, '@' + pola.FieldByName['Field']);
    SetValue(lista2, '@' + pola.FieldByName['Field']);
    pola.Next;
  end;
  pola.Free;
end;

end.
