/*
 * Turns an assistant's prepared document draft into saved positions on the open document form, and
 * manages the developer-only settings that choose the assistant's model provider. Positions are
 * staged one at a time through a child position form. Each child form is opened against the
 * current parent values, filled through inputs and events, saved, and closed again if it fails,
 * and its returned parent values feed the next position. The settings methods check developer mode
 * and authorization before and after every awaited step. They validate models, URLs and secrets,
 * merge them into the stored assistant profile, and build per-provider RagSettings together with
 * readiness checks.
 */
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;

namespace RalroRen.Web.Rag;

public sealed partial class WorkspaceAssistant
{
    /// <summary>
    /// Adds the positions of a prepared draft to the document form open in the session. An invoice
    /// uses the invoice line editor, other documents the source position form. Each position opens
    /// against the parent values the previous save returned, and the first failure stops the rest.
    /// </summary>
    public async Task<object> StagePositions(
        AssistantPositionsRequest request,
        InvoiceChildService invoice,
        CancellationToken ct)
    {
        // The scope returned here is passed to Authorize again after the last position is saved,
        // so the caller is checked both before and after the slow staging work.
        var scope = await Authorize(request.Scope, ct);
        var kind = AssistantDocuments.Get(request.Kind);
        // A null result from ReadPositions becomes a 422 user notice. If it returns no items, the
        // loop below does nothing and the request's own values come back as parentValues.
        var items = AssistantDocuments.ReadPositions(kind, request.Items)
            ?? throw PositionFailure("Podaj pozycje dokumentu.");
        var status = await CurrentScopeAsync(scope, ct);
        var invoiceEditor = kind.Name == "faktura";
        // Positions go into the first visible table whose "table" query attribute names the kind's
        // product table. For the invoice editor, that table must also carry the idname "sprzedaz";
        // if none matches, the call fails before any child form is opened.
        var table = _layouts.Get(request.Module, request.FormKey).ShowTables
            .FirstOrDefault(table => !table.Hidden &&
                table.QueryAttributes.GetValueOrDefault("table") == kind.ProductTable &&
                (!invoiceEditor || table.QueryAttributes.GetValueOrDefault("idname") == "sprzedaz"))
            ?? throw PositionFailure("Formularz nie udostępnia tabeli pozycji tego dokumentu.");
        // The request's values are copied, and the loop then replaces parent with each saved
        // result's ParentValues.
        var parent = new Dictionary<string, string>(request.Values);
        var saved = new List<InvoiceChildResult>();
        foreach (var item in items)
        {
            var result = await StagePosition(request, kind, status, item, table.SourceIdentity,
                invoiceEditor, invoice, parent, ct);
            saved.Add(result);
            parent = new Dictionary<string, string>(result.ParentValues);
        }
        await Authorize(scope, ct);
        // The final parent values are returned so the caller can refresh the parent form with the
        // state left by the last save.
        return new { positions = saved, parentValues = parent };
    }

