/*
 * Converts an exception raised while opening a database into an ApiException with status 502, a
 * stable error code and a Polish message for the person fixing the connection, and keeps the
 * original exception attached. Translate flattens the inner-exception chain once, then tries rules
 * in a fixed priority: known MySQL error numbers, TLS failures, socket errors, timeouts, ODBC
 * error records, SQLite file problems, and finally generic fallbacks. MySql, Socket, Timeout and
 * Odbc each map one family of driver details. Socket and Timeout are reused by several branches,
 * so the same cause gets the same code whichever driver reported it.
 */
using System.Data.Odbc;
using System.Globalization;
using System.Net.Sockets;
using System.Security.Authentication;
using MySqlConnector;

namespace RalroRen.Web.Database;

/// <summary>Turns driver exceptions into messages a database maintainer can act on without exposing account credentials.</summary>
internal static class DatabaseConnectionErrors
{
    internal static ApiException Translate(Exception error, string protocol)
    {
        // The local helper captures the outer exception, so every result built here carries the
        // whole original chain rather than only the matched inner exception.
        ApiException Failure(string code, string message) => new(502, code, message, error);
        // The chain is materialized once because it is scanned many times below. It is ordered
        // outermost first, so each FirstOrDefault picks the outermost match.
        var exceptions = Chain(error).ToArray();
        var mysql = exceptions.OfType<MySqlException>().FirstOrDefault();
        if (mysql is not null)
        {
            var known = MySql(mysql.Number);
            // Known messages have no final period, so the appended error number closes the
            // sentence.
            if (known is not null) return Failure(known.Value.Code, known.Value.Message + $" (kod {mysql.Number}).");
            // Number 1042 is split by exact message text. For example, a 1042 whose message starts
            // with "Connect Timeout expired." becomes a timeout before any socket cause is
            // considered. Other 1042 messages fall through to the checks below.
            if (mysql.Number == 1042 && mysql.Message.StartsWith("Connect Timeout expired.", StringComparison.Ordinal))
                return Timeout(error);
            if (mysql.Number == 1042 && mysql.Message == "Server does not support SSL")
                return Failure("database_tls_unavailable", "Serwer bazy nie obsługuje wymaganego szyfrowania TLS. Sprawdź ustawienia TLS serwera i profilu połączenia.");
        }
        // An AuthenticationException anywhere in the chain counts. The null-conditional comparison
        // is false when no MySqlException was found.
        if (exceptions.Any(e => e is AuthenticationException) || mysql?.Number == 2026)
            return Failure("database_tls_failed", "Nie udało się uzgodnić szyfrowanego połączenia TLS. Certyfikat lub ustawienia szyfrowania nie zostały zaakceptowane. Sprawdź certyfikat serwera i tryb TLS w profilu połączenia.");

        // A socket cause wins over a generic timeout. For example, a MySqlException 1042 wrapping
        // a SocketException with ConnectionRefused ends as database_connection_refused.
        var socket = exceptions.OfType<SocketException>().FirstOrDefault();
        if (socket is not null) return Socket(socket.SocketErrorCode, error);
        if (exceptions.Any(e => e is TimeoutException)) return Timeout(error);

        var odbc = exceptions.OfType<OdbcException>().FirstOrDefault();
        if (odbc is not null)
            return Odbc(odbc.Errors.Cast<OdbcError>().Select(e => (e.NativeError, e.SQLState ?? "")).ToArray(), error);

        // The protocol match is exact and case-sensitive. Every SQLite path returns inside this
        // block, so the MySQL and generic fallbacks below are never used for SQLite.
        if (protocol == "SQLite")
        {
            if (exceptions.Any(e => e is FileNotFoundException or DirectoryNotFoundException))
                return Failure("sqlite_file_missing", "Nie znaleziono pliku bazy SQLite lub jego folderu. Wskaż istniejący plik przyciskiem Przeglądaj.");
            if (exceptions.Any(e => e is UnauthorizedAccessException))
                return Failure("sqlite_file_access_denied", "Windows odmówił dostępu do pliku bazy SQLite. Nadaj bieżącemu użytkownikowi systemu prawo odczytu pliku i folderu.");
            if (exceptions.OfType<Microsoft.Data.Sqlite.SqliteException>().FirstOrDefault() is { } sqlite)
                return Failure(sqlite.SqliteErrorCode switch
                {
                    5 or 6 => "sqlite_file_busy",
                    11 or 26 => "sqlite_file_invalid",
                    14 => "sqlite_file_open_failed",
                    _ => "sqlite_open_failed"
                }, sqlite.SqliteErrorCode switch
                {
                    5 or 6 => "Plik bazy SQLite jest zablokowany przez inną operację. Zamknij program korzystający z tego pliku i spróbuj ponownie.",
                    11 or 26 => "Plik jest uszkodzony lub nie ma obsługiwanego formatu SQLite. Wybierz właściwą bazę albo odtwórz ją z kopii bezpieczeństwa.",
                    14 => "SQLite nie może otworzyć wskazanego pliku. Sprawdź, czy plik i jego folder istnieją oraz są dostępne dla bieżącego użytkownika Windows.",
                    _ => $"SQLite odrzucił otwarcie bazy (kod {sqlite.SqliteErrorCode}). Sprawdź szczegóły diagnostyczne błędu."
                });
            // Only the low 16 bits of the HResult are compared, and the two values listed here are
            // reported as the file being in use.
            if (exceptions.OfType<IOException>().FirstOrDefault() is { } io && (io.HResult & 0xFFFF) is 0x20 or 0x21)
                return Failure("sqlite_file_busy", "Plik bazy SQLite jest używany przez inny program. Zamknij go w tym programie i spróbuj ponownie.");
            return Failure("sqlite_file_read_failed", "Nie udało się odczytać pliku SQLite. Sprawdź dostępność dysku i pliku; sprawdź szczegóły diagnostyczne błędu.");
        }

        // This is reached only after the socket, timeout and message-specific 1042 checks failed
        // to find a more precise cause.
        if (mysql?.Number is 1042 or 2002 or 2003)
            return Failure("database_server_unavailable", "Nie udało się nawiązać połączenia z serwerem bazy. Sprawdź adres, port, działanie usługi oraz dostęp przez sieć lub VPN. Sterownik nie podał dokładniejszej przyczyny.");

        if (mysql is not null)
            return Failure("database_connection_failed", $"MySQL/MariaDB zgłosił błąd podczas otwierania bazy (kod {mysql.Number}). Sprawdź szczegóły diagnostyczne błędu.");
        return Failure("database_connection_failed", "Nie udało się otworzyć połączenia z bazą. Sterownik nie podał rozpoznanej przyczyny; sprawdź szczegóły diagnostyczne błędu.");
    }

