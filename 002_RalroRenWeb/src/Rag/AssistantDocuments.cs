using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Navigation;

// Jednorazowe dokumenty inicjowane przez Asystenta.
namespace RalroRen.Web.Rag;

internal static class AssistantDocuments
{
    /// <summary>
    /// Date, Time and Deadline control how DateValue formats a value. Choice and Text pass through
    /// it unchanged.
    /// </summary>
    internal enum Input { Text, Date, Time, Deadline, Choice }
    internal sealed record HeaderField(
        string Key,
        string Column,
        string Label,
        Input Type = Input.Text,
        bool UseNotes = false);

    internal sealed record Kind(
        string Name,
        string Caption,
        string Module,
        string Item,
        string Table,
        string? SubjectField,
        string DetailsField,
        string ContactPrefix,
        string ContactIdField,
        string? ProductTable = null)
    {
        /// <summary>
        /// Looks up the kind's header by Name, so every entry in Kinds needs a key in Headers with
        /// exactly the same name. A missing key throws KeyNotFoundException on first use.
        /// </summary>
        public IReadOnlyDictionary<string, HeaderField> Header => Headers[Name];
    }

    private static readonly Dictionary<string, IReadOnlyDictionary<string, HeaderField>> Headers = new()
    {
        ["faktura"] = Header(
            new("issuedOn", "data_dokumentu", "data wystawienia", Input.Time),
            new("saleOn", "data_sprzedazy", "data sprzedaży", Input.Time),
            new(
                "documentType",
                "id_dl",
                "typ dokumentu sprzedaży: krajowa, proforma, paragon, nazwa innego typu z formularza lub kod id_dl",
                Input.Choice),
            PaymentMethod("forma_platnosci"),
            PaymentTerm()),
        ["zamowienie"] = Header(
            new("issuedOn", "data_dokumentu", "data zamówienia", Input.Time),
            new("dueOn", "data_realizacji", "termin realizacji zamówienia", Input.Time),
            PaymentMethod("forma_platnosci"),
            PaymentTerm()),
        ["oferta"] = Header(
            new("issuedOn", "data_wystawienia", "data wystawienia oferty", Input.Time),
            new("validityPeriod", "waznosc_oferty", "ważność oferty, np. 21 dni"),
            new("deliveryTerm", "termin_dostawy", "termin dostawy"),
            new("completedOn", "data_realizacji", "data realizacji oferty", Input.Date),
            PaymentMethod("forma_platnosci"),
            PaymentTerm(useNotes: true)),
        ["dokument_magazynowy"] = Header(
            new("issuedOn", "data_dokumentu", "data dokumentu magazynowego", Input.Time),
            new(
                "documentType",
                "id_dl",
                "typ dokumentu magazynowego, np. PZ, WZ, RW, MM- lub MM+",
                Input.Choice),
            new("warehouse", "id1", "nazwa magazynu podstawowego", Input.Choice),
            new("targetWarehouse", "id2", "nazwa magazynu docelowego", Input.Choice)),
        ["zlecenie_produkcyjne"] = Header(
            new("issuedOn", "data_dokumentu", "data zlecenia produkcyjnego", Input.Time),
            new("startsOn", "data_start", "planowane rozpoczęcie produkcji", Input.Time),
            new("dueOn", "data_end", "planowane zakończenie produkcji", Input.Time),
            new("expectedOn", "data_oczekiwana", "oczekiwana data produkcji", Input.Date),
            new("productionLine", "idlinia", "linia produkcyjna", Input.Choice),
            new("productionStage", "idetapy", "etap realizacji produkcji", Input.Choice),
            new("assignee", "id_opiekun", "wykonawca zlecenia produkcyjnego", Input.Choice)),
        ["zadanie"] = Header(
            new("startsOn", "data_od", "Data od, początek zadania", Input.Time),
            new("dueOn", "data_do", "Data do, termin zadania", Input.Deadline),
            new(
                "assignee",
                "id_opiekun",
                "wykonawca lub odbiorca zadania, imię i nazwisko",
                Input.Choice),
            new("assigner", "id_zlecajacy", "zlecający zadanie", Input.Choice),
            new("supervisor", "id_nadzorujacy", "nadzorujący", Input.Choice),
            new("priority", "priorytet", "priorytet zadania", Input.Choice),
            new("status", "status", "status zadania", Input.Choice)),
        ["sprawa"] = Header(
            new("receivedOn", "data_przyjecia", "data przyjęcia sprawy", Input.Date),
            new("closedOn", "data_zakonczenia", "faktyczna data zakończenia sprawy", Input.Date),
            new("hearingOn", "poz_termin_rozp", "data pierwszej rozprawy", Input.Time),
            new("reference", "sygnatura", "sygnatura akt"),
            new("assignee", "id_opiekun", "prowadzący sprawę", Input.Choice),
            new("status", "status", "status sprawy", Input.Choice)),
        ["zlecenie_warsztatowe"] = Header(
            new("issuedOn", "data_dokumentu", "data zlecenia", Input.Time),
            new("startsOn", "data_od", "Data od, początek zlecenia lub przyjęcie pojazdu", Input.Time),
            new("dueOn", "data_do", "Data do, termin zakończenia zlecenia", Input.Deadline),
            new("completedOn", "data_realizacji", "data realizacji zlecenia", Input.Time),
            new("mechanic", "mechanik", "mechanik główny"),
            new("vin", "nr_nadwozia", "VIN"),
            new("make", "marka", "marka pojazdu"),
            new("model", "model", "model pojazdu"),
            new("mileage", "przebieg", "przebieg pojazdu"),
            new("damage", "opis_usz", "opis usterki"),
            new("work", "czynnosci", "czynności do wykonania w zleceniu warsztatowym"),
            PaymentMethod("platnosc"),
            PaymentTerm(useNotes: true)),
        ["pojazd"] = Header(
            new("vin", "nr_nadwozia", "VIN"),
            new("make", "marka", "marka pojazdu"),
            new("model", "model", "model pojazdu"),
            new("year", "rok", "rok produkcji pojazdu"),
            new("mileage", "stan_licznika2", "przebieg pojazdu"),
            new("registeredOn", "data_p_rejstr", "data pierwszej rejestracji", Input.Date)),
        ["pismo"] = Header(
            new("issuedOn", "data_operacji", "data operacji", Input.Time),
            new("receivedOn", "data_wplywu", "data wpływu", Input.Date),
            new("replyDueOn", "termin_odp", "termin odpowiedzi", Input.Date),
            new("repliedOn", "data_odp", "faktyczna data odpowiedzi", Input.Date),
            new("status", "status", "status pisma", Input.Choice)),
        ["korespondencja"] = Header(
            new("issuedOn", "data_operacji", "data operacji", Input.Time),
            new("receivedOn", "data_wplywu", "data wpływu lub nadania", Input.Date),
            new("replyDueOn", "termin_odp", "termin odpowiedzi", Input.Date),
            new("repliedOn", "data_odp", "faktyczna data odpowiedzi", Input.Date),
            new("direction", "typ", "przychodząca lub wychodząca", Input.Choice),
            new("reference", "nrdok", "numer pisma źródłowego"),
            new("documentType", "typ_dokumentu", "typ pisma źródłowego"),
            new("documentSubject", "przedmiot", "przedmiot korespondencji"),
            new("status", "status", "status korespondencji", Input.Choice)),
        ["umowa"] = Header(
            new("issuedOn", "data_operacji", "data operacji", Input.Date),
            new("signedOn", "data_od", "data zawarcia umowy", Input.Date),
            new("endsOn", "datau_do", "data zakończenia umowy", Input.Date),
            new("validFrom", "data_obowiazywania_od", "obowiązuje od", Input.Date),
            new("validUntil", "data_obowiazywania_do", "obowiązuje do", Input.Date),
            new("completedOn", "data_realizacji", "data realizacji umowy", Input.Time),
            new("body", "tresc", "pełna treść umowy"),
            new("status", "status_umowy", "status umowy")),
    };

