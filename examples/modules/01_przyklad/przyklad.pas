unit przyklad;

interface

implementation

// Przed zapisem formularza dk_przyklad: wartość = ilość * cena.
function fonsavebefore: string;
begin
  SetValue('wartosc', GetValue('ilosc') * GetValue('cena'));
  Result := 'true';
end;

end.
