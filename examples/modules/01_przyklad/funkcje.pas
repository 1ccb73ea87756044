unit funkcje;

interface

implementation

// Nazwa pozycji przykładu z numerem: bez spacji na brzegach, od wielkiej litery.
function NazwaPozycji(nazwa: string; numer: integer): string;
var
  tekst: string;
begin
  tekst := Trim(nazwa);
  Result := UpperCase(Copy(tekst, 1, 1)) + Copy(tekst, 2, Length(tekst)) + ' nr ' + IntToStr(numer);
end;

end.
