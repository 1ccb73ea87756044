using RalroRen.Desktop;

namespace RalroRen.Tests.Desktop;

// The service monitor's list: the private database claims its own process and ports, every other
// SQL process is listed once with its first port, FTP comes last and warnings are not repeated.
public sealed class LocalServiceStatusTests
{
    /// <summary>
    /// Process 20 has no listener; process 30 listens on all interfaces.
    /// </summary>
    private static readonly Dictionary<int, string> Processes = new() { [10] = "MariaDB", [20] = "MySQL / MariaDB", [30] = "MSSQL" };
    private static readonly LocalServiceStatus.LocalTcpListener[] Listeners =
        [new(10, "127.0.0.1", 3377), new(10, "::1", 3377), new(30, "0.0.0.0", 1433)];

    [Fact]
    public void ThePrivateDatabaseClaimsItsProcessAndTheOtherProcessesFollow()
    {
        var database = new LocalServiceInstance("private-mariadb", "database", "MariaDB aplikacji", "running", "127.0.0.1", 3377, 10, "Prywatna instancja");
        var ftp = new LocalServiceInstance("local-ftp", "ftp", "FTP aplikacji", "running", "127.0.0.1", 2121, null, "Start ręczny");

        var snapshot = LocalServiceStatus.CreateSnapshot(Processes, Listeners, database, ftp, ["a", "a", "b"]);

        // The private database comes first, the other SQL processes next (30 before 20 here), and
        // FTP last.
        Assert.Equal(new[] { "private-mariadb", "sql-30", "sql-20", "local-ftp" }, snapshot.Services.Select(s => s.Id));
        var own = snapshot.Services[0];
        // The detail gains the process id the database claims.
        Assert.Equal("Prywatna instancja · proces 10", own.Detail);
        Assert.Equal(new LocalServiceEndpoint[] { new("127.0.0.1", 3377), new("::1", 3377) }, own.Endpoints);
        var silent = snapshot.Services.Single(s => s.Id == "sql-20");
        // A process without a listener gets state "process" and no port.
        Assert.Equal(("process", null), (silent.State, silent.Port));
        Assert.Equal(("running", 1433), (snapshot.Services[1].State, snapshot.Services[1].Port));
        Assert.Equal(new LocalServiceEndpoint[] { new("127.0.0.1", 2121) }, snapshot.Services[3].Endpoints);
        // Repeated warnings appear once, in first-seen order.
        Assert.Equal(new[] { "a", "b" }, snapshot.Warnings);
    }

    [Fact]
    public void AStoppedPrivateDatabaseLeavesAMatchingProcessInTheList()
    {
        var stopped = new LocalServiceInstance("private-mariadb", "database", "MariaDB aplikacji", "stopped", "127.0.0.1", 3377, 10, "Nie działa");

        // A stopped private database shows no endpoints and keeps its own detail. Process 10 then
        // appears as plain SQL with its port.
        var snapshot = LocalServiceStatus.CreateSnapshot(Processes, Listeners, stopped);

        Assert.Empty(snapshot.Services[0].Endpoints);
        Assert.Equal("Nie działa", snapshot.Services[0].Detail);
        Assert.Contains(snapshot.Services, s => s.Id == "sql-10" && s.Port == 3377);
    }
}
