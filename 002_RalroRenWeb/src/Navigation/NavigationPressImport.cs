/*
 * Enforces the limits on press-data imports run by the production list script. Bind accepts only
 * the three known hooks and requires the hook's unit and the stored hash of fr_produkcja_list.pas
 * to match. It then flags the execution context and, for the initialize hook, installs a read
 * recorder and an argument adapter. ValidateWrite checks each SQL write against the column list
 * allowed for the hook, target table and calling routine. For initialization it also accepts the
 * marker and worker-link updates, but only after every MDB table was read. ValidateSourceRows
 * checks MDB columns and ids before import.
 */
using System.CodeDom.Compiler;
using System.Data.Common;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Licensing;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

internal sealed partial class NavigationPressImport
{
    private readonly PascalExecutionContext _context;
    private readonly string _hook;
    private const string Module = "09_produkcja_realizacja";
    private const string InitializeHook = "foninitialize";
    /// <summary>
    /// Bind compares this, ignoring case, with the recorded hash of the fr_produkcja_list.pas
    /// source; any other hash blocks binding with a 409.
    /// </summary>
    private const string SourceHash = "6455A4391F980FE959F890B6B3952D1BBD45595126FD65BF025CFEE573FD9317";
    /// <summary>
    /// Tokenized once with the same Tokens(sql, true) call ValidateWrite uses, so the worker-link
    /// statement is matched token by token, ignoring case, rather than by raw text.
    /// </summary>
    private static readonly IReadOnlyList<string> LinkWorkerTokens = PascalDatabaseHost.Tokens(
        """
        UPDATE fr_pracownik SET id_dk_users=(SELECT MAX(id) FROM dk_users
        WHERE imie=fr_pracownik.imie AND nazwisko=fr_pracownik.nazwisko)
        WHERE (fr_pracownik.id_dk_users IS NULL OR id_dk_users=0)
        """, true);
    /// <summary>
    /// MDB tables that must all be recorded by PressImportRead before the initialize hook may write
    /// its marker or worker link.
    /// </summary>
    private static readonly string[] ImportTables = ["produkcja", "oee", "oee_stan_prasy"];
    /// <summary>
    /// Serves twice: as the exact INSERT column order accepted for fr_produkcja and as the MDB
    /// columns required in the produkcja source table.
    /// </summary>
    private static readonly string[] ProductionFields =
    [
        "idprodukcji", "idprasy", "idwyrobu", "idmieszanki", "idpodsypki", "idpracownika",
        "idpomocnika", "nawazka", "idzbrojenia", "nrpieca", "nrzbrojenia", "prasowanie_start",
        "prasowanie_stop", "czujniknawazki", "czujnikzaprasowania", "sterowaniereczne",
        "awariagrzania", "id_brak", "temperaturastemplamin", "temperaturastemplamax",
        "temperaturastemplasrednia", "temperaturamatrycymin", "temperaturamatrycymax",
        "temperaturamatrycysrednia", "temperaturawypychaczamin", "temperaturawypychaczamax",
        "cisnieniesrednie"
    ];
    /// <summary>
    /// Target column names; the MDB source spells the two date columns with spaces instead, as
    /// ValidateSourceRows lists them.
    /// </summary>
    private static readonly string[] OeeFields =
        ["id_wpisu", "id_prasy", "id_stanu", "poczatek_stanu", "koniec_stanu"];
    private static readonly string[] OeeStateFields =
        ["id_stanu", "nazwa_stanu", "opis", "komu_przypisywane"];
    /// <summary>
    /// Filled only through the callback Bind installs for the initialize hook and compared
    /// case-insensitively, so it stays empty for the other hooks.
    /// </summary>
    private readonly HashSet<string> _readTables;

