unit globalsearch;
interface
implementation

// Okno wyszukiwania globalnego: wybrany wynik otwiera formularz rekordu, zamknięcie ukrywa okno.
procedure goToEvent(table: string; variant: string; id: string);
begin
  OpenForm(table, variant, id, '');
end;

procedure Close;
begin
  GlobalSearchHide;
end;

end.