    /// <summary>
    /// Returns null for unlisted numbers, which lets Translate continue to the message-based and
    /// fallback checks.
    /// </summary>
    private static (string Code, string Message)? MySql(int number) => number switch
    {
        1045 or 1698 => ("database_access_denied", "Serwer odrzucił logowanie do bazy. Sprawdź login i hasło konta SQL. Konto musi także zezwalać na połączenia z tego komputera"),
        1044 => ("database_permission_denied", "Konto SQL nie ma dostępu do wybranej bazy. Administrator serwera musi nadać temu kontu dostęp do tej bazy"),
        1142 or 1143 or 1227 => ("database_permission_denied", "Serwer odmówił wykonania operacji z powodu uprawnień konta SQL. Administrator bazy musi nadać uprawnienia do wymaganych obiektów lub poleceń"),
        1049 => ("database_not_found", "Na tym serwerze nie istnieje baza o podanej nazwie. Popraw nazwę bazy lub wybierz właściwy serwer"),
        1040 or 1203 or 1226 => ("database_connection_limit", "Serwer lub konto SQL osiągnęło limit połączeń albo zasobów. Zamknij nieużywane połączenia lub poproś administratora o sprawdzenie limitów"),
        1129 => ("database_host_blocked", "Serwer zablokował połączenia z tego komputera po wielu nieudanych próbach. Administrator serwera musi usunąć blokadę hosta"),
        1130 => ("database_host_denied", "Serwer nie zezwala temu komputerowi na połączenie. Administrator musi dopuścić adres tego komputera w konfiguracji konta SQL"),
        1251 or 1524 => ("database_auth_method", "Metoda logowania konta SQL jest nieobsługiwana lub jej moduł jest wyłączony na serwerze. Administrator musi sprawdzić metodę uwierzytelniania konta"),
        1820 or 1862 => ("database_password_expired", "Hasło konta SQL wygasło i serwer wymaga jego zmiany. Zmień hasło na serwerze, a następnie uaktualnij je w profilu połączenia"),
        3159 => ("database_tls_required", "Serwer wymaga szyfrowanego połączenia. Włącz wymagany tryb TLS w profilu połączenia"),
        1043 => ("database_handshake_failed", "Serwer odrzucił uzgadnianie protokołu bazy. Sprawdź, czy adres i port prowadzą do usługi MySQL/MariaDB"),
        1064 => ("database_setup_sql_rejected", "Serwer odrzucił polecenie przygotowujące połączenie z powodu składni SQL. To błąd zgodności polecenia z serwerem; sprawdź szczegóły diagnostyczne błędu"),
        _ => null
    };

