unit cron;

interface

implementation

// Co minutę po gotowym logowaniu: dymek, że cron modułów działa.
procedure cron;
begin
  BH('Cron modułów', 'Zadania cykliczne modułów zostały uruchomione.');
end;

end.
