/*
 * Serves three read-only chat tools over stored records: searching, counting or summing, and
 * reading one document's item rows. Parameters builds the argument schema for each tool name.
 * Execute sends item reads to ExecuteItems and all other calls through Bind and SourceList. Bind
 * turns JSON arguments into a checked Selection. SourceList resolves the navigation list that
 * backs a kind, and DatabaseSession runs the query under the current license status. The static
 * Sources and ReadOnlyTargets maps hold the per-kind column names and list locations that every
 * path shares. Every rejected input surfaces as a 422 validation ApiException built by Invalid.
 */
using System.Data.Common;
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Rag;

/// <summary>Publiczne, odczytowe narzędzia czatu. Wszystkie SQL pozostają w DatabaseSession.</summary>
public sealed class AssistantRecordRead
{
    /// <summary>
    /// Keeps the Web defaults but turns off case-insensitive matching, so incoming property names
    /// must match the serialized names exactly.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false
    };

    /// <summary>
    /// These kinds get a fixed module, list item and table instead of an AssistantDocuments spec.
    /// SourceList uses the entry directly, and Bind gives these kinds no contact prefix.
    /// </summary>
    private static readonly Dictionary<string, ReadTarget> ReadOnlyTargets = new()
    {
        ["produkt_magazynowy"] = new("03_magazyn", "item1", "dk_magazyn"),
        ["magazyn"] = new("03_magazyn", "item11", "dk_magazyn_lista"),
        ["urzadzenie_pomiarowe"] = new("01_rejestr_urz_pomiarowych", "item1", "dk_rej_urzadzen_pomiar"),
        ["maszyna"] = new("01_rejestr_maszyn", "item2", "dk_rej_urzadzen_prze")
    };

    /// <summary>
    /// Column map per kind. Date is the default filter column, and AlternateDate is used when
    /// dateField is "alternate". A non-null Gross enables the gross metrics and includeGross. Names
    /// with a dot carry their own table prefix. The 16 keys, plus proforma and paragon, which
    /// resolve to the faktura entry, make up the kind enum in Parameters.
    /// </summary>
    private static readonly Dictionary<string, Source> Sources = new()
    {
        ["faktura"] = new(Date: "data_dokumentu", Number: "nrdok", Subject: "przedmiot",
            Gross: "wartosc_brutto", Currency: "waluta_kod", AlternateDate: "data_sprzedazy"),
        ["zamowienie"] = new(Date: "data_dokumentu", Number: "nrdok", Subject: "przedmiot_zamowienia",
            Status: "status", Gross: "s_wartosc_brutto", Currency: "waluta_kod", AlternateDate: "data_realizacji"),
        ["oferta"] = new(Date: "data_wystawienia", Number: "symbol", Subject: "przedmiot_oferty",
            Status: "status", Gross: "view_dk_oferty.s_wartosc_brutto", Currency: "waluta_kod"),
        ["dokument_magazynowy"] = new(Date: "data_dokumentu", Number: "nrdok", Subject: "przedmiot_dokumentu", Status: "status"),
        ["zadanie"] = new(Date: "data_od", Number: "nrdok", Subject: "tytul", Status: "status", AlternateDate: "data_do"),
        ["sprawa"] = new(Date: "data_przyjecia", Number: "symbol", Subject: "tytul", Status: "status", AlternateDate: "data_zakonczenia"),
        ["zlecenie_warsztatowe"] = new(Date: "data_dokumentu", Number: "nrdok", Subject: "czynnosci", Registration: "nr_rej",
            Status: "status", Gross: "s_wartosc_brutto", Currency: "waluta_kod", AlternateDate: "data_realizacji"),
        ["pojazd"] = new(Date: "data_p_rejstr", Number: null, Subject: "model", Registration: "nr_rej", AlternateDate: "add_time"),
        ["pismo"] = new(Date: "data_operacji", Number: "symbol", Subject: "przedmiot_pisma", Status: "status", AlternateDate: "data_wplywu"),
        ["korespondencja"] = new(Date: "data_operacji", Number: "symbol", Subject: "przedmiot", Status: "status", AlternateDate: "data_wplywu"),
        ["umowa"] = new(Date: "data_operacji", Number: "symbol", Subject: "przedmiot_umowy", Status: "status_umowy", AlternateDate: "data_od"),
        ["zlecenie_produkcyjne"] = new(Date: "data_dokumentu", Number: "nrdok", Subject: "przedmiot_produkcji", Status: "status",
            AlternateDate: "data_end")
        {
            Fields = new ReadField[]
            {
                new("plannedStart", "data_start", false), new("plannedEnd", "data_end", false),
                new("expectedDate", "data_oczekiwana", false), new("completionDate", "data_realizacji", false),
                new("products", "view_dk_produkcja_pr_gc.nazwa", true), new("performers", "view_dk_realizujacy_gc.realizujacy", true),
                new("productionLineId", "idlinia", false), new("productionStageId", "idetapy", false)
            }
        },
        ["produkt_magazynowy"] = new(Date: "add_time", Number: "symbol", Subject: "nazwa")
        {
            Fields = new ReadField[]
            {
                new("manufacturer", "producent", true), new("barcodes", "kodykreskowe", true), new("unit", "jednostka", true),
                new("warehouseId", "idm", false), new("warehouseName", "dk_magazyn_lista.nazwa", true),
                new("quantity", "sztuk2", false), new("minimum", "minimum", false), new("saleGrossPrice", "cena_brutto", false),
                new("currency", "waluta_kod", true)
            }
        },
        ["magazyn"] = new(Date: "add_time", Number: "symbol", Subject: "nazwa", Status: "status")
        {
            Fields = new ReadField[]
            {
                new("city", "miejscowosc", true), new("street", "ulica", true), new("visible", "status_s", false)
            }
        },
        ["urzadzenie_pomiarowe"] = new(Date: "data_przegladu", Number: "numer_ewidencyjny", Subject: "nazwa", Status: "status",
            AlternateDate: "data_sprawdzenia")
        {
            Fields = EquipmentFields(
                new("nextCalibration", "data_przegladu", false), new("nextCheck", "data_sprawdzenia", false),
                new("certificateValidDays", "view_dk_rm_swiadectwa.pozostalo_dni_swiadectwa", false))
        },
        ["maszyna"] = new(Date: "data_przegladu", Number: "symbol", Subject: "nazwa", Status: "status", AlternateDate: "add_time")
        {
            Fields = EquipmentFields(new("nextInspection", "data_przegladu", false),
                new("workHours", "czas_pracy", false), new("hoursUntilInspection", "czas_przeglad", false))
        }
    };

    internal const string SearchTool = "search_records";
    internal const string AnalyzeTool = "analyze_records";
    internal const string ItemsTool = "read_document_items";
    /// <summary>
    /// Kinds whose item rows can be read. The array is both the enum in the items schema and the
    /// ordinal whitelist checked in ExecuteItems. None of them is a ReadOnlyTargets key.
    /// </summary>
    private static readonly string[] ItemKinds = { "faktura", "proforma", "paragon", "oferta", "zamowienie",
        "zlecenie_warsztatowe", "zlecenie_produkcyjne", "dokument_magazynowy" };
    private readonly NavigationCatalog _catalog;
    private readonly DatabaseSession _database;
    private readonly LicenseService _licenses;
    private readonly FormService _forms;
    internal const string SearchDescription = "Wyszukaj istniejące rekordy Meteoryta. Wyniki są od najnowszej daty. Ostatnia wizyta pojazdu to zlecenie_warsztatowe z filtrem registration i limitem 1. Numer faktury podaj w number.";
    internal const string AnalyzeDescription = "Policz rekordy lub oblicz wartość brutto w bazie dla podanego zakresu. Możesz grupować według miesiąca lub oddziału. Urobek określ jako liczbę zleceń lub ich wartość brutto, zgodnie z poleceniem.";
    internal const string ItemsDescription = "Odczytaj zapisane pozycje jednego dokumentu, w tym produkty, usługi i robociznę. Podaj recordId z search_records lub dokładny numer. Możesz pobierać kolejne strony przez offset.";

    public AssistantRecordRead(NavigationCatalog catalog, DatabaseSession database, LicenseService licenses, FormService forms)
    {
        _catalog = catalog;
        _database = database;
        _licenses = licenses;
        _forms = forms;
    }

    /// <summary>
    /// Builds the field list shared by measuring devices and machines. Seven searchable identity
    /// and location columns come first, then the kind-specific extras passed in.
    /// </summary>
    private static ReadField[] EquipmentFields(params ReadField[] extra)
    {
        var fields = new List<ReadField>
        {
            new("serialNumber", "numer_seryjny", true), new("inventoryNumber", "numer_ewidencyjny", true),
            new("manufacturer", "producent", true), new("equipmentType", "typ_urzadzenia", true),
            new("location", "lo_nazwa", true), new("custodian", "nazwisko_op", true), new("statusName", "status_nazwa", true)
        };
        fields.AddRange(extra);
        return fields.ToArray();
    }

    /// <summary>
    /// Lets the caller pick out these three tool names; any other name returns false.
    /// </summary>
    internal static bool IsTool(string name)
    {
        return name is SearchTool or AnalyzeTool or ItemsTool;
    }

    /// <summary>
    /// Returns an anonymous object that serializes to a JSON-schema-style parameter definition. Any
    /// name other than the items or search tool falls into the analyze branch.
    /// </summary>
    internal static object Parameters(string name)
    {
        // String property whose maxLength equals the limit ReadText later enforces for the same
        // filter, e.g. 180 for query and 24 for registration.
        object Text(string description, int length)
        {
            return new { type = "string", description, maxLength = length };
        }

        // The limit range of 1–20 and offset range of 0–5000 mirror the checks in ExecuteItems.
        // additionalProperties false matches the Disallow handling on ItemRequest.
        if (name == ItemsTool)
        {
            return new
            {
                type = "object",
                properties = new
                {
                    kind = new { type = "string", @enum = ItemKinds },
                    recordId = new { type = "integer", minimum = 1, description = "ID dokumentu z wyniku wyszukiwania." },
                    number = Text("Dokładny numer dokumentu, jeśli nie znasz ID.", 100),
                    limit = new { type = "integer", minimum = 1, maximum = 20 },
                    offset = new { type = "integer", minimum = 0, maximum = 5000 }
                },
                required = new[] { "kind" },
                additionalProperties = false
            };
        }

        // Search and analyze share these filters. Proforma and paragon are appended to the kind
        // enum because Sources has no entries of its own for them.
        var properties = new Dictionary<string, object>
        {
            ["kind"] = new { type = "string", @enum = Sources.Keys.Concat(new[] { "proforma", "paragon" }).ToArray() },
            ["query"] = Text("Fragment nazwy, numeru, symbolu, danych klienta, rejestracji, numeru seryjnego lub ewidencyjnego.", 180),
            ["number"] = Text("Pełny numer dokumentu.", 100),
            ["registration"] = Text("Dokładna rejestracja dla pojazdu lub zlecenia warsztatowego.", 24),
            ["customer"] = Text("Nazwa klienta lub imię i nazwisko. Wystarczy fragment.", 180),
            ["mechanic"] = Text("Mechanik główny zlecenia warsztatowego. Wystarczy fragment imienia i nazwiska.", 100),
            ["from"] = Text("Pierwszy dzień okresu RRRR-MM-DD.", 10),
            ["to"] = Text("Ostatni dzień okresu włącznie, RRRR-MM-DD.", 10),
            ["dateField"] = new
            {
                type = "string",
                @enum = new[] { "main", "alternate" },
                description = "Domyślnie data główna. Alternate to np. data sprzedaży, termin zadania, data realizacji zlecenia lub data wpływu pisma."
            },
            ["branchId"] = new { type = "integer", minimum = 1, description = "Identyfikator oddziału, jeśli jest znany." },
            ["warehouseId"] = new { type = "integer", minimum = 1, description = "ID magazynu dla produkt_magazynowy, zawęża odczyt stanów do tego magazynu." }
        };

        if (name == SearchTool)
        {
            properties["limit"] = new { type = "integer", minimum = 1, maximum = 20 };
            // The 2000 ceiling matches the offset check in Bind and the nextOffset cap in Execute.
            properties["offset"] = new { type = "integer", minimum = 0, maximum = 2000 };
            properties["includeGross"] = new { type = "boolean", description = "Włącz, gdy użytkownik pyta o kwotę znalezionego dokumentu." };
        }
        else
        {
            // Analyze swaps paging for a required metric and an optional grouping. Bind rejects
            // limit, offset and includeGross on this tool.
            properties["metric"] = new
            {
                type = "string",
                @enum = new[] { "count", "gross_sum", "gross_average" },
                description = "Wartości brutto dla faktur, zamówień, ofert i zleceń warsztatowych. Podaj oba końce okresu, maksymalnie rok."
            };
            properties["groupBy"] = new { type = "string", @enum = new[] { "month", "branch" } };
        }

        return new
        {
            type = "object",
            properties,
            required = name == SearchTool ? new[] { "kind" } : new[] { "kind", "metric" },
            additionalProperties = false
        };
    }

    /// <summary>
    /// Item reads bypass Bind. For search and analyze, the spec returned by SourceList is discarded
    /// because Bind already resolved the Source. The license status is fetched fresh on each call
    /// and passed into the read.
    /// </summary>
    internal async Task<object?> Execute(string name, RagScope scope, JsonElement arguments, CancellationToken ct)
    {
        if (name == ItemsTool)
        {
            return await ExecuteItems(scope, arguments, ct);
        }

        var selection = Bind(name, scope, arguments);
        var (item, _) = SourceList(selection.Kind);
        var result = await _database.ReadAssistantNavigationAsync(item, await _licenses.StatusAsync(ct), selection, ct);
        // nextOffset is offered only for searches, which have no metric, and only while it stays
        // within the 2000 limit Bind accepts. For example, offset 1990 with limit 10 gives 2000,
        // while offset 1995 with limit 10 gives 2005 and becomes null.
        return new
        {
            recordKind = selection.Kind,
            source = item.Caption,
            date = selection.Date,
            from = selection.From,
            to = selection.To,
            metric = selection.Metric,
            groupBy = selection.GroupBy,
            columns = result.Columns,
            rows = result.Rows,
            hasMore = result.HasMore,
            nextOffset = result.HasMore && selection.Metric is null && result.Offset + result.Limit <= 2000
                ? result.Offset + result.Limit
                : (int?)null
        };
    }

    /// <summary>
    /// Kinds in ReadOnlyTargets keep their fixed target and leave the spec null. Other kinds take
    /// module and table from their AssistantDocuments spec, and proforma and paragon reuse the
    /// faktura spec but point at their own list items. The list is then looked up in menu1 of the
    /// current catalog.
    /// </summary>
    private (NavigationItem Item, AssistantDocuments.Kind Spec) SourceList(string name)
    {
        AssistantDocuments.Kind? spec = null;
        if (!ReadOnlyTargets.TryGetValue(name, out var target))
        {
            spec = AssistantDocuments.Get(name is "proforma" or "paragon" ? "faktura" : name);
            var item = name switch
            {
                "proforma" => "item3",
                "paragon" => "item4",
                _ => spec.Item
            };
            target = new ReadTarget(spec.Module, item, spec.Table);
        }

        var source = _catalog.GetCurrent(target.Module, "menu1", target.Item);
        // The catalog entry must be a supported, non-navigate-only list view over exactly the
        // expected table. Anything else is rejected before a query runs.
        if (!source.Supported || source.NavigateOnly || source.ViewKind != "list" || source.Table != target.Table)
        {
            throw Invalid("Źródłowa lista tego rodzaju dokumentów jest niedostępna.");
        }
        return (source, spec!);
    }

    /// <summary>
    /// Validates an item request, finds the parent document by ID or exact number, then pages its
    /// item rows through FormService. The checks pass when a positive recordId or a non-blank
    /// number is given, and limit and offset, if present, lie within 1–20 and 0–5000.
    /// </summary>
    private async Task<object?> ExecuteItems(RagScope scope, JsonElement arguments, CancellationToken ct)
    {
        var input = ReadArguments<ItemRequest>(arguments);
        if (input is null || !ItemKinds.Contains(input.Kind, StringComparer.Ordinal))
        {
            throw Invalid("Wybierz rodzaj dokumentu, który udostępnia pozycje.");
        }
        var number = ReadText(input.Number, 100);
        if ((input.RecordId is not null && input.RecordId <= 0) || (input.RecordId is null && number is null)
            || input.Limit is < 1 or > 20 || input.Offset is < 0 or > 5000)
        {
            throw Invalid("Podaj ID lub dokładny numer zapisanego dokumentu i poprawny zakres pozycji.");
        }

        var (item, kind) = SourceList(input.Kind);
        // Indexed by the spec's Name, so that name must be a Sources key or the indexer throws
        // KeyNotFoundException.
        var source = Sources[kind.Name];
        // Production orders read their items from dk_produkcja_pr; every other kind uses the
        // product table named by its spec.
        string productTable = kind.Name == "zlecenie_produkcyjne" ? "dk_produkcja_pr" : kind.ProductTable;
        // This Selection only locates the parent document: main date column, no date range or text
        // filters, fixed limit 2 and offset 0. Item paging comes from input.Limit and input.Offset
        // in the callback below.
        var selection = new Selection(scope, source, input.Kind, kind.ContactPrefix, source.Date, null, number,
            null, null, null, null, null, 2, 0, null, null, null, false, input.RecordId);
        // DatabaseSession resolves the document and supplies connection, transaction, license and
        // document ID to the callback. The callback reads items in that same transaction,
        // defaulting to 10 rows from offset 0.
        var result = await _database.ReadAssistantChildrenAsync(item, await _licenses.StatusAsync(ct), selection, (connection, transaction, info, license, documentId, token)
            => _forms.ReadAssistantItemsAsync(connection, transaction, info, item, license, documentId, productTable,
                input.Limit ?? 10, input.Offset ?? 0, token), ct);
        // Same paging rule as Execute with the 5000 ceiling. For example, offset 4990 with limit
        // 20 would reach 5010, so nextOffset is null.
        return new { kind = input.Kind, id = result.Id, number = result.Number, currency = result.Currency,
            columns = result.Data.Columns, rows = result.Data.Rows, hasMore = result.Data.HasMore,
            nextOffset = result.Data.HasMore && result.Data.Offset + result.Data.Limit <= 5000 ? result.Data.Offset + result.Data.Limit : (int?)null };
    }

    /// <summary>
    /// Validates search and analyze arguments against the chosen kind and tool and produces the
    /// Selection that DatabaseSession queries. Each rule violation throws a 422 validation error.
    /// </summary>
    private static Selection Bind(string name, RagScope scope, JsonElement arguments)
    {
        var args = ReadArguments<AssistantRecordRequest>(arguments);
        if (args?.Kind is null || !Sources.TryGetValue(
            args.Kind is "proforma" or "paragon" ? "faktura" : args.Kind, out var source))
        {
            throw Invalid("Wybierz obsługiwany rodzaj dokumentu.");
        }

        // Read-only target kinds have no AssistantDocuments spec, so they carry no contact prefix.
        string? contactPrefix = ReadOnlyTargets.ContainsKey(args.Kind) ? null :
            AssistantDocuments.Get(args.Kind is "proforma" or "paragon" ? "faktura" : args.Kind).ContactPrefix;
        var date = ParseDate(args.From);
        var end = ParseDate(args.To);
        // A range whose start and end fall on the same day is accepted, since "to" is inclusive.
        // BranchId only has to be at least 1 when given.
        if ((end is not null && date is not null && end.Value < date.Value) || (args.BranchId is < 1) ||
            args.Limit is < 1 or > 20 || args.Offset is < 0 or > 2000)
        {
            throw Invalid("Sprawdź zakres dat, oddział lub limit wyników.");
        }
        if (args.WarehouseId is not null && (args.WarehouseId <= 0 || args.Kind != "produkt_magazynowy"))
        {
            throw Invalid("Podaj poprawny identyfikator magazynu tylko przy odczycie indeksu produktów.");
        }
        // An unknown dateField value, or "alternate" on a kind without AlternateDate such as
        // oferta or produkt_magazynowy, is rejected rather than falling back to the main date.
        var dateColumn = args.DateField switch
        {
            null or "main" => source.Date,
            "alternate" when source.AlternateDate is not null => source.AlternateDate,
            _ => throw Invalid("Ten moduł nie udostępnia wybranej daty.")
        };

        // Analysis takes no paging or includeGross. Gross metrics need a Gross column. Gross
        // metrics and month grouping both need both range ends at most 366 days apart, so a
        // 367-day gap fails. A plain count, ungrouped or grouped by branch, may be unbounded.
        if (name == AnalyzeTool)
        {
            bool badGroup = args.GroupBy is not (null or "month" or "branch");
            if (args.Metric is not ("count" or "gross_sum" or "gross_average") ||
                badGroup || args.Limit is not null || args.Offset is not null || args.IncludeGross is not null)
            {
                throw Invalid("Wybierz miarę i sposób grupowania.");
            }
            if (args.Metric != "count" && source.Gross is null) throw Invalid("Ten moduł udostępnia liczbę rekordów.");
            if (args.Metric != "count" || args.GroupBy == "month")
            {
                if (date is null || end is null || end.Value.DayNumber - date.Value.DayNumber > 366)
                {
                    throw Invalid("Podaj początek i koniec okresu, maksymalnie rok.");
                }
            }
        }
        else if (args.Metric is not null || args.GroupBy is not null)
        {
            throw Invalid("Do podsumowania użyj narzędzia analizy.");
        }

        // includeGross on a kind with no Gross column is refused instead of being silently
        // ignored.
        if (args.IncludeGross == true && source.Gross is null)
        {
            throw Invalid("Ta lista nie udostępnia wartości brutto.");
        }

        // Text filters come back trimmed. Limit and offset default to 10 and 0. Metric and GroupBy
        // are null for searches.
        return new Selection(scope, source, args.Kind, contactPrefix, dateColumn, ReadText(args.Query, 180),
            ReadText(args.Number, 100), ReadText(args.Registration, 24), ReadText(args.Customer, 180),
            date, end, args.BranchId, args.Limit ?? 10, args.Offset ?? 0, args.Metric,
            args.GroupBy, ReadText(args.Mechanic, 100), args.IncludeGross == true, WarehouseId: args.WarehouseId);
    }

    /// <summary>
    /// Requires a JSON object and rejects repeated property names before deserializing, so a
    /// duplicated filter cannot pass. Deserialization errors, including unknown members on
    /// ItemRequest, become the same 422 message.
    /// </summary>
    private static T? ReadArguments<T>(JsonElement arguments)
    {
        if (arguments.ValueKind != JsonValueKind.Object ||
            arguments.EnumerateObject().GroupBy(field => field.Name).Any(group => group.Count() > 1))
        {
            throw Invalid("Podaj prawidłowe filtry odczytu.");
        }
        try { return JsonSerializer.Deserialize<T>(arguments, Json); }
        catch (JsonException) { throw Invalid("Podaj prawidłowe filtry odczytu."); }
    }

    /// <summary>
    /// Null means no bound. Otherwise only an exact yyyy-MM-dd string in invariant culture with a
    /// year from 1900 to 9998 passes; anything else throws.
    /// </summary>
    private static DateOnly? ParseDate(string? value)
    {
        if (value is null) return null;
        if (DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var result) &&
            result.Year is >= 1900 and < 9999)
        {
            return result;
        }
        throw Invalid("Wpisz datę w formacie RRRR-MM-DD.");
    }

    /// <summary>
    /// Length is checked before trimming, so padding counts: "  ABC " against a maximum of 5 is
    /// rejected even though "ABC" fits. Control characters and whitespace-only text are also
    /// refused, and null passes through as null.
    /// </summary>
    private static string? ReadText(string? value, int max)
    {
        if (value is not null && (value.Length > max || value.Any(char.IsControl) || value.Trim().Length == 0))
        {
            throw Invalid("Sprawdź treść filtra.");
        }
        return value?.Trim();
    }

    /// <summary>
    /// Every validation failure in this class shares status 422, code assistant_record_read and
    /// IsValidation.
    /// </summary>
    internal static ApiException Invalid(string message)
    {
        return new ApiException(422, "assistant_record_read", message) { IsValidation = true };
    }

    /// <summary>
    /// Number is null where a kind has no document number, as for pojazd. Fields defaults to an
    /// empty list for kinds without extra columns.
    /// </summary>
    internal sealed record Source(string Date, string? Number, string Subject, string? Registration = null,
        string? Status = null, string? Gross = null, string? Currency = null, string? AlternateDate = null)
    {
        internal IReadOnlyList<ReadField> Fields { get; init; } = [];
    }
    /// <summary>
    /// Pairs an English output name with its column. In the maps above, the flag is true for text
    /// columns and false for dates, IDs and quantities.
    /// </summary>
    internal sealed record ReadField(string Name, string Column, bool Searchable = false);

    private sealed record ReadTarget(string Module, string Item, string Table);

    /// <summary>
    /// Carries every filter DatabaseSession needs. RecordId is only set by ExecuteItems, and
    /// WarehouseId only by Bind for produkt_magazynowy.
    /// </summary>
    internal sealed record Selection(RagScope Scope, Source Source, string Kind, string? ContactPrefix, string Date,
        string? Query, string? Number, string? Registration, string? Customer, DateOnly? From, DateOnly? To,
        long? BranchId, int Limit, int Offset, string? Metric, string? GroupBy, string? Mechanic,
        bool IncludeGross, long? RecordId = null, long? WarehouseId = null);

    /// <summary>
    /// Unknown JSON properties make deserialization throw, which ReadArguments turns into a 422.
    /// </summary>
    [System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
    private sealed record ItemRequest(string Kind, long? RecordId, string? Number, int? Limit, int? Offset);
}
