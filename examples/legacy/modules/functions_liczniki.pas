unit functions_liczniki;

interface

implementation

// Zerowanie licznika nowych rekordów listy (klucz: moduł.menu.pozycja) zalogowanego użytkownika:
// odczyt czasu ostatniego sprawdzenia, wyzerowanie, znaczek menu na 0 i pokazanie liczników.
procedure fClearCounterUI(klucz: string);
var
  warunek, czas: string;
begin
  warunek := 'add_id_users=' + LoginUserID + ' AND xmlid=' + QuotedStr(klucz);
  czas := BinDB.GetValue('SELECT UNIX_TIMESTAMP(check_time) FROM dk_liczniki_mod WHERE ' + warunek +
    ' AND IFNULL(dk_liczniki_mod.typ,0)=0 AND IFNULL(dk_liczniki_mod.idr,0)=0');
  BinDB.ExecSQL('UPDATE dk_liczniki_mod SET licznik=0, check_time=NOW() WHERE ' + warunek +
    ' AND IFNULL(dk_liczniki_mod.typ,0)=0');
  fsetMenuItemJS(klucz, '0');
  showNewRecordsCounters(czas);
end;

end.
