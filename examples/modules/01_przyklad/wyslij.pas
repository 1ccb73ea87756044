unit wyslij;

interface

implementation

// Przycisk „Wyślij e-mail” formularza dk_przyklad: kolejkuje wiadomość na adres z pola e-mail,
// z nazwą w temacie i treści, z domyślnej skrzynki (dk_mailbox); wysyła ją kolejka poczty dodatków.
procedure wyslij;
begin
  SendMail('', GetValue('email'), GetValue('nazwa'), GetValue('nazwa'), FormatDateTime('yyyy-mm-dd hh:nn', Now), '');
end;

end.
