/*
 * Turns an invoice snapshot, made of string dictionaries, line records and VAT totals, into a
 * single "data" XML tree for printing. LegacyInvoiceSnapshotBuilder.Build first checks the
 * required VAT totals. It then emits the company, print option, header and misc sections, the
 * numbered positions with the VAT summary, and finally the extra root nodes, refusing name clashes
 * along the way. A separate static helper derives the reverse-charge annotation value from three
 * integer header fields.
 */
using System.Globalization;
using System.Xml.Linq;

namespace RalroRen.Web.Printing;

public static class LegacyInvoiceReverseChargeSnapshot
{
    /// <summary>
    /// Matches stawka_vat values that start with np/NP, RC or OO, or that contain a hyphen
    /// anywhere.
    /// </summary>
    public const string SourcePositionPredicate =
        "(stawka_vat LIKE 'np%' OR stawka_vat LIKE 'NP%' OR stawka_vat LIKE '%-%' OR stawka_vat LIKE 'RC%' OR stawka_vat LIKE 'OO%')";

    /// <summary>
    /// All three keys must parse as integers before the suppress flag is read, so a missing key
    /// throws even when printing is suppressed. For example, odwrotne_obciazenie=42 with
    /// nabywcavat=0 and nie_drukuj_odob=0 gives "42", nabywcavat=1 gives "1", and any nonzero
    /// nie_drukuj_odob gives null.
    /// </summary>
    public static string? VisibleValue(IReadOnlyDictionary<string, string> header)
    {
        var sourceMax = RequiredInteger(header, "odwrotne_obciazenie");
        if (sourceMax < 0) throw Invalid("Nieprawidłowy źródłowy wynik MAX(id) dla odwrotnego obciążenia.");
        var nabywca = RequiredInteger(header, "nabywcavat");
        var doNotPrint = RequiredInteger(header, "nie_drukuj_odob");
        if (doNotPrint != 0) return null;
        return nabywca == 1 ? "1" : sourceMax.ToString(CultureInfo.InvariantCulture);
    }

    private static long RequiredInteger(IReadOnlyDictionary<string, string> values, string key)
    {
        // The key lookup ignores case and takes the first match in enumeration order. An absent
        // key yields a null value, which fails the parse below and throws.
        var value = values.FirstOrDefault(pair => pair.Key.Equals(key, StringComparison.OrdinalIgnoreCase)).Value;
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            throw Invalid($"Brak poprawnego, jawnego snapshotu '{key}' dla źródłowej adnotacji VAT.");
        return number;
    }

    private static LegacyStandardInvoiceException Invalid(string message)
        => new("ReverseChargeSnapshot", message);
}

public sealed record LegacyInvoiceLineSnapshot(IReadOnlyDictionary<string, string> Values)
{
    /// <summary>
    /// Each of these nodes is copied into the line's row, and it must not share a name with any
    /// field already in that row.
    /// </summary>
    public IReadOnlyList<XElement> RelatedNodes { get; init; } = Array.Empty<XElement>();
}

public sealed record LegacyInvoiceVatSnapshot(
    IReadOnlyDictionary<string, string> Totals,
    IReadOnlyList<IReadOnlyDictionary<string, string>> Groups);

public sealed record LegacyInvoiceSnapshot
{
    public required IReadOnlyDictionary<string, string> Header { get; init; }
    public required IReadOnlyDictionary<string, string> Company { get; init; }
    public required IReadOnlyDictionary<string, string> PrintOptions { get; init; }
    public required IReadOnlyDictionary<string, string> Miscellaneous { get; init; }
    public required IReadOnlyDictionary<string, string> RootValues { get; init; }
    public required IReadOnlyList<LegacyInvoiceLineSnapshot> Lines { get; init; }
    public required LegacyInvoiceVatSnapshot Vat { get; init; }
    public string? AmountDiscount { get; init; }
    public IReadOnlyList<XElement> AdditionalRootNodes { get; init; } = Array.Empty<XElement>();
    public IReadOnlyList<XElement> AdditionalMiscellaneousNodes { get; init; } = Array.Empty<XElement>();
}

public sealed class LegacyInvoiceSnapshotBuilder
{
    public XElement Build(LegacyInvoiceSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Key presence is checked case-insensitively, and only presence matters, so an empty value
        // still passes.
        foreach (var name in new[] { "netto", "brutto", "vat" })
            if (!snapshot.Vat.Totals.Keys.Any(key => key.Equals(name, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"An authoritative invoice VAT total '{name}' is required.", nameof(snapshot));

        var root = new XElement(
            "data",
            new XElement("firma", LegacyTemplateContext.RecordValues(snapshot.Company, "row")),
            new XElement("dk_wydruk_opc", LegacyTemplateContext.RecordValues(snapshot.PrintOptions, "row")),
            new XElement("rekord", LegacyTemplateContext.RecordValues(snapshot.Header, "row")),
            new XElement("rozne", LegacyTemplateContext.RecordValues(snapshot.Miscellaneous, "row").Elements()));
        // These nodes are copied in without a duplicate check, unlike the root additions.
        foreach (var additional in snapshot.AdditionalMiscellaneousNodes) root.Element("rozne")!.Add(new XElement(additional));

        var positions = new XElement("pozycje");
        for (var index = 0; index < snapshot.Lines.Count; index++)
        {
            var line = snapshot.Lines[index];
            var row = LegacyTemplateContext.RecordValues(line.Values, "row");
            foreach (var related in line.RelatedNodes) AddUnique(row, related);
            // lp is one-based, so index 0 becomes lp="1".
            positions.Add(new XElement("pozycja", new XAttribute("lp", (index + 1).ToString(CultureInfo.InvariantCulture)), row));
        }
        var sum = Attributes("suma_s", snapshot.Vat.Totals);
        foreach (var group in snapshot.Vat.Groups) sum.Add(Attributes("poz", group));
        var list = new XElement("lista", positions);
        // When present, rabat_kwotowy sits between pozycje and suma_s.
        if (snapshot.AmountDiscount is not null) list.Add(new XElement("rabat_kwotowy", snapshot.AmountDiscount));
        list.Add(sum);
        root.Add(list);

        // AddUnique rejects root values that reuse an existing child name such as firma or lista.
        foreach (var child in LegacyTemplateContext.RecordValues(snapshot.RootValues, "row").Elements()) AddUnique(root, child);
        foreach (var additional in snapshot.AdditionalRootNodes) AddUnique(root, additional);
        return root;
    }

    /// <summary>
    /// Keys are lowercased before validation, so "Netto" and "netto" collide and throw.
    /// VerifyNCName throws on names that are not valid XML, and null values become empty
    /// attributes.
    /// </summary>
    private static XElement Attributes(string name, IReadOnlyDictionary<string, string> values)
    {
        var element = new XElement(name);
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var pair in values)
        {
            var key = pair.Key.ToLowerInvariant();
            System.Xml.XmlConvert.VerifyNCName(key);
            if (!names.Add(key)) throw new ArgumentException($"Duplicate legacy XML attribute '{key}'.");
            element.Add(new XAttribute(key, pair.Value ?? ""));
        }
        return element;
    }

    private static void AddUnique(XElement parent, XElement node)
    {
        // Name comparison ignores case, and the node is copied so the caller's element is never
        // reparented.
        if (parent.Elements().Any(existing => existing.Name.LocalName.Equals(node.Name.LocalName, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException($"Ambiguous duplicate snapshot path '{parent.Name.LocalName}.{node.Name.LocalName}'.");
        parent.Add(new XElement(node));
    }
}
