/*
 * Builds the starting dictionary rows for a new database from fixed, built-in copies of the
 * `<oncreate>` blocks that the system and invoice module configs are expected to contain. For each
 * built-in contract, the code checks the matching config table and its schema definition, then
 * turns the chosen `<query>` elements into table/column/value rows. A caller compiles the rows
 * with `Load`, `LoadSelected` or `Compile`. It can check an existing database with
 * `ValidateExistingSchema` and writes the rows with `InsertAsync` inside its own transaction. Any
 * mismatch stops compilation with a 422 error, so no part of an unmatched block is used.
 */
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RalroRen.Web.Database.Providers;
using RalroRen.Web.Schema;

namespace RalroRen.Web.Database;

public static class FirstRunSourceDefaults
{
    /// <summary>
    /// Expected config content, compiled in array order, so rows come out and are inserted in this
    /// order. `OnCreate` must equal the config's block after canonicalisation. A non-null last
    /// argument keeps only the query with that name, so just the PLN currency row and the
    /// `faktura_std` symbol row are taken from their blocks.
    /// </summary>
    private static readonly Contract[] Contracts =
    [
        new("00_system", "dk_waluty", null, "", "<oncreate name=\"o1\">\n  <query type=\"add\" kurs=\"1\" nazwa=\"PLN\" name=\"query1\" />\n  <query type=\"add\" kurs=\"1\" nazwa=\"EUR\" name=\"query2\" />\n  <query type=\"add\" kurs=\"1\" nazwa=\"USD\" name=\"query3\" />\n  <query type=\"add\" kurs=\"1\" nazwa=\"NOK\" name=\"query4\" />\n  <query type=\"add\" kurs=\"1\" nazwa=\"GBP\" name=\"query5\" />\n  <query type=\"add\" kurs=\"1\" nazwa=\"RUB\" name=\"query6\" />\n  <query type=\"add\" kurs=\"1\" nazwa=\"CHF\" name=\"query7\" />\n  <query type=\"add\" kurs=\"1\" nazwa=\"CZK\" name=\"query8\" />\n</oncreate>", "query1"),
        new("00_system", "dk_company", null, "", "<oncreate name=\"create\">\n  <query name=\"query1\" type=\"add\" nazwa=\"Moja firma\" kraj=\"Polska\" k_kraj=\"Polska\" typ_kolejki=\"0\" waluta=\"PLN\" typ_obliczen_zakup=\"0\" typ_obliczen_sprzedaz=\"1\" />\n</oncreate>"),
        new("04_faktury", "dk_faktury", "idsprzedazowa", "", "<oncreate name=\"o1\">\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_std\" typ=\"2\" caption=\"Faktura\" format=\"#L#/#M#/#Y#\" name=\"query1\" cid=\"cid_faktura\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_wew\" typ=\"2\" caption=\"Faktura wewnętrzna\" format=\"#L#/#M#/#Y#/WW\" name=\"query2\" cid=\"cid_faktura_wewnetrzna\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_prf\" typ=\"2\" caption=\"Dokument proforma\" format=\"#L#/#M#/#Y#/PRO\" name=\"query3\" cid=\"cid_dokument_proforma\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_eks\" typ=\"2\" caption=\"Faktura eksport\" format=\"#L#/#M#/#Y#/EK\" name=\"query4\" cid=\"cid_faktura_eksport\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_mar\" typ=\"2\" caption=\"Faktura marża\" format=\"#L#/#M#/#Y#/M\" name=\"query5\" cid=\"cid_faktura_marza\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_rr\" typ=\"2\" caption=\"Faktura RR\" format=\"#L#/#M#/#Y#/RR\" name=\"query6\" cid=\"cid_faktura_rr\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_pr\" typ=\"2\" caption=\"Paragon\" format=\"#L#/#M#/#Y#/PR\" name=\"query7\" cid=\"cid_paragon\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_rch\" typ=\"2\" caption=\"Faktura bez VAT (Rachunek)\" format=\"#L#/#M#/#Y#/R\" name=\"query8\" cid=\"cid_faktura_bez_vat_rachunek\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_zak\" typ=\"2\" caption=\"Faktury zakupu\" format=\"\" name=\"query9\" cid=\"cid_faktury_zakupu\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_kor\" typ=\"2\" caption=\"Faktury korekty\" format=\"#L#/#M#/#Y#/KOR\" name=\"query10\" cid=\"cid_faktury_korekty\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_zal\" typ=\"2\" caption=\"Faktur zaliczka\" format=\"#L#/#M#/#Y#/ZAL\" name=\"query11\" cid=\"cid_faktur_zaliczka\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_wal\" typ=\"2\" caption=\"Faktury walutowe\" format=\"#L#/#M#/#Y#/WAL\" name=\"query12\" cid=\"cid_faktury_walutowe\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_wal_zal\" typ=\"2\" caption=\"Faktury walutowe - zaliczkowe\" format=\"#L#/#M#/#Y#/WAL/ZAL\" name=\"query13\" cid=\"cid_faktury_walutowe_zaliczkowe\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_wnt\" typ=\"2\" caption=\"Faktura WNT\" format=\"#L#/#M#/#Y#/WNT\" name=\"query14\" cid=\"cid_faktura_wnt\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_wdt\" typ=\"2\" caption=\"Faktura WDT\" format=\"#L#/#M#/#Y#/WDT\" name=\"query15\" cid=\"cid_faktura_wdt\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_oss\" typ=\"2\" caption=\"Faktura OSS\" format=\"#L#/#M#/#Y#/OSS\" name=\"query16\" cid=\"cid_faktura_oss\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_notaob\" typ=\"2\" caption=\"Nota obciążeniowa\" format=\"#L#/#M#/#Y#/NO\" name=\"query17\" cid=\"cid_nota_obciazeniowa\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_eks_usl_notue\" typ=\"2\" caption=\"Faktura eksport usług poza UE\" format=\"#L#/#M#/#Y#/EKU\" name=\"query19\" cid=\"cid_faktura_eksport_uslug_poza_ue\" />\n  <query type=\"add\" table=\"dk_symbols\" nazwa=\"faktura_eks_usl_ue\" typ=\"2\" caption=\"Faktura eksport usług do UE\" format=\"#L#/#M#/#Y#/EKU-UE\" name=\"query18\" cid=\"cid_faktura_eksport_uslug_do_ue\" />\n</oncreate>", "query1"),
        new("00_system", "dk_stawki_vat", null, "", "<oncreate name=\"o1\" unique_field=\"idstawki\">\n  <query type=\"add\" table=\"dk_stawki_vat\" idstawki=\"VAT_A\" nazwa=\"23\" name=\"query1\" />\n  <query type=\"add\" table=\"dk_stawki_vat\" idstawki=\"VAT_B\" nazwa=\"8\" name=\"query2\" />\n  <query type=\"add\" table=\"dk_stawki_vat\" idstawki=\"VAT_C\" nazwa=\"5\" name=\"query3\" />\n  <query type=\"add\" table=\"dk_stawki_vat\" idstawki=\"VAT_D\" nazwa=\"0\" name=\"query4\" />\n  <query type=\"add\" table=\"dk_stawki_vat\" idstawki=\"VAT_E\" nazwa=\"zw\" name=\"query6\" />\n  <query type=\"add\" table=\"dk_stawki_vat\" idstawki=\"VAT_G\" nazwa=\"np\" name=\"query7\" />\n  <query type=\"add\" table=\"dk_stawki_vat\" idstawki=\"VAT_G\" nazwa=\"oo\" name=\"query13\" />\n  <query type=\"add\" table=\"dk_stawki_vat\" idstawki=\"VAT_G\" nazwa=\"\" name=\"query14\" />\n</oncreate>"),
        new("00_system", "dk_forma_platnosci", null, "iftablenotexists=dk_forma_platnosci", "<oncreate name=\"o1\">\n  <query type=\"add\" nazwa=\"Gotówka\" idposnet=\"0\" szybka_sprzedaz=\"1\" domyslna=\"1\" name=\"query1\" />\n  <query type=\"add\" nazwa=\"Karta\" idposnet=\"1\" szybka_sprzedaz=\"1\" name=\"query2\" />\n  <query type=\"add\" nazwa=\"Czek\" idposnet=\"2\" szybka_sprzedaz=\"1\" name=\"query3\" />\n  <query type=\"add\" nazwa=\"Bon/voucher\" idposnet=\"3\" szybka_sprzedaz=\"1\" name=\"query4\" />\n  <query type=\"add\" nazwa=\"Kredyt\" idposnet=\"4\" szybka_sprzedaz=\"1\" name=\"query5\" />\n  <query type=\"add\" nazwa=\"Przelew\" idposnet=\"5\" szybka_sprzedaz=\"1\" name=\"query6\" />\n  <query type=\"add\" nazwa=\"Płatność online\" idposnet=\"1\" szybka_sprzedaz=\"1\" name=\"query8\" />\n  <query type=\"add\" nazwa=\"Za pobraniem\" idposnet=\"0\" szybka_sprzedaz=\"0\" name=\"query9\" />\n  <query type=\"add\" nazwa=\"Barter\" idposnet=\"7\" szybka_sprzedaz=\"0\" name=\"query10\" />\n  <query type=\"add\" nazwa=\"Kompensata\" idposnet=\"7\" szybka_sprzedaz=\"0\" name=\"query11\" />\n  <query type=\"add\" nazwa=\"Inne\" idposnet=\"7\" szybka_sprzedaz=\"0\" name=\"query12\" />\n</oncreate>"),
        new("00_system", "dk_termin_platnosci", null, "iftablenotexists=dk_termin_platnosci", "<oncreate name=\"o1\">\n  <query type=\"add\" nazwa=\"Zapłacona\" name=\"query1\" />\n  <query type=\"add\" nazwa=\"1 dzień\" name=\"query2\" />\n  <query type=\"add\" nazwa=\"2 dni\" name=\"query3\" />\n  <query type=\"add\" nazwa=\"3 dni\" name=\"query4\" />\n  <query type=\"add\" nazwa=\"5 dni\" name=\"query5\" />\n  <query type=\"add\" nazwa=\"7 dni\" name=\"query6\" />\n  <query type=\"add\" nazwa=\"14 dni\" name=\"query7\" />\n  <query type=\"add\" nazwa=\"21 dni\" name=\"query8\" />\n  <query type=\"add\" nazwa=\"28 dni\" name=\"query9\" />\n  <query type=\"add\" nazwa=\"30 dni\" name=\"query10\" />\n  <query type=\"add\" nazwa=\"31 dni\" name=\"query11\" />\n  <query type=\"add\" nazwa=\"45 dni\" name=\"query12\" />\n  <query type=\"add\" nazwa=\"60 dni\" name=\"query13\" />\n  <query type=\"add\" nazwa=\"90 dni\" name=\"query14\" />\n</oncreate>"),
        new("00_system", "dk_jednostki", null, "", "<oncreate name=\"o1\">\n  <query type=\"add\" nazwa=\"\" domyslne=\"1\" typ=\"0\" name=\"query1\" />\n  <query type=\"add\" nazwa=\"szt\" typ=\"0\" name=\"query2\" />\n  <query type=\"add\" nazwa=\"kg\" typ=\"0\" name=\"query3\" />\n  <query type=\"add\" nazwa=\"opak\" typ=\"0\" name=\"query4\" />\n  <query type=\"add\" nazwa=\"kpl\" typ=\"0\" name=\"query5\" />\n  <query type=\"add\" nazwa=\"mb\" typ=\"0\" name=\"query6\" />\n  <query type=\"add\" nazwa=\"m\" typ=\"0\" name=\"query7\" />\n  <query type=\"add\" nazwa=\"km\" typ=\"0\" name=\"query8\" />\n  <query type=\"add\" nazwa=\"m2\" typ=\"0\" name=\"query9\" />\n  <query type=\"add\" nazwa=\"m3\" typ=\"0\" name=\"query10\" />\n  <query type=\"add\" nazwa=\"tona\" typ=\"0\" name=\"query11\" />\n  <query type=\"add\" nazwa=\"godz.\" typ=\"1\" name=\"query12\" />\n  <query type=\"add\" nazwa=\"litr\" typ=\"0\" name=\"query13\" />\n  <query type=\"add\" nazwa=\"usługa\" typ=\"1\" name=\"query14\" />\n  <query type=\"add\" nazwa=\"r-g\" typ=\"0\" name=\"query15\" />\n  <query type=\"add\" nazwa=\"r-d\" typ=\"0\" name=\"query16\" />\n  <query type=\"add\" nazwa=\"r-m\" typ=\"0\" name=\"query17\" />\n</oncreate>")
    ];

