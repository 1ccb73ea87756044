unit dk_przyklad;
// Formularz przykładu: przycisk NIP wpisuje nazwę z rejestru firm (CEIDG), a wyjście z pola NIP
// odczytuje status podatnika z białej listy VAT.

interface

implementation

procedure fonget_ceidg(dane, prefiks: string);
var
  firma: TStringList;
begin
  firma := TStringList.Create;
  firma.Delimiter := ';';
  firma.StrictDelimiter := true;
  firma.DelimitedText := dane;
  SetValue('nazwa', firma.Values['name']);
  firma.Free;
end;

procedure fonexit_donip;
var
  status: TStringList;
begin
  status := GetVatStatus(GetValue('nip'));
  SetValue('status_vat', status.Values['statusVat']);
  status.Free;
end;

end.