    private static Dictionary<string, HeaderField> Header(params HeaderField[] fields) =>
        fields.ToDictionary(field => field.Key, StringComparer.Ordinal);

    /// <summary>
    /// The payment method column differs between kinds, for example "platnosc" in the workshop
    /// order.
    /// </summary>
    private static HeaderField PaymentMethod(string column = "forma_platnosci") => new(
        "paymentMethod",
        column,
        "forma płatności, np. Przelew, Gotówka, Karta",
        Input.Text);

    /// <summary>
    /// useNotes is set for the offer and the workshop order.
    /// </summary>
    private static HeaderField PaymentTerm(bool useNotes = false) => new(
        "paymentTerm",
        "termin_platnosci",
        "termin płatności, np. 14 dni albo konkretna data RRRR-MM-DD",
        Input.Text,
        useNotes);

    /// <summary>
    /// Maps contact keys to column names and length limits. The same limits feed ContactSchema and
    /// ReadContact, so a change here changes both the advertised schema and the validation.
    /// </summary>
    private static readonly Dictionary<string, (string Column, int Limit)> ContactFields = new(StringComparer.Ordinal)
    {
        ["name"] = ("nazwa", 180),
        ["firstName"] = ("imie", 100),
        ["lastName"] = ("nazwisko", 100),
        ["nip"] = ("nip", 20),
        ["phone"] = ("telefon", 50),
        ["mobile"] = ("komorka", 50),
        ["email"] = ("email", 180),
        ["street"] = ("ulica", 100),
        ["building"] = ("numer_budynku", 20),
        ["postcode"] = ("kod_pocztowy", 12),
        ["city"] = ("miejscowosc", 100),
        ["country"] = ("kraj", 50),
    };

