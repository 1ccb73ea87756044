/*
 * Immutable record of counts from one catalog update, plus two optional init-only totals.
 */
namespace RalroRen.Web.Tools;

public sealed record ApplicationCatalogUpdate(DateTimeOffset UpdatedAt, int Added, int Changed, int Removed, int Unchanged, int Functions, int Forms)
{
    public int ContextActions { get; init; }
    public int NativeFunctions { get; init; }
}
