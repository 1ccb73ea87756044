namespace RalroRen.Web.Pascal;

/// <summary>
/// A host object that a script run opens (an external database, a file) and that the evaluator
/// disposes when the run ends. Disposing must be idempotent.
/// </summary>
public interface IPascalRunResource : IAsyncDisposable
{
}
