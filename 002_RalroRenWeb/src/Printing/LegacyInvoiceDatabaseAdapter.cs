/*
 * Builds a read-only print snapshot of one invoice from a named database, using a caller-supplied
 * connection and an optional transaction. ReadAsync checks the schema, the invoice header, its
 * payment links, the company record, the print options, the variables, the comments and the lines
 * in a fixed order. When it meets a source feature it cannot reproduce, it throws through
 * Unsupported instead of substituting defaults. Every query goes through Read, which turns each
 * row into a case-insensitive column map under a byte cap. Strings, Get and Number convert those
 * values to invariant-culture text or decimals, and the result is packed into
 * LegacyInvoicePrintInput.
 */
using System.Data.Common;
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Database.Providers;

namespace RalroRen.Web.Printing;

/// <summary>
/// Closed read-only DTO adapter for the exact standard invoice preview path. Conditional/source-column
/// families are deliberately rejected instead of silently replacing old data with TPL defaults.
/// </summary>
internal static class LegacyInvoiceDatabaseAdapter {
    /// <summary>Adaptuje odczytane kolumny do kontrolowanego wyniku zamiast publikować je bezpośrednio.</summary>
    internal static async Task<LegacyInvoicePrintInput> ReadAsync(DbConnection connection, DbTransaction? transaction, string database, string id, string userId, CancellationToken ct) {
        // Table names cannot be bound as SQL parameters, so every later query builds its table
        // references through Afxt. Afxt joins the database name and the table name, each passed
        // through DatabaseSession.Identifier.
        string Afxt(string name) => DatabaseSession.Identifier(database) + "." + DatabaseSession.Identifier(name);
        // BINARY makes the schema-name match case-sensitive in MySQL syntax. The limit of 5000
        // selects Read's larger byte cap. The resulting set later decides which optional tables,
        // such as dk_kasa, dk_bilingi, dk_variables, dk_magazyn and dk_configs, get queried.
        var tableRows = await Read(connection, transaction, "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE BINARY TABLE_SCHEMA=BINARY @db", new Dictionary<string, object?> { ["@db"] = database }, 5000, ct);
        // The ordinal comparer keeps table presence checks case-sensitive, matching the BINARY
        // comparison above.
        var tables = tableRows.Select(row => Get(row, "TABLE_NAME")).ToHashSet(StringComparer.Ordinal);
        foreach (var required in new[] { "dk_faktury", "dk_faktury_pr", "dk_company", "dk_wydruk_opc", "view_rozlicz_fak" })
            if (!tables.Contains(required)) throw Unsupported("schema", $"Brak źródłowej tabeli/widoku '{required}' wymaganego przez standardowy wydruk.");
        var parameter = new Dictionary<string, object?> { ["@id"] = id };
        // The header row is kept raw as headerRaw so that later checks can tell a SQL NULL from an
        // empty value. The string copy made by Strings loses that difference.
        var headerRow = await Read(connection, transaction, $$"""SELECT * FROM {{Afxt("dk_faktury")}} WHERE id=@id LIMIT 1""", parameter, 1, ct);
        // A missing invoice ends with a 404 ApiException rather than the 422 that Unsupported
        // produces.
        var headerRaw = headerRow.FirstOrDefault() ?? throw new ApiException(404, "invoice_missing", "Nie znaleziono dokumentu.");
        // Strings drops byte[] columns, formats DateTime values as yyyy-MM-dd HH:mm:ss and turns
        // NULL into an empty string.
        var header = Strings(headerRaw);
        // The local clock is read once here and returned as PreparedAt.
        var preparedAt = DateTimeOffset.Now;
        // Currency codes are trimmed and upper-cased, so " pln " becomes "PLN".
        header["waluta_kod"] = Get(headerRaw, "waluta_kod").Trim().ToUpperInvariant();
        header["waluta_kod_wyd"] = Get(headerRaw, "waluta_kod_wyd").Trim().ToUpperInvariant();
        // Only the print currency falls back to PLN. The source currency stays empty and is then
        // rejected by the required-field check below.
        if (header["waluta_kod_wyd"] == "") header["waluta_kod_wyd"] = "PLN";
        // Header values are not trimmed, so this check catches only empty or NULL fields.
        foreach (var field in new[] { "id_dt", "id_dl", "nrdok", "data_dokumentu", "typ_obliczen_sprzedaz", "waluta_kod" })
            if (Get(header, field) == "") throw Unsupported("field", $"Brak źródłowego pola '{field}' potrzebnego do wydruku.");
        // The comparison is on strings, so a value of "0.00" counts as set and rejects the invoice
        // just as "5" would.
        foreach (var field in new[] { "id_korektyref", "koncowa", "id_faktury_zal", "zaliczka", "marza", "fundusz_promocji2", "faktura_wydruk", "id_projekt", "id_dokumentu", "id_oferty", "id_paragon_fkt" })
            if (Get(header, field) is not "" and not "0") throw Unsupported("variant", $"Pole '{field}' wymaga dodatkowej źródłowej ścieżki wydruku.");
        if (Get(header, "uid_platn_onl") != "") throw Unsupported("online_payment", "Płatność online wymaga adaptera źródłowego URL; nie jest odtwarzana przez domyślne wartości.");
        var settlement = await ScalarCount(connection, transaction, $$"""SELECT COUNT(id_faktury) AS count FROM {{Afxt("view_rozlicz_fak")}} WHERE id_faktury=@id""", parameter, ct);
        // Cash links are counted only when dk_kasa exists. Rows with a negative row_status are
        // excluded, and IFNULL treats a NULL status as 0, so those rows are counted.
        var cashLinks = tables.Contains("dk_kasa") ? await ScalarCount(connection, transaction, $$"""SELECT COUNT(*) AS count FROM {{Afxt("dk_kasa")}} WHERE id_faktury=@id AND IFNULL(row_status,0)>=0""", parameter, ct) : 0;
        var bankingLinks = tables.Contains("dk_bilingi") && tables.Contains("dk_bilingi_pr") ? await ScalarCount(connection, transaction, $$"""SELECT COUNT(*) AS count FROM {{Afxt("dk_bilingi")}} b LEFT JOIN {{Afxt("dk_bilingi_pr")}} p ON b.id=p.idb WHERE p.idr=@id AND p.tabela='dk_faktury'""", parameter, ct) : 0;
        // When only one of the two statement tables exists, the zero count above cannot prove that
        // no bank links exist.
        if (tables.Contains("dk_bilingi") != tables.Contains("dk_bilingi_pr")) throw Unsupported("payment_schema", "Niepełne tabele wyciągów uniemożliwiają potwierdzenie braku powiązanych wpłat.");
        // Any settlement, cash or bank link rejects the invoice. This is what makes the hard-coded
        // zero payment values in PaymentValues below accurate.
        if (settlement != 0 || cashLinks != 0 || bankingLinks != 0) throw Unsupported("settlements", "Faktura ma rozliczenia, KP/KW lub przelewy. Wymagają pełnego adaptera ListaKPKW_bilingi/fwyliczPozostalo; nie podstawiam wartości brutto zamiast rozliczeń.");
        // The query has no ORDER BY, so it takes whichever company row the engine returns first. A
        // limit of 2 selects the 4 MiB byte cap in Read, which leaves room for image blobs.
        var companyRows = await Read(connection, transaction, $$"""SELECT * FROM {{Afxt("dk_company")}} LIMIT 1""", new Dictionary<string, object?>(), 2, ct);
        var companyValues = companyRows.FirstOrDefault() ?? throw Unsupported("company", "Brak źródłowego rekordu firmy; podgląd nie tworzy go automatycznie.");
        var company = Strings(companyValues);
        foreach (var field in new[] { "logo", "papier_firmowy" }) {
            // Missing, NULL, non-binary and zero-length image columns are skipped.
            if (companyValues.GetValueOrDefault(field) is not byte[] image || image.Length == 0) continue;
            // Images must be 101 to 1,000,000 bytes long and must start with the two-byte JPEG
            // start marker that the error message names.
            if (image.Length <= 100 || image.Length > 1_000_000 || image[0] != 0xFF || image[1] != 0xD8) throw Unsupported("company_image", $"Pole firmy '{field}' wymaga źródłowego obrazu JPEG do 1 MB.");
            // A letterhead image that passes the checks above is still rejected. Only the logo
            // goes on to be embedded.
            if (field == "papier_firmowy") throw Unsupported("letterhead", "Papier firmowy wymaga odtworzenia ustawień i marginesów starego hosta.");
            // Strings dropped byte[] columns, so this line adds the logo back as an inline img tag
            // carrying a base64 data URI.
            company[field] = $"<img src=\"data:image/jpeg;base64,{Convert.ToBase64String(image)}\" id=\"logo\" />";
        }
        // The query takes the dk_faktury options row with the smallest id.
        var optionsRows = await Read(connection, transaction, $$"""SELECT * FROM {{Afxt("dk_wydruk_opc")}} WHERE id IN (SELECT MIN(id) FROM {{Afxt("dk_wydruk_opc")}} WHERE tabela='dk_faktury')""", new Dictionary<string, object?>(), 1, ct);
        // With no options row, an empty case-insensitive map is used, so later option lookups
        // return their fallbacks.
        var options = optionsRows.Count == 0 ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) : Strings(optionsRows[0]);
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        IReadOnlyList<IReadOnlyDictionary<string, string>> seller = [];
        if (tables.Contains("dk_variables")) {
            // Each variable name becomes a bound parameter from @v0 to @v18, so the IN list is
            // built from placeholders and never from raw text.
            var names = VariableNames.Select((name, index) => ($"@v{index}", name)).ToDictionary(pair => pair.Item1, pair => (object?)pair.Item2);
            var variableRows = await Read(connection, transaction, $$"""SELECT nazwa,wartosc FROM {{Afxt("dk_variables")}} WHERE nazwa IN ({{string.Join(',', names.Keys)}})""", names, 200, ct);
            foreach (var row in variableRows) {
                var value = Get(row, "wartosc");
                // Get trims the value first. The prefix match is ordinal and case-sensitive, so
                // "tak" and "takze" become "true", while "Tak" is kept unchanged.
                if (value.StartsWith("tak", StringComparison.Ordinal)) value = "true";
                else if (value.StartsWith("nie", StringComparison.Ordinal)) value = "false";
                // Empty values are skipped, so later defaults still apply. If a name appears
                // twice, the later row wins.
                if (value.Length > 0) variables[Get(row, "nazwa")] = value;
            }
            var sellerRows = await Read(connection, transaction, $$"""SELECT wartosc FROM {{Afxt("dk_variables")}} WHERE nazwa='t_sprzedawca_zwol'""", new Dictionary<string, object?>(), 100, ct);
            // Every row stored under t_sprzedawca_zwol is kept as its own string map.
            seller = sellerRows.Select(Strings).ToArray();
        }
        if (Get(variables, "wlasny_tyt_fakury_s") is not "") throw Unsupported("custom_title", "Własny tytuł dokumentu wymaga pełnego adaptera źródłowych typów dokumentów.");
        // Entries are split on ';' and empty pieces are dropped. "wydruk.nazwa.spacje=false;"
        // passes, while "wydruk.nazwa.spacje=false;x=1" is rejected.
        if (Get(variables, "opcje").Split(';', StringSplitOptions.RemoveEmptyEntries).Any(option => option != "wydruk.nazwa.spacje=false")) throw Unsupported("custom_options", "Zmienna opcje zawiera nieodtworzone rozszerzenie źródłowego wydruku.");
        // When a variable is missing, both derived flags default to "true".
        variables["drukuj_serie"] = Get(variables, "DrukujSerieProduktu", "true");
        variables["drukuj_w_kolumnie"] = Get(variables, "DrukujwKolumnie", "true");
        // For proforma invoices (proforma = "1"), comments are looked up under dk_faktury_prf.
        // Fetching 201 rows is enough to detect a count over 200 without reading every row.
        var commentRows = tables.Contains("dk_koment_na_dok")
            ? await Read(connection, transaction, $$"""SELECT komentarz,polozenie FROM {{Afxt("dk_koment_na_dok")}} WHERE tabela=@comments_table AND typ=0 AND komentarz<>'' LIMIT 201""", new Dictionary<string, object?> { ["@comments_table"] = Get(header, "proforma") == "1" ? "dk_faktury_prf" : "dk_faktury" }, 201, ct)
            : [];
        if (commentRows.Count > 200) throw Unsupported("comments_limit", "Zbyt wiele źródłowych komentarzy do wydruku.");
        var comments = commentRows.Select(row => {
            // A NULL position means position 0. Only positions 0 to 4 are accepted.
            var position = row.GetValueOrDefault("polozenie") is null ? "0" : Get(row, "polozenie");
            if (!int.TryParse(position, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) || parsed is < 0 or > 4) throw Unsupported("comment_position", "Aktywny komentarz wymaga nieobsługiwanego źródłowego położenia.");
            return new LegacyInvoiceCommentSnapshot(parsed, Convert.ToString(row.GetValueOrDefault("komentarz"), CultureInfo.InvariantCulture) ?? "");
        }).ToArray();
        // Fetching 501 rows detects more than 500 lines. Zero lines is rejected as well.
        var rawLines = await Read(connection, transaction, $$"""SELECT * FROM {{Afxt("dk_faktury_pr")}} WHERE id_dokumentu=@id LIMIT 501""", parameter, 501, ct);
        if (rawLines.Count is > 500 or 0) throw Unsupported("lines", "Wydruk wymaga od 1 do 500 pozycji.");
        // The query returns the highest line id whose rate label starts with np, NP, RC or OO, or
        // contains '-', and 0 when no line matches. Because the aggregate has no GROUP BY, it
        // always yields exactly one row, which the Single call below relies on.
        var reverseCharge = await Read(connection, transaction, $$"""SELECT IFNULL(MAX(id),0) AS odwrotne_obciazenie FROM {{Afxt("dk_faktury_pr")}} WHERE (stawka_vat LIKE 'np%' OR stawka_vat LIKE 'NP%' OR stawka_vat LIKE '%-%' OR stawka_vat LIKE 'RC%' OR stawka_vat LIKE 'OO%') AND id_dokumentu=@id""", parameter, 1, ct);
        header["odwrotne_obciazenie"] = Get(reverseCharge.Single(), "odwrotne_obciazenie");
        foreach (var field in new[] { "nabywcavat", "nie_drukuj_odob" }) {
            // Each column must exist in the header row, and a NULL value is stored as "0".
            if (!headerRaw.ContainsKey(field)) throw Unsupported("reverse_charge_schema", $"Brak źródłowego pola '{field}' wymaganego dla adnotacji VAT.");
            header[field] = headerRaw[field] is null ? "0" : Get(headerRaw, field);
        }
        // This loop only validates the raw lines before any computed SQL runs. The Number calls
        // throw on bad text, and their results are discarded.
        foreach (var row in rawLines) {
            if (Get(row, "typ") is not "" and not "0" and not "1") throw Unsupported("line_variant", "Produkt złożony wymaga dodatkowej źródłowej ścieżki wydruku.");
            foreach (var field in new[] { "id_korekty_pr", "row_status" }) if (Get(row, field) is not "" and not "0") throw Unsupported("line_variant", $"Pozycja wymaga nieodtworzonego wariantu '{field}'.");
            Number(row, "sztuk"); Number(row, "s_cena_netto"); Number(row, "s_cena_brutto");
            var lineRate = SourceRate(Get(row, "stawka_vat"));
            // For example, stawka_vat "23" requires s_stawka_vat_dec to parse as 0.23, or the line
            // is rejected.
            if (Number(row, "s_stawka_vat_dec") != lineRate / 100m) throw Unsupported("rate_snapshot", "Stawka VAT i s_stawka_vat_dec nie są zgodne. Stary fgeneruj_dec poprawia je zapisem; odczytowy podgląd tego nie wykonuje.");
            var discount = Number(row, "rabat");
            // Keeping the discount below 100 also keeps the divisor 1 - discount/100 in MapLine
            // above zero.
            if (discount < 0m || discount >= 100m) throw Unsupported("discount", "Rabat poza zakresem 0–99,99% wymaga dodatkowego źródłowego adaptera.");
        }
        var sale = Get(header, "typ_obliczen_sprzedaz");
        // In mode "0" the stored net prices are the source and gross is derived from them. In mode
        // "1" the stored gross prices are the source.
        if (sale is not ("0" or "1")) throw Unsupported("calculation", "Nieznany źródłowy typ obliczeń faktury.");
        var stock = tables.Contains("dk_magazyn");
        var suppliers = stock && tables.Contains("dk_rel_dostawcy");
        // The image query joins dk_gallery whenever stock data exists, so a stock table without a
        // gallery is rejected.
        if (stock && !tables.Contains("dk_gallery")) throw Unsupported("gallery_schema", "Brak dk_gallery uniemożliwia odtworzenie źródłowego group_foto.");
        // MAX over no matching rows still returns one row holding NULL, which the next line maps
        // to "0".
        var imageRows = stock
            ? await Read(connection, transaction, $$"""SELECT MAX(m.id) AS group_foto FROM {{Afxt("dk_faktury_pr")}} p LEFT JOIN {{Afxt("dk_magazyn")}} m ON m.id=p.id_produktu LEFT JOIN {{Afxt("dk_gallery")}} g ON m.id=g.idr AND g.tabela='dk_magazyn' WHERE p.id_dokumentu=@id AND g.idr>0""", parameter, 1, ct)
            : [];
        header["group_foto"] = imageRows.Count == 0 || Get(imageRows[0], "group_foto") == "" ? "0" : Get(imageRows[0], "group_foto");
        // Any product image is rejected unless the print option ukryj_min_zdjecie is "1".
        if (header["group_foto"] != "0" && Get(options, "ukryj_min_zdjecie", "") != "1") throw Unsupported("product_images", "Oryginalny TPL wyświetliłby zdjęcia produktów. Aktywna gałąź image wymaga brakującego adaptera starego formatu obrazów.");
        // The line query and the summary query share this FROM and WHERE fragment. The supplier
        // join refers to m, which is why suppliers requires stock. A NULL header row_status is
        // treated as 0.
        var from = $"FROM {Afxt("dk_faktury_pr")} p LEFT JOIN {Afxt("dk_faktury")} h ON h.id=p.id_dokumentu" + (stock ? $" LEFT JOIN {Afxt("dk_magazyn")} m ON m.id=p.id_produktu" : "") + (suppliers ? $" LEFT JOIN {Afxt("dk_rel_dostawcy")} r ON r.idr=m.id AND r.idf=h.a_id" : "") + " WHERE p.id_dokumentu=@id AND IFNULL(h.row_status,0)=0";
        // In mode "0", net is price times quantity, rounded to 4 places; 10.005 × 3 gives 30.015.
        // In mode "1", the rounded gross is divided by 1 + s_stawka_vat_dec; 123.00 / 1.23 gives
        // 100.
        var net = sale == "0" ? "ROUND(CAST(IFNULL(p.s_cena_netto,0)*IFNULL(p.sztuk,0) AS DECIMAL(17,6)),4)" : "ROUND(CAST(IFNULL(p.s_cena_brutto,0)*IFNULL(p.sztuk,0) AS DECIMAL(17,6)),4)/(1+IFNULL(p.s_stawka_vat_dec,0))";
        var gross = sale == "0" ? $"{net}*(1+IFNULL(p.s_stawka_vat_dec,0))" : "ROUND(CAST(IFNULL(p.s_cena_brutto,0)*IFNULL(p.sztuk,0) AS DECIMAL(17,6)),4)";
        // Stock values are preferred when they are non-empty, except for gtu, where the line's own
        // value wins. Weight uses the line weight when it is above 0 and the stock weight
        // otherwise, times quantity, rounded to 5 places.
        var stockFields = stock ? $",CASE WHEN m.symbol<>'' THEN m.symbol ELSE p.symbol END AS symbol,CASE WHEN TRIM(m.pkwiu)<>'' THEN m.pkwiu ELSE p.pkwiu END AS pkwiu,CASE WHEN m.producent<>'' THEN m.producent ELSE p.producent END AS producent,m.symbol_pro,m.sklad_etykieta,m.kodykreskowe AS magazyn_kodykreskowe,m.skladowanie AS mskladowanie,ROUND((CASE WHEN p.waga>0 THEN IFNULL(p.waga,0) ELSE IFNULL(m.waga,0) END)*p.sztuk,5) AS wagasztuk,CASE WHEN TRIM(p.gtu)<>'' THEN p.gtu ELSE m.gtu END AS gtu" : "";
        // The aliased columns come after p.*, and FormatRow keeps the last column of each name, so
        // stock symbol, pkwiu and producent replace the line's own values. rawLines[0] lets Sort
        // check the sort column against real line columns.
        var lineRows = await Read(connection, transaction, $"SELECT p.*,{net} AS s_wartosc_netto,{gross} AS s_wartosc_brutto{stockFields}{(suppliers ? ",r.symbol AS symbol_u_dostawcy" : "")} {from}{Sort(header, rawLines[0])} LIMIT 501", parameter, 501, ct);
        // The joins can return more rows than the raw line query did, so the limit is checked
        // again here.
        if (lineRows.Count > 500) throw Unsupported("lines", "Źródłowe powiązania zwracają więcej niż 500 pozycji.");
        var lines = lineRows.Select(row => MapLine(row, sale, variables)).ToArray();
        var rate = "CAST(p.stawka_vat AS DECIMAL(17,6))";
        // The summary rounds each line to 2 places and takes the rate from stawka_vat. For
        // example, in mode "0", 3 × 33.333 gives 100.00 net, 23.00 VAT and 123.00 gross.
        var amount = sale == "0" ? "ROUND(CAST(IFNULL(p.s_cena_netto,0)*p.sztuk AS DECIMAL(17,6)),2)" : "ROUND(CAST(p.s_cena_brutto*p.sztuk AS DECIMAL(17,6)),2)";
        var netAmount = sale == "0" ? amount : $"{amount}/(1+{rate}/100.0)";
        var grossAmount = sale == "0" ? $"{amount}*(1+{rate}/100.0)" : amount;
        var vatAmount = $"{netAmount}*({rate}/100.0)";
        // vat_kurs repeats the VAT sum in this query.
        var summarySql = $"SELECT p.stawka_vat AS stawka,SUM({netAmount}) AS netto,SUM({grossAmount}) AS brutto,SUM({vatAmount}) AS vat,SUM({vatAmount}) AS vat_kurs {from} GROUP BY p.stawka_vat";
        var groups = (await Read(connection, transaction, summarySql, parameter, 100, ct)).Select(Strings).ToArray();
        var totals = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // With more than one rate group, each group is rounded to 2 places, midpoint away from
        // zero, before summing: 10.125 and 5.004 give 10.13 + 5.00 = 15.13. A single group is kept
        // unrounded.
        foreach (var key in new[] { "netto", "vat", "brutto", "vat_kurs" }) totals[key] = groups.Sum(group => groups.Length > 1 ? Math.Round(Number(group, key), 2, MidpointRounding.AwayFromZero) : Number(group, key)).ToString(CultureInfo.InvariantCulture);
        totals["sztuk"] = lines.Sum(line => Number(line.Values, "sztuk")).ToString(CultureInfo.InvariantCulture);
        // The rabat key is set only when some line has a discount. It is "0" when the header or
        // the variable hides discounts, and "1" otherwise.
        if (rawLines.Any(row => Number(row, "rabat") > 0m)) totals["rabat"] = Get(header, "ukryj_rabat") == "1" || Get(variables, "ukryj_rabat") == "true" ? "0" : "1";
        // In mode "0", each rate group's rounded net line values are grossed up by
        // s_stawka_vat_dec, and each group is rounded to 2 places before summing. In mode "1", the
        // rounded line gross values are summed.
        var grossSql = sale == "0" ? $"SELECT SUM(ROUND(CAST(wartosc_brutto AS DECIMAL(17,6)),2)) AS gross FROM (SELECT SUM(ROUND(CAST(sztuk*s_cena_netto AS DECIMAL(17,6)),2)*(1+s_stawka_vat_dec)) AS wartosc_brutto FROM {Afxt("dk_faktury_pr")} WHERE id_dokumentu=@id GROUP BY stawka_vat) x" : $"SELECT SUM(ROUND(CAST(sztuk*s_cena_brutto AS DECIMAL(17,6)),2)) AS gross FROM {Afxt("dk_faktury_pr")} WHERE id_dokumentu=@id";
        var documentGross = Number((await Read(connection, transaction, grossSql, parameter, 1, ct))[0], "gross");
        header["check_pesel"] = Get(header, "a_pesel", "").Length == 11 ? "1" : "0";
        header["check_regon"] = Get(header, "a_regon", "").Length <= 14 ? "1" : "0";
        // Empty, "0" and "1" all map to "0". Any other status is copied unchanged.
        header["mstatus_platn_onl"] = Get(header, "status_platn_onl", "") is "" or "0" or "1" ? "0" : Get(header, "status_platn_onl", "");
        // The offer number can stay blank because a non-zero id_oferty was rejected earlier.
        header["nrdok_oferty"] = "";
        var configValues = tables.Contains("dk_configs")
            ? await Read(connection, transaction, $$"""SELECT nazwa,wartosc FROM {{Afxt("dk_configs")}} WHERE nazwa IN ('DokladnoscKwot','DokladnoscSztuk','Print_FontType','Print_FontSize','print_style')""", new Dictionary<string, object?>(), 20, ct)
            : [];
        // AfxW returns -1 when dk_configs is absent. Otherwise it reads the last matching row: "4"
        // gives 4, while "1", "abc" or a missing row give 2.
        int AfxW(string name) {
            if (!tables.Contains("dk_configs")) return -1;
            var entry = configValues.LastOrDefault(row => Get(row, "nazwa") == name);
            return entry is not null && int.TryParse(Get(entry, "wartosc"), out var value) && value >= 2 ? value : 2;
        }
        // Afxv looks only at the last matching row, and an empty value there gives the fallback
        // even if an earlier row had a value. When dk_configs is absent, configValues is empty, so
        // every call returns its fallback.
        string Afxv(string key, string fallback) {
            var entry = configValues.LastOrDefault(row => Get(row, "nazwa") == key);
            return entry is not null && Get(entry, "wartosc") != "" ? Get(entry, "wartosc") : fallback;
        }
        // The default is 9, but a configured value that is not an integer yields 0.
        var fontSize = int.TryParse(Afxv("Print_FontSize", "9"), out var parsedFontSize) ? parsedFontSize : 0;
        var requestedStyle = Afxv("print_style", "");
        // dk_users is not in the required-table check. A missing user row ends with the loginuser
        // rejection.
        var loginRows = await Read(connection, transaction, $$"""SELECT imie,nazwisko,login FROM {{Afxt("dk_users")}} WHERE id=@uid LIMIT 1""", new Dictionary<string, object?> { ["@uid"] = userId }, 1, ct);
        var loginValues = loginRows.FirstOrDefault() ?? throw Unsupported("loginuser", "Brak bieżącego użytkownika wydruku.");
        // The name is computed once here, and the LoginUser delegate below returns this captured
        // string.
        var currentUserName = LegacyTemplateUserName.FromFields(Get(loginValues, "imie"), Get(loginValues, "nazwisko"), Get(loginValues, "login"));
        var data = new LegacyStandardInvoiceInput {
            Header = header,
            Company = company,
            PrintOptions = options,
            Lines = lines,
            Vat = new LegacyInvoiceVatSnapshot(totals, groups),
            Variables = variables,
            Comments = comments,
            PaymentValues = new Dictionary<string, string> { ["gross_amount"] = documentGross.ToString(CultureInfo.InvariantCulture), ["cash_total"] = "0", ["settlement_count"] = "0", ["linked_cash_bank_count"] = "0" }
        };
        // The thousands separator and currency decimals come from the current thread culture,
        // while all other numbers in the snapshot use the invariant culture.
        return new LegacyInvoicePrintInput {
            Data = data,
            SellerExemption = seller,
            PreparedAt = preparedAt,
            FontFamily = Afxv("Print_FontType", "Trebuchet MS"),
            FontSizePoints = fontSize,
            RequestedNativeStyle = requestedStyle,
            Formatting = new LegacyTemplateFormatSettings {
                ThousandsSeparator = CultureInfo.CurrentCulture.NumberFormat.CurrencyGroupSeparator,
                CurrencyDecimals = CultureInfo.CurrentCulture.NumberFormat.CurrencyDecimalDigits,
                AmountPrecision = AfxW("DokladnoscKwot"),
                QuantityPrecision = AfxW("DokladnoscSztuk"),
                LoginUser = () => currentUserName
            }
        };
    }
    /// <summary>
    /// Nineteen names are fetched. ReadAsync itself reads opcje, wlasny_tyt_fakury_s,
    /// DrukujSerieProduktu, DrukujwKolumnie and ukryj_rabat, and the rest pass through in
    /// Variables.
    /// </summary>
    private static readonly string[] VariableNames = ["shownetto", "ukryj_symbol_klienta", "logo_po_lewej", "domyslne_konto", "StaryWygladFaktury", "faktura_telefon", "kod_kreskowy_pozycja", "opc_wystawiajacy", "DrukujSymbolPKWIU", "DrukujSymbolProduktuFak", "DrukujSerieProduktu", "DrukujwKolumnie", "drukuj_dokf_date_waznosci", "lista_kpkw", "DomyslnaStopka", "ukryj_rabat", "opcje", "wlasny_tyt_fakury_s", "uid"];
    /// <summary>
    /// MapLine replaces the unit prices with values derived from the source mode: in mode "1",
    /// gross 12.30 at rate 23 gives net 10. s_vat comes from the line totals computed in SQL.
    /// old_netto undoes the discount, so net 80 with a 20% discount gives 100.
    /// </summary>
    private static LegacyInvoiceLineSnapshot MapLine(IReadOnlyDictionary<string, object?> row, string mode, IReadOnlyDictionary<string, string> variables) {
        var values = Strings(row);
        var rate = SourceRate(Get(row, "stawka_vat"));
        var net = mode == "0" ? Number(row, "s_cena_netto") : Number(row, "s_cena_brutto") / (1 + rate / 100m);
        var gross = mode == "0" ? net * (1 + rate / 100m) : Number(row, "s_cena_brutto");
        values["s_cena_netto"] = net.ToString(CultureInfo.InvariantCulture);
        values["s_cena_brutto"] = gross.ToString(CultureInfo.InvariantCulture);
        values["s_vat"] = (Number(row, "s_wartosc_brutto") - Number(row, "s_wartosc_netto")).ToString(CultureInfo.InvariantCulture);
        var discount = Number(row, "rabat");
        values["old_netto"] = (net / (1 - discount / 100m)).ToString(CultureInfo.InvariantCulture);
        values["old_brutto"] = (gross / (1 - discount / 100m)).ToString(CultureInfo.InvariantCulture);
        // Ø becomes an HTML entity in name and komentarz. U+001F is removed from the name only.
        values["nazwa"] = Get(row, "nazwa").Replace("\u00D8", "&Oslash;", StringComparison.Ordinal).Replace("\u001F", "", StringComparison.Ordinal);
        values["komentarz"] = Get(row, "komentarz").Replace("\u00D8", "&Oslash;", StringComparison.Ordinal);
        // The match needs the trailing semicolon, so an opcje value of exactly
        // "wydruk.nazwa.spacje=false" still gets the spacing below.
        if (!Get(variables, "opcje", "").Contains("wydruk.nazwa.spacje=false;", StringComparison.Ordinal)) {
            // A symbol longer than 10 characters gets a space before each hyphen, so "ABC-123-XYZ"
            // becomes "ABC -123 -XYZ". A name longer than 30 characters gets a space before each
            // '/'.
            if (Get(values, "symbol", "").Length > 10) values["symbol"] = Get(values, "symbol", "").Replace("-", " -", StringComparison.Ordinal);
            if (Get(values, "nazwa", "").Length > 30) values["nazwa"] = Get(values, "nazwa", "").Replace("/", " /", StringComparison.Ordinal);
        }
        return new LegacyInvoiceLineSnapshot(values);
    }
    /// <summary>
    /// Sort returns no clause when sort_pr is empty, "0" or lacks "dk_faktury". Otherwise sort_pr
    /// must be "dk_faktury_pr." followed by a column of the line row; 14 is the length of that
    /// prefix. For example, "dk_faktury_pr.nazwa" with "desc" yields " ORDER BY p." plus the
    /// identifier for nazwa, then " desc". The column check ignores case because row keys do.
    /// </summary>
    private static string Sort(IReadOnlyDictionary<string, string> header, IReadOnlyDictionary<string, object?> line) {
        var sort = Get(header, "sort_pr", "");
        if (sort == "" || sort == "0" || !sort.Contains("dk_faktury", StringComparison.Ordinal)) return "";
        if (!sort.StartsWith("dk_faktury_pr.", StringComparison.Ordinal) || !FormCatalogIdentifier(sort[14..]) || !line.ContainsKey(sort[14..])) throw Unsupported("sort", "Sortowanie wydruku nie jest pojedynczą źródłową kolumną pozycji.");
        var order = Get(header, "sort_jak", "");
        if (order != "" && !order.Equals("ASC", StringComparison.OrdinalIgnoreCase) && !order.Equals("DESC", StringComparison.OrdinalIgnoreCase)) throw Unsupported("sort", "Nieobsługiwany kierunek sortowania wydruku.");
        return " ORDER BY p." + DatabaseSession.Identifier(sort[14..]) + " " + order;
    }
    /// <summary>
    /// Names must be 1 to 64 characters long and use only ASCII letters, digits and underscores.
    /// </summary>
    private static bool FormCatalogIdentifier(string name) => name.Length is > 0 and <= 64 && name.All(character => char.IsAsciiLetterOrDigit(character) || character == '_');
    /// <summary>
    /// Only a decimal point is allowed, so signs, spaces and percent signs fail. "23.00" parses as
    /// 23 and is accepted, while "zw" or "23%" are rejected.
    /// </summary>
    private static decimal SourceRate(string text) {
        if (!decimal.TryParse(text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var rate) || rate is not (0m or 3m or 5m or 7m or 8m or 16m or 17m or 18m or 19m or 20m or 21m or 22m or 23m or 24m or 25m or 26m or 27m)) throw Unsupported("tax_label", "Ten adapter obsługuje tylko źródłowe liczbowe stawki VAT. Etykiety zw/ex/np wymagają pełnego kontraktu stawek.");
        return rate;
    }
    /// <summary>
    /// The count must be a plain string of digits after trimming, with no sign.
    /// </summary>
    private static async Task<int> ScalarCount(DbConnection c, DbTransaction? tx, string sql, Dictionary<string, object?> parameters, CancellationToken ct) { var rows = await Read(c, tx, sql, parameters, 1, ct); if (!int.TryParse(Get(rows[0], "count"), NumberStyles.None, CultureInfo.InvariantCulture, out var count) || count < 0) throw Unsupported("count", "Nieprawidłowy snapshot liczby rozliczeń."); return count; }
    /// <summary>
    /// The byte cap is 4 MiB when limit is above 1 and 128 KiB otherwise. Beyond that, limit only
    /// sets the list's initial capacity; the row counts themselves come from each query's LIMIT.
    /// Parameters are bound by name, and null becomes DBNull.Value.
    /// </summary>
    private static async Task<List<IReadOnlyDictionary<string, object?>>> Read(DbConnection c, DbTransaction? tx, string sql, Dictionary<string, object?> parameters, int limit, CancellationToken ct) {
        var maxBytes = limit > 1 ? 4 * 1024 * 1024 : 128 * 1024;
        await using var command = BusinessDb.Command(sql, c, tx, 5);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        await using var reader = await command.ExecuteReaderAsync(ct);
        var result = new List<IReadOnlyDictionary<string, object?>>(Math.Min(limit, 128));
        long bytes = 0;
        while (await reader.ReadAsync(ct)) {
            // Each row adds 1 to the counter, and then adds the UTF-8 size of its strings and the
            // length of its byte arrays. Values of other types add nothing, and crossing the cap
            // throws 413.
            if (++bytes > maxBytes) throw new ApiException(413, "response_too_large", "Snapshot źródłowego wydruku przekracza limit.");
            var row = FormatRow(reader);
            foreach (var value in row.Values) if (value is string s) bytes += System.Text.Encoding.UTF8.GetByteCount(s); else if (value is byte[] b) bytes += b.LongLength;
            if (bytes > maxBytes) throw new ApiException(413, "response_too_large", "Snapshot źródłowego wydruku przekracza limit.");
            result.Add(row);
        }
        return result;
    }
    /// <summary>
    /// One row keyed by column name; SQL NULL becomes null.
    /// </summary>
    private static Dictionary<string, object?> FormatRow(DbDataReader reader) {
        var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        // Column names that repeat overwrite earlier ones, so the last column with a given name
        // wins.
        for (var i = 0; i < reader.FieldCount; i++) row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
        return row;
    }
    /// <summary>
    /// Unlike Get, Strings does not trim its values.
    /// </summary>
    private static Dictionary<string, string> Strings(IReadOnlyDictionary<string, object?> values) => values.Where(pair => pair.Value is not byte[]).ToDictionary(pair => pair.Key, pair => pair.Value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(pair.Value, CultureInfo.InvariantCulture) ?? "", StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A missing key or a NULL value yields "". Other values are converted with the invariant
    /// culture and trimmed.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, object?> values, string key) => Convert.ToString(values.GetValueOrDefault(key), CultureInfo.InvariantCulture)?.Trim() ?? "";
    /// <summary>
    /// The value is not trimmed, and the fallback applies only when the key is missing or its value
    /// is null.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> values, string key, string fallback = "") => values.GetValueOrDefault(key) ?? fallback;
    private static decimal Number(IReadOnlyDictionary<string, object?> values, string key) => Number(Get(values, key), key);
    private static decimal Number(IReadOnlyDictionary<string, string> values, string key) => Number(Get(values, key, ""), key);
    /// <summary>
    /// NumberStyles.Float accepts surrounding whitespace, a sign and an exponent, but no group
    /// separators. "1.5E2" gives 150, while "1,5" and an empty string throw.
    /// </summary>
    private static decimal Number(string text, string key) => decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : throw Unsupported("field", $"Brak poprawnej źródłowej liczby '{key}'.");
    /// <summary>
    /// Every rejection uses status 422 and a code prefixed with "invoice_legacy_".
    /// </summary>
    private static ApiException Unsupported(string code, string message, Exception? innerException = null) => new(422, "invoice_legacy_" + code, message, innerException);
}
