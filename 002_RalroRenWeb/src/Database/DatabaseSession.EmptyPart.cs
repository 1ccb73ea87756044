namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
}