    public NavigationPressImport(PascalExecutionContext context, string hook)
    {
        _context = context;
        _hook = hook;
        _readTables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Target tables each hook may change; any hook other than initialize and importuAktualneA
    /// falls to the OEE pair.
    /// </summary>
    internal IReadOnlyList<string> WriteTables => _hook switch
    {
        InitializeHook => ["fr_produkcja", "fr_oee", "fr_oee_stan_prasy", "fr_pracownik"],
        "importuAktualneA" => ["fr_produkcja"],
        _ => ["fr_oee", "fr_oee_stan_prasy"]
    };

    /// <summary>
    /// Requires exactly one list script and that it is fr_produkcja_list.pas in the production
    /// module; extra scripts make this false.
    /// </summary>
    internal static bool IsInitialization(NavigationItem list) =>
        IsPressList(list.Module, list.Menu, list.Name, list.Table) &&
        list.ListScripts is { Count: 1 } scripts && scripts[0] is { Module: Module, File: "fr_produkcja_list.pas" };

    internal static bool IsAction(NavigationItem list, NavigationContextAction action) =>
        IsAction(list.Module, list.Menu, list.Name, list.Table, action);

    internal static bool IsAction(string module, string menu, string item, string table,
        NavigationContextAction action) =>
        IsPressList(module, menu, item, table) && action.Handler is "importuAktualneA" or "importuAktualneOEE";

    private static bool IsPressList(string module, string menu, string item, string table) =>
        module == Module && menu == "menu1" && item == "item2" && table == "fr_produkcja";

    /// <summary>
    /// Hook name, unit signature and source hash must all match before any context state is
    /// changed. Otherwise a 409 is thrown and the context is left untouched.
    /// </summary>
    internal static NavigationPressImport Bind(PascalExecutionContext context, PascalPreparedScript source, string hook)
    {
        if (hook is not (InitializeHook or "importuAktualneA" or "importuAktualneOEE") ||
            !source.HookSignatures.TryGetValue(hook, out var signature) ||
            signature.UnitName != "frprodukcja_lista" ||
            !source.SourceHashes.Any(pair =>
                ("/" + pair.Key.Replace('\\', '/')).EndsWith(
                    "/09_produkcja_realizacja/fr_produkcja_list.pas", StringComparison.OrdinalIgnoreCase) &&
                pair.Value.Equals(SourceHash, StringComparison.OrdinalIgnoreCase)))
        {
            throw new ApiException(409, "press_import_source_changed",
                "Skrypt importu z pras zmienił się. Zapis wymaga ponownej weryfikacji źródła.");
        }
        context.PressImport = true;
        var import = new NavigationPressImport(context, hook);
        if (hook == InitializeHook)
        {
            // The lambda captures this instance, so reads made while the script runs fill the set
            // that ValidateWrite later checks.
            context.PressImportRead = table => import._readTables.Add(table);
            context.SourceArgumentAdapter = InitializeArguments;
        }
        return import;
    }

    /// <summary>
    /// Drops the suffix from the first argument for the three known import calls. For example,
    /// ("fimportOEE", ["aktualne OEE", x, y]) becomes ["aktualne", x, y]. Any other unit, routine,
    /// count or text passes through unchanged.
    /// </summary>
    private static IReadOnlyList<object> InitializeArguments(string unit, string routine,
        IReadOnlyList<object> args) =>
        unit == "frprodukcja_lista" && args.Count == 3 &&
        (routine, args[0] as string) is ("fimportProdukty", "aktualne PRODUKTY") or
        ("fimportOEE", "aktualne OEE") or
        ("fimportoee_stan_prasy", "aktualne STAN PRASY")
            ? ["aktualne", args[1], args[2]]
            : args;

    internal static async Task LockConfigurationAsync(DbConnection connection, DbTransaction transaction, CancellationToken ct)
    {
        if (!await TryLockConfigurationAsync(connection, transaction, ct))
        {
            throw new ApiException(422, "press_import_path",
                "Zapisz ścieżkę pliku MDB w konfiguracji danych z pras i zatwierdź ten sam plik w ustawieniach EXE.");
        }
    }

    /// <summary>
    /// FOR UPDATE locks the lowest-id config row whose name contains .mdb until the transaction
    /// ends. It returns false when no such row exists.
    /// </summary>
    internal static async Task<bool> TryLockConfigurationAsync(DbConnection connection,
        DbTransaction transaction, CancellationToken ct)
    {
        await using var command = DatabaseSession.Command(connection, transaction,
            "SELECT id FROM `dk_prod_config` WHERE nazwa LIKE '%.mdb%' ORDER BY id LIMIT 1 FOR UPDATE");
        return await command.ExecuteScalarAsync(ct) is not null;
    }

    internal void ValidateWrite(string sql)
    {
        var callSite = _context.ActiveHostCallSite;
        if (_hook == InitializeHook)
        {
            // Accepted without the INSERT check: the marker update, or the exact worker-link
            // statement issued from the initialize routine itself.
            if (WarehouseListWrites.UpdateMarker(_context, sql) ||
                (callSite is not null && callSite.UnitName == "frprodukcja_lista" &&
                    callSite.Routine == InitializeHook &&
                    PascalDatabaseHost.Tokens(sql, true).SequenceEqual(LinkWorkerTokens, StringComparer.OrdinalIgnoreCase)))
            {
                // A write here without all three MDB tables read raises a 422, so the marker or
                // link cannot be stored for a partial import.
                if (!ImportTables.All(_readTables.Contains))
                {
                    throw new ApiException(422, "press_import_incomplete",
                        "Nie odczytano wszystkich tabel MDB. Import i jego znacznik zostały wycofane.");
                }
                return;
            }
        }
        // A non-matching statement leaves the table and fields groups empty, so allowed stays
        // empty and the check below throws.
        var match = ParameterInsert().Match(sql);
        var table = match.Groups["table"].Value;
        callSite = _context.ActiveHostCallSite;
        // Columns are allowed only when the call comes from frprodukcja_lista and the routine fits
        // the table. For example, fimportOEE may insert into fr_oee under initialize or
        // importuAktualneOEE. Every other combination yields an empty list.
        var allowed = callSite is { UnitName: "frprodukcja_lista" } ? _hook switch
        {
            InitializeHook when table == "fr_produkcja" => callSite.Routine switch
            {
                "fimportProdukty" => ProductionFields,
                _ => []
            },
            "importuAktualneA" when table == "fr_produkcja" => callSite.Routine switch
            {
                "fimportProdukty" => ProductionFields,
                _ => []
            },
            InitializeHook or "importuAktualneOEE" when table == "fr_oee" => callSite.Routine switch
            {
                "fimportOEE" => OeeFields,
                _ => []
            },
            InitializeHook or "importuAktualneOEE" when table == "fr_oee_stan_prasy" => callSite.Routine switch
            {
                "fimportoee_stan_prasy" => OeeStateFields,
                _ => []
            },
            _ => []
        } : [];
        var fields = match.Groups["fields"].Value.Replace("`", "").Split(',');
        // Order matters: the columns must equal the allowed list exactly or with row_status
        // appended last; a subset or reordering is rejected.
        if (allowed.Length == 0 || (!fields.AsSpan().SequenceEqual(allowed) &&
            !fields.AsSpan().SequenceEqual([.. allowed, "row_status"])))
        {
            throw new ApiException(422, "press_import_write_scope",
                "Import z pras może dopisywać wyłącznie pola właściwego wariantu produkcji lub OEE. Zmiany wycofano.");
        }
    }

    internal static void ValidateSourceRows(string table, string[] columns, string[][] rows)
    {
        var required = table.ToLowerInvariant() switch
        {
            "produkcja" => ProductionFields,
            "oee" => ["id_wpisu", "id_prasy", "id_stanu", "poczatek stanu", "koniec stanu"],
            "oee_stan_prasy" => ["id_stanu", "nazwa stanu", "opis", "komu przypisywane"],
            _ => throw new ApiException(422, "press_import_table", "Tabela MDB nie należy do importu z pras.")
        };
        // Column names are matched ignoring case, and every missing name is reported in one
        // message.
        var missing = required.Except(columns, StringComparer.OrdinalIgnoreCase).ToArray();
        if (missing.Length != 0)
        {
            throw new ApiException(422, "press_import_columns",
                $"W tabeli MDB „{table}” brakuje pól: {string.Join(", ", missing)}.");
        }
        // The first required column is the id. The missing-column check guarantees it is present,
        // so the index is never -1.
        var key = Array.FindIndex(columns, field => field.Equals(required[0], StringComparison.OrdinalIgnoreCase));
        var ids = new HashSet<int>();
        // NumberStyles.None rejects signs, spaces and separators, so "-3" or " 7" fail. Zero fails
        // the positive check. A second "5" fails because the set already holds 5. An empty row set
        // passes.
        if (rows.Any(row => !int.TryParse(row[key], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var id) || id <= 0 || !ids.Add(id)))
        {
            throw new ApiException(422, "press_import_id",
                $"Tabela MDB „{table}” zawiera niepoprawny lub powtórzony identyfikator w polu „{required[0]}”.");
        }
    }

    [GeneratedRegex(
        @"\AINSERT INTO `(?<table>[a-z_]+)` \((?<fields>`[a-z_]+`(?:,`[a-z_]+`)*)\) " +
        @"VALUES \((?:@(?:v[0-9]+|b[0-9]+_[0-9]+))(?:,@(?:v[0-9]+|b[0-9]+_[0-9]+))*\)" +
        @"(?:,\(@b[0-9]+_[0-9]+(?:,@b[0-9]+_[0-9]+)*\))*\z",
                RegexOptions.CultureInvariant | RegexOptions.NonBacktracking)]
    private static partial Regex ParameterInsert();
}
