unit globalsearch;
interface
implementation

{ The global search window: a chosen hit opens its record's form; closing hides the window. }
procedure goToEvent(table: string; variant: string; id: string);
begin
  OpenForm(table, variant, id, '');
end;

procedure Close;
begin
  GlobalSearchHide;
end;

end.