    /// <summary>
    /// ContactPrefix plus a ContactFields column names the form's contact column. ContactIdField is
    /// paired with the prefix, for example "a_" with "a_id". A null ProductTable means the kind
    /// accepts no items.
    /// </summary>
    internal static readonly Kind[] Kinds =
    [
        new("faktura", "Faktura sprzedaży", "04_faktury", "item2", "dk_faktury", "przedmiot", "uwagi", "a_", "a_id", "dk_faktury_pr"),
        new("zamowienie", "Zamówienie", "05_zamowienia", "item1", "dk_zamowienia", "przedmiot_zamowienia", "uwagi", "a_", "a_id", "dk_zamowienia_pr"),
        new("oferta", "Oferta wychodząca", "03_oferty", "item2", "dk_oferty", "przedmiot_oferty", "uwagi", "d_", "d_id", "dk_oferty_pr"),
        new("dokument_magazynowy", "Dokument magazynowy", "03_magazyn", "item2", "dk_dokumenty", "przedmiot_dokumentu", "uwagi", "a_", "a_id", "dk_dokumenty_pr"),
        new("zadanie", "Zadanie", "02_zaplanowane_zadania", "item1", "dk_planner", "tytul", "opis", "d_", "d_id"),
        new("sprawa", "Sprawa", "02_sprawy", "item1", "dk_sprawy", "tytul", "opis", "d_", "d_id"),
        new("zlecenie_warsztatowe", "Zlecenie warsztatowe", "05_zlecenia_warsztatowe", "item1", "dk_zlecenia_wa", "czynnosci", "uwagi", "a_", "a_id", "dk_zlecenia_wa_pr"),
        new("pojazd", "Pojazd", "01_rejestr_pojazdow", "item1", "dk_rej_pojazdow", null, "uwagi", "w_", "w_id"),
        new("pismo", "Pismo", "04_rejestr_pism", "item1", "dk_rej_pism", "przedmiot_pisma", "tresc_dok", "", "idu"),
        new("korespondencja", "Wpis w Książce korespondencji", "03_ksiazka_korespondencji", "item1", "dk_ks_koresp", "temat", "tresc", "", "idu"),
        new("umowa", "Umowa", "03_rejestr_umow", "item1", "dk_rejestr_umow", "przedmiot_umowy", "uwagi", "", "idu", "dk_umowy_pr"),
        new("zlecenie_produkcyjne", "Zlecenie produkcyjne", "10_produkcja", "item1", "dk_produkcja", "przedmiot_produkcji", "uwagi", "a_", "a_id"),
    ];

    /// <summary>
    /// Used in both the items schema and ReadPositions, so the advertised and the enforced limits
    /// stay equal.
    /// </summary>
    internal const int MaximumPositions = 20;
    internal const string ToolName = "prepare_document";
    internal const int MaximumPerRequest = 5;
    internal const string Description =
        "Przygotuj jeden nowy dokument do otwarcia w formularzu Meteoryta. Użyj danych podanych przez użytkownika.";

    internal const string ProductionKind = "zlecenie_produkcyjne";
    internal const string ProductionSaveTool = "save_production_order";
    internal const string ProductionSaveDescription =
        "Zapisz nowe zlecenie produkcyjne w statusie Niezrealizowane. Użyj tylko na wyraźne polecenie zapisu. "
        + "Podaj przedmiot oraz dane klienta. Przy ponowieniu wyślij to samo requestId.";

    /// <summary>
    /// Builds a JSON schema fragment for a string. The description is left out entirely when null.
    /// </summary>
    private static object Text(int limit, string? description = null) =>
        description is null ? new { type = "string", maxLength = limit } : new { type = "string", maxLength = limit, description };

    /// <summary>
    /// additionalProperties false asks the model to send only the listed keys. The readers reject
    /// extra keys anyway.
    /// </summary>
    private static object Object(object properties) => new
    {
        type = "object",
        properties,
        additionalProperties = false,
    };

    private static object ContactSchema
    {
        get
        {
            var properties = ContactFields.ToDictionary(
                pair => pair.Key,
                pair => (object)Text(
                    pair.Value.Limit,
                    pair.Key switch
                    {
                        "name" => "Nazwa firmy lub instytucji. Imię i nazwisko osoby podaj osobno.",
                        "firstName" => "Imię klienta lub osoby kontaktowej w mianowniku.",
                        "lastName" => "Nazwisko klienta lub osoby kontaktowej w mianowniku.",
                        _ => null,
                    }));
            // fullName is not a ContactFields key. ReadContact accepts it separately and turns it
            // into firstName and lastName.
            properties["fullName"] = Text(180, "Jedno imię i nazwisko osoby, np. Jan Kowalski. Preferuj osobne firstName i lastName.");
            return Object(properties);
        }
    }

