/*
 * Holds a fixed list of 1 to 32 selection-window pages and registers itself on the execution
 * context as the active pager, so Pascal scripts can read and change which page is active. Member
 * names are matched case-insensitively, and any unsupported member raises a 422 error instead of
 * returning null. Dispose clears the context slot and the pages, after which every access,
 * including through previously returned page wrappers, throws 409.
 */
using System.Globalization;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Exposes only the explicitly published pages of the current selection window.</summary>
internal sealed class SourcePickerPager : IPascalHostObject, IDisposable
{
    private PascalExecutionContext? _context;
    private Page[] _pages;
    private int _index;
    /// <summary>
    /// Available calls the delegate on every read, so a page can become unavailable after
    /// construction; SetMember and TabVisible check it again each time.
    /// </summary>
    internal sealed record Page(string Name, string Caption, Func<bool> IsAvailable)
    {
        internal bool Available => IsAvailable();
    }

    internal SourcePickerPager(PascalExecutionContext context, IEnumerable<Page> pages, int index)
    {
        _pages = pages.ToArray();
        _index = index;
        // Validation runs before the context is stored, so a rejected pager never replaces the
        // pager already registered on the context.
        if (_pages.Length is < 1 or > 32 || index < 0 || index >= _pages.Length || !_pages[index].Available) throw Failure();
        _context = context;
        context.ActiveSelectWindowPager = this;
    }

    public string PascalType => "TFormControl";
    internal int ActiveIndex { get { Require(); return _index; } }
    private void Require()
    {
        if (_context is null) throw new ApiException(409, "field_picker_context_closed", "Ten pager nie należy już do otwartego okna wyboru.");
    }
    private static ApiException Failure() => new(422, "field_picker_page", "Zakładka okna wyboru nie istnieje albo nie jest dostępna. ActivePageIndex liczy od 0.");

    public object? GetMember(string name)
    {
        Require();
        // Numbers are returned as long, and each ActivePage read builds a new wrapper that only
        // records the current index.
        return name.ToLowerInvariant() switch
        {
            "activepageindex" => (long)_index,
            "pagecount" => (long)_pages.Length,
            "activepage" => new PickerPage(this, _index),
            "name" => "ActiveSelectWindowPager",
            _ => throw Failure()
        };
    }

    public void SetMember(string name, object? value)
    {
        Require();
        int index;
        // ActivePage accepts only a wrapper made by this same pager; a page from another pager
        // falls through to the final throw.
        if (name.Equals("ActivePage", StringComparison.OrdinalIgnoreCase) && value is PickerPage page && page.Owner == this)
            index = page.Index;
        else if (name.Equals("ActivePageIndex", StringComparison.OrdinalIgnoreCase))
        {
            // With three pages, 2 or 2.0 selects the third page, while 2.5 or 3 is rejected.
            decimal raw = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            if (raw != decimal.Truncate(raw) || raw < 0 || raw >= _pages.Length) throw Failure();
            index = (int)raw;
        }
        else throw Failure();
        // The index is checked for availability before it is stored, so a failed assignment leaves
        // the active page unchanged.
        if (!_pages[index].Available) throw Failure();
        _index = index;
    }

    public object? InvokeMember(string name, IReadOnlyList<object?> arguments) => throw Failure();
    public object? GetIndex(IReadOnlyList<object?> indexes) => throw Failure();
    public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Failure();
    public void Dispose()
    {
        // The slot is cleared only if it still points here, so disposing an older pager does not
        // unregister a newer one.
        if (_context?.ActiveSelectWindowPager == this) _context.ActiveSelectWindowPager = null;
        _context = null;
        _pages = [];
    }

    /// <summary>Read-only TTabSheet wrapper returned only by ActivePage while the parent context remains active.</summary>
    private sealed class PickerPage(SourcePickerPager owner, int index) : IPascalHostObject
    {
        /// <summary>
        /// The wrapper reads name, caption and availability through its owner on each access, so
        /// they always reflect the owner's current pages.
        /// </summary>
        internal SourcePickerPager Owner => owner;
        internal int Index => index;
        public string PascalType => "TFormControl";
        public object? GetMember(string name)
        {
            owner.Require();
            return name.ToLowerInvariant() switch
            {
                "name" => owner._pages[index].Name,
                "caption" => owner._pages[index].Caption,
                "pageindex" => (long)index,
                "parent" => owner,
                "tabvisible" => owner._pages[index].Available,
                _ => throw Failure()
            };
        }
        public void SetMember(string name, object? value) => throw Failure();
        public object? InvokeMember(string name, IReadOnlyList<object?> arguments) => throw Failure();
        public object? GetIndex(IReadOnlyList<object?> indexes) => throw Failure();
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Failure();
    }
}
