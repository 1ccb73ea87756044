unit system;

interface

implementation

// Po otwarciu bazy, przy każdym logowaniu: moduły są gotowe, a cron modułów rusza.
function fopendatabase: string;
begin
  Result := 'true';
end;

// Przy zamknięciu bazy (wylogowanie, zamknięcie połączenia): program podaje trzy teksty.
function fonclosedatabase(zamknij, powod, opis: string): string;
begin
  Result := 'true';
end;

// Błąd skryptu, który dotarł do programu (jego treść): 'false' zostawia obsługę programowi.
function fonexception(komunikat: string): string;
begin
  Result := 'false';
end;

end.
