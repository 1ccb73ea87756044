namespace RalroRen.Web;

internal static class Program
{
    /// <summary>
    /// Builds the host from the command line and blocks until it shuts down.
    /// </summary>
    private static void Main(string[] args) => WebHostFactory.Create(args).Run();
}