    private async Task<InvoiceChildResult> StagePosition(
        AssistantPositionsRequest request,
        AssistantDocuments.Kind kind,
        DatabaseStatus status,
        AssistantDocuments.Position item,
        string identity,
        bool invoiceEditor,
        InvoiceChildService invoice,
        Dictionary<string, string> parent,
        CancellationToken ct)
    {
        var session = request.SessionId;
        var key = request.FormKey;
        var module = request.Module;
        // A catalogue product is looked up only when the position names a product code, and the
        // lookup may still yield null.
        IReadOnlyDictionary<string, string>? selected = item.ProductCode is null
            ? null
            : await _forms.AssistantProduct(status, item.ProductCode, ct);
        if (selected is null && kind.Name == "dokument_magazynowy")
        {
            throw PositionFailure("Podaj symbol towaru z katalogu dla dokumentu magazynowego.");
        }
        // Because && binds tighter than ||, a position without a catalogue product fails when VAT
        // is missing or when both the net and gross prices are missing.
        if (selected is null && (item.Vat is null || item.NetPrice is null && item.GrossPrice is null))
        {
            throw PositionFailure("Podaj stawkę VAT i cenę jednostkową netto albo brutto.");
        }

        var request0 = new InvoiceChildOpenRequest(session, identity, parent);
        // Only the listed product columns with non-null values are kept, and they are handed to
        // the source draft child form; this is null when no product was found.
        var addition = selected?
            .Where(pair => pair.Value is not null &&
                           pair.Key is "id_produktu" or "nazwa" or "symbol" or "producent" or "jednostka")
            .ToDictionary(pair => pair.Key, pair => pair.Value!);
        var child = invoiceEditor
            ? await invoice.OpenAsync(module, key, "0", request0, ct)
            : await _forms.OpenSourceDraftChildAsync(
                module,
                key,
                "0",
                request0,
                ct,
                addition!);
        // The saved flag tells the finally block whether the child session must be closed. A
        // failure anywhere below, including a thrown PositionFailure, leaves it false.
        var saved = false;
        try
        {
            var childSession = child.ChildSessionId;
            // In the invoice editor, the product is chosen through the form's own search by symbol
            // rather than through prefilled values.
            if (invoiceEditor && selected is not null)
            {
                var choices = await invoice.SearchProductsAsync(
                    module,
                    key,
                    "0",
                    new InvoiceChildProductSearchRequest(
                        session,
                        childSession,
                        parent,
                        new Dictionary<string, string>(),
                        item.ProductCode,
                        "symbol"),
                    ct);
                // A search choice counts only if its Id, formatted invariantly, equals the
                // catalogue row's id_produktu. For example, choices 5 and 7 against id_produktu
                // "7" give exactly one match, 7. No match or several matches stop the position.
                var matches = choices.Choices
                    .Where(choice => selected.Any(pair =>
                        pair.Key == "id_produktu" &&
                        pair.Value == choice.Id.ToString(CultureInfo.InvariantCulture)))
                    .ToArray();
                if (matches.Length != 1)
                {
                    throw PositionFailure("Wybierz produkt i magazyn w formularzu pozycji.");
                }

                var selectedResult = await invoice.SelectProductAsync(
                    module,
                    key,
                    "0",
                    new InvoiceChildProductSelectRequest(
                        session,
                        childSession,
                        parent,
                        new Dictionary<string, string>(),
                        matches[0].Id),
                    ct);
                // Selecting a product can make the form ask for more than a plain value change,
                // and CheckPositionResult turns that into a failure.
                CheckPositionResult(selectedResult);
            }

            // Only visible, persisted and writable fields are targeted, and names are looked up
            // case-insensitively.
            var fields = child.Record.Form.Fields
                .Where(field => field.Visible && field.Persist && !field.ReadOnly)
                .ToDictionary(field => field.Name, StringComparer.OrdinalIgnoreCase);
            var basic = new Dictionary<string, string>();
            // Inputs collect in basic and reach the child form with the next event or the save.
            var basics = new InvoiceChildBasics { basic = basic, fields = fields, childSession = childSession };
            Task Input(string name, string? value) => basics.SetAsync(name, value);
            Task<string> Choice(string name, string value) => basics.ConvertAsync(name, value);
            // Event posts the given values with the current parent values to the child form's
            // event handler, through the invoice service or the source draft form depending on the
            // editor. Every response goes through CheckPositionResult.
            async Task Event(string name, string eventKind, Dictionary<string, string> values, int? keyCode = null)
            {
                var change = new InvoiceChildEventRequest(session, childSession, parent, new(values), name, eventKind, keyCode);
                CheckPositionResult(invoiceEditor
                    ? await invoice.EventAsync(module, key, "0", change, ct)
                    : await _forms.EventSourceDraftChildAsync(module, key, "0", change, ct));
            }
            // Without a catalogue product, the position is switched to the "typ" option captioned
            // "Usługa" when the form offers one, before any other value is entered.
            if (selected is null && fields.TryGetValue("typ", out var kindField))
            {
                var serviceOption = kindField.Options.FirstOrDefault(option =>
                    option.Caption.Equals("Usługa", StringComparison.OrdinalIgnoreCase));
                if (serviceOption is not null)
                {
                    await Event("typ", "change", new Dictionary<string, string>
                    {
                        ["typ"] = serviceOption.Value
                    });
                }
            }
            await Input("nazwa", item.Name);
            await Input("symbol", item.Symbol);
            // Positions of kind "umowa" skip producent, the comment field and jednostka. The
            // comment goes to "komentarz" when the form has that writable field, otherwise to
            // "uwagi".
            if (kind.Name != "umowa")
            {
                await Input("producent", item.Manufacturer);
                await Input(fields.ContainsKey("komentarz") ? "komentarz" : "uwagi", item.Comment);
            }
            await Input("sztuk", Format(item.Quantity));
            if (kind.Name != "umowa")
            {
                await Input("jednostka", item.Unit);
            }
            await Input("rabat", Format(item.Discount));
            // The document's id_dl is read from the child's parent values first and from the
            // current parent values otherwise.
            var origin = child.ParentValues?.GetValueOrDefault("id_dl") ??
                         parent.GetValueOrDefault("id_dl");
            // For "dokument_magazynowy" with one of the listed id_dl codes, the k_-prefixed VAT
            // and price columns are used; id_dl "3", for example, selects k_stawka_vat and
            // k_cena_netto.
            var inbound = kind.Name == "dokument_magazynowy" &&
                          origin is "0" or "3" or "6" or "7" or "21";
            var vatColumn = inbound ? "k_stawka_vat" : "stawka_vat";
            // The item's VAT wins. The catalogue VAT is a fallback only outside the invoice
            // editor.
            var vat = item.Vat ?? (invoiceEditor ? null : selected?.GetValueOrDefault(vatColumn));
            if (!string.IsNullOrEmpty(vat))
            {
                // The first event sent here also carries every value collected by the Input calls
                // above. Clearing basic afterwards keeps them from being sent twice.
                basic[vatColumn] = await Choice(vatColumn, vat);
                await Event(vatColumn, "change", basic);
                basic.Clear();
            }
            var net = item.NetPrice;
            var gross = item.GrossPrice;
            // Currency treats a blank code as "PLN" and compares codes trimmed and upper-cased, so
            // a blank document currency matches a product with " pln".
            var currency = Currency(child.ParentValues?.GetValueOrDefault("waluta_kod") ??
                                    parent.GetValueOrDefault("waluta_kod"));
            // A catalogue net price is used only when the item gives no price, the form is not the
            // invoice editor, both currencies match and the catalogue value parses invariantly.
            if (net is null && gross is null && !invoiceEditor &&
                currency == Currency(selected?.GetValueOrDefault("waluta_kod")) &&
                decimal.TryParse(
                    selected?.GetValueOrDefault(inbound ? "k_cena_netto" : "cena_netto"),
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out var catalogueNet))
            {
                net = catalogueNet;
            }
            // For "umowa" a net price is turned into gross. For example, net 100 at VAT "23%"
            // gives 100 × 1.23 = 123, rounded to six places away from zero; net is then cleared so
            // the gross field is filled.
            if (kind.Name == "umowa" && net is not null)
            {
                var rate = VatPercent(vat) ?? throw PositionFailure(
                    "Podaj stawkę VAT, aby wyliczyć cenę brutto pozycji umowy.");
                gross = decimal.Round(net.Value * (1 + rate / 100m), 6, MidpointRounding.AwayFromZero);
                net = null;
            }
            // Outside the invoice editor some price is required. The invoice editor may save
            // without one.
            if (net is null && gross is null && !invoiceEditor)
            {
                throw PositionFailure("Podaj cenę jednostkową w walucie dokumentu.");
            }

            // The net price wins when both prices are present.
            var money = Format(net ?? gross);
            string? price = null;
            if (money is not null)
            {
                var priceName = net is not null ? "cena_netto" : "cena_brutto";
                // "oferta" uses the bare price field name. Other kinds prefix it with k_ for
                // inbound warehouse documents and s_ otherwise, so an invoice gross price goes to
                // s_cena_brutto.
                price = kind.Name == "oferta"
                    ? priceName
                    : (inbound ? "k_" : "s_") + priceName;
                basic[price] = await Choice(price, money);
                await Event(price, "keyup", basic, 48);
                basic.Clear();
            }
            // A discount keyup is sent only when the child form binds keyup on "rabat". It carries
            // whatever basic holds at that point.
            if (item.Discount is not null &&
                child.Record.EventBindings.Any(binding =>
                    binding.Name == "rabat" && binding.Kind == "keyup"))
            {
                await Event("rabat", "keyup", basic, 48);
                basic.Clear();
            }
            // The save sends any values not yet delivered by an event, plus the version the child
            // form reported when it opened.
            var save = new InvoiceChildSaveRequest(
                session,
                childSession,
                parent,
                basic,
                child.Version);
            var result = invoiceEditor
                ? await invoice.SaveAsync(module, key, "0", save, ct, true)
                : await _forms.SaveSourceDraftChildAsync(
                    module,
                    key,
                    "0",
                    save,
                    ct,
                    true);
            CheckPositionResult(result);
            // A save that passes the checks but does not report Saved still counts as a failure.
            if (!result.Saved)
            {
                throw PositionFailure("Formularz pozycji nie potwierdził zapisu.");
            }
            saved = true;
            return result;
        }
        finally
        {
            // A failed position closes its child session so it is not left open. The close is
            // skipped once cancellation is requested, because it would run with the same token.
            if (!saved && !ct.IsCancellationRequested)
            {
                if (invoiceEditor)
                {
                    await invoice.CloseAsync(
                        module,
                        key,
                        "0",
                        session,
                        child.ChildSessionId,
                        ct);
                }
                else
                {
                    await _forms.CloseSourceDraftChildAsync(
                        module,
                        key,
                        "0",
                        session,
                        child.ChildSessionId,
                        ct);
                }
            }
        }
    }

