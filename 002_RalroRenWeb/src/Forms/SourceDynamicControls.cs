/*
 * Keeps the runtime state of controls that a Pascal script creates on a form: checkboxes, text
 * editors and select lists with columns and rows of strings. Each control is a Definition record
 * held in _items and mirrored as JSON into the execution context's HostValues under Prefix plus
 * its id. Script code works through IPascalHostObject handles (Control, the column and row
 * collections and their items), which call back into this class. Every edit goes through Set,
 * which bumps Revision, enforces a per-control character budget, and either stores at once or
 * defers the write during BeginUpdate. Project sends the stored definitions to the client as JSON,
 * and Receive applies the values the client posts back.
 */
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;
using System.Collections;
using System.Globalization;
using System.Text.Json;

namespace RalroRen.Web.Forms;

/// <summary>
/// One instance serves one execution context. Attach installs its Flush as the context's flush
/// callback, so static readers such as Read and Project see writes that were deferred.
/// </summary>
internal sealed class SourceDynamicControls
{
    internal const string Effect = "controls:Dynamic";
    /// <summary>
    /// HostValues key prefix; the control id is appended to form each control's key.
    /// </summary>
    private const string Prefix = "native:dynamic-control:";
    /// <summary>
    /// Store sets this key to "true". Project answers "[]" until the key exists.
    /// </summary>
    private const string Marker = "native:dynamic-controls";
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when reading JSON
    /// back.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly PascalExecutionContext _context;
    /// <summary>
    /// Maps a script object to a parent key. Create requires the result "form", and the Parent
    /// setter rejects null.
    /// </summary>
    private readonly Func<object, string> _parent;
    /// <summary>
    /// Turns a stored parent key back into the object returned by the "parent" property.
    /// </summary>
    private readonly Func<string, object> _readParent;
    /// <summary>
    /// Checked when renaming, so a dynamic control cannot take a name the form already uses.
    /// </summary>
    private readonly Func<string, bool> _existingName;
    /// <summary>
    /// Working copy of every control, keyed by id. Store copies entries into HostValues, and Flush
    /// writes any that were deferred.
    /// </summary>
    private readonly Dictionary<string, Definition> _items;
    /// <summary>
    /// One handle per id, so a script sees the same object each time it looks up a control.
    /// </summary>
    private readonly Dictionary<string, IPascalHostObject> _controls = new(StringComparer.Ordinal);
    /// <summary>
    /// BeginUpdate nesting depth per control. While it is above zero, Set marks the control dirty
    /// instead of storing it.
    /// </summary>
    private readonly Dictionary<string, int> _updates = new(StringComparer.Ordinal);
    /// <summary>
    /// Controls changed during BeginUpdate. EndUpdate at depth one or Flush writes them out.
    /// </summary>
    private readonly HashSet<string> _dirty = new(StringComparer.Ordinal);
    /// <summary>
    /// Running text length per control, the same total Characters computes. Set keeps it between 0
    /// and 500000.
    /// </summary>
    private readonly Dictionary<string, long> _characters;
    /// <summary>
    /// Handle cache keyed as id plus ":columns", ":rows", ":column:", ":row:" or ":strings:" and a
    /// sub-id. Removal methods delete the keys for rows and columns that no longer exist.
    /// </summary>
    private readonly Dictionary<string, IPascalHostObject> _collections = new(StringComparer.Ordinal);