    private static object HeaderSchema => Object(Headers.Values
        .SelectMany(fields => fields.Values)
        .GroupBy(definition => definition.Key)
        .ToDictionary(
            group => group.Key,
            group =>
            {
                // HeaderSchema merges fields from all kinds by key into one object schema. The
                // distinct labels are joined into the description, so "issuedOn" lists every label
                // used for it, separated by " / ". Per-kind validity is enforced later in
                // ReadHeader, not by this schema.
                var hint = string.Join(" / ", group.Select(definition => definition.Label).Distinct());
                return group.Key switch
                {
                    "documentType" => (object)new
                    {
                        // documentType may arrive as text or as a non-negative integer code. Only
                        // an invoice turns the number into text in ReadHeader. For other kinds, a
                        // number fails ReadText and is rejected.
                        anyOf = new object[] { Text(2000), new { type = "integer", minimum = 0 } },
                        description = hint,
                    },
                    "body" => Text(8000, hint),
                    _ => Text(2000, hint),
                };
            }));

    private static object PositionSchema => Object(new
    {
        name = Text(255, "Nazwa produktu lub usługi"),
        symbol = Text(100, "Symbol wpisywany w pozycji"),
        manufacturer = Text(150, "Producent"),
        comment = Text(2000, "Uwagi do pozycji"),
        productCode = Text(100, "Symbol produktu w katalogu, gdy użytkownik chce wybrać istniejący towar"),
        quantity = new { type = "number", minimum = 0, maximum = 999999999m },
        unit = Text(50, "Jednostka"),
        vat = Text(10, "Stawka VAT, np. 23, ZW, NP"),
        netPrice = new { type = "number", minimum = 0, maximum = 999999999.99m },
        grossPrice = new { type = "number", minimum = 0, maximum = 999999999.99m },
        discount = new { type = "number", minimum = 0, maximum = 100 },
    });

