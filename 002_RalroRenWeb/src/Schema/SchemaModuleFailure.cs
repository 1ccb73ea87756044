/*
 * Turns schema-module exceptions into structured failure reports. Chain walks an exception and its
 * inner exceptions. Recoverable, Checkpoint, MssqlCode and ProviderReason each search that chain
 * for a different kind of signal. Describe combines them into a single ModuleSchemaFailure.
 * Progress checkpoints travel inside Exception.Data under CheckpointKey, so any layer can attach
 * one and Describe still finds it.
 */
namespace RalroRen.Web.Schema;

using RalroRen.Web.Database;
using System.Data;
using System.Data.Common;
using MySqlConnector;
using System.Data.Odbc;
using System.Xml;

/// <summary>
/// Progress snapshot stored in Exception.Data; Describe reports Confirmed out of Total and
/// Checkpoint as the resume plan.
/// </summary>
internal sealed record SchemaCheckpointFailure(string Stage, string Table, string Column, string Checkpoint, int Applied, int Confirmed, int Total, int DdlStatements);

internal static class SchemaModuleFailure
{
    internal const string CheckpointKey = "Meteoryt.SchemaCheckpoint";
    /// <summary>
    /// The reference-equality set stops the walk at the first repeated exception, guarding against
    /// cyclic InnerException links. The walk also stops after 32 items, so a long chain is cut
    /// short rather than looping.
    /// </summary>
    internal static IEnumerable<Exception> Chain(Exception error) { var seen = new HashSet<Exception>(ReferenceEqualityComparer.Instance); for (Exception? current = error; current != null && seen.Count < 32 && seen.Add(current); current = current.InnerException) yield return current; }
    /// <summary>
    /// Only the outer exception's type is tested against the allowed list. Any item anywhere in the
    /// chain can veto recovery: a cancellation, an ApiException with status 401, 403 or 499, or one
    /// with code "program_changed".
    /// </summary>
    internal static bool Recoverable(Exception error, DbConnection connection, CancellationToken ct) => !ct.IsCancellationRequested && connection.State == ConnectionState.Open && !DatabaseTransportFailure.Is(error) && (error is ApiException or DbException or XmlException or IOException or InvalidDataException) && !Chain(error).Any(item => item is OperationCanceledException || (item is ApiException { StatusCode: 401 or 403 or 499 } || item is ApiException { Code: "program_changed" }));
    /// <summary>
    /// The outermost snapshot wins when several exceptions in the chain carry one.
    /// </summary>
    internal static SchemaCheckpointFailure? Checkpoint(Exception error) => Chain(error).Select(item => item.Data[CheckpointKey]).OfType<SchemaCheckpointFailure>().FirstOrDefault();
    internal static string ProviderReason(Exception error) {
        // SQL Server codes take precedence over MySQL ones; an unlisted code still yields its
        // number plus a generic sentence.
        if (MssqlCode(error) is { } code) return $"SQL Server {code}. {(code is 2627 or 2601 ? "Dane naruszają unikalność klucza." : code is 229 or 262 ? "Konto SQL nie ma uprawnienia do wykonania operacji." : code is 207 or 208 ? "Brakuje wymaganej kolumny lub obiektu." : code is 195 or 102 or 156 ? "Serwer odrzucił składnię lub funkcję." : code is 2714 ? "Obiekt o tej nazwie już istnieje." : code is 1205 or 1222 ? "Operację przerwała blokada innej sesji." : "Serwer odrzucił polecenie. Szczegóły są w diagnostyce operacji.")}";
        if (Chain(error).OfType<MySqlException>().FirstOrDefault() is not { } e) {
            // This is reached when there is no usable SQL Server code and no MySqlException. An
            // ODBC error whose native codes are all zero still reports its first SQLSTATE. If
            // nothing is found, the result is an empty string.
            var sqlState = OperatingSystem.IsWindows() ? Chain(error).OfType<OdbcException>().SelectMany(e => e.Errors.Cast<OdbcError>()).Select(e => e.SQLState).FirstOrDefault() : null;
            return !string.IsNullOrEmpty(sqlState) ? $"Sterownik ODBC zgłosił SQLSTATE {sqlState}." : "";
        }
        return $"Kod bazy: {e.Number}. {(e.Number is 1050 ? "Obiekt o tej nazwie już istnieje." : e.Number is 1054 ? "Zapytanie odwołuje się do brakującej kolumny." : e.Number is 1060 ? "Kolumna o tej nazwie już istnieje." : e.Number is 1061 ? "Indeks o tej nazwie już istnieje." : e.Number is 1064 ? "Serwer odrzucił składnię polecenia SQL." : e.Number is 1142 or 1143 ? "Konto bazy nie ma uprawnienia do tej operacji." : e.Number is 1146 ? "Brakuje wymaganej tabeli." : e.Number is 1205 ? "Upłynął czas oczekiwania na blokadę obiektu." : e.Number is 1213 ? "Serwer wykrył zakleszczenie operacji." : e.Number is 1644 ? "Serwer przerwał operację przez regułę lub wyzwalacz." : e.Number is 1071 ? "Indeks przekracza dopuszczalną długość." : e.Number is 1069 ? "Tabela osiągnęła limit indeksów. Porównaj istniejące indeksy z definicją modułu przed wznowieniem." : e.Number is 1118 ? "Wiersz tabeli przekracza dopuszczalny rozmiar." : "Serwer bazy odrzucił operację; szczegóły są w pliku błędu.")}";
    }
    /// <summary>
    /// Returns null off Windows and when every ODBC native error is zero.
    /// </summary>
    internal static int? MssqlCode(Exception error) => !OperatingSystem.IsWindows() ? null : Chain(error).OfType<OdbcException>().SelectMany(e => e.Errors.Cast<OdbcError>()).Select(e => (int?)e.NativeError).FirstOrDefault(n => n != 0);
    /// <summary>
    /// MySQL numbers override SQL Server ones. With a checkpoint of 3 confirmed out of 5, the
    /// detail replaces error.Message with that progress text. Trim drops the trailing space when
    /// ProviderReason is empty.
    /// </summary>
    internal static ModuleSchemaFailure Describe(Exception error, string stage, string source, string? table, string errorId) { var checkpoint = Checkpoint(error); var provider = Chain(error).OfType<MySqlException>().FirstOrDefault(); var number = provider?.Number ?? MssqlCode(error); var code = Chain(error).OfType<ApiException>().FirstOrDefault()?.Code ?? (number.HasValue ? "schema_sql_failed" : "schema_source_failed"); var detail = checkpoint is null ? error.Message : $"Etap: {checkpoint.Stage}. Potwierdzono {checkpoint.Confirmed} z {checkpoint.Total} kroków. Plan wznowienia: {checkpoint.Checkpoint}."; return new ModuleSchemaFailure(stage, source, code, $"{detail} {ProviderReason(error)}".Trim(), checkpoint?.Table ?? table, checkpoint?.Column, number, checkpoint?.Checkpoint, checkpoint?.Confirmed, checkpoint?.Total, errorId); }
}
