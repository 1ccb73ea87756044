namespace RalroRen.Web.Forms;

// Structured print command.
public sealed record SourceRecordPrintCommand(FormOpenCommand Form, string? TemplateId);