    /// <summary>
    /// Returns null when contact was not sent at all. fullName is always removed from the result.
    /// It is split into first and last name only when one of those is missing.
    /// </summary>
    private static IReadOnlyDictionary<string, string>? ReadContact(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Undefined)
            return null;
        var contact = ReadFields(element, "dane kontaktowe", (key, value) =>
            key == "fullName"
                ? ReadText(value, 180, false)
                : ContactFields.TryGetValue(key, out var field) ? ReadText(value, field.Limit, false) : null);
        if (!contact.Remove("fullName", out var fullName) || fullName.Length == 0)
            return contact;
        var firstName = contact.GetValueOrDefault("firstName");
        var lastName = contact.GetValueOrDefault("lastName");
        if (!string.IsNullOrEmpty(firstName) && !string.IsNullOrEmpty(lastName))
            return contact;
        // Split with a null separator splits on any whitespace. Exactly two words are required,
        // each at least partly letters and otherwise only letters, apostrophes or hyphens. For
        // example, "Jan Kowalski" splits, while "Anna Maria Nowak" or "J. Kowalski" is rejected.
        var parts = fullName.Normalize().Split(null as char[], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 2
            || parts.Any(part => part.Length > 100
                || !part.Any(char.IsLetter)
                || !part.All(ch =>
                    char.IsLetter(ch) || ch is '\'' or '-' or '’'))
            || !string.IsNullOrEmpty(firstName)
            && !firstName.Equals(parts[0], StringComparison.OrdinalIgnoreCase)
            || !string.IsNullOrEmpty(lastName)
            && !lastName.Equals(parts[1], StringComparison.OrdinalIgnoreCase))
        {
            throw InvalidArguments("Wpisz imię klienta w firstName, a nazwisko w lastName.");
        }
        contact["firstName"] = string.IsNullOrEmpty(firstName) ? parts[0] : firstName;
        contact["lastName"] = string.IsNullOrEmpty(lastName) ? parts[1] : lastName;
        return contact;
    }

    /// <summary>
    /// Reads the header for one kind. "work" is accepted as multiline text only for production and
    /// workshop orders, and any other kind rejects it with its own message. A key outside the
    /// kind's header is rejected. Only fields typed Input.Text may contain line breaks or tabs, and
    /// "body" may hold up to 8000 characters instead of 2000.
    /// </summary>
    private static Dictionary<string, string>? ReadHeader(Kind kind, JsonElement element) =>
        element.ValueKind == JsonValueKind.Undefined ? null : ReadFields(element, "pola dokumentu", (key, value) =>
            key == "work" && kind.Name is ProductionKind or "zlecenie_warsztatowe"
                ? ReadText(value, 2000, true)
                    ?? throw InvalidArguments("Podaj czynności do wykonania jako tekst o długości do 2000 znaków.")
                : key == "work"
                ? throw InvalidArguments($"Dokument „{kind.Caption}” nie ma pola „Czynności do wykonania”. Opis pracy podaj w uwagach.")
                : kind.Header.TryGetValue(key, out var field)
                ? kind.Name == "faktura" && key == "documentType" && value.ValueKind == JsonValueKind.Number
                    ? (value.TryGetInt32(out var number) && number >= 0
                        ? number.ToString(CultureInfo.InvariantCulture)
                        : null)
                    : ReadText(value, key == "body" ? 8000 : 2000, field.Type == Input.Text)
                : throw InvalidArguments($"Pole „{key}” jest niedostępne w dokumencie „{kind.Caption}”."));

    /// <summary>
    /// Reads every property of an object through the given reader. A non-object, a reader result of
    /// null, or a name repeated in the JSON each throw, naming the section label in the message.
    /// </summary>
    private static Dictionary<string, string> ReadFields(
        JsonElement element,
        string label,
        Func<string, JsonElement, string?> read)
    {
        if (element.ValueKind != JsonValueKind.Object)
            throw InvalidArguments($"Sprawdź {label}.");
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            var value = read(property.Name, property.Value);
            if (value is null || !result.TryAdd(property.Name, value))
            {
                throw InvalidArguments($"Pole „{property.Name}” nie pasuje do sekcji „{label}”.");
            }
        }
        return result;
    }

    /// <summary>
    /// Length is checked before trimming, so surrounding spaces count toward the limit. A string of
    /// only spaces passes and becomes "". Control characters are rejected, except that multiline
    /// text may contain \n, \r and \t.
    /// </summary>
    private static string? ReadText(JsonElement value, int limit, bool multiline) =>
        value.ValueKind == JsonValueKind.String
        && value.GetString() is { } text
        && text.Length <= limit
        && !text.Any(ch => char.IsControl(ch) && !(multiline && ch is '\n' or '\r' or '\t'))
            ? text.Trim()
            : null;

    /// <summary>
    /// Builds column-to-value pairs for the form. Each column name carries the kind's
    /// ContactPrefix, for example "a_" + "nazwa" gives "a_nazwa". Empty values are skipped. Every
    /// key here comes from ContactFields, because ReadContact removed fullName.
    /// </summary>
    internal static Dictionary<string, string> DirectContact(Kind kind, Draft draft)
    {
        var contact = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (draft.Contact is not null)
        {
            foreach (var (key, value) in draft.Contact)
            {
                if (value.Length > 0)
                    contact[kind.ContactPrefix + ContactFields[key].Column] = value;
            }
        }
        // The free-text party is used only when no contact value survived. Ten ASCII digits, such
        // as "1234567890", are written as a NIP. Anything else is written as the name.
        if (contact.Count == 0 && draft.Party is { Length: > 0 } party)
        {
            var column = party.Length == 10 && party.All(char.IsAsciiDigit) ? "nip" : "nazwa";
            contact[kind.ContactPrefix + column] = party;
        }
        return contact;
    }

    // Zachowuje kanoniczny format wartości.
    internal static string? DateValue(string value, Input type)
    {
        if (type is not (Input.Date or Input.Time or Input.Deadline))
            return value;
        if (!DateTime.TryParseExact(value, ["yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss", "yyyy-MM-dd HH:mm:ss"], CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            return null;
        if (type == Input.Date)
            return date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (type == Input.Deadline && value.Length == 10)
            date = date.AddHours(23).AddMinutes(59).AddSeconds(59);
        return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns null when items were not sent. Kinds without a ProductTable reject any item list,
    /// and so does a list with fewer than 1 or more than MaximumPositions entries.
    /// </summary>
    internal static Position[]? ReadPositions(Kind kind, JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Undefined)
            return null;
        if (kind.ProductTable is null
            || element.ValueKind != JsonValueKind.Array
            || element.GetArrayLength() is < 1 or > MaximumPositions)
        {
            throw InvalidArguments("Ten dokument nie obsługuje podanej listy pozycji.");
        }
        return element.EnumerateArray().Select(ReadPosition).ToArray();
    }

    private static Position ReadPosition(JsonElement item)
    {
        var values = ReadFields(item, "pozycja", (key, value) => key switch
        {
            "name" => ReadText(value, 255, false),
            "symbol" or "productCode" => ReadText(value, 100, false),
            "manufacturer" => ReadText(value, 150, false),
            "comment" => ReadText(value, 2000, true),
            "unit" => ReadText(value, 50, false),
            "vat" => ReadText(value, 10, false),
            "quantity" or "netPrice" or "discount" or "grossPrice"
                when value.ValueKind == JsonValueKind.Number
                    && value.TryGetDecimal(out var number)
                    && number >= 0
                    && number <= 999999999.99m
                    && (key != "quantity" || number > 0)
                    && (key != "discount" || number <= 100)
                    && decimal.Round(number, key == "quantity" ? 6 : 4) == number
                => number.ToString(CultureInfo.InvariantCulture),
            _ => null,
        });

        // An empty string is treated the same as an absent field.
        string? Field(string key) => values.GetValueOrDefault(key) is { Length: > 0 } value ? value : null;
        // The stored number text was produced with the invariant culture above, so parsing it back
        // cannot fail.
        decimal? Number(string key) => Field(key) is { } value ? decimal.Parse(value, CultureInfo.InvariantCulture) : null;

        var name = Field("name");
        var productCode = Field("productCode");
        var netPrice = Number("netPrice");
        var grossPrice = Number("grossPrice");
        // Each position needs a name or a catalog productCode. At most one unit price may be
        // given, net or gross, and giving neither is allowed.
        if (name is null && productCode is null || netPrice.HasValue && grossPrice.HasValue)
            throw InvalidArguments("Podaj nazwę pozycji albo symbol produktu z katalogu oraz jedną cenę jednostkową, netto lub brutto.");
        // A trailing percent sign is dropped and the value upper-cased, so "23%" becomes "23" and
        // "zw" becomes "ZW". AllowDecimalPoint alone rejects signs, so "-5" fails while "8.5"
        // passes if it is between 0 and 100.
        var vat = Field("vat")?.TrimEnd('%').ToUpperInvariant();
        if (vat is not null
            && vat is not ("ZW" or "NP" or "OO")
            && (!decimal.TryParse(vat, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var vatRate)
                || vatRate is < 0 or > 100))
        {
            throw InvalidArguments("Podaj prawidłową stawkę VAT pozycji.");
        }
        return new(name, Field("symbol"), Field("manufacturer"), Field("comment"),
            productCode, Number("quantity"), Field("unit"), vat,
            netPrice, grossPrice, Number("discount"));
    }

    // Ujawniony kontrakt narzędzia; model widzi listę zarejestrowanych rodzajów.
    internal static object Parameters => new
    {
        type = "object",
        properties = new
        {
            kind = new { type = "string", @enum = Kinds.Select(kind => kind.Name).ToArray() },
            subject = Text(180, "Tytuł albo przedmiot dokumentu. W zleceniu produkcyjnym wpisz tutaj przedmiot produkcji."),
            details = Text(2000, "Opis, uwagi lub treść, zwykły tekst."),
            registration = Text(20, "Numer rejestracyjny pojazdu, także w zleceniu warsztatowym."),
            party = Text(180, "Nazwa firmy albo imię i nazwisko podane jako jeden tekst. Preferuj contact."),
            amount = new
            {
                type = "number",
                minimum = 0,
                maximum = 999999999.99m,
                description = "Kwota podana w poleceniu, wyłącznie dla faktury. Nie doliczaj podatku.",
            },
            currency = new { type = "string", pattern = "^[A-Z]{3}$", description = "Podany kod waluty faktury, oferty lub zamówienia." },
            contact = ContactSchema,
            fields = HeaderSchema,
            items = new { type = "array", minItems = 1, maxItems = MaximumPositions, items = PositionSchema },
        },
        required = new[] { "kind" },
        additionalProperties = false,
    };

    internal static Kind Get(string name) => Kinds.FirstOrDefault(kind => kind.Name == name)
        ?? throw new ApiException(422, "assistant_document_kind", "Wybierz obsługiwany rodzaj dokumentu.");

    /// <summary>
    /// Entry point for the prepare_document arguments. Any failure throws a 422 ApiException.
    /// Scalars are checked and trimmed first, then the kind is resolved, because the allowed header
    /// keys, items and currency rules all depend on it.
    /// </summary>
    internal static Draft Bind(JsonElement arguments)
    {
        if (arguments.ValueKind != JsonValueKind.Object)
            throw InvalidArguments();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        var propertyNames = new HashSet<string>(StringComparer.Ordinal);
        JsonElement contact = default, fields = default, items = default;
        decimal? amount = null;
        foreach (var property in arguments.EnumerateObject())
        {
            // System.Text.Json keeps repeated property names in an object, so a second "subject"
            // or "contact" would otherwise silently replace the first. Any repeat is rejected.
            if (!propertyNames.Add(property.Name))
                throw InvalidArguments();
            switch (property.Name)
            {
                case "contact": contact = property.Value; break;
                case "fields": fields = property.Value; break;
                case "items": items = property.Value; break;
                case "amount":
                {
                    // The amount must be positive and whole grosze. For example, 10.5 and 10.50
                    // pass, while 10.005 and 0 are rejected.
                    if (property.Value.ValueKind != JsonValueKind.Number
                        || !property.Value.TryGetDecimal(out var number)
                        || number <= 0 || number > 999999999.99m || decimal.Round(number, 2) != number)
                        throw InvalidArguments("Podaj dodatnią kwotę faktury z dokładnością do grosza.");
                    amount = number;
                    break;
                }
                default:
                    // A limit of 0 marks a property name that is not in the contract, so every
                    // unknown top-level property is rejected by the check below. The limits match
                    // the maxLength values advertised in Parameters.
                    var limit = property.Name switch
                    {
                        "kind" => 40,
                        "subject" or "party" => 180,
                        "details" => 2000,
                        "registration" => 20,
                        "currency" => 3,
                        _ => 0,
                    };
                    if (limit == 0
                        || property.Value.ValueKind != JsonValueKind.String
                        || property.Value.GetString() is not { } text
                        || text.Length > limit
                        || text.Any(ch => char.IsControl(ch) && ch is not ('\t' or '\n' or '\r')))
                    {
                        throw InvalidArguments();
                    }
                    values.Add(property.Name, text.Trim());
                    break;
            }
        }
        // A missing kind reaches Get as null, matches no registered kind and ends with the same
        // 422 as an unknown name.
        var kind = Get(values.GetValueOrDefault("kind"));
        // Registration numbers for vehicles and workshop orders may hold only ASCII letters,
        // digits, spaces and hyphens. Other kinds keep the value after the generic text check.
        if ((kind.Name is "pojazd" or "zlecenie_warsztatowe")
            && values.GetValueOrDefault("registration") is { Length: > 0 } registration
            && registration.Any(ch => !char.IsAsciiLetterOrDigit(ch) && ch is not ' ' and not '-'))
        {
            throw InvalidArguments();
        }
        var party = values.GetValueOrDefault("party");
        if (party is { Length: > 0 } && party.Any(char.IsControl))
        {
            throw InvalidArguments("Podaj poprawną nazwę lub dane kontaktowe.");
        }
        string? currency = values.GetValueOrDefault("currency");
        // An amount belongs only to an invoice. A currency is accepted only for an invoice, offer
        // or order and must be exactly three ASCII capitals, for example "EUR". The single message
        // covers all three cases.
        if (amount.HasValue && kind.Name != "faktura"
            || currency is not null && kind.Name is not ("faktura" or "oferta" or "zamowienie")
            || currency is not null && (currency.Length != 3 || currency.Any(ch => !char.IsAsciiLetterUpper(ch))))
        {
            throw InvalidArguments("Podaj prawidłowy kod waluty dokumentu.");
        }
        // The header is read only after the kind is known, because ReadHeader accepts only that
        // kind's keys.
        var header = ReadHeader(kind, fields);

        var subject = values.GetValueOrDefault("subject");
        var details = values.GetValueOrDefault("details");
        // In a production order, "work" never stays in the header. It becomes the subject when no
        // subject was given, which is limited to 180 characters. Otherwise it is appended on a new
        // line to details, unless it repeats the subject or the details. The combined details must
        // still fit in 2000 characters.
        if (kind.Name == ProductionKind && header?.Remove("work", out var work) == true && work.Length > 0)
        {
            if (string.IsNullOrEmpty(subject))
            {
                if (work.Length > 180)
                    throw InvalidArguments("Podaj przedmiot produkcji w maksymalnie 180 znakach. Dłuższy opis wpisz w uwagach.");
                subject = work;
            }
            else if (work != subject && work != details)
            {
                details = string.IsNullOrEmpty(details) ? work : $"{details}\n{work}";
                if (details.Length > 2000)
                    throw InvalidArguments("Skróć łączny opis czynności i uwagi do zlecenia produkcyjnego do 2000 znaków.");
            }
        }
        // For an invoice whose documentType names a proforma or receipt, the caption names that
        // variant. Every other draft keeps the kind's caption.
        var caption = SalesDocumentVariant(kind, header) switch
        {
            "proforma" => "Proforma",
            "paragon" => "Paragon",
            _ => kind.Caption,
        };
        return new Draft(kind.Name, caption, subject, details, values.GetValueOrDefault("registration"), party)
        {
            Amount = amount,
            Currency = currency,
            Contact = ReadContact(contact),
            Fields = header,
            Items = ReadPositions(kind, items),
        };
    }

    /// <summary>
    /// Only an invoice has variants. Matching ignores case, and the numeric code "4" also selects
    /// the receipt.
    /// </summary>
    internal static string? SalesDocumentVariant(
        Kind kind,
        IReadOnlyDictionary<string, string>? header) =>
        kind.Name == "faktura" ? header?.GetValueOrDefault("documentType")?.ToLowerInvariant() switch
        {
            "proforma" or "pro forma" => "proforma",
            "paragon" or "4" => "paragon",
            _ => null,
        } : null;

    internal static NavigationItem Source(
        NavigationCatalog navigation,
        Kind kind,
        string action = "add",
        IReadOnlyDictionary<string, string>? header = null)
    {
        // The proforma and receipt variants open their own menu items. Every other variant uses
        // the kind's default item.
        var itemId = SalesDocumentVariant(kind, header) switch
        {
            "proforma" => "item3",
            "paragon" => "item4",
            _ => kind.Item,
        };
        var item = navigation.GetCurrent(kind.Module, "menu1", itemId);
        // The navigation item must be supported, openable as a form and bound to the kind's table,
        // and it must allow the requested action. Otherwise a 422 is thrown, marked as a notice
        // for the user.
        return item.Supported && !item.NavigateOnly && item.Table == kind.Table
            && item.Actions.Contains(action)
            ? item
            : throw new ApiException(422, "assistant_document_unavailable", $"Ta czynność w module „{kind.Caption}” jest niedostępna.") { IsUserNotice = true };
    }

    /// <summary>
    /// All argument errors share one 422 code and are flagged as validation errors. Without a
    /// message, a generic one is used.
    /// </summary>
    private static ApiException InvalidArguments(string? message = null) => new(422, "assistant_document_arguments",
        message ?? "Model zwrócił pola spoza formularza lub w nieprawidłowym formacie. Podaj rodzaj dokumentu i dane do uzupełnienia.")
    { IsValidation = true };

    internal sealed record Position(
        string? Name,
        string? Symbol,
        string? Manufacturer,
        string? Comment,
        string? ProductCode,
        decimal? Quantity,
        string? Unit,
        string? Vat,
        decimal? NetPrice,
        decimal? GrossPrice,
        decimal? Discount);
    internal sealed record Draft(
        string Kind,
        string Caption,
        string? Subject,
        string? Details,
        string? Registration,
        string? Party)
    {
        public IReadOnlyList<WorkspaceAssistant.ContractChoice>? Contacts { get; init; }
        public decimal? Amount { get; init; }
        public string? Currency { get; init; }
        public IReadOnlyDictionary<string, string>? Contact { get; init; }
        public IReadOnlyDictionary<string, string>? Fields { get; init; }
        public IReadOnlyList<Position>? Items { get; init; }
    }

    internal static object ProductionSaveParameters => new
    {
        type = "object",
        properties = new
        {
            requestId = new { type = "string", format = "uuid", description = "Unikatowy identyfikator polecenia. Przy ponowieniu użyj tego samego." },
            subject = Text(180, "Przedmiot produkcji"),
            details = Text(2000, "Uwagi"),
            contact = ContactSchema,
            party = Text(180, "Nazwa firmy lub imię i nazwisko klienta. Preferuj osobne pola contact."),
            fields = Object(Headers[ProductionKind].ToDictionary(entry => entry.Key, entry => Text(180, entry.Value.Label))),
        },
        required = new[] { "requestId", "subject" },
        additionalProperties = false,
    };

    /// <summary>
    /// Validates the save call for a production order. kind is preset, so a caller-supplied "kind"
    /// fails as an unknown field. requestId must be a non-empty UUID string. The remaining
    /// properties are re-serialized and passed through Bind, so the same rules as prepare_document
    /// apply.
    /// </summary>
    internal static (Guid RequestId, Draft Draft) BindProductionSave(JsonElement arguments)
    {
        if (arguments.ValueKind != JsonValueKind.Object)
            throw InvalidArguments("Podaj dane zlecenia produkcyjnego.");
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal)
        {
            ["kind"] = JsonSerializer.SerializeToElement(ProductionKind),
        };
        var requestId = Guid.Empty;
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in arguments.EnumerateObject())
        {
            if (!names.Add(property.Name))
                throw InvalidArguments("Każde pole zlecenia podaj raz.");
            if (property.NameEquals("requestId"))
            {
                if (property.Value.ValueKind != JsonValueKind.String || !property.Value.TryGetGuid(out requestId))
                    throw InvalidArguments("Podaj identyfikator polecenia requestId w formacie UUID.");
                continue;
            }
            if (property.Name is not ("subject" or "details" or "contact" or "party" or "fields"))
                throw InvalidArguments($"Pole „{property.Name}” jest niedostępne przy zapisie zlecenia produkcyjnego.");
            values.Add(property.Name, property.Value);
        }
        // Guid.Empty also stands for "not sent" here, so an all-zero requestId is rejected.
        if (requestId == Guid.Empty)
            throw InvalidArguments("Podaj identyfikator polecenia requestId w formacie UUID.");
        return (requestId, Bind(JsonSerializer.SerializeToElement(values)));
    }
}
