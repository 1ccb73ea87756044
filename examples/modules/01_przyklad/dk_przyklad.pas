unit dk_przyklad;
{ The example form: the NIP button fills the name from the company register (CEIDG), and
  leaving the NIP field reads the taxpayer's status from the VAT white list. }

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
