unit dk_faktury_pr;

interface

implementation

// Przed zapisem pozycji faktury: stawka VAT jako ułamek (23 -> 0.23), który czyta wydruk;
// stawka nieliczbowa (zw, np) lub pusta daje 0.
function fonsavebefore: string;
begin
  try
    SetValue('s_stawka_vat_dec', StrToFloat(GetValue('stawka_vat')) / 100);
  except
    SetValue('s_stawka_vat_dec', 0);
  end;
  Result := 'true';
end;

end.
