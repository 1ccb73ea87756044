unit zadania_list;

interface

implementation

// Opcja listy zadań „Kalendarz Google”: łączy Kalendarz Google z odczytem zdarzeń albo go odłącza.
procedure mnGoogleCalendarSync(Sender: string);
begin
  GoogleCalendarSync;
end;

end.
