unit przyklad;

interface

implementation

// Przed zapisem formularza dk_przyklad: wartość = ilość * cena, podana w komunikacie.
function fonsavebefore: string;
begin
  SetValue('wartosc', GetValue('ilosc') * GetValue('cena'));
  ShowMessage('Wartość: ' + GetValue('wartosc'));
  Result := 'true';
end;

end.
