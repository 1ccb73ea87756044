/*
 * Adapts a navigation Pascal host for child-table button scripts. ChildButtonHost handles
 * CreateButton and DeleteButton itself and forwards every other call to the wrapped host. In
 * initialize mode it limits calls to a fixed allowlist, runs synchronous calls inside the native
 * host's source-operation guard, and declines async dispatch. Each created button is returned as a
 * ChildButtonControl that finds its button by name in the shared execution context. The control
 * stores Caption on the button record and stores Enabled and Visible as "true"/"false" strings in
 * the context's HostValues.
 */
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
    private sealed record ChildReadPending(
        string Session,
        FormSessionScope Scope,
        string Source,
        string Key,
        string[] Ids,
        string Fingerprint,
        IReadOnlyDictionary<string, string> Sources,
        IReadOnlyDictionary<string, string> Pages,
        IReadOnlyList<string> Answers,
        DateTimeOffset Expires)
    {
        internal SourceListInputFlow? Flow { get; init; }
        /// <summary>
        /// Defaults to "text" unless an object initializer sets it.
        /// </summary>
        internal string InputKind { get; init; } = "text";
        internal string? FirstCellPage { get; init; }
    }

    private sealed record CampaignHistoryDeletion(
        string Entry,
        string Version,
        string Token,
        string Source,
        DateTimeOffset Expires);

    private sealed record CampaignInvoiceOpening(
        FormOpenCommand Command,
        string History,
        SourceDocumentDraft Draft,
        IReadOnlyDictionary<string, string> Defaults);

    private sealed class ChildButtonHost(
        NavigationPascalHost native,
        PascalExecutionContext context,
        bool initialize = false) :
        IPascalHost,
        IPascalAsyncHost
    {
        internal NavigationPascalHost Native => native;
        /// <summary>
        /// Names allowed in initialize mode, matched case-insensitively. Any other name, apart from
        /// CreateButton and DeleteButton, throws child_initialize_host.
        /// </summary>
        private static readonly HashSet<string> InitializeFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "GetFormID", "GetValue", "ActiveTableName", "Copy", "Explode", "Lang", "LangParam",
        "GetNow", "Now", "Date", "FormatDateTime", "DateTimeToStr", "StrToDateTime",
        "StrToDate", "StrToDateDef", "StrToDateTimeDef", "IncDay", "IncMin", "YearOf",
        "MonthOf", "DaysInAMonth", "GetVariable", "SerialType", "LoginUserStatus",
        "ifcloud", "ifmeteorytdesktop", "ShowMessage", "ShowMessageInfo", "BH",
        "RefreshActiveTable", "RefreshAllTables", "SelectLastModified"
    };
        public object? GetGlobal(string name) =>
            initialize ? native.GuardSourceOperation(() => native.GetGlobal(name)) : native.GetGlobal(name);

        public bool TryInvokeAsync(string name, IReadOnlyList<object?> args, out ValueTask<object?> result)
        {
            // The out parameter must be assigned even when initialize short-circuits the call to
            // the native host.
            result = default;
            return !initialize && native.TryInvokeAsync(name, args, out result);
        }

        /// <summary>
        /// Initialize mode wraps the call in GuardSourceOperation, the same way GetGlobal does.
        /// </summary>
        public object? Invoke(string name, IReadOnlyList<object?> args) =>
            initialize
                ? native.GuardSourceOperation(() => InvokeChecked(name, args))
                : InvokeChecked(name, args);

        private object? InvokeChecked(string name, IReadOnlyList<object?> args)
        {
            // This check runs before the allowlist check, so CreateButton works in initialize mode
            // even though the set does not list it.
            if (name.Equals("CreateButton", StringComparison.OrdinalIgnoreCase))
            {
                var button = PascalNativeButtons.Create(context, args);
                // The parent comparison is ordinal and case-sensitive. Any parent other than
                // exactly "pnlBtnLeft" fails after Create has run.
                if (button.Parent != "pnlBtnLeft")
                    throw new PascalRuntimeException(new PascalDiagnostic(
                        "child_initialize_button_parent",
                        "Przycisk tabeli wymaga paska pnlBtnLeft: " + button.Parent));
                return new ChildButtonControl(context, button.Name);
            }

            if (name.Equals("DeleteButton", StringComparison.OrdinalIgnoreCase))
            {
                // Needs at least one argument; a null name is passed on as an empty string.
                PascalNativeButtons.Delete(context, Convert.ToString(args[0]) ?? "");
                return PascalNil.Instance;
            }
            if (initialize && !InitializeFunctions.Contains(name))
                throw new PascalRuntimeException(new PascalDiagnostic(
                    "child_initialize_host",
                    "foninitialize wymaga odrębnej obsługi funkcji: " + name));

            return native.Invoke(name, args);
        }
    }

    private sealed class ChildButtonControl(PascalExecutionContext context, string name) : IPascalHostObject
    {
        public string PascalType => "TFormControl";
        /// <summary>
        /// Searches again on every access. Single throws if no button, or more than one button, has
        /// this name, for example after Free or DeleteButton has removed it.
        /// </summary>
        private PascalButton Button => context.Buttons.Single(b => b.Name == name);

        /// <summary>
        /// Members are matched case-insensitively. Enabled and Visible count as true unless
        /// HostValues holds exactly "false", so a missing key reads as true.
        /// </summary>
        public object GetMember(string member) => member.ToLowerInvariant() switch
        {
            "caption" => Button.Caption,
            "name" => name,
            "enabled" => (context.HostValues.GetValueOrDefault("button:" + name + ":Enabled") ?? "true") != "false",
            "visible" => (context.HostValues.GetValueOrDefault("button:" + name + ":Visible") ?? "true") != "false",
            _ => throw Failure(member)
        };

        public void SetMember(string member, object? value)
        {
            if (member.Equals("Caption", StringComparison.OrdinalIgnoreCase))
            {
                // The button is replaced in the list with a modified copy, so the list keeps its
                // position.
                var index = context.Buttons.FindIndex(b => b.Name == name);
                context.Buttons[index] = Button with { Caption = Convert.ToString(value) ?? "" };
                return;
            }
            if (member.Equals("Enabled", StringComparison.OrdinalIgnoreCase)
                || member.Equals("Visible", StringComparison.OrdinalIgnoreCase))
            {
                var suffix = member.Equals("Enabled", StringComparison.OrdinalIgnoreCase)
                    ? "Enabled" : "Visible";
                // Only "True", "true" or "1" store "true". For example, an integer 1 converts to
                // "1" and gives "true", while "yes" or null gives "false".
                context.HostValues["button:" + name + ":" + suffix]
                    = Convert.ToString(value) is "True" or "true" or "1" ? "true" : "false";
                return;
            }
            throw Failure(member);
        }

        public object? InvokeMember(string member, IReadOnlyList<object?> args)
        {
            // Free is the only callable member and deletes through the same path as the host's
            // DeleteButton.
            if (!member.Equals("Free", StringComparison.OrdinalIgnoreCase)) throw Failure(member);
            PascalNativeButtons.Delete(context, name);
            return PascalNil.Instance;
        }
        public object? GetIndex(IReadOnlyList<object?> indexes) => throw Failure("index");
        public void SetIndex(IReadOnlyList<object?> indexes, object? value) => throw Failure("index");

        private static PascalRuntimeException Failure(string member) =>
            new(new PascalDiagnostic("child_button_member", "Nieobsługiwana właściwość przycisku listy: " + member));
    }
}
