unit zdjecia;
interface
implementation

// Zdjęcia dodane z kolektora trafiają do załączników rekordu, każde jako osobny PDF.
procedure multiaddAttRecordRekordGlobal;
begin
  CloudMultiAddPhotoRecord(ActiveHomeTableName, '[]',
    '{"type":"attachment","output":"pdf","update":"1","record_id":"' + IntToStr(GetFormID) + '"}');
end;

end.
