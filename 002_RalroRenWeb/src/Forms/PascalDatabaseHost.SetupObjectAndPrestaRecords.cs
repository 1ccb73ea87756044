/*
 * Nested helpers for the Pascal database host: a table of number-correction function signatures, a
 * restricted TDatabase object for setup scripts, and the PrestaShop order checkpoint and order
 * number formats. The setup object passes each allowed member on to the owning host, so the host's
 * setup checks and SQL handling still apply. A checkpoint is written with Stored and read back
 * with Restore, which uses the same prefix and separator.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text.Json;
using ExcelDataReader;
using FirebirdSql.Data.FirebirdClient;
using FluentFTP;
using MailKit;
using MailKit.Net.Smtp;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using MimeKit;
using MySqlConnector;
using Microsoft.Extensions.Configuration;
using Microsoft.Data.Sqlite;
using ZXing;

namespace RalroRen.Web.Forms;

public sealed partial class PascalDatabaseHost : IPascalHostObject, IPascalAsyncHostObject
{
    private sealed record SelectedReportOwner(string PhysicalSource, SourceNavigationFormIdentity Plan);

    private sealed record DraftReferences(HashSet<string> Tables, Dictionary<string, bool?> Aliases, int OwnReferences);

    private static class NumberContracts
    {
        /// <summary>
        /// Keys are matched case-insensitively. Most entries have no upper bound (int.MaxValue);
        /// only KorektaTS2D and KorektaTD2S stop at 2.
        /// </summary>
        internal static readonly IReadOnlyDictionary<string, PascalHostFunctionSignature> Functions =
            new Dictionary<string, PascalHostFunctionSignature>(StringComparer.OrdinalIgnoreCase)
            {
                ["KorektaCD2S"] = new("string", 1, int.MaxValue, true),
                ["KD2S"] = new("string", 1, int.MaxValue, true),
                ["KorektaCD2D"] = new("double", 1, int.MaxValue, true),
                ["KD2D"] = new("double", 1, int.MaxValue, true),
                ["KorektaCS2D"] = new("double", 1, int.MaxValue, true),
                ["KS2D"] = new("double", 1, int.MaxValue, true),
                ["KorektaCS2S"] = new("string", 1, int.MaxValue, true),
                ["KS2S"] = new("string", 1, int.MaxValue, true),
                ["KSztukS2D"] = new("double", 1, int.MaxValue, true),
                ["KSztukS2S"] = new("string", 1, int.MaxValue, true),
                ["KSztukD2S"] = new("string", 1, int.MaxValue, true),
                ["KSztukD2D"] = new("double", 1, int.MaxValue, true),
                ["KorektaTS2D"] = new("double", 1, 2, true),
                ["KorektaTD2S"] = new("string", 1, 2, true)
            };
    }

    private sealed class SetupDatabaseObject(PascalDatabaseHost database) : IPascalHostObject
    {
        public string PascalType => "TDatabase";
        public object? GetMember(string name)
        {
            // The setup check runs before the name filter, so even a disallowed name first needs
            // an authorized setup session.
            database.RequireSetup(database.SetupAuthorization?.Profile ?? "", false);
            // ToLowerInvariant makes the whitelist case-insensitive: "Connected" and "CONNECTED"
            // both pass.
            if (name.ToLowerInvariant() is not ("protocol" or "database" or "connected"))
                throw SetupFailure("Właściwość SQL nie jest dostępna w konfiguracji.");
            return database.GetMember(name);
        }
        public object? InvokeMember(string name, IReadOnlyList<object?> arguments)
        {
            // Each method is matched by name and by argument count. AddSlashes with two arguments,
            // for example, falls through to the failure at the end.
            if (name.Equals("AddSlashes", StringComparison.OrdinalIgnoreCase) && arguments.Count == 1)
                return database.InvokeMember(name, arguments);
            if (name.Equals("ExecSQL", StringComparison.OrdinalIgnoreCase) && arguments.Count == 1)
                return database.ExecuteSetupSql(Text(arguments[0]));
            if (name.Equals("GetVariable", StringComparison.OrdinalIgnoreCase) && arguments.Count >= 1)
            {
                // GetVariable needs the "ceidg" setup profile, unlike the session profile used for
                // property reads. A missing second argument is sent as an empty string.
                database.RequireSetup("ceidg", false);
                return database.GetVariable(Text(arguments[0]), arguments.Count >= 2 ? Text(arguments[1]) : "", true);
            }
            throw SetupFailure("Metoda SQL nie jest dostępna w konfiguracji.");
        }
        public void SetMember(string name, object? value) =>
            throw SetupFailure("Konfiguracja nie zmienia właściwości SQL.");
        public object? GetIndex(IReadOnlyList<object?> indexes) =>
            throw SetupFailure("Konfiguracja nie udostępnia indeksatora SQL.");
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) =>
            throw SetupFailure("Konfiguracja nie zmienia indeksatora SQL.");
    }
    internal readonly record struct PrestaOrderPosition(DateTime Date, long Id)
    {
        internal string Second => Date.ToString(PrestaOrderDateFormat, CultureInfo.InvariantCulture);
        internal string ExactDate => Date.ToString(ExactFormat, CultureInfo.InvariantCulture);
        /// <summary>
        /// The stored form is the prefix, the date with exactly six fractional digits, '|' and the
        /// id, for example "presta-orders|&lt;date&gt;|42". Restore splits it apart again.
        /// </summary>
        internal string Stored => FormattableString.Invariant($"{Prefix}{ExactDate}|{Id}");
        internal static PrestaOrderPosition? Restore(string value)
        {
            // A value without the prefix counts as another kind of marker and gives null. A
            // prefixed value that is malformed throws instead.
            if (!value.StartsWith(Prefix, StringComparison.Ordinal)) return null;
            string[] parts = value[Prefix.Length..].Split('|');
            if (parts.Length != 2) throw Invalid();
            return Read(parts[0], parts[1]);
        }
        internal static PrestaOrderPosition Read(string date, string id)
        {
            // Two date shapes are accepted: the PrestaShop format and a form with up to six
            // optional fractional digits. The second parses what Stored writes.
            if (!DateTime.TryParseExact(date, [PrestaOrderDateFormat, "yyyy-MM-dd HH:mm:ss.FFFFFF"],
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed)
                || !long.TryParse(id, NumberStyles.None, CultureInfo.InvariantCulture, out long orderId)
                || orderId <= 0)
                throw Invalid();
            return new PrestaOrderPosition(parsed, orderId);
        }
        /// <summary>
        /// Marked as a validation error with status 422, so a bad checkpoint is reported as invalid
        /// input.
        /// </summary>
        internal static ApiException Invalid() => new(422, "source_extdb_presta_checkpoint",
            "Znacznik importu zamówień PrestaShop ma nieprawidłową datę lub identyfikator.") { IsValidation = true };
        const string ExactFormat = "yyyy-MM-dd HH:mm:ss.ffffff";
        const string Prefix = "presta-orders|";
    }

    internal sealed record PrestaOrder(long Profile, long ExternalId, string Reference)
    {
        /// <summary>
        /// Profile 3 and external id 42 give "PS/3/42". Invariant formatting keeps culture-specific
        /// digit grouping out of the number.
        /// </summary>
        internal string Number => FormattableString.Invariant($"PS/{Profile}/{ExternalId}");
    }
}
