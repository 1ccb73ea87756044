/*
 * Limits a Pascal hook run to a set of selected invoice ids, keeping only the ids that are all
 * digits. Matches accepts a hook only if its signature is exactly (WHERE: string; LIMIT: integer)
 * in unit functions_magazyny. ExecuteAsync then passes an id filter and the id count as those two
 * arguments. While the script runs, the argument adapter from BindArguments, Read and
 * ValidateWrite check the host call site recorded on the shared context. They rewrite or reject
 * arguments, reads and writes based on that call site and the same id list.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

internal sealed class NavigationWarehouseRepair(PascalExecutionContext context, IReadOnlyList<string> ids)
{
    private readonly PascalExecutionContext context = context;
    /// <summary>
    /// Keeps only non-empty, all-ASCII-digit ids, because they are joined into SQL IN lists
    /// unquoted; for example ["12", "a3", ""] becomes ["12"].
    /// </summary>
    private readonly IReadOnlyList<string> ids =
        ids?.Where(id => !string.IsNullOrEmpty(id) && id.All(char.IsAsciiDigit)).ToArray()!;

    /// <summary>
    /// ValidateWrite rejects any INSERT, UPDATE or DELETE whose target table is not in this list.
    /// </summary>
    internal static readonly string[] WriteTables =
    [
        "dk_faktury", "dk_dokumenty", "dk_dokumenty_pr", "dk_dokumenty_prp",
        "dk_magazyn", "dk_symbols", "dk_reports", "dk_updates"
    ];

    /// <summary>
    /// Checks the list, the hook name and the declared signature, so that ExecuteAsync's two
    /// positional arguments land on a string WHERE and an integer LIMIT; any difference returns
    /// false.
    /// </summary>
    internal static bool Matches(NavigationItem list, string hook, PascalPreparedScript source)
    {
        if (list.Table != "dk_faktury"
            || !string.Equals(hook, "odbudujDokumentyMag", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        var hooked = source.ForHooks([hook]);
        return hooked.HookSignatures.TryGetValue(hook, out var signature) &&
            string.Equals(signature.UnitName, "functions_magazyny", StringComparison.OrdinalIgnoreCase) &&
            signature.Parameters.Count == 2 &&
            signature.Parameters.All(p => !p.ByReference) &&
            string.Equals(signature.Parameters[0].Name, "WHERE", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(signature.Parameters[0].Type, "string", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(signature.Parameters[1].Name, "LIMIT", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(signature.Parameters[1].Type, "integer", StringComparison.OrdinalIgnoreCase);
    }

    internal void BindArguments()
    {
        // For calls to any routine except functions_magazyny.UtworzDokumentMagazynowyDoFaktury,
        // the arguments pass through untouched. That routine needs exactly nine arguments, and its
        // third must parse as a non-negative whole number; otherwise the call throws.
        context.SourceArgumentAdapter = static (unit, routine, args) =>
        {
            if (!string.Equals(unit, "functions_magazyny", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(routine, "UtworzDokumentMagazynowyDoFaktury", StringComparison.OrdinalIgnoreCase))
            {
                return args;
            }
            if (args.Count != 9 ||
                !long.TryParse(Convert.ToString(args[2], CultureInfo.InvariantCulture), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var correctionId) || correctionId < 0)
            {
                throw new PascalRuntimeException(new[] { new PascalDiagnostic(
                    "warehouse_repair_correction", "Niepoprawny identyfikator korekty w źródłowej odbudowie.") });
            }
            // Copies the arguments before replacing the third with a decimal, so the caller's list
            // is not changed; for example "42" becomes 42m.
            var repaired = args.ToArray();
            repaired[2] = (decimal)correctionId;
            return repaired;
        };
    }

    internal async ValueTask<string> ExecuteAsync(PascalPreparedScript source, string hook)
    {
        var executable = source.ForHooks([hook]);
        if (!executable.Analysis.IsSupported)
        {
            throw new PascalRuntimeException(executable.Analysis.Diagnostics);
        }
        // With ids ["5","7"] this passes " AND dk_faktury.id IN (5,7) " and 2m.
        var result = await executable.ExecuteAsync(hook, context,
            [" AND dk_faktury.id IN (" + string.Join(',', ids) + ") ", (decimal)ids.Count]);
        return result.Result;
    }

    /// <summary>
    /// Only the group_concat(id) select on dk_faktury issued from
    /// functions_magazyny.odbudujDokumentyMag2 is narrowed; for example "...WHERE x=1" becomes
    /// "...WHERE x=1 AND dk_faktury.id IN (5,7)". Every other query is returned unchanged.
    /// </summary>
    internal string Read(string sql)
    {
        if (context.ActiveHostCallSite is { } call &&
            string.Equals(call.UnitName, "functions_magazyny", StringComparison.OrdinalIgnoreCase) &&
            string.Equals(call.Routine, "odbudujDokumentyMag2", StringComparison.OrdinalIgnoreCase) &&
            Regex.IsMatch(sql, @"\A\s*select\s+group_concat\(id\)\s+FROM\s+dk_faktury\s+WHERE\b",
                RegexOptions.IgnoreCase))
        {
            return sql + " AND dk_faktury.id IN (" + string.Join(',', ids) + ")";
        }
        return sql;
    }

    internal void ValidateWrite(string sql)
    {
        // With no active call site, sourceUnit is null, which matches none of the allowed units,
        // so the write is rejected.
        var call = context.ActiveHostCallSite;
        var sourceUnit = call?.UnitName.ToLowerInvariant();
        var sourceWriter = sourceUnit is "functions_magazyny" or "functions_napraw" or "functions_wspolne" or
            "functions";
        // Takes the table name that follows INSERT INTO, UPDATE or DELETE FROM, with optional
        // backticks.
        var target = Regex.Match(sql, @"\A\s*(?:INSERT\s+INTO|UPDATE|DELETE\s+FROM)\s+`?(?<table>[a-z0-9_]+)`?\b", RegexOptions.IgnoreCase);
        if (!sourceWriter || !target.Success ||
            !WriteTables.Contains(target.Groups["table"].Value, StringComparer.OrdinalIgnoreCase))
        {
            throw new PascalRuntimeException([new PascalDiagnostic(
                "warehouse_repair_write_scope", "Odbudowa dokumentów nie ma adaptera dla zapisu: " + target.Groups["table"].Value,
                0, 0, call?.Routine, call?.UnitName)]);
        }
        // Writes to dk_faktury must come from odbudujDokumentyMag2 as "UPDATE dk_faktury SET
        // wystaw_dok_mag = 1 WHERE" and carry an id IN list. Each entry must be a selected id:
        // with ids [5,7], "IN (5, 9)" fails on 9, and "IN (5,)" fails on the empty entry.
        if (target.Groups["table"].Value.Equals("dk_faktury", StringComparison.OrdinalIgnoreCase))
        {
            var identifiers = Regex.Match(
                sql,
                @"\bdk_faktury\.id\s+IN\s*\((?<ids>[0-9,\s]+)\)",
                RegexOptions.IgnoreCase);
            if (call?.Routine.Equals("odbudujDokumentyMag2", StringComparison.OrdinalIgnoreCase) != true ||
                !Regex.IsMatch(
                    sql,
                    @"\A\s*UPDATE\s+dk_faktury\s+SET\s+wystaw_dok_mag\s*=\s*1\s+WHERE\b",
                    RegexOptions.IgnoreCase) ||
                !identifiers.Success ||
                identifiers.Groups["ids"].Value.Split(',').Any(id => !ids.Contains(id.Trim())))
            {
                throw new PascalRuntimeException([new PascalDiagnostic(
                    "warehouse_repair_selection", "Odbudowa nie może zmieniać niezaznaczonych faktur.")]);
            }
        }
    }
}
