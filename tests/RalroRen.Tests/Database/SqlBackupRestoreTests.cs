using RalroRen.Web.Database;

namespace RalroRen.Tests.Database;

// Restoring a SQL backup (the format the backup export writes) into a chosen database: the file
// is checked statement by statement before anything runs, the source database's name is pointed
// at the target, and views lose their definer to run with the caller's rights.
public sealed class SqlBackupRestoreTests
{
    /// <summary>
    /// The metadata line names the source database. The restore swaps that name for the target. A
    /// file without this header is refused outright (see the last test).
    /// </summary>
    private const string Header = "-- AsystentG5 SQL backup v1\n-- G5-Metadata: {\"sourceDatabase\":\"biuro\",\"createdAt\":\"2026-12-01T10:00:00+00:00\"}\n";

    /// <summary>
    /// Every backup starts with the statements the export writes, so each case varies only the
    /// trailing body.
    /// </summary>
    private static string Backup(string body) => Header + """
        SET NAMES utf8mb4;
        SET SESSION sql_mode='NO_AUTO_VALUE_ON_ZERO';
        CREATE TABLE `dk_firmy` (`id` int(11) NOT NULL AUTO_INCREMENT, `nazwa` varchar(80), PRIMARY KEY (`id`)) ENGINE=InnoDB;
        INSERT INTO `dk_firmy` (`id`,`nazwa`) VALUES (_utf8mb4 0x31,_utf8mb4 0x41424320);
        """ + body;

    [Fact]
    public void ABackupIsPointedAtTheTargetDatabase()
    {
        // dk_widok is created as a table, dropped, then made a view. The counts therefore end at
        // one table (dk_firmy) and one view.
        var prepared = SqlBackupPreflight.Prepare(Backup("""
            CREATE TABLE `dk_widok` (`id` int) ENGINE=InnoDB;
            DROP TABLE `dk_widok`;
            CREATE ALGORITHM=UNDEFINED DEFINER=`root`@`localhost` SQL SECURITY DEFINER VIEW `dk_widok` AS select `biuro`.`dk_firmy`.`id` AS `id` from `biuro`.`dk_firmy`;
            """), "nowa");

        Assert.True(prepared.Restorable);
        Assert.Equal(("biuro", 1, 1), (prepared.SourceDatabase, prepared.Tables, prepared.Views));
        // The DEFINER clause is removed but its surrounding spaces stay, hence the double space.
        // SQL SECURITY DEFINER becomes INVOKER.
        Assert.Contains("CREATE ALGORITHM=UNDEFINED  SQL SECURITY INVOKER VIEW `dk_widok` AS select `nowa`.`dk_firmy`.`id` AS `id` from `nowa`.`dk_firmy`;", prepared.Sql);
        Assert.DoesNotContain("biuro", prepared.Sql);
        Assert.DoesNotContain("root", prepared.Sql);
    }

    /// <summary>
    /// Each case is one statement the format does not allow: a file-reading function, a non-InnoDB
    /// engine, another database named explicitly, a trigger, and a switch of database.
    /// </summary>
    [Theory]
    [InlineData("INSERT INTO `dk_firmy` (`id`) VALUES (LOAD_FILE('/etc/passwd'));")]
    [InlineData("CREATE TABLE `dk_log` (`id` int) ENGINE=MyISAM;")]
    [InlineData("INSERT INTO `inna`.`dk_firmy` (`id`) VALUES (2);")]
    [InlineData("CREATE TRIGGER `t` BEFORE INSERT ON `dk_firmy` FOR EACH ROW SET @a=1;")]
    [InlineData("USE `inna`;")]
    public void StatementsOutsideTheFormatStopTheRestoreBeforeItRuns(string statement)
    {
        var prepared = SqlBackupPreflight.Prepare(Backup(statement), "nowa");

        // One refused statement leaves no SQL at all, so nothing runs partially, and it yields
        // exactly one warning.
        Assert.False(prepared.Restorable);
        Assert.Null(prepared.Sql);
        Assert.Single(prepared.Warnings);
    }

    [Fact]
    public void AFileWithoutTheBackupHeaderIsRefused()
    {
        var error = Assert.Throws<ApiException>(() => SqlBackupPreflight.Prepare("CREATE TABLE `a` (`id` int);", "nowa"));
        Assert.Equal((422, "backup_format_unsupported"), (error.StatusCode, error.Code));
    }
}
