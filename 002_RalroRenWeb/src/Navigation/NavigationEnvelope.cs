namespace RalroRen.Web.Navigation;

// The generic grid envelope on an action: a query, a named function, a label template,
// a template and the id field.
public sealed record NavigationEnvelope(
    string Query,
    string Function,
    string LabelTemplate,
    string Template = "",
    string FieldId = "id");