    /// <summary>
    /// Member signatures for the column collection and column item types, with names matched
    /// case-insensitively. Only Width on the item carries the two extra true flags, and only Width
    /// is accepted by ColumnItem.SetMember.
    /// </summary>
    internal static IReadOnlyDictionary<string, PascalHostObjectSignature> CollectionContracts { get; } =
        new Dictionary<string, PascalHostObjectSignature>(StringComparer.OrdinalIgnoreCase)
        {
            ["TSourceComboColumns"] = new(
                new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Count"] = new("integer", 0, 0),
                    ["Add"] = new("TComboColumnItem", 0, 0, Callable: true),
                    ["Clear"] = new("void", 0, 0, Callable: true),
                    ["Delete"] = new("void", 1, 1, Callable: true)
                },
                "TComboColumnItem"),
            ["TComboColumnItem"] = new(
                new Dictionary<string, PascalHostMemberSignature>(StringComparer.OrdinalIgnoreCase)
                {
                    ["Width"] = new("integer", 0, 0, true, true),
                    ["Index"] = new("integer", 0, 0),
                    ["Free"] = new("void", 0, 0, Callable: true)
                })
        };

    /// <summary>
    /// Resolves a live definition that must be a select list. Collection operations call it first,
    /// so a freed control or a control of another kind fails with 422.
    /// </summary>
    private Definition Combo(string id)
    {
        var item = Get(id);
        return item is null ||
            item.Kind != "select"
            ? throw Failure("Ta kontrolka nie jest listą wyboru.") : item;
    }

    /// <summary>
    /// Parses through invariant decimal text, so "3", "3.0" and "3e0" give 3. "3.5" and values
    /// outside the int range fail.
    /// </summary>
    private static int Integer(object? value)
    {
        if (!decimal.TryParse(
                Text(value, 8000),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var number) ||
            number != decimal.Truncate(number) ||
            number < int.MinValue ||
            number > int.MaxValue)
            throw Failure("Podaj całkowity indeks listy.");
        return (int)number;
    }

    /// <summary>
    /// Needs exactly one argument; any other count yields -1 and fails. With count 3, indexes 0 to
    /// 2 pass and 3 throws.
    /// </summary>
    private static int Index(IReadOnlyList<object?> args, int count)
    {
        var index = args.Count == 1 ? Integer(args[0]) : -1;
        return index < 0 || index >= count
            ? throw Failure("Indeks wykracza poza dynamiczną kolekcję.")
            : index;
    }

    /// <summary>
    /// -1 clears the selection. Choices are unchanged, so only Revision is bumped, not
    /// OptionsRevision.
    /// </summary>
    private void Select(string id, object? value)
    {
        var item = Combo(id);
        var index = Integer(value);
        if (index < -1 || index >= item.Rows.Length)
            throw Failure("Pozycja nie istnieje w dynamicznej liście.");
        Set(id, x => x with { ItemIndex = index });
    }
    /// <summary>
    /// The Combo call is only a guard. The collection handle is cached, so repeated reads of
    /// Columns return the same object.
    /// </summary>
    private object Columns(string id)
    {
        Combo(id);
        return Cached(id + ":columns", () => new ColumnCollection(this, id));
    }
    private object Rows(string id)
    {
        Combo(id);
        return Cached(id + ":rows", () => new RowCollection(this, id));
    }
    /// <summary>
    /// The assignment expression yields the newly created handle, which is both cached and
    /// returned.
    /// </summary>
    private IPascalHostObject Cached(string key, Func<IPascalHostObject> create) =>
        _collections.TryGetValue(key, out var item) ? item : _collections[key] = create();

    /// <summary>
    /// Backs script constructor calls that take a collection, as in
    /// TComboColumnItem.Create(collection). The collection must be of the matching type and belong
    /// to this instance; otherwise a 422 is thrown.
    /// </summary>
    internal object CreateCollectionItem(string name, object collection) =>
        collection is ColumnCollection columns &&
            name.Equals("TComboColumnItem.Create", StringComparison.OrdinalIgnoreCase) &&
            ReferenceEquals(columns.Owner, this)
                ? columns.Add()
                : collection is RowCollection rows &&
                    name.Equals("TComboItem.Create", StringComparison.OrdinalIgnoreCase) &&
                    ReferenceEquals(rows.Owner, this)
                        ? rows.Add()
                        : throw Failure(
                            "Konstruktor pozycji wymaga mutowalnej kolekcji bieżącego formularza.");

    /// <summary>
    /// New columns get width 100 and a 32-character hex GUID id. The choicesChanged flag bumps
    /// OptionsRevision, so a selection the client posts against the old revision is refused with
    /// 409.
    /// </summary>
    private object AddColumn(string id)
    {
        var item = Combo(id);
        if (item.Columns.Length >= 32)
            throw Failure("Przekroczono limit 32 kolumn listy.");
        var column = new ComboColumn(Guid.NewGuid().ToString("N"), 100);
        Set(id, x => x with { Columns = [.. x.Columns, column] }, 0, true);
        return Column(id, column.Id);
    }

    /// <summary>
    /// Rows start with no strings, so the character delta is 0. The returned handle addresses the
    /// row by id, not by position.
    /// </summary>
    private object AddRow(string id)
    {
        var item = Combo(id);
        if (item.Rows.Length >= 1000)
            throw Failure("Przekroczono limit 1000 pozycji dynamicznej listy.");
        var row = new ComboRow(Guid.NewGuid().ToString("N"), []);
        Set(id, x => x with { Rows = [.. x.Rows, row] }, 0, true);
        return Row(id, row.Id);
    }

    private IPascalHostObject Column(string id, string column) =>
        Cached(id + ":column:" + column, () => new ColumnItem(this, id, column));

    private IPascalHostObject Row(string id, string row) =>
        Cached(id + ":row:" + row, () => new RowItem(this, id, row));

    private IPascalHostObject Strings(string id, string row) =>
        Cached(id + ":strings:" + row, () => new RowStrings(this, id, row));

    /// <summary>
    /// Rows are found by stable id, so a handle stays valid when other rows are removed. It throws
    /// once its own row is gone.
    /// </summary>
    private ComboRow ReadRow(string id, string row) =>
        Combo(id).Rows.FirstOrDefault(x => x.Id == row)
            ?? throw Failure("Pozycja została usunięta z listy.");

    /// <summary>
    /// Same lookup-by-id rule as ReadRow, applied to columns.
    /// </summary>
    private ComboColumn ReadColumn(string id, string column) =>
        Combo(id).Columns.FirstOrDefault(x => x.Id == column)
            ?? throw Failure("Kolumna została usunięta z listy.");

    /// <summary>
    /// The budget delta is new length minus old. Replacing ["ab","c"] (3 characters) with ["abcd"]
    /// (4) adds 1. The call counts as a change of choices, so OptionsRevision also moves.
    /// </summary>
    private void WriteStrings(string id, string row, string[] strings)
    {
        if (strings.Length > 32)
            throw Failure("Przekroczono limit 32 wartości w pozycji listy.");
        var old = ReadRow(id, row);
        Set(id, x => x with
        {
            Rows = [.. x.Rows.Select(r => r.Id == row
                ? r with { Strings = strings } : r)]
        }, strings.Sum(s => (long)s.Length) - old.Strings.Sum(s => (long)s.Length), true);
    }

    /// <summary>
    /// The index is taken before the row is removed so ItemIndex can be shifted. With rows A, B, C:
    /// when C (2) is selected, removing B gives 1. Removing C gives -1. Removing A while B (1) is
    /// selected gives 0.
    /// </summary>
    private void RemoveRow(string id, string row)
    {
        var item = Combo(id);
        var index = Array.FindIndex(item.Rows, x => x.Id == row);
        var old = ReadRow(id, row);
        Set(id, x => x with
        {
            Rows = [.. x.Rows.Where(r => r.Id != row)],
            ItemIndex = x.ItemIndex == index
                ? -1 : x.ItemIndex > index ? x.ItemIndex - 1 : x.ItemIndex
        }, -old.Strings.Sum(s => (long)s.Length), true);
        // The cached handles are dropped after Set succeeds, so a failed Set leaves them in place.
        _collections.Remove(id + ":row:" + row);
        _collections.Remove(id + ":strings:" + row);
    }

    /// <summary>
    /// ReadColumn only checks that the column exists. Removing a column does not change ItemIndex
    /// or the character count.
    /// </summary>
    private void RemoveColumn(string id, string column)
    {
        ReadColumn(id, column);
        Set(id, x => x with
        {
            Columns = [.. x.Columns.Where(c => c.Id != column)]
        }, 0, true);
        _collections.Remove(id + ":column:" + column);
    }

    /// <summary>
    /// Returns early on an empty list, so clearing nothing bumps no revision. Otherwise it
    /// subtracts every row's characters and clears the selection.
    /// </summary>
    private void ClearRows(string id)
    {
        var item = Combo(id);
        if (item.Rows.Length == 0)
            return;
        Set(id, x => x with { Rows = [], ItemIndex = -1 },
            -item.Rows.Sum(r => r.Strings.Sum(s => (long)s.Length)), true);
        // Iterates the snapshot read before Set, so the removed rows' cache keys are still known
        // here.
        foreach (var row in item.Rows)
        {
            _collections.Remove(id + ":row:" + row.Id);
            _collections.Remove(id + ":strings:" + row.Id);
        }
    }

    /// <summary>
    /// Returns early when there are no columns; otherwise it behaves like ClearRows, without
    /// changes to characters or selection.
    /// </summary>
    private void ClearColumns(string id)
    {
        var item = Combo(id);
        if (item.Columns.Length == 0)
            return;
        Set(id, x => x with { Columns = [] }, 0, true);
        foreach (var column in item.Columns)
            _collections.Remove(id + ":column:" + column.Id);
    }

    /// <summary>
    /// The "id:" prefix matches every cached collection and item of one control. The keys are
    /// copied with ToArray first, because removing from a Dictionary while enumerating it throws.
    /// </summary>
    private void DropCollections(string id)
    {
        foreach (var key in _collections.Keys
            .Where(k => k.StartsWith(id + ":", StringComparison.Ordinal)).ToArray())
            _collections.Remove(key);
    }

    /// <summary>
    /// Read runs twice. Each run invokes the context's flush callback and deserializes every stored
    /// control; the second builds the character totals.
    /// </summary>
    public SourceDynamicControls(
        PascalExecutionContext context,
        Func<object, string> parent,
        Func<string, object> readParent,
        Func<string, bool> existingName)
    {
        _context = context;
        _parent = parent;
        _readParent = readParent;
        _existingName = existingName;
        _items = Read(context).ToDictionary(x => x.Id, StringComparer.Ordinal);
        _characters = Read(context)
            .ToDictionary(
                x => x.Id,
                Characters,
                StringComparer.Ordinal);
    }

    /// <summary>
    /// The order matters. The flush callback already on the context runs before this instance reads
    /// HostValues, so no deferred writes are lost. Then this instance's Flush replaces that
    /// callback.
    /// </summary>
    internal static SourceDynamicControls Attach(
        PascalExecutionContext context,
        Func<object, string> parent,
        Func<string, object> readParent,
        Func<string, bool> existingName)
    {
        context.FlushDynamicControls?.Invoke();
        var controls = new SourceDynamicControls(
            context, parent, readParent, existingName);
        context.FlushDynamicControls = controls.Flush;
        return controls;
    }

    /// <summary>
    /// Writes each dirty control that still exists, then empties the set.
    /// </summary>
    private void Flush()
    {
        foreach (var id in _dirty)
        {
            if (_items.TryGetValue(id, out var item))
                Store(_context, item);
        }
        _dirty.Clear();
    }

    /// <summary>
    /// Flushes first so HostValues include deferred writes. ToArray deserializes everything at once
    /// instead of lazily. Each value must deserialize to a Definition.
    /// </summary>
    internal static IEnumerable<Definition> Read(PascalExecutionContext context)
    {
        context.FlushDynamicControls?.Invoke();
        return context.HostValues
            .Where(p => p.Key.StartsWith(Prefix, StringComparison.Ordinal))
            .Select(p => JsonSerializer.Deserialize<Definition>(p.Value, Json)!)
            .ToArray();
    }

    internal static string Project(PascalExecutionContext context) =>
        !context.HostValues.ContainsKey(Marker)
            ? "[]"
            : JsonSerializer.Serialize(Read(context).Select(item => new
            {
                id = item.Id,
                name = item.Name,
                parent = item.Parent,
                caption = item.Caption,
                hint = item.Hint,
                showHint = item.ShowHint,
                @checked = item.Checked,
                visible = item.Visible,
                enabled = item.Enabled,
                left = item.Left,
                top = item.Top,
                width = item.Width,
                height = item.Height,
                revision = item.Revision,
                kind = item.Kind,
                value = item.Value,
                labelCaption = item.LabelCaption,
                labelPosition = item.LabelPosition,
                labelTransparent = item.LabelTransparent,
                itemIndex = item.ItemIndex,
                optionsRevision = item.OptionsRevision,
                columns = item.Columns.Select(c => new { width = c.Width }),
                rows = item.Rows.Select(r => r.Strings)
            }), Json);

    /// <summary>
    /// Strict form: an entry for a control that is unavailable throws instead of being skipped.
    /// </summary>
    internal static void Receive(
        PascalExecutionContext context,
        IReadOnlyDictionary<string, string>? values,
        bool canEdit) =>
        Receive(context, values, canEdit, false);

    /// <summary>
    /// Keys are control ids. Values are "0" or "1" for checkboxes, text for editors, and
    /// "revision:index" for select lists.
    /// </summary>
    internal static void Receive(
        PascalExecutionContext context,
        IReadOnlyDictionary<string, string>? values,
        bool canEdit,
        bool discardUnavailable)
    {
        if (values is null || values.Count == 0)
            return;
        // More than 100 entries is refused outright, in both modes.
        if (values.Count > 100)
            throw Failure("Pola dynamiczne nie są dostępne do edycji w tym formularzu.");
        if (discardUnavailable && !canEdit)
            return;
        if (!canEdit)
            throw Failure("Pola dynamiczne nie są dostępne do edycji w tym formularzu.");
        // Changes are collected first and stored only after the loop, so a throw stores none of
        // the earlier entries.
        var current = Read(context).ToDictionary(x => x.Id, StringComparer.Ordinal);
        var changes = new List<Definition>();
        foreach (var entry in values)
        {
            // A control that is missing, unnamed, unplaced, disabled or hidden, or a null value,
            // counts as unavailable.
            if (!current.TryGetValue(entry.Key, out var old) ||
                old.Name.Length == 0 ||
                old.Parent.Length == 0 ||
                !old.Enabled ||
                !old.Visible || entry.Value is null)
            {
                if (discardUnavailable)
                    continue;
                throw Failure("Wartość nie należy do dostępnej kontrolki tej sesji formularza.");
            }
            // A panel parent counts as hidden when HostValues holds "false" under the parent key
            // plus ":Visible".
            if (old.Parent.StartsWith("panel:", StringComparison.Ordinal) &&
                context.HostValues.GetValueOrDefault(
                    old.Parent + ":Visible") == "false")
            {
                if (discardUnavailable)
                    continue;
                throw Failure("Panel zawierający tę kontrolkę został ukryty.");
            }
            if (discardUnavailable &&
                !SourceControlEnabled.ParentAllowed(context, old.Parent))
                continue;
            // A value that does not fit the control's kind always throws, even in discard mode. An
            // edit value over 500000 characters also throws.
            Definition updated = old.Kind switch
            {
                "checkbox" when entry.Value is "0" or "1" =>
                    old with { Checked = entry.Value == "1" },
                "edit" when entry.Value.Length <= 500000 =>
                    old with { Value = entry.Value },
                "select" => Selection(old, entry.Value),
                _ => throw Failure("Niepoprawna wartość dynamicznego edytora lub indeksu listy.")
            };
            // The limit covers the whole definition, not just the posted field.
            if (Characters(updated) > 500000)
                throw Failure("Przekroczono limit pamięci kontrolki dynamicznej.");
            // An unchanged value bumps no revision and is not stored. checked makes a Revision
            // overflow throw instead of wrapping.
            if (updated != old)
            {
                if (discardUnavailable &&
                    !SourceControlEnabled.ParentAllowed(context, old.Parent))
                    continue;
                // SourceControlEnabled.RequireParent is called for each changed value before it is
                // recorded.
                SourceControlEnabled.RequireParent(context, old.Parent);
                changes.Add(updated with { Revision = checked(old.Revision + 1) });
            }
        }
        foreach (var item in changes)
            Store(context, item);
    }

    /// <summary>
    /// Input longer than 64 characters is rejected before splitting. The revision accepts digits
    /// only, and the index may carry a sign.
    /// </summary>
    private static Definition Selection(Definition item, string value)
    {
        var parts = value.Length <= 64 ? value.Split(':') : [];
        if (parts.Length != 2 ||
            !long.TryParse(
                parts[0],
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var revision) ||
            !int.TryParse(
                parts[1],
                NumberStyles.AllowLeadingSign,
                CultureInfo.InvariantCulture,
                out var index) ||
            index < -1 ||
            index >= item.Rows.Length)
            throw Failure("Niepoprawny wybór dynamicznej listy.");
        // With OptionsRevision 7 and three rows, "7:2" selects row 2 and "7:-1" clears the
        // selection. "6:2" gets a 409 because the choices changed after the client rendered them.
        return revision != item.OptionsRevision
            ? throw new ApiException(
                409,
                "source_dynamic_choices_changed",
                "Lista wyboru zmieniła się. Wybierz pozycję ponownie.")
            : item with { ItemIndex = index };
    }

    /// <summary>
    /// Overwrites the control's entry, and sets Marker so Project starts returning the data.
    /// </summary>
    private static void Store(PascalExecutionContext context, Definition item)
    {
        context.HostValues[Marker] = "true";
        context.HostValues[Prefix + item.Id] = JsonSerializer.Serialize(item, Json);
    }

    /// <summary>
    /// A nil owner leaves the control unowned. Only the form as owner makes it Owned, visible to
    /// Find and Owned(). Parent stays "" either way, so Receive refuses its values until a parent
    /// is assigned.
    /// </summary>
    internal object Create(object owner, string kind = "checkbox")
    {
        var parent = owner is PascalNil ? null : _parent(owner);
        if (owner is not PascalNil && parent != "form")
            throw Failure("Właścicielem nowej kontrolki może być tylko bieżący formularz albo nil.");
        // The limit of 100 counts owned and unowned controls alike.
        if (_items.Count >= 100)
            throw Failure("Przekroczono limit 100 dynamicznych kontrolek formularza.");
        if (kind is not "checkbox" and not "edit" and not "select")
            throw Failure("Nieobsługiwany typ dynamicznego edytora.");
        var item = new Definition(Guid.NewGuid().ToString("N"), parent == "form")
        {
            Kind = kind
        };
        _items.Add(item.Id, item);
        _characters[item.Id] = 0;
        Store(_context, item);
        return Handle(item.Id);
    }

    /// <summary>
    /// Matches only owned controls, by name, case-insensitively.
    /// </summary>
    internal object? Find(string name)
    {
        var item = _items.Values.FirstOrDefault(x =>
            x.Owned && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        return item is not null ? Handle(item.Id)! : null;
    }

    private IPascalHostObject Handle(string id) =>
        _controls.TryGetValue(id, out var handle) ? handle : _controls[id] = new Control(this, id);

    internal IReadOnlyList<IPascalHostObject> Owned() =>
        _items.Values.Where(x => x.Owned).Select(x => Handle(x.Id)).ToArray();

    /// <summary>
    /// Throws once a control has been freed, so every handle operation fails after Free.
    /// </summary>
    private Definition Get(string id) =>
        _items.GetValueOrDefault(id) ?? throw Failure("Kontrolka została już zwolniona.");

    /// <summary>
    /// Sums the text fields and all row strings as long, so large totals cannot overflow int. Name
    /// and Parent are not counted.
    /// </summary>
    private static long Characters(Definition item) =>
        (long)item.Caption.Length +
        item.Hint.Length +
        item.Value.Length +
        item.LabelCaption.Length +
        item.Rows.Sum(row => row.Strings.Sum(text => (long)text.Length));

    /// <summary>
    /// The single path for changing a control. Callers that change text supply characterDelta
    /// computed against the current definition.
    /// </summary>
    private void Set(
        string id,
        Func<Definition, Definition> edit,
        long characterDelta = 0,
        bool choicesChanged = false)
    {
        var old = Get(id);
        var updated = edit(old);
        // Record equality. Edits that rebuild an array always produce a new array instance, so
        // they count as changes.
        if (updated == old)
            return;
        // Validated before anything is assigned. At 499990 characters, a delta of +20 gives 500010
        // and throws, leaving the control unchanged.
        var characters = checked(_characters.GetValueOrDefault(id) + characterDelta);
        if (characters < 0 || characters > 500000)
            throw Failure("Przekroczono limit pamięci kontrolki dynamicznej.");
        updated = updated with
        {
            Revision = checked(old.Revision + 1),
            OptionsRevision = choicesChanged
                ? checked(old.OptionsRevision + 1) : old.OptionsRevision
        };
        _items[id] = updated;
        _characters[id] = characters;
        // Inside BeginUpdate only the working copy changes; HostValues waits for EndUpdate or
        // Flush.
        if (_updates.GetValueOrDefault(id) > 0)
            _dirty.Add(id);
        else
            Store(_context, updated);
    }

    /// <summary>
    /// Formats with the invariant culture, and null becomes "". Anything longer than max throws.
    /// </summary>
    private static string Text(object? value, int max = 8000)
    {
        var result = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        return result.Length <= max
            ? result : throw Failure("Tekst kontrolki przekracza dozwolony rozmiar.");
    }

    /// <summary>
    /// Positions accept -4000 to 4000 and sizes 0 to 4000. "12.0" gives 12, and "12.5" is rejected.
    /// </summary>
    private static int Dimension(object? value, bool position)
    {
        if (!decimal.TryParse(
                Text(value),
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var number) ||
            number != decimal.Truncate(number) || number < (position ? -4000 : 0) || number > 4000)
            throw Failure("Niepoprawny wymiar lub położenie kontrolki.");
        return (int)number;
    }

    /// <summary>
    /// Every validation failure is reported as HTTP 422 with the same error code.
    /// </summary>
    private static ApiException Failure(string text) => new(422, "source_dynamic_control", text);

    /// <summary>
    /// Column collection of one select list. It holds only the owner and control id and reads the
    /// live definition on each call.
    /// </summary>
    private sealed class ColumnCollection(
        SourceDynamicControls owner,
        string id) :
        IPascalHostObject
    {
        public string PascalType => "TSourceComboColumns";
        internal SourceDynamicControls Owner => owner;

        internal object Add() => owner.AddColumn(id);
        /// <summary>
        /// Reading the Add member behaves like calling Add: it appends a column and returns its
        /// handle.
        /// </summary>
        public object? GetMember(string name) =>
            name switch
            {
                _ when name.Equals(
                        "Count",
                        StringComparison.OrdinalIgnoreCase) =>
                    owner.Combo(id).Columns.Length,
                _ when name.Equals(
                        "Add",
                        StringComparison.OrdinalIgnoreCase) => Add(),
                _ => throw Failure("Nieobsługiwana właściwość kolumn.")
            };

        public object? InvokeMember(string name, IReadOnlyList<object?> args)
        {
            if (name.Equals("Add", StringComparison.OrdinalIgnoreCase) && args.Count == 0)
                return Add();
            if (name.Equals("Clear", StringComparison.OrdinalIgnoreCase) && args.Count == 0)
            {
                owner.ClearColumns(id);
                return "";
            }
            // The index is turned into a column id before removal, because RemoveColumn works by
            // id.
            if (name.Equals("Delete", StringComparison.OrdinalIgnoreCase) && args.Count == 1)
            {
                owner.RemoveColumn(
                    id,
                    owner.Combo(id).Columns[Index(
                        args,
                        owner.Combo(id).Columns.Length)].Id);
                return "";
            }
            throw Failure("Nieobsługiwana metoda kolumn.");
        }

        /// <summary>
        /// Returns the cached ColumnItem handle for the column at that position.
        /// </summary>
        public object? GetIndex(IReadOnlyList<object?> args)
        {
            var columns = owner.Combo(id).Columns;
            return owner.Column(id, columns[Index(args, columns.Length)].Id);
        }

        public void SetMember(string name, object? value) =>
            throw Failure("Kolekcja kolumn jest właściwością tylko do odczytu.");

        public void SetIndex(IReadOnlyList<object?> args, object? value) =>
            throw Failure("Kolumnę zmieniaj przez jej właściwości.");
    }

    /// <summary>
    /// Addresses one column by id, so it keeps pointing at the same column after others are
    /// removed.
    /// </summary>
    private sealed class ColumnItem(
        SourceDynamicControls owner,
        string id,
        string column) :
        IPascalHostObject
    {
        public string PascalType => "TComboColumnItem";

        /// <summary>
        /// Index is looked up live and is -1 once the column is gone; Width throws instead.
        /// </summary>
        public object? GetMember(string name) =>
            name.ToLowerInvariant() switch
            {
                "width" =>
                    owner.ReadColumn(id, column).Width,
                "index" =>
                    Array.FindIndex(
                        owner.Combo(id).Columns,
                        c => c.Id == column),
                _ => throw Failure("Nieobsługiwana właściwość kolumny.")
            };

        public void SetMember(string name, object? value)
        {
            if (!name.Equals("Width", StringComparison.OrdinalIgnoreCase))
                throw Failure("Nieobsługiwana zmiana kolumny.");
            // The width is validated before the column's existence, and the change bumps
            // OptionsRevision like any other column change.
            var width = Dimension(value, false);
            owner.ReadColumn(id, column);
            owner.Set(id, x => x with
            {
                Columns = [.. x.Columns.Select(c => c.Id == column
                    ? c with { Width = width } : c)]
            }, 0, true);
        }

        public object? InvokeMember(string name, IReadOnlyList<object?> args)
        {
            if (name.Equals("Free", StringComparison.OrdinalIgnoreCase) && args.Count == 0)
            {
                owner.RemoveColumn(id, column);
                return "";
            }
            throw Failure("Nieobsługiwana metoda kolumny.");
        }

        public object? GetIndex(IReadOnlyList<object?> args) =>
            throw Failure("Kolumna nie ma indeksatora.");
        public void SetIndex(IReadOnlyList<object?> args, object? value) =>
            throw Failure("Kolumna nie ma indeksatora.");
    }

    /// <summary>
    /// Row collection. It mirrors ColumnCollection, including Add as a readable member that appends
    /// a row.
    /// </summary>
    private sealed class RowCollection(
        SourceDynamicControls owner,
        string id) :
        IPascalHostObject
    {
        public string PascalType => "TColumnComboItems";
        internal SourceDynamicControls Owner => owner;

        internal object Add() => owner.AddRow(id);
        public object? GetMember(string name) =>
            name.Equals("Count", StringComparison.OrdinalIgnoreCase)
                ? owner.Combo(id).Rows.Length
                : name.Equals("Add", StringComparison.OrdinalIgnoreCase)
                    ? Add()
                    : throw Failure("Nieobsługiwana właściwość pozycji.");
        public object? InvokeMember(string name, IReadOnlyList<object?> args)
        {
            if (name.Equals("Add", StringComparison.OrdinalIgnoreCase) && args.Count == 0)
                return Add();
            if (name.Equals("Clear", StringComparison.OrdinalIgnoreCase) && args.Count == 0)
            {
                owner.ClearRows(id);
                return "";
            }
            if (name.Equals("Delete", StringComparison.OrdinalIgnoreCase) && args.Count == 1)
            {
                owner.RemoveRow(
                    id,
                    owner.Combo(id).Rows[Index(args, owner.Combo(id).Rows.Length)].Id);
                return "";
            }
            throw Failure("Nieobsługiwana metoda pozycji.");
        }
        public object? GetIndex(IReadOnlyList<object?> args)
        {
            var rows = owner.Combo(id).Rows;
            return owner.Row(id, rows[Index(args, rows.Length)].Id);
        }
        public void SetMember(string name, object? value) =>
            throw Failure("Kolekcja pozycji jest właściwością tylko do odczytu.");
        public void SetIndex(IReadOnlyList<object?> args, object? value) =>
            throw Failure("Pozycję zmieniaj przez jej właściwości.");
    }

    /// <summary>
    /// Addresses one row by id and exposes only Strings. Each member read checks first that the row
    /// still exists.
    /// </summary>
    private sealed class RowItem(
        SourceDynamicControls owner,
        string id,
        string row) :
        IPascalHostObject
    {
        public string PascalType => "TColumnComboItem";

        public object? GetMember(string name)
        {
            owner.ReadRow(id, row);
            return name.Equals("Strings", StringComparison.OrdinalIgnoreCase)
                ? owner.Strings(id, row)
                : throw Failure("Nieobsługiwana właściwość pozycji listy.");
        }

        public void SetMember(string name, object? value) =>
            throw Failure("Wartości pozycji zmieniaj przez Strings.");
        public object? InvokeMember(string name, IReadOnlyList<object?> args) =>
            throw Failure("Nieobsługiwana metoda pozycji listy.");
        public object? GetIndex(IReadOnlyList<object?> args) =>
            throw Failure("Pozycja nie ma indeksatora; użyj Strings.");
        public void SetIndex(IReadOnlyList<object?> args, object? value) =>
            throw Failure("Pozycja nie ma indeksatora; użyj Strings.");
    }

    /// <summary>
    /// String list of one row. Values re-reads the live row on each use, so it never caches stale
    /// content.
    /// </summary>
    private sealed class RowStrings(
        SourceDynamicControls owner,
        string id,
        string row) :
        IPascalHostObject
    {
        public string PascalType => "TColumnComboStrings";

        private string[] Values => owner.ReadRow(id, row).Strings;

        /// <summary>
        /// Text ends with a CRLF after each item: ["a","b"] gives "a\r\nb\r\n", and an empty list
        /// gives "".
        /// </summary>
        public object? GetMember(string name) =>
            name.ToLowerInvariant() switch
            {
                "count" =>
                    Values.Length,
                "text" =>
                    Values.Length == 0 ? "" : string.Join("\r\n", Values) + "\r\n",
                "strings" => this,
                _ => throw Failure("Nieobsługiwana właściwość wartości pozycji.")
            };

        /// <summary>
        /// Normalizes CRLF and lone CR to LF, splits, and drops one trailing empty item.
        /// "a\r\nb\r\n" gives ["a","b"], and "a\n\n" gives ["a",""]. WriteStrings enforces the
        /// limit of 32 items.
        /// </summary>
        public void SetMember(string name, object? value)
        {
            if (!name.Equals("Text", StringComparison.OrdinalIgnoreCase))
                throw Failure("Nieobsługiwana zmiana wartości pozycji.");
            var text = Text(value, 500000);
            var parsed = text.Length == 0
                ? []
                : text.Replace("\r\n", "\n", StringComparison.Ordinal)
                    .Replace('\r', '\n').Split('\n');
            if (parsed.Length > 0 && parsed[^1] == "") parsed = parsed[..^1];
            owner.WriteStrings(id, row, parsed);
        }

        /// <summary>
        /// Add returns the index of the new item, which is the count before adding.
        /// </summary>
        public object? InvokeMember(string name, IReadOnlyList<object?> args)
        {
            if (name.Equals("Add", StringComparison.OrdinalIgnoreCase) && args.Count == 1)
            {
                var current = Values;
                owner.WriteStrings(
                    id,
                    row,
                    [.. current, Text(args[0])]);
                return current.Length;
            }
            if (name.Equals("Clear", StringComparison.OrdinalIgnoreCase) && args.Count == 0)
            {
                owner.WriteStrings(id, row, []);
                return "";
            }
            if (name.Equals("Delete", StringComparison.OrdinalIgnoreCase) && args.Count == 1)
            {
                var current = Values;
                var index = Index(args, current.Length);
                owner.WriteStrings(id, row, [.. current.Where((_, i) => i != index)]);
                return "";
            }
            throw Failure("Nieobsługiwana metoda wartości pozycji.");
        }

        public object? GetIndex(IReadOnlyList<object?> args)
        {
            var values = Values;
            return values[Index(args, values.Length)];
        }

        /// <summary>
        /// Copies the array before assigning, so the stored row stays intact until WriteStrings has
        /// read its old length for the character delta.
        /// </summary>
        public void SetIndex(IReadOnlyList<object?> args, object? value)
        {
            var values = Values.ToArray();
            values[Index(args, values.Length)] = Text(value);
            owner.WriteStrings(id, row, values);
        }
    }

    /// <summary>
    /// Width 100 is the same default AddColumn uses.
    /// </summary>
    internal sealed record ComboColumn(string Id, int Width = 100);

    /// <summary>
    /// Record equality compares the Strings array by reference, so any rewrite counts as a change.
    /// </summary>
    internal sealed record ComboRow(string Id, string[] Strings);

    /// <summary>
    /// Persisted state of one control. Revision moves on every change, and OptionsRevision only
    /// when columns or rows change. ItemIndex -1 means nothing is selected, and an empty Parent
    /// means the control is not placed.
    /// </summary>
    internal sealed record Definition(
        string Id,
        bool Owned,
        string Name = "",
        string Parent = "",
        string Caption = "",
        string Hint = "",
        bool ShowHint = false,
        bool Checked = false,
        bool Visible = true,
        bool Enabled = true,
        int Left = 0,
        int Top = 0,
        int Width = 150,
        int Height = 24,
        long Revision = 1)
    {
        public string Kind { get; init; } = "checkbox";
        public string Value { get; init; } = "";
        public string LabelCaption { get; init; } = "";
        public int LabelPosition { get; init; } = 3;
        public bool LabelTransparent { get; init; } = true;
        public int ItemIndex { get; init; } = -1;
        public long OptionsRevision { get; init; } = 1;
        public ComboColumn[] Columns { get; init; } = [];
        public ComboRow[] Rows { get; init; } = [];
    }

    /// <summary>
    /// Script handle for one control. It holds only the id and reads the current definition through
    /// Get on each access.
    /// </summary>
    private sealed class Control(SourceDynamicControls owner, string id) : IPascalHostObject
    {
        public string PascalType => "TFormControl";

        /// <summary>
        /// Text and Value exist only for editors. ItemIndex, Columns and ComboItems exist only for
        /// select lists. On other kinds these names fall through to the unsupported-property error.
        /// </summary>
        public object? GetMember(string member)
        {
            var item = owner.Get(id);
            return member.ToLowerInvariant() switch
            {
                "name" => item.Name,
                "caption" => item.Caption,
                "hint" => item.Hint,
                "showhint" => item.ShowHint,
                "checked" => item.Checked,
                "visible" => item.Visible,
                "enabled" => item.Enabled,
                "text" or "value" when item.Kind == "edit" =>
                    item.Value,
                "labelcaption" => item.LabelCaption,
                "labelposition" => item.LabelPosition,
                "labeltransparent" => item.LabelTransparent,
                "itemindex" when item.Kind == "select" =>
                    item.ItemIndex,
                "columns" when item.Kind == "select" => owner.Columns(id),
                "comboitems" when item.Kind == "select" => owner.Rows(id),
                "parent" => item.Parent.Length == 0
                    ? PascalNil.Instance : owner._readParent(item.Parent),
                "left" => item.Left,
                "top" => item.Top,
                "width" => item.Width,
                "height" => item.Height,
                _ => throw Failure(
                    "Nieobsługiwana właściwość dynamicznego pola wyboru: " + member)
            };
        }

        public void SetMember(string member, object? value)
        {
            switch (member.ToLowerInvariant())
            {
                // The name must be a valid identifier, must not be a form name, and must differ
                // case-insensitively from every other dynamic control's name.
                case "name":
                    var name = Text(value, 100);
                    if (!FormCatalog.ValidIdentifier(name) ||
                        owner._existingName(name) ||
                        owner._items.Values.Any(x =>
                            x.Id != id && x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
                        throw Failure("Nazwa kontrolki jest niepoprawna lub już zajęta.");
                    owner.Set(id, x => x with { Name = name });
                    break;
                // A null result from the parent resolver is turned into a 422.
                case "parent":
                    var target = owner._parent(value!)
                        ?? throw Failure("Rodzic musi być dostępnym panelem lub bieżącym formularzem.");
                    owner.Set(id, x => x with { Parent = target });
                    break;
                // The delta is taken against the stored caption, so a same-length change passes
                // the budget check with delta 0.
                case "caption":
                    var caption = Text(value);
                    owner.Set(
                        id,
                        x => x with { Caption = caption },
                        caption.Length - owner.Get(id).Caption.Length);
                    break;
                case "hint":
                    var hint = Text(value);
                    owner.Set(
                        id,
                        x => x with { Hint = hint },
                        hint.Length - owner.Get(id).Hint.Length);
                    break;
                case "text" or "value":
                    if (owner.Get(id).Kind != "edit")
                        throw Failure("Ta kontrolka nie jest edytorem tekstu.");
                    var text = Text(value, 500000);
                    owner.Set(
                        id,
                        x => x with { Value = text },
                        text.Length - owner.Get(id).Value.Length);
                    break;
                case "labelcaption":
                    var label = Text(value);
                    owner.Set(
                        id,
                        x => x with { LabelCaption = label },
                        label.Length - owner.Get(id).LabelCaption.Length);
                    break;
                // Dimension limits the value to 0..4000, and the extra check narrows it to 0..4.
                case "labelposition":
                    var position = Dimension(value, false);
                    if (position > 4)
                        throw Failure("Niepoprawne położenie etykiety.");
                    owner.Set(id, x => x with { LabelPosition = position });
                    break;
                // Only real booleans are accepted here and in the other flag properties; a string
                // such as "true" is rejected.
                case "labeltransparent":
                    if (value is bool labelTransparent)
                    {
                        owner.Set(id, x => x with { LabelTransparent = labelTransparent });
                        break;
                    }
                    throw Failure("Nieobsługiwana zmiana dynamicznego pola wyboru: " + member);
                case "itemindex":
                    owner.Select(id, value);
                    break;
                case "showhint":
                    if (value is bool showHint)
                    {
                        owner.Set(id, x => x with { ShowHint = showHint });
                        break;
                    }
                    throw Failure("Nieobsługiwana zmiana dynamicznego pola wyboru: " + member);
                case "checked":
                    if (value is bool boolean)
                    {
                        owner.Set(id, x => x with { Checked = boolean });
                        break;
                    }
                    throw Failure("Nieobsługiwana zmiana dynamicznego pola wyboru: " + member);
                case "visible":
                    if (value is bool visible)
                    {
                        owner.Set(id, x => x with { Visible = visible });
                        break;
                    }
                    throw Failure("Nieobsługiwana zmiana dynamicznego pola wyboru: " + member);
                case "enabled":
                    if (value is bool allowed)
                    {
                        owner.Set(id, x => x with { Enabled = allowed });
                        break;
                    }
                    throw Failure("Nieobsługiwana zmiana dynamicznego pola wyboru: " + member);
                // Dimension runs inside the edit delegate, so an invalid value throws while Set is
                // working, before anything is changed.
                case "left":
                    owner.Set(id, x => x with { Left = Dimension(value, true) });
                    break;
                case "top":
                    owner.Set(id, x => x with { Top = Dimension(value, true) });
                    break;
                case "width":
                    owner.Set(id, x => x with { Width = Dimension(value, false) });
                    break;
                case "height":
                    owner.Set(id, x => x with { Height = Dimension(value, false) });
                    break;
                default:
                    throw Failure(
                        "Nieobsługiwana zmiana dynamicznego pola wyboru: " + member);
            }
        }

        /// <summary>
        /// BeginUpdate nests up to 32 levels per control.
        /// </summary>
        public object? InvokeMember(string member, IReadOnlyList<object?> arguments)
        {
            if (arguments.Count == 0 &&
                member.Equals("BeginUpdate", StringComparison.OrdinalIgnoreCase))
            {
                owner.Get(id);
                var depth = owner._updates.GetValueOrDefault(id);
                if (depth >= 32) throw Failure("Zbyt wiele zagnieżdżonych BeginUpdate.");
                owner._updates[id] = depth + 1;
                return "";
            }
            // Only the EndUpdate that brings the depth from 1 to 0 writes the control and clears
            // its dirty mark. Inner calls just decrease the depth.
            if (arguments.Count == 0 &&
                member.Equals("EndUpdate", StringComparison.OrdinalIgnoreCase))
            {
                owner.Get(id);
                var depth = owner._updates.GetValueOrDefault(id);
                if (depth <= 0) throw Failure("EndUpdate bez BeginUpdate.");
                owner._updates[id] = depth - 1;
                if (depth == 1)
                {
                    Store(owner._context, owner.Get(id));
                    owner._dirty.Remove(id);
                }
                return "";
            }
            // Free removes the control from every cache and from HostValues. Its handles, and
            // handles to its rows and columns, fail afterwards through Get.
            if (!member.Equals("Free", StringComparison.OrdinalIgnoreCase) || arguments.Count != 0)
                throw Failure("Nieobsługiwana metoda dynamicznego pola wyboru: " + member);
            owner.Get(id);
            owner._items.Remove(id);
            owner._controls.Remove(id);
            owner._characters.Remove(id);
            owner._updates.Remove(id);
            owner._dirty.Remove(id);
            owner.DropCollections(id);
            owner._context.HostValues.Remove(Prefix + id);
            return "";
        }

        /// <summary>
        /// Controls have no indexer; any use of one fails with 422.
        /// </summary>
        public object? GetIndex(IReadOnlyList<object?> indexes) =>
            throw Failure("Pole wyboru nie ma indeksatora.");
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) =>
            throw Failure("Pole wyboru nie ma indeksatora.");
    }
}
