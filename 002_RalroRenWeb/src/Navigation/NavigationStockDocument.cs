/*
 * Restricts the SQL writes made while a Pascal hook issues a stock document to the child rows of
 * one draft. Resolve or ResolveChild picks a Contract from the native calls the hook makes. Bind
 * publishes the draft id and child table name to the execution context. ValidateWrite then checks
 * each statement against the active host call site and admits only contract inserts and a few
 * narrow cleanup and update forms.
 */
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Forms;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Navigation;

internal sealed class NavigationStockDocument(
    PascalExecutionContext context,
    DbConnection connection,
    DbTransaction transaction,
    NavigationStockDocument.Contract contract,
    long? relationId = null)
{
    private readonly PascalExecutionContext context = context;
    private readonly DbConnection connection = connection; private readonly DbTransaction transaction = transaction;
    private readonly Contract contract = contract;
    /// <summary>
    /// New drafts get a random id from -2147483646 to -1000001, because the upper bound of GetInt32
    /// is exclusive. A resumed id must lie in the same negative band, or construction throws.
    /// </summary>
    internal readonly long RelationId = relationId is null
        ? -RandomNumberGenerator.GetInt32(1_000_001, int.MaxValue)
        : relationId is < -1_000_000L and >= -2147483647L ? relationId.Value
        : throw SourceDocumentDraft.Failure("Niepoprawny identyfikator wznowionego szkicu.");
    internal const string InvoiceRoutineShape = "6891CA206AC44C51203C4C8851C55FB7581396825E332168B05F0447D4A1EBA8";
    internal string ParentTable => contract.Table;
    internal string ChildTable => contract.Table + "_pr";
    internal string Variant => OpenedVariant ?? contract.Variant;
    internal string OpenedVariant { get; set; }

    internal void BindOpenVariant(string variant)
    {
        // An empty variant falls back to the contract's variant. Either way, the variant must pass
        // identifier validation before it overrides Variant.
        variant = variant.Length == 0 ? contract.Variant : variant;
        if (!FormCatalog.ValidIdentifier(variant))
            throw SourceDocumentDraft.Failure("Niepoprawny wariant formularza szkicu.");
        OpenedVariant = variant;
    }

    internal Contract SourceContract => contract;
    internal bool Opened { get; set; }

    internal static Contract Resolve(PascalPreparedScript source, string hook)
    {
        Contract[] accepted =
        [
            new("dk_dokumenty", "FncWystawDokumentM"),
            new("dk_zamowienia", "FncWystawZamowienie"),
            new("dk_oferty", "WystawOferte", "wychodzaca"),
            new("dk_faktury", "fWystawFakture", "idsprzedazowa")
        ];
        var calls = source.InspectNativeCalls([hook]);
        var matched = accepted.Where(contract => calls.Any(call =>
            call.UnitName.Equals(contract.Unit, StringComparison.OrdinalIgnoreCase) &&
            call.Routine.Equals(contract.Routine, StringComparison.OrdinalIgnoreCase))).ToArray();
        // Zero matches, or more than one, return null instead of picking a contract.
        if (matched.Length != 1) return null;
        // The invoice routine is accepted only while its shape equals the stored constant. Any
        // other shape stops with a 422 before anything is written.
        if (matched[0].Table == "dk_faktury" && source.RoutineShape(matched[0].Routine) != InvoiceRoutineShape)
            throw new ApiException(422, "stock_invoice_source_changed",
                "Zmieniła się źródłowa funkcja fWystawFakture. Adapter wystawiania faktury wymaga ponownego " +
                "sprawdzenia; nie zapisano dokumentu.");
        return matched[0];
    }

    internal static Contract ResolveChild(PascalPreparedScript source, string hook, string table)
    {
        // Only the dk_magazyn_rec table, with a hook that calls show_table_sklad.WystawZamowienie,
        // maps to an order contract in that unit.
        return table == "dk_magazyn_rec" && source.InspectNativeCalls([hook]).Any(call =>
            call.UnitName.Equals("show_table_sklad", StringComparison.OrdinalIgnoreCase) &&
            call.Routine.Equals("WystawZamowienie", StringComparison.OrdinalIgnoreCase))
            ? new Contract("dk_zamowienia", "WystawZamowienie", "default", "show_table_sklad")
            : null;
    }

    internal bool ReviewedCleanupOpen(PascalHostCallSite site) =>
        ParentTable == "dk_faktury" &&
        site.UnitName.Equals("indexmaterialow_fnc", StringComparison.OrdinalIgnoreCase) &&
        site.Routine.Equals(contract.Routine, StringComparison.OrdinalIgnoreCase);

    internal void Bind()
    {
        context.DraftRelationId = RelationId;
        context.HostValues["document-draft:table"] = ChildTable;
    }

    internal void ValidateWrite(string sql)
    {
        var site = context.ActiveHostCallSite;
        // Reads the leading operation and table name; backticks are optional. For example, "INSERT
        // INTO `dk_oferty_pr` (" yields op "INSERT INTO" and table "dk_oferty_pr". The 100 ms
        // timeout bounds matching on long SQL.
        var match = Regex.Match(sql,
            @"\A\s*(?<op>INSERT\s+INTO|UPDATE|DELETE\s+FROM)\s+`?(?<table>[a-z0-9_]+)`?(?=\s|\()",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
        // Refuses a write after opening, a write outside a host call, an unparsed statement, or a
        // write to any table other than the child table. The table comparison is case-sensitive.
        if (Opened || site is null || !match.Success || match.Groups["table"].Value != ChildTable)
            throw Denied();
        // DelBuffersLogin may delete only through this exact statement, which is bound to this
        // draft's relation id.
        if (site.UnitName.Equals("indexmaterialow_fnc", StringComparison.OrdinalIgnoreCase) &&
            site.Routine.Equals("DelBuffersLogin", StringComparison.OrdinalIgnoreCase) &&
            Regex.IsMatch(sql, @"\A\s*DELETE FROM " + ChildTable +
                               @" WHERE id_dokumentu\s*=\s*" + RelationId + @"\s+AND id_dokumentu\s*=\s*" +
                               RelationId + @"\s*\z", RegexOptions.IgnoreCase))
            return;
        // The contract routine may insert child rows but may not update or delete them.
        if (site.UnitName.Equals(contract.Unit, StringComparison.OrdinalIgnoreCase) &&
            site.Routine.Equals(contract.Routine, StringComparison.OrdinalIgnoreCase) &&
            match.Groups["op"].Value.StartsWith("INSERT", StringComparison.OrdinalIgnoreCase))
            return;
        // fgeneruj_dec may update a dk_dokumenty_pr row only when the statement ends with that
        // row's id. That row must also belong to this draft.
        if (ChildTable == "dk_dokumenty_pr" &&
            site.UnitName.Equals("functions_napraw", StringComparison.OrdinalIgnoreCase) &&
            site.Routine.Equals("fgeneruj_dec", StringComparison.OrdinalIgnoreCase) &&
            match.Groups["op"].Value.Equals("UPDATE", StringComparison.OrdinalIgnoreCase) &&
            Regex.Match(sql, @"\bAND\s+dk_dokumenty_pr\.id\s*=\s*(?<id>[0-9]+)\s*\z",
                RegexOptions.IgnoreCase) is { Success: true } keyMatch)
        {
            using var owner = DatabaseSession.Command(connection, transaction,
                "SELECT id FROM dk_dokumenty_pr WHERE id=@id AND id_dokumentu=@draft");
            BusinessDb.AddWithValue(owner.Parameters, "@id", keyMatch.Groups["id"].Value);
            BusinessDb.AddWithValue(owner.Parameters, "@draft", RelationId);
            // A null scalar means the row is not in this draft, so control falls through to the
            // denial.
            if (owner.ExecuteScalar() is not null) return;
        }
        throw Denied();
    }

    private static ApiException Denied() => new(422, "stock_document_write_scope",
        "Wystawianie dokumentu nie zezwala na zapis poza pozycjami bieżącego szkicu.");

    /// <summary>
    /// Unit and Variant defaults cover the contracts in Resolve that omit them.
    /// </summary>
    internal sealed record Contract(
        string Table,
        string Routine,
        string Variant = "default",
        string Unit = "indexmaterialow_fnc");
}
