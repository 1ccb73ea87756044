unit plugin;

interface

implementation

// Lista kolumn kontrolki: wartość i po '|' jej podpis.
procedure foncreate;
begin
  SetValue(lista, '@nazwa|Nazwa');
  SetValue(lista, '@id|Identyfikator');
end;

// Potwierdzenie pokazuje wybraną kolumnę.
procedure fonbtnok;
var
  wybor: string;
begin
  wybor := lista.ComboItems[lista.ItemIndex].Strings[0];
  ShowMessage(Lang('Wybrano:{s}', LangParam('s', wybor)));
end;

end.
