/*
 * Serves the assistant's source tools: after authorization and argument validation, it lists
 * navigation sources, describes one list source, saves through it, previews one record, or returns
 * a page or count of rows. Sources are the descendants of the assistant menus' items, minus
 * navigate-only items. Every tool except listing needs a supported list source with a table whose
 * definition still matches the current navigation. Authorization is checked again after each
 * awaited fetch and before returning, so a scope revoked mid-call yields no result.
 */
using System.Globalization;
using System.Text.Json;
using RalroRen.Web.Navigation;

namespace RalroRen.Web.Rag;

public sealed partial class WorkspaceAssistant
{
    private async Task<object> assistSourceAsync(
        string tool,
        JsonElement arguments,
        RagScope scope,
        string owner,
        CancellationToken ct)
    {
        await Authorize(scope, ct);
        // Arguments must be a JSON object that passes the property check before deserialization,
        // which uses web defaults such as case-insensitive property names.
        if (arguments.ValueKind != JsonValueKind.Object || !UniqueProperties(arguments))
            throw InvalidSource("Podaj prawidłowe źródło modułu i parametry operacji.");
        var request = JsonSerializer.Deserialize<SourceRequest>(arguments, new JsonSerializerOptions(JsonSerializerDefaults.Web))
                      ?? throw InvalidSource("Podaj prawidłowe źródło modułu i parametry operacji.");
        var query = request.Query;
        // The query may be at most 180 characters with no control characters, the limit 1 to 40
        // and the offset 0 to 2000. A missing limit or offset matches neither range and passes,
        // falling back to defaults later.
        if (query is not null && (query.Length > 180 || query.Any(char.IsControl)) ||
            request.Limit is < 1 or > 40 || request.Offset is < 0 or > 2000)
        {
            throw InvalidSource("Podaj prawidłowe źródło modułu i parametry operacji.");
        }
        var menus = await _navigationService.AssistantMenusAsync(ct);
        var sources = NavigationCatalog.Descendants(menus.SelectMany(menu => menu.Items)).Where(item => !item.NavigateOnly).ToArray();
        if (tool == ListSourcesTool)
        {
            var search = request.Query?.Trim() ?? "";
            // An empty or whitespace-only query matches every source; otherwise a culture-aware,
            // case-insensitive substring in caption, module, menu or name matches.
            bool SourceMatches(NavigationItem item) => search.Length == 0 ||
                item.Caption.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                item.Module.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                item.Menu.Contains(search, StringComparison.CurrentCultureIgnoreCase) ||
                item.Name.Contains(search, StringComparison.CurrentCultureIgnoreCase);
            // The ordinal sort gives a stable paging order, and one item beyond the limit is taken
            // to detect more results. With limit 20 and offset 40, 21 items are taken, and if all
            // 21 arrive only 20 are shown and hasMore is true.
            var filtered = sources.Where(SourceMatches).OrderBy(item => item.Module, StringComparer.Ordinal)
                .ThenBy(item => item.Menu, StringComparer.Ordinal).ThenBy(item => item.Name, StringComparer.Ordinal)
                .Skip(request.Offset ?? 0).Take((request.Limit ?? 20) + 1).ToArray();
            await Authorize(scope, ct);
            var visible = filtered.Take(request.Limit ?? 20);
            return new
            {
                sources = visible.Select(item => new { item.Module, item.Menu, item.Name, item.Caption,
                    kind = item.ViewKind, item.Supported, item.UnsupportedReason }),
                hasMore = filtered.Length > (request.Limit ?? 20)
            };
        }

        // SingleOrDefault throws if two sources share the same module, menu and name.
        var source = sources.SingleOrDefault(candidate =>
            candidate.Module == request.Module && candidate.Menu == request.Menu && candidate.Name == request.Item);
        if (source is null || !source.Supported || source.Table is null || source.ViewKind != "list")
            throw InvalidSource(source?.UnsupportedReason ?? "Źródłowa lista jest niedostępna w bieżącym programie lub profilu.");
        // A definition that differs from the current navigation is rejected, so the caller must
        // fetch the description again.
        if (!NavigationCatalog.SameSource(source, _navigation.GetCurrent(source.Module, source.Menu, source.Name)))
            throw InvalidSource("Źródło listy zostało zmienione. Pobierz jej opis ponownie.");
        if (tool == DescribeSourceTool)
        {
            var summary = await _forms.DescribeAssistantRecordAsync(source, ct);
            await Authorize(scope, ct);
            return new
            {
                source.Caption, source.Module, source.Menu, source.Name, source.Variant,
                actions = source.Actions.Where(action => action is "add" or "edit"),
                fields = source.Fields.Where(AssistantListField)
                    .Select(field => new { field.Name, field.Caption, field.Type, field.Searchable }),
                panels = source.Panels.Where(panel => panel.Visible && panel.Supported)
                    .Select(panel => new { panel.Id, panel.Caption, panel.Kind }),
                summary
            };
        }
        // NumberStyles.None accepts digits only, so "-5", " 5" and values beyond long fail to
        // parse, and "0" fails the positive check.
        if (request.RecordId is not null && (!long.TryParse(request.RecordId,
                NumberStyles.None, CultureInfo.InvariantCulture, out var recordId) || recordId <= 0))
        {
            throw InvalidSource("Podaj dodatnie ID rekordu zwrócone przez listę.");
        }

        // Saving is dispatched before the mode check, so the mode does not affect saves.
        if (tool == SaveSourceTool)
        {
            return await SaveSource(scope, owner, source, request, ct);
        }

        if (request.Mode is not (null or "list" or "count" or "record")) throw InvalidSource("Podaj prawidłowe źródło modułu i parametry operacji.");
        // Parsing cannot fail here because the same text was validated above.
        var id = request.RecordId is null ? (long?)null : long.Parse(request.RecordId, CultureInfo.InvariantCulture);
        // Pełny podgląd używa udostępnionej procedury otwarcia.
        if (request.Mode == "record")
        {
            if (id is null) throw InvalidSource("Podaj ID odczytywanego rekordu.");
            await RequireSourceRow(source, scope, id.Value, ct);
            var record = await _forms.OpenAssistantRecordAsync(source, ct, null, null, request.RecordId);
            object? preview = null;
            var previewReady = false;
            // An exception is stored instead of thrown so the form is always closed first.
            try
            {
                if (record.OpeningRequested is { } requested)
                {
                    // CancellationToken.None keeps request cancellation from skipping the release
                    // of the pending opening.
                    await _forms.CancelOpeningAsync(record.Form.Module, record.Form.Key,
                        record.RecordId, requested.Token, CancellationToken.None);
                    throw InvalidSource("Otwarcie tego rekordu wymaga decyzji w formularzu. Zwykła lista udostępnia jego podgląd.");
                }

                await Authorize(scope, ct);
                preview = new
                {
                    recordId = record.RecordId,
                    version = record.Version,
                    canSave = record.CanSave,
                    fields = record.Form.Fields.Where(field => VisibleRecordField(record, field))
                        .Select(field => new
                        {
                            field.Name,
                            field.Caption,
                            field.Type,
                            value = record.Values.GetValueOrDefault(field.Name)
                        }).ToArray()
                };
                previewReady = true;
            }
            catch (Exception exception)
            {
                preview = exception;
            }

            await CloseAssistantForm(record);
            // ExceptionDispatchInfo rethrows the stored exception with its original stack trace
            // after the form is closed.
            if (preview is Exception captured) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(captured).Throw();
            if (previewReady) return preview!;
        }
        else if (!source.SearchEnabled && !string.IsNullOrWhiteSpace(request.Query))
            throw InvalidSource("W tej liście wyszukiwanie jest wyłączone.");
        // The search-disabled check applies only to non-record modes. Count mode sets the count
        // flag, and the default page size here is 10 rather than the listing's 20.
        var page = await QuerySource(source, scope, request.Query?.Trim(), request.Limit ?? 10, request.Offset ?? 0, id, request.Mode == "count", ct);
        await Authorize(scope, ct);
        // nextOffset is offered only while it stays within the 2000 accepted offset: offset 1990
        // with limit 10 gives 2000, and offset 1995 with limit 10 gives null.
        return new
        {
            source.Caption,
            columns = page.Columns,
            rows = page.Rows,
            page.HasMore,
            nextOffset = page.HasMore && page.Offset + page.Limit <= 2000 ? page.Offset + page.Limit : (int?)null
        };
    }
}
