unit dane_list;

interface

implementation

// Opcja listy kontrahentów „Synchronizuj z Kontaktami Google”: otwiera synchronizację kontaktów.
procedure mnGoogleContactsSync(Sender: string);
begin
  GoogleContactsSync;
end;

end.