    /// <summary>
    /// `Variant` must equal the table's `idname` attribute, and null means the attribute must be
    /// absent. `Conditions` is the expected `if*` attribute string built in `CompileCore`, where an
    /// empty string means the table has none.
    /// </summary>
    private sealed record Contract(string Module, string OwnerTable, string? Variant, string Conditions, string OnCreate, string? SelectedQuery = null);

    /// <summary>
    /// Applies every contract, so both module configs must be present and match; nothing is
    /// filtered by module.
    /// </summary>
    public static IReadOnlyList<FirstRunSourceRow> Load(Forms.FormCatalog catalog, IReadOnlyList<SchemaDefinition> definitions) =>
        Compile(catalog.ReadConfig("00_system"), catalog.ReadConfig("04_faktury"), definitions);
    public static IReadOnlyList<FirstRunSourceRow> LoadSelected(Forms.FormCatalog catalog, IReadOnlyList<SchemaDefinition> definitions)
    {
        // The modules to include come from the schema definitions being applied, not from the
        // configs.
        var selectedModules = definitions.Select(definition => definition.Module).ToHashSet(StringComparer.Ordinal);
        // When the invoice module is not selected, an empty `<module>` document stands in for its
        // config. Its contracts are skipped in `CompileCore`, so that document is never searched.
        return CompileCore(catalog.ReadConfig("00_system"),
            selectedModules.Contains("04_faktury") ? catalog.ReadConfig("04_faktury") : new(new XElement("module")),
            definitions, selectedModules);
    }
    public static IReadOnlyList<FirstRunSourceRow> Compile(XDocument system, XDocument invoice, IReadOnlyList<SchemaDefinition> definitions) => CompileCore(system, invoice, definitions, null);
    /// <summary>
    /// `selectedModules` set to null means no filter. Each contract goes through these checks in
    /// order: find exactly one config table, compare its conditions and block, pick queries, and
    /// check every target table and column.
    /// </summary>
    private static IReadOnlyList<FirstRunSourceRow> CompileCore(XDocument system, XDocument invoice, IReadOnlyList<SchemaDefinition> definitions,
        IReadOnlySet<string>? selectedModules)
    {
        var rows = new List<FirstRunSourceRow>();
        // Tables from all definitions are flattened, so one query can target a table defined by
        // another module.
        var tables = definitions.SelectMany(definition => definition.Tables).ToArray();
        foreach (var contract in Contracts)
        {
            if (selectedModules is not null && !selectedModules.Contains(contract.Module)) continue;
            // Only the two modules used by `Contracts` exist, so any non-system contract reads the
            // invoice config.
            var document = contract.Module == "00_system" ? system : invoice;
            // `idname` is compared through a string cast, which gives null when the attribute is
            // missing. For example, a `dk_faktury` table without `idname="idsprzedazowa"` gives no
            // match.
            var matches = document.Descendants("tables").Elements("table").Where(table =>
                (string?)table.Attribute("name") == contract.OwnerTable && (string?)table.Attribute("idname") == contract.Variant).ToArray();
            // Zero matches and duplicate matches are both rejected, so the block that is used
            // can't be ambiguous.
            if (matches.Length != 1) throw Rejected(contract.OwnerTable);
            var table = matches[0];
            // Builds a sorted `name=value` list of the table's attributes whose names start with
            // "if" in any case. For `dk_forma_platnosci` this must be exactly
            // `iftablenotexists=dk_forma_platnosci`; an extra or missing `if*` attribute changes
            // the string and rejects the table.
            var conditions = string.Join(';', table.Attributes().Where(attribute => attribute.Name.LocalName.StartsWith(
                "if", StringComparison.OrdinalIgnoreCase)).OrderBy(attribute => attribute.Name.LocalName, StringComparer.Ordinal)
                .Select(attribute => attribute.Name + "=" + attribute.Value));
            // A table marked `maintable="virtual"` is rejected even when its conditions match.
            if (conditions != contract.Conditions || table.Attribute("maintable")?.Value == "virtual") throw Rejected(contract.OwnerTable);
            var queries = table.Elements("oncreate").ToArray();
            // Exactly one `<oncreate>` element is allowed, and it must equal the contract after
            // both sides are canonicalised. Attribute order, comments and indentation may differ.
            // Any changed value, query or element order may not.
            if (queries.Length != 1 || !XNode.DeepEquals(Canonical(queries[0]), Canonical(XElement.Parse(contract.OnCreate)))) throw Rejected(contract.OwnerTable);
            // Queries are taken from the config element, not the contract, but the two were just
            // shown to be equal.
            var selectedQueries = queries[0].Elements("query").Where(query => contract.SelectedQuery is null ||
                (string?)query.Attribute("name") == contract.SelectedQuery).ToArray();
            // A unique_field on the block keeps only the first query for each value of that field.
            var uniqueField = (string?)queries[0].Attribute("unique_field");
            // In the VAT contract, `unique_field` is `idstawki`. `query7`, `query13` and `query14`
            // all carry `VAT_G`, so only `query7` survives and six rows are produced from eight
            // queries.
            if (uniqueField is not null) selectedQueries = selectedQueries.DistinctBy(query => (string?)query.Attribute(uniqueField)).ToArray();
            // A `SelectedQuery` name that matches nothing leaves an empty set, which is rejected
            // rather than producing no rows.
            if (selectedQueries.Length == 0) throw Rejected(contract.OwnerTable);
            foreach (var element in selectedQueries)
            {
                // All `dk_faktury` queries name `table="dk_symbols"`, so their rows target
                // `dk_symbols`; queries without a `table` attribute use the owner table.
                var target = (string?)element.Attribute("table") ?? contract.OwnerTable;
                var physical = tables.Where(table => table.Name == target).ToArray();
                // Each target must be defined exactly once, with `id` as primary key and exactly
                // one DATETIME `add_time` column, because `InsertAsync` always writes `add_time`.
                if (physical.Length != 1 || physical[0].PrimaryKey != "id" ||
                    physical[0].Columns.Count(column => column.Name == "add_time" && column.SqlType == "DATETIME") != 1) throw Rejected(target);
                // Symbol rows also require `ostatni` and `idm` to be INT columns with default 0,
                // since the queries do not set them.
                if (target == "dk_symbols" && new[] { "ostatni", "idm" }.Any(name =>
                    physical[0].Columns.Count(column => column.Name == name && column.SqlType == "INT" && column.DefaultSql == "0") != 1)) throw Rejected(target);
                // These attributes control the query and are not stored. The rest become column
                // values, so the first currency query gives `{kurs: "1", nazwa: "PLN"}`.
                var values = element.Attributes().Where(attribute => attribute.Name.LocalName is not
                    ("query" or "table" or "cid" or "t_id" or "type" or "h_id" or "name")).ToDictionary(
                    attribute => attribute.Name.LocalName, attribute => attribute.Value, StringComparer.Ordinal);
                // Each key must pass `FormCatalog.ValidIdentifier`, must not be `id`, and must
                // name exactly one non-key column of the target table. These keys later become
                // column names in the INSERT text.
                if (values.Count == 0 || values.Any(pair => !Forms.FormCatalog.ValidIdentifier(pair.Key) || pair.Key == "id" ||
                    physical[0].Columns.Count(column => column.Name == pair.Key && !column.IsPrimaryKey) != 1)) throw Rejected(target);
                // The dictionary is wrapped read-only so callers cannot change compiled values.
                rows.Add(new(target, new System.Collections.ObjectModel.ReadOnlyDictionary<string, string>(values)));
            }
        }
        return rows.AsReadOnly();
    }
    /// <summary>
    /// Works inside the caller's connection and transaction and neither commits nor rolls back; a
    /// thrown exception leaves that to the caller.
    /// </summary>
    internal static async Task InsertAsync(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction,
        IReadOnlyList<FirstRunSourceRow> rows, CancellationToken ct)
    {
        foreach (var row in rows)
        {
            var fields = row.Values.Keys.ToArray();
            // Column names come from keys already checked against the schema in `CompileCore` and
            // are backtick-quoted. Values go through parameters `@v0`, `@v1` and so on, in the
            // same order.
            var names = string.Join(',', fields.Select(field => "`" + field + "`"));
            var parameters = string.Join(',', fields.Select((_, index) => "@v" + index));
            await using var command = DatabaseSession.Command(connection, transaction, "INSERT INTO `" + row.Table + "` (" + names + ",`add_time`) VALUES (" + parameters + ",@created)");
            for (var index = 0; index < fields.Length; index++) BusinessDb.AddWithValue(command.Parameters, "@v" + index, row.Values[fields[index]]);
            // `add_time` is filled with local time for every row.
            BusinessDb.AddWithValue(command.Parameters, "@created", DateTime.Now);
            // Each statement must report exactly one affected row; any other count rejects the
            // whole batch.
            if (await command.ExecuteNonQueryAsync(ct) != 1) throw Rejected(row.Table);
            // The company row must receive generated id 1, otherwise a 409 error is raised.
            if (row.Table == "dk_company" && BusinessDb.InsertedId(command) != 1L) throw new ApiException(
                409, "invoice_dictionary_company_identity", "Baza nie przydzieliła źródłowego identyfikatora firmy. Wpisy słowników nie zostały zatwierdzone.");
        }
    }
    /// <summary>
    /// Checks the live database against the definitions for each table the rows will write to.
    /// Running it before `InsertAsync` finds a table with a mismatched structure before any insert
    /// is attempted.
    /// </summary>
    public static void ValidateExistingSchema(IReadOnlyList<FirstRunSourceRow> rows, IReadOnlyList<SchemaDefinition> definitions, SchemaSnapshot snapshot)
    {
        var tables = definitions.SelectMany(definition => definition.Tables);
        // A table targeted by many rows, such as `dk_symbols`, is checked once.
        foreach (var name in rows.Select(row => row.Table).Distinct(StringComparer.Ordinal))
        {
            var definition = tables.Where(table => table.Name == name).ToArray();
            var actual = snapshot.Tables.Where(table => table.Name == name).ToArray();
            // The table must be a real base table, defined exactly once with primary key `id`. In
            // the database, `id` must be auto_increment and carry a unique PRIMARY index on `id`
            // alone.
            if (definition.Length != 1 || actual.Length != 1 || actual[0].Kind != "BASE TABLE" ||
                definition[0].PrimaryKey != "id" || actual[0].Columns.Count(column => column.Name == "id" &&
                    column.Extra.Equals("auto_increment", StringComparison.OrdinalIgnoreCase)) != 1 ||
                actual[0].Indexes.Count(index => index.Name == "PRIMARY" && index.Unique &&
                    index.Columns.SequenceEqual(["id"], StringComparer.Ordinal)) != 1) throw ExistingSchemaRejected(name);
            // Only defined columns are checked, so extra columns in the existing table are
            // allowed.
            foreach (var column in definition[0].Columns)
            {
                var existing = actual[0].Columns.Where(current => current.Name == column.Name).ToArray();
                // Types are compared after normalisation, so `int(11)` in the database matches a
                // definition of `INT`.
                if (existing.Length != 1 || NormalizeType(existing[0].ColumnType) != NormalizeType(column.SqlType)) throw ExistingSchemaRejected(name);
                // Matches the default-0 rule that `CompileCore` applies to the definition, this
                // time against the live column default.
                if (name == "dk_symbols" && column.Name is "ostatni" or "idm" && existing[0].Default != "0") throw ExistingSchemaRejected(name);
            }
        }
    }
    /// <summary>
    /// Upper-cases the type and drops the display width from integer types only. For example,
    /// `bigint(20) unsigned` becomes `BIGINT UNSIGNED`, while `decimal(10,2)` keeps its precision.
    /// </summary>
    private static string NormalizeType(string value) => Regex.Replace(value.ToUpperInvariant(),
        @"\b(TINYINT|SMALLINT|MEDIUMINT|INT|INTEGER|BIGINT)\(\d+\)", "$1", RegexOptions.CultureInvariant);
    internal static ApiException ExistingSchemaRejected(string table) => new(422, "invoice_dictionary_schema",
        "Słownik nie ma zgodnej źródłowej struktury InnoDB. Najpierw zakończ synchronizację modułów: " + table + ".");
    /// <summary>
    /// Rebuilds the element with attributes sorted by full name and without comments or
    /// whitespace-only text, recursing into child elements. The result is only ever passed to
    /// `XNode.DeepEquals`.
    /// </summary>
    private static XElement Canonical(XElement element) => new(element.Name,
        element.Attributes().OrderBy(attribute => attribute.Name.ToString(), StringComparer.Ordinal).Select(attribute => new XAttribute(attribute)),
        element.Nodes().Where(node => node is not XComment && (node is not XText text || !string.IsNullOrWhiteSpace(text.Value)))
        .Select(node => node is XElement nested ? Canonical(nested) : node));
    /// <summary>
    /// Every compile-time mismatch uses this one 422 code, with the table name added to the
    /// message.
    /// </summary>
    private static ApiException Rejected(string table) => new(422, "first_run_source_defaults",
        "Źródłowa inicjalizacja słownika nie odpowiada zweryfikowanemu kontraktowi: " + table + ". Nie wykonano nieznanych poleceń XML.");
}
