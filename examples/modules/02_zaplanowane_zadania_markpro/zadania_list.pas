unit zadania_list;

interface

implementation

// Opcja „Synchronizuj z Kalendarzem Google”: po zalogowaniu z odczytem zdarzeń przenosi zdarzenia
// głównego kalendarza z lat 2020–2029 do zadań.
procedure mnGoogle(Sender: string);
begin
  if GoogleCalendarLogin then
  begin
    GoogleCalendarSynchronize('2020-01-01 00:00:00', '2029-12-31 23:59:59');
    RefreshActiveTable;
  end;
end;

end.