    /// <summary>
    /// Formats with the invariant culture, so 1.5m becomes "1.5"; a null input yields null, and the
    /// field is then sent as null.
    /// </summary>
    private static string? Format(decimal? number)
    {
        return number?.ToString(CultureInfo.InvariantCulture);
    }

    private static string Currency(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? "PLN" : value.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Only for "umowa": each item with a manufacturer, comment or unit becomes one line of its
    /// non-null parts joined by " · ". These lines are appended under draft.Details. An item named
    /// "A" with unit "szt" gives "A · Jednostka szt"; other kinds return Details unchanged.
    /// </summary>
    private static string? NotesWithPositionDetails(AssistantDocuments.Kind kind, AssistantDocuments.Draft draft)
    {
        if (kind.Name == "umowa" && draft.Items?.Any(HasDetails) == true)
        {
            var details = draft.Items.Where(HasDetails).Select(item => string.Join(" · ",
                new[]
                {
                    item.Name ?? item.ProductCode,
                    item.Manufacturer is null ? null : "Producent " + item.Manufacturer,
                    item.Unit is null ? null : "Jednostka " + item.Unit,
                    item.Comment
                }.OfType<string>()));
            return string.Join("\n", new[] { draft.Details }.OfType<string>().Concat(details));
        }
        return draft.Details;

        bool HasDetails(AssistantDocuments.Position item) =>
            item.Manufacturer is not null || item.Comment is not null || item.Unit is not null;
    }

    /// <summary>
    /// After trimming, removing a trailing % and upper-casing, "ZW", "NP" and "OO" count as 0.
    /// Other values must parse invariantly as a number from 0 to 100. "23%" gives 23, while "150",
    /// "-5" or null give null, since no sign is allowed.
    /// </summary>
    private static decimal? VatPercent(string? rate)
    {
        var value = rate?.Trim().TrimEnd('%').ToUpperInvariant();
        if (value is "ZW" or "NP" or "OO")
        {
            return decimal.Zero;
        }
        return decimal.TryParse(
                value,
                NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture,
                out var percent) && percent >= 0 && percent <= 100
            ? percent
            : null;
    }

    /// <summary>
    /// Compares an option label with a trailing % removed, so the label "23%" matches the value
    /// "23" regardless of case.
    /// </summary>
    private static bool OptionMatches(string label, string value) =>
        label.Trim().TrimEnd('%').Equals(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A result that asks for confirmation, for another form to be opened, or reports a parent save
    /// cannot be finished automatically, so the position is stopped.
    /// </summary>
    private static void CheckPositionResult(InvoiceChildResult result)
    {
        if (result.ConfirmationRequested is not null || result.OpenRequested is not null ||
            result.ParentSaved is not null)
        {
            throw PositionFailure("Otwórz pozycję i potwierdź wymagane czynności w formularzu.");
        }
    }

    /// <summary>
    /// Every position failure is a 422 with the code "assistant_position", flagged as a notice to
    /// show the user.
    /// </summary>
    private static ApiException PositionFailure(string message) => new(
        422,
        "assistant_position",
        message) { IsUserNotice = true };

    /// <summary>
    /// Configuration needs developer mode, and it is refused when the "LanRemoteSession" setting is
    /// true; a missing setting reads as false.
    /// </summary>
    private bool CanConfigure => _developer.Current.Enabled &&
                                 !_configuration.GetValue<bool>("LanRemoteSession");

    private void RequireDeveloperSettings()
    {
        if (!CanConfigure)
        {
            throw new ApiException(
                StatusCodes.Status403Forbidden,
                "assistant_developer_only",
                "Wybór modelu i ustawienia Asystenta AI są dostępne w trybie developera.")
            { IsUserNotice = true };
        }
    }

    private async Task<string> ManagedSerial(CancellationToken ct)
    {
        // In developer mode the serial comes from the error submission source, otherwise from the
        // session entitlement. After normalization, an empty serial is a 403.
        var raw = CanConfigure
            ? await _licenseService.ErrorSubmissionSerialAsync(ct)
            : (await _licenseService.SessionEntitlementAsync(ct)).Serial;
        var serial = LegacySerial.Normalize(raw);
        if (serial.Length == 0)
        {
            throw new ApiException(
                StatusCodes.Status403Forbidden,
                "assistant_license",
                "Zarejestruj program, aby korzystać z Asystenta AI Meteoryta.")
            { IsUserNotice = true };
        }
        return serial;
    }

    /// <summary>
    /// A model name must be non-null, at most 190 characters long, and contain no whitespace or
    /// control characters.
    /// </summary>
    private static bool ValidModel(string? name) =>
        name is not null && name.Length <= 190 && name.All(character =>
            !char.IsWhiteSpace(character) && !char.IsControl(character));

    public async Task<object> SavePreference(AssistantPreferenceRequest request, CancellationToken ct)
    {
        // The developer check and Authorize are repeated after the awaited model check, so a
        // change of mode or scope in the meantime stops the write.
        RequireDeveloperSettings();
        var scope = await Authorize(request.Scope, ct);
        // The provider must be the default, "local" or one of DeveloperProviders, and a given
        // local model must pass ValidModel.
        if (request.Scope is null || (request.Provider != DefaultProvider &&
                                      request.Provider != "local" &&
                                      !DeveloperProviders.Contains(request.Provider)) ||
            (request.LocalModel is not null && !ValidModel(request.LocalModel)))
        {
            throw new ApiException(
                StatusCodes.Status400BadRequest,
                "assistant_preference",
                "Wybierz dostawcę i model Asystenta AI.")
            { IsValidation = true };
        }
        // A local model is checked against the local Ollama profile before it is stored.
        if (request.Provider == "local" && !string.IsNullOrEmpty(request.LocalModel))
        {
            await LocalOllamaModels.RequireLocalChat(
                _model,
                LocalOllamaModels.Profile(_configuration),
                request.LocalModel,
                ct);
        }
        await Authorize(scope, ct);
        RequireDeveloperSettings();
        // Only Provider and LocalModel change. LocalModel is replaced only when the provider is
        // "local" and a model was given, otherwise the stored one is kept.
        await _settings.UpdateAssistant(previous => previous with
        {
            Provider = request.Provider,
            LocalModel = request.Provider == "local" && request.LocalModel is not null
                ? request.LocalModel
                : previous.LocalModel
        }, ct);
        return new { ok = true };
    }

    public async Task<object> GetSettings(CancellationToken ct)
    {
        RequireDeveloperSettings();
        // Settings reads use Authorize with no scope and the same before-and-after checks as the
        // writes.
        var scope = await Authorize(null, ct);
        var profile = (await _settings.ReadAsync(ct)).Assistant;
        await Authorize(scope, ct);
        RequireDeveloperSettings();
        return SettingsView(profile);
    }

    public async Task<object> SaveSettings(AssistantSettingsRequest request, CancellationToken ct)
    {
        RequireDeveloperSettings();
        // The prompt may hold at most 8000 characters and no control characters other than
        // newline, carriage return and tab. Each secret may be null, but otherwise at most 4096
        // characters with no control characters.
        if (request.Scope is null ||
            !ValidModel(request.OllamaModel) ||
            !ValidModel(request.Av4Model) ||
            !ValidModel(request.OpenAiModel) ||
            request.Prompt is null ||
            request.Prompt.Length > 8000 ||
            request.Prompt.Any(ch => char.IsControl(ch) && ch is not ('\n' or '\r' or '\t')) ||
            new[] { request.OllamaToken, request.Av4Secret, request.OpenAiKey }.Any(secret =>
                secret?.Length > 4096 || secret?.Any(char.IsControl) == true))
        {
            throw new ApiException(
                StatusCodes.Status400BadRequest,
                "assistant_settings",
                "Sprawdź nazwy modeli, klucze i długość promptu (do 8000 znaków).")
            { IsValidation = true };
        }
        if (request.OllamaUrl is null || request.OllamaUrl.Length == 0 ||
            request.OllamaUrl.Length > 1024 ||
            LocalOllamaModels.IsCloudName(request.Av4Model))
        {
            throw new ApiException(
                StatusCodes.Status400BadRequest,
                "assistant_settings",
                "Podaj adres zdalnej Ollamy i nazwę lokalnego modelu na AV4.")
            { IsValidation = true };
        }
        var remote = RagSettingsStore.Endpoint(request.OllamaUrl.Trim());
        // The remote Ollama URL must be HTTPS, not loopback, and not on the AV4 gateway host,
        // which has its own settings.
        if (remote.Scheme != "https" || remote.IsLoopback ||
            remote.Host.Equals(new Uri(Av4Url).Host, StringComparison.OrdinalIgnoreCase))
        {
            throw new ApiException(
                StatusCodes.Status400BadRequest,
                "assistant_ollama_remote_url",
                "Podaj zdalny adres Ollamy HTTPS. Do bramy AV4 służy osobna sekcja.")
            { IsValidation = true };
        }

        var scope = await Authorize(request.Scope, ct);
        RequireDeveloperSettings();
        var remoteUrl = OllamaBaseUrl(remote.AbsoluteUri);
        // The stored Ollama token survives only when the base URL is unchanged, so moving to
        // another host drops it unless a new token is sent.
        var result = await _settings.UpdateAssistant(previous => previous with
        {
            OllamaUrl = remoteUrl,
            OllamaModel = request.OllamaModel,
            OllamaToken = BearerSecret(
                request.OllamaToken,
                OllamaBaseUrl(previous.OllamaUrl) == remoteUrl ? previous.OllamaToken : null),
            Av4Model = request.Av4Model,
            Av4Secret = Secret(request.Av4Secret, previous.Av4Secret),
            OpenAiModel = request.OpenAiModel,
            OpenAiKey = Secret(request.OpenAiKey, previous.OpenAiKey),
            Prompt = request.Prompt.Trim(),
            AllowRemoteProcessing = request.AllowRemoteProcessing
        }, ct);
        await Authorize(scope, ct);
        RequireDeveloperSettings();
        return SettingsView(result);
    }

    /// <summary>
    /// Null keeps the previous secret, a blank value clears it, and anything else is stored
    /// trimmed.
    /// </summary>
    private static string? Secret(string? value, string? previous) =>
        value is null ? previous : string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// A leading "Bearer " is removed case-insensitively, so "Bearer abc" is stored as "abc" with
    /// the same keep, clear or set rules as Secret.
    /// </summary>
    private static string? BearerSecret(string? value, string? previous)
    {
        value = value?.Trim();
        if (value?.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) == true)
        {
            value = value[7..];
        }
        return Secret(value, previous);
    }

    private static string OllamaBaseUrl(string url)
    {
        var endpoint = RagSettingsStore.Endpoint(url);
        var value = endpoint.AbsoluteUri.TrimEnd('/');
        return endpoint.AbsolutePath.TrimEnd('/').EndsWith("/api", StringComparison.Ordinal)
            ? value[..^4]
            : value;
    }

    /// <summary>
    /// Secrets are never returned; the view only reports whether each one is saved.
    /// </summary>
    private static object SettingsView(AssistantProfiles profile) => new
    {
        ollamaUrl = profile.OllamaUrl,
        ollamaModel = profile.OllamaModel,
        ollamaTokenSaved = !string.IsNullOrEmpty(profile.OllamaToken),
        av4Url = Av4Url,
        av4Model = profile.Av4Model,
        av4SecretSaved = !string.IsNullOrEmpty(profile.Av4Secret),
        openAiModel = profile.OpenAiModel,
        openAiKeySaved = !string.IsNullOrEmpty(profile.OpenAiKey),
        allowRemote = profile.AllowRemoteProcessing,
        prompt = profile.Prompt,
        instruction = Instruction
    };

    /// <summary>
    /// Only "ollama", "av4" and "openai" are mapped, and anything else is a 400. AV4 runs through
    /// the Ollama chat provider at Av4Url with its own secret and no Ollama key, while "ollama"
    /// clears the AV4 secret.
    /// </summary>
    private RagSettings Profile(RagSettings saved, string provider)
    {
        return provider switch
        {
            "ollama" => saved with
            {
                ChatProvider = "ollama",
                OllamaUrl = OllamaBaseUrl(saved.Assistant.OllamaUrl),
                OllamaModel = saved.Assistant.OllamaModel,
                OllamaKey = saved.Assistant.OllamaToken,
                Av4Secret = null,
                AllowRemoteProcessing = saved.Assistant.AllowRemoteProcessing
            },
            "av4" => saved with
            {
                ChatProvider = "ollama",
                OllamaUrl = Av4Url,
                OllamaModel = saved.Assistant.Av4Model,
                OllamaKey = null,
                Av4Secret = saved.Assistant.Av4Secret,
                AllowRemoteProcessing = saved.Assistant.AllowRemoteProcessing
            },
            "openai" => saved with
            {
                ChatProvider = "openai",
                OpenAiModel = saved.Assistant.OpenAiModel,
                OpenAiKey = saved.Assistant.OpenAiKey,
                AllowRemoteProcessing = saved.Assistant.AllowRemoteProcessing
            },
            _ => throw new ApiException(
                StatusCodes.Status400BadRequest,
                "assistant_provider",
                "Wybierz dostawcę Asystenta AI.") { IsValidation = true }
        };
    }

    /// <summary>
    /// After the base Configured check, non-Ollama chat and the "local" provider need nothing more.
    /// For Ollama chat, the listed gateway host needs an AV4 secret and ollama.com needs a key,
    /// while any other host passes.
    /// </summary>
    private static bool ProviderConfigured(string provider, RagSettings profile)
    {
        if (!Configured(profile))
        {
            return false;
        }
        if (profile.ChatProvider != "ollama" || provider == "local")
        {
            return true;
        }
        return RagSettingsStore.Endpoint(profile.OllamaUrl).Host switch
        {
            "av4.gateway.example" => !string.IsNullOrWhiteSpace(profile.Av4Secret),
            "ollama.com" => !string.IsNullOrWhiteSpace(profile.OllamaKey),
            _ => true
        };
    }

    /// <summary>
    /// An unconfigured provider or an availability ApiException is returned as message text instead
    /// of being thrown; null means ready.
    /// </summary>
    private string? ProviderNotice(string provider, RagSettings profile)
    {
        try
        {
            if (!ProviderConfigured(provider, profile))
            {
                return "Ustaw model i wymagane dane połączenia w ustawieniach Asystenta AI.";
            }
            RequireProviderAvailability(profile);
            return null;
        }
        catch (ApiException exception)
        {
            return exception.Message;
        }
    }

    /// <summary>
    /// These are the same checks as ProviderNotice, but they throw, using a 422 when the provider
    /// is not configured.
    /// </summary>
    private RagSettings RequireReady(string provider, RagSettings profile)
    {
        if (!ProviderConfigured(provider, profile))
        {
            throw new ApiException(
                StatusCodes.Status422UnprocessableEntity,
                "assistant_setup",
                "Ustaw model i wymagane dane połączenia w ustawieniach Asystenta AI.")
            { IsUserNotice = true };
        }
        RequireProviderAvailability(profile);
        return profile;
    }

    public Task<object> RemoteOllamaModels(CancellationToken ct) => RemoteModels("ollama", ct);

    public Task<object> Av4Models(CancellationToken ct) => RemoteModels("av4", ct);
}