    /// <summary>
    /// The fallback message includes the numeric socket error, formatted with the invariant culture
    /// so the digits do not depend on the machine's locale.
    /// </summary>
    private static ApiException Socket(SocketError code, Exception error) => code switch
    {
        SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => new(502, "database_host_not_found", "Nie udało się ustalić adresu serwera. Sprawdź nazwę hosta, połączenie z siecią lub VPN i działanie DNS.", error),
        SocketError.ConnectionRefused => new(502, "database_connection_refused", "Połączenie zostało odrzucone na podanym adresie i porcie. Sprawdź port oraz czy usługa bazy działa i nasłuchuje na tym porcie.", error),
        SocketError.TimedOut => Timeout(error),
        SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable => new(502, "database_network_unreachable", "Brak trasy sieciowej do serwera bazy. Sprawdź połączenie z siecią lub VPN oraz adres serwera.", error),
        SocketError.AccessDenied => new(502, "database_network_blocked", "System zablokował otwarcie połączenia sieciowego. Sprawdź reguły zapory i programu zabezpieczającego dla tej aplikacji.", error),
        SocketError.ConnectionAborted or SocketError.ConnectionReset => new(502, "database_connection_interrupted", "Połączenie zostało przerwane podczas otwierania bazy. Sprawdź stabilność sieci i działanie serwera, a następnie spróbuj ponownie.", error),
        _ => new(502, "database_network_failed", "Nie udało się otworzyć połączenia sieciowego z bazą (kod sieci " + ((int)code).ToString(CultureInfo.InvariantCulture) + "). Sprawdź szczegóły diagnostyczne błędu.", error)
    };

    /// <summary>
    /// Shared by the MySQL message check, the TimeoutException check, the socket TimedOut case and
    /// the ODBC timeout states.
    /// </summary>
    private static ApiException Timeout(Exception error) => new(502, "database_connection_timeout", "Upłynął czas oczekiwania na połączenie z bazą. Serwer nie odpowiedział w wymaganym czasie. Sprawdź adres, port, sieć lub VPN oraz zaporę serwera.", error);

    /// <summary>
    /// Rules are tried in order, and each rule looks at all records. A rule matched by any record
    /// wins, whatever record order the driver used. For example, records (0, "08001") and (18456,
    /// "28000") yield database_access_denied, not database_server_unavailable.
    /// </summary>
    private static ApiException Odbc((int Native, string State)[] records, Exception error)
    {
        ApiException Failure(string code, string message) => new(502, code, message, error);
        if (records.Any(e => e.Native is 4060 or 4064))
            return Failure("database_unavailable", "SQL Server nie może otworzyć wybranej lub domyślnej bazy konta. Baza może być niedostępna albo konto nie ma do niej dostępu. Sprawdź nazwę i stan bazy oraz przypisanie konta (kod 4060/4064).");
        if (records.Any(e => e.Native is 229 or 262))
            return Failure("database_permission_denied", "SQL Server odmówił wykonania operacji lub utworzenia bazy. Administrator musi nadać kontu wymagane uprawnienia (kod 229/262).");
        if (records.Any(e => e.Native == 18456 || e.State == "28000"))
            return Failure("database_access_denied", "SQL Server odrzucił logowanie. Sprawdź login, hasło i metodę uwierzytelniania konta. Dokładny powód odmowy administrator znajdzie w dzienniku SQL Server.");
        // The native numbers are cast to uint because these hex constants are larger than
        // int.MaxValue and would otherwise not compare against the signed native error.
        if (records.Any(e => (uint)e.Native is 0x80090322u or 0x80090325u or 0x800B0101u or 0x800B0109u or 0x800B010Fu))
            return Failure("database_tls_failed", "Windows odrzucił certyfikat SQL Server. Sprawdź zaufanie do wystawcy, termin ważności i nazwę serwera w profilu.");
        if (records.Any(e => e.State is "IM002" or "IM003"))
            return Failure("mssql_driver_missing", "Nie można załadować sterownika ODBC dla SQL Server. Zainstaluj lub napraw sterownik Microsoft ODBC 17 albo 18 w wersji x64.");

        // Native numbers that equal these SocketError values are treated as socket errors. When no
        // record matches, FirstOrDefault returns a default tuple whose Native is 0, and the check
        // below skips it.
        var socket = records.FirstOrDefault(e => e.Native is (int)SocketError.TimedOut or (int)SocketError.ConnectionRefused or (int)SocketError.HostNotFound);
        if (socket.Native != 0) return Socket((SocketError)socket.Native, error);
        if (records.Any(e => e.State is "HYT00" or "HYT01")) return Timeout(error);
        // Any SQLSTATE in the 08 class is reported as a connection failure. An empty state never
        // matches.
        if (records.Any(e => e.State.StartsWith("08", StringComparison.Ordinal)))
            return Failure("database_server_unavailable", "Sterownik ODBC nie nawiązał połączenia z SQL Server. Sprawdź adres, port TCP, działanie usługi oraz ustawienia TLS. Sterownik nie podał dokładniejszej rozpoznanej przyczyny.");

        // Uses the first nonzero native number. If every record is zero, or there are no records,
        // the message shows code 0.
        var native = records.FirstOrDefault(e => e.Native != 0).Native;
        return Failure("database_connection_failed", $"SQL Server lub sterownik ODBC odrzucił otwarcie bazy (kod {native}). Sprawdź szczegóły diagnostyczne błędu.");
    }

    private static IEnumerable<Exception> Chain(Exception error)
    {
        // The depth cap stops the walk after 16 exceptions, which bounds the scan even if an
        // inner-exception chain loops back on itself.
        for (var depth = 0; error is not null && depth < 16; depth++)
        {
            yield return error;
            // The null-forgiving operator only silences the compiler. The loop condition ends the
            // walk when InnerException is null.
            error = error.InnerException!;
        }
    }
}
