begin
  ShowMessage('Przykład');
end.
