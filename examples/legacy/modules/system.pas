unit system;

interface

implementation

// Po przypisaniu grupy do rekordu (id grupy, tabela rekordu): wpis w dzienniku dk_logs.
function afteraddgroup(grupa, tabela: string): string;
begin
  BinDB.ExecSQL('INSERT INTO dk_logs (typ, tabela, id_dotyczy, dotyczy, add_time, opis) VALUES (1, ''dk_groups'', ' +
    grupa + ', ' + QuotedStr(tabela) + ', UNIX_TIMESTAMP(), ' + QuotedStr('Przypisano grupę do rekordu tabeli ' + tabela + '.') + ')');
  Result := 'true';
end;

end.
