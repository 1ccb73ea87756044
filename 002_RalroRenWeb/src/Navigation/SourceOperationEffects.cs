/*
 * One-way flag recording that an operation wrote something; once set, it is never cleared.
 */
namespace RalroRen.Web.Navigation;

internal sealed class SourceOperationEffects
{
    internal bool HasWrites { get; private set; }

    internal void MarkWrite() => HasWrites = true;
}
