/*
 * Binds a related form to a session id, the FormSessionScope it was opened under, a source
 * identity and a calculation mode.
 */
namespace RalroRen.Web.Forms;

public sealed record RelatedFormBinding(
    string SessionId,
    FormSessionScope Scope,
    string SourceIdentity,
    string CalculationMode)
{
    public string? AutoRelationField { get; init; }
    internal bool OnlyModal { get; init; }
    internal string RelationId { get; init; }
    public RelatedEditTarget EditTarget { get; init; }
}
