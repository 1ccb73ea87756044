/*
 * Maps a script's property reads, property writes and Close call on one form control onto shared
 * host state. GetMember checks the member name without regard to case. It reads context.Values for
 * field values, context.HostValues for string-keyed host state, context.Buttons, or the owner's
 * form and layout definitions, and falls back to a default when nothing was stored. SetMember
 * writes to the same stores under the same keys, so a later GetMember returns what was assigned.
 * The name prefix ($form, $button:, $section:, $page:, $panel:) picks which branches apply, and
 * members that cannot be represented throw the result of Unsupported.
 */
using System.Globalization;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

public sealed partial class InvoiceFormPascalHost : IPascalHost, IPascalAsyncHost
{
    private sealed partial class FormControl : IPascalHostObject, IPascalAsyncHostObject
    {
        /// <summary>
        /// Branch order matters: the specific Caption, Visible and Enabled branches come before the
        /// generic ones further down. Any member that no branch names returns the string stored
        /// under Key(member), or "".
        /// </summary>
        public object? GetMember(string member)
        {
            // Components and ComponentCount are served only by the form object itself, and only
            // when an owner is attached.
            if (member.Equals("Components", StringComparison.OrdinalIgnoreCase)
                || member.Equals("ComponentCount", StringComparison.OrdinalIgnoreCase))
            {
                if (name != "$form" || owner is null)
                    throw Unsupported("Components owner");
                var components = owner.SourceComponents();
                return member.Equals("Components", StringComparison.OrdinalIgnoreCase)
                    ? new SourceFormComponents(components)
                    : (long)components.Count;
            }
            // The form handle is returned as a decimal.
            if (member.Equals("Handle", StringComparison.OrdinalIgnoreCase))
            {
                if (name != "$form")
                    throw Unsupported("Handle owner");
                return (decimal)context.FormHandle;
            }
            // The form caption comes from the owner first, then from a stored host caption, and is
            // "" when neither exists.
            if (member.Equals("Caption", StringComparison.OrdinalIgnoreCase)
                && name == "$form")
                return owner?.FormCaption()
                    ?? context.HostValues.GetValueOrDefault(Key("Caption"), "");
            // Reading these members always throws.
            if (member.Equals("Columns", StringComparison.OrdinalIgnoreCase)
                || member.Equals("LabelPosition", StringComparison.OrdinalIgnoreCase)
                || member.Equals("LabelTransparent", StringComparison.OrdinalIgnoreCase))
                throw Unsupported(member + " requires a source-created dynamic editor");
            // LabelCaption reads the same Key("Caption") slot that SetMember fills for
            // LabelCaption. With nothing stored, it falls back to the caption of the form field
            // with this exact name, or "".
            if (member.Equals("LabelCaption", StringComparison.OrdinalIgnoreCase))
                return context.HostValues.GetValueOrDefault(Key("Caption"),
                    owner?._form.Fields.SingleOrDefault(
                        field => field.Name == name)?.Caption ?? "");
            // For radio editors the result is the position of the option whose Value equals the
            // stored value. With options A, B, C and stored "B" the result is 1, and an unmatched
            // value gives -1. Other editors use ColumnChoices().IndexOf.
            if (member.Equals("ItemIndex", StringComparison.OrdinalIgnoreCase))
            {
                string value = context.Values.GetValueOrDefault(name, "");
                var field = Field;
                if (field?.Editor == "radio")
                {
                    for (int option = 0; option < field.Options.Count; option++)
                        if (field.Options[option].Value == value) return option;
                    return -1;
                }
                return ColumnChoices().IndexOf(value);
            }
            if (member.Equals("ComboItems", StringComparison.OrdinalIgnoreCase))
                return ColumnChoices();
            // A stored host value wins over the layout. Otherwise the layout attribute
            // editorenabled is used, defaulting to "true", and anything but "false" reads as true.
            // Single throws when no layout field has this exact name.
            if (member.Equals("EditorEnabled", StringComparison.OrdinalIgnoreCase))
            {
                if (!TextEditor)
                    throw Unsupported("EditorEnabled component scope");
                return context.HostValues.GetValueOrDefault(Key("EditorEnabled"), owner!._layout.Fields
                    .Single(field => field.Name == name)
                    .Attributes.GetValueOrDefault("editorenabled", "true")) != "false";
            }
            // Position is only for progress controls and reads the stored value as a number, with
            // "0" when missing.
            if (member.Equals("Position", StringComparison.OrdinalIgnoreCase))
            {
                if (!Progress)
                    throw Unsupported("Position component scope");
                return Number(context.Values.GetValueOrDefault(name, "0"));
            }
            if (member.Equals("Checked", StringComparison.OrdinalIgnoreCase))
            {
                // Date-check controls are tested before the checkbox scope check, so they answer
                // Checked even though they are not checkboxes.
                if (owner?.DateCheck(name) == true)
                    return FormLifecyclePlan.NativeDateCheckValue(
                        context.Values.GetValueOrDefault(name)) != "1900-12-30";
                if (!Checkbox)
                    throw Unsupported("Checked component scope");
                // A checkbox is checked for any stored value other than "", "0", "2" or "-1". For
                // example, "1" gives true and "2" gives false.
                return context.Values.GetValueOrDefault(name, "") is not ("" or "0" or "2" or "-1");
            }
            if (member.Equals("Appearance", StringComparison.OrdinalIgnoreCase)
                || member.Equals("Font", StringComparison.OrdinalIgnoreCase))
            {
                // For buttons, name[8..] removes the eight-character "$button:" prefix. The bool
                // tells ButtonColors whether Font or Appearance was asked for.
                if (name.StartsWith("$button:", StringComparison.Ordinal))
                    return new ButtonColors(context, name[8..],
                        member.Equals("Font", StringComparison.OrdinalIgnoreCase));
                // Other controls support only Font, coloured by the layout attribute fontcolor, or
                // clBlack when it is missing.
                if (member.Equals("Font", StringComparison.OrdinalIgnoreCase))
                    return new PascalControlFont(context, name,
                        owner?._layout.Fields.SingleOrDefault(@field => @field.Name == name)
                            ?.Attributes.GetValueOrDefault("fontcolor", "clBlack") ?? "clBlack");
                throw Unsupported("Appearance/Font component scope");
            }
            // Color returns the integer that SetMember stored under native:color:<name>, or the
            // clWindow constant if none was stored.
            if (member.Equals("Color", StringComparison.OrdinalIgnoreCase))
                return context.HostValues.TryGetValue("native:color:" + name, out var color)
                    ? int.Parse(color, CultureInfo.InvariantCulture)
                    : PascalNativeColors.GetColorConstant("clWindow");
            // BorderColor has no default and throws until a value has been assigned.
            if (member.Equals("BorderColor", StringComparison.OrdinalIgnoreCase))
                return context.HostValues.TryGetValue("native:bordercolor:" + name, out var borderColor)
                    ? int.Parse(borderColor, CultureInfo.InvariantCulture)
                    : throw Unsupported("BorderColor initial state");
            // A button caption comes from context.Buttons, and Single throws unless exactly one
            // button has that name.
            if (member.Equals("Caption", StringComparison.OrdinalIgnoreCase)
                && name.StartsWith("$button:", StringComparison.Ordinal))
                return context.Buttons.Single(
                    button => button.Name == name[8..]).Caption;
            // A label caption uses a stored override, otherwise the caption of the matching form
            // field.
            if (member.Equals("Caption", StringComparison.OrdinalIgnoreCase)
                && Label)
                return context.HostValues.GetValueOrDefault(Key(member),
                    owner!._form.Fields.Single(field => field.Name == name).Caption);
            // Pager members apply only to "$section:" names, and name[9..] removes that prefix.
            // ActivePageIndex uses the stored ActivePage name or else the first page that is not
            // hidden. With pages P1 (hidden), P2 and P3 and nothing stored, it selects P2 and
            // returns 1. A name that is not found gives -1.
            if (member.Equals("ActivePageIndex", StringComparison.OrdinalIgnoreCase)
                || member.Equals("PageCount", StringComparison.OrdinalIgnoreCase))
            {
                if (owner is null || !name.StartsWith("$section:", StringComparison.Ordinal))
                    throw Unsupported(member + " pager scope");
                var section = owner._layout.Sections.Single(item => item.Name == name[9..]);
                if (member.Equals("PageCount", StringComparison.OrdinalIgnoreCase))
                    return (long)section.Pages.Count;
                string selected = context.HostValues.GetValueOrDefault(
                    Key("ActivePage"), section.Pages.FirstOrDefault(page => !page.Hidden)?.Name ?? "");
                return (long)section.Pages.ToList().FindIndex(page => page.Name == selected);
            }
            // PageIndex is the page's position within the one section that contains it. Single
            // throws if the page name appears in no section or in several.
            if (member.Equals("PageIndex", StringComparison.OrdinalIgnoreCase))
            {
                if (owner is null || !name.StartsWith("$page:", StringComparison.Ordinal))
                    throw Unsupported("PageIndex page scope");
                var section = owner._layout.Sections.Single(item =>
                    item.Pages.Any(page => page.Name == name[6..]));
                return (long)section.Pages.ToList().FindIndex(page => page.Name == name[6..]);
            }
            // Only sections expose TabSettings, wrapped around the section name without its
            // prefix.
            if (member.Equals("TabSettings", StringComparison.OrdinalIgnoreCase))
            {
                if (!name.StartsWith("$section:", StringComparison.Ordinal))
                    throw Unsupported("TabSettings owner");
                return new FormTabSettings(context, name[9..]);
            }
            // TabPosition can be read only after SetMember has stored it for this section.
            if (member.Equals("TabPosition", StringComparison.OrdinalIgnoreCase))
            {
                if (!name.StartsWith("$section:", StringComparison.Ordinal)
                    || !context.HostValues.TryGetValue("section:" + name[9..] + ":TabPosition", out var position))
                    throw Unsupported("TabPosition initial state");
                return long.Parse(position, CultureInfo.InvariantCulture);
            }
            // Builds the script-facing name from the prefix. A label becomes "lb"+name, "$panel:X"
            // becomes "cpX", "$page:X" becomes "X", "$section:X" becomes "sctX" and "$button:X"
            // becomes "X". Any other name is returned unchanged.
            if (member.Equals("Name", StringComparison.OrdinalIgnoreCase))
                return Label ? "lb" + name : name.StartsWith("$panel:", StringComparison.Ordinal)
                    ? "cp" + name[7..] : name.StartsWith("$page:", StringComparison.Ordinal)
                    ? name[6..] : name.StartsWith("$section:", StringComparison.Ordinal)
                    ? "sct" + name[9..] : name.StartsWith("$button:", StringComparison.Ordinal)
                    ? name[8..] : name;
            if (member.Equals("Parent", StringComparison.OrdinalIgnoreCase))
                return owner?.ComponentParent(name) ?? throw Unsupported("Control.Parent");
            // With no stored ActivePage key the result is nil. A stored key that the owner cannot
            // resolve throws instead.
            if (member.Equals("ActivePage", StringComparison.OrdinalIgnoreCase))
                return context.HostValues.TryGetValue(Key(member), out string? highlight)
                    ? owner?.FindComponent(highlight) ?? throw Unsupported("ActivePage")
                    : PascalNil.Instance;
            // ActiveControl follows the host "focus" key and builds a new wrapper on every read.
            if (member.Equals("ActiveControl", StringComparison.OrdinalIgnoreCase))
            {
                if (!context.HostValues.TryGetValue("focus", out string? focus))
                    return PascalNil.Instance;
                return new FormControl(context, focus, owner);
            }
            // Text and Value match the form field ignoring case. Matched fields go through
            // SourceBinaryFields.NativeRead, and unmatched names return the raw stored string.
            if (member.Equals("Text", StringComparison.OrdinalIgnoreCase)
                || member.Equals("Value", StringComparison.OrdinalIgnoreCase))
            {
                string value = context.Values.GetValueOrDefault(name, "");
                FormField? field = owner?._form.Fields.FirstOrDefault(field =>
                    field.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                return field is null ? value : SourceBinaryFields.NativeRead(field, value);
            }
            // Panel visibility uses a stored value first, otherwise the inverse of the layout
            // panel's Hidden flag.
            if (member.Equals("Visible", StringComparison.OrdinalIgnoreCase)
                && name.StartsWith("$panel:", StringComparison.Ordinal))
                return context.HostValues.GetValueOrDefault(Key(member),
                    owner!._layout.Panels.Single(panel => panel.Name == name[7..]).Hidden ? "false" : "true") != "false";
            // A non-null result from SourceControlEnabled.OwnEnabled overrides the generic Enabled
            // lookup below.
            if (member.Equals("Enabled", StringComparison.OrdinalIgnoreCase)
                && SourceControlEnabled.OwnEnabled(context, name) is { } ownEnabled)
                return ownEnabled;
            // These flags default to true, and only the stored string "false" turns them off.
            if (member.Equals("Visible", StringComparison.OrdinalIgnoreCase)
                || member.Equals("Enabled", StringComparison.OrdinalIgnoreCase)
                || member.Equals("TabVisible", StringComparison.OrdinalIgnoreCase))
                return context.HostValues.GetValueOrDefault(Key(member), "true") != "false";
            // ReadOnly has the opposite default: only the stored string "true" turns it on.
            if (member.Equals("ReadOnly", StringComparison.OrdinalIgnoreCase))
                return context.HostValues.GetValueOrDefault(Key(member), "false") == "true";
            if (member.Equals("DroppedDown", StringComparison.OrdinalIgnoreCase))
                return context.HostValues.GetValueOrDefault(Key("DroppedDown"), "false") == "true";
            if (member.Equals("AutoComplete", StringComparison.OrdinalIgnoreCase))
                return context.HostValues.GetValueOrDefault(Key("AutoComplete"), "true") != "false";
            // SelStart parses the caret stored under native:caret:<name>. long.Parse throws
            // FormatException on non-numeric text.
            if (member.Equals("SelStart", StringComparison.OrdinalIgnoreCase))
                return long.Parse(context.HostValues.GetValueOrDefault(
                    "native:caret:" + name, "0"), CultureInfo.InvariantCulture);
            // The Tag and geometry members are parsed as invariant-culture longs, defaulting to 0.
            if (member.Equals("Tag", StringComparison.OrdinalIgnoreCase)
                || member.Equals("Left", StringComparison.OrdinalIgnoreCase)
                || member.Equals("Top", StringComparison.OrdinalIgnoreCase)
                || member.Equals("Width", StringComparison.OrdinalIgnoreCase)
                || member.Equals("Height", StringComparison.OrdinalIgnoreCase))
                return long.Parse(context.HostValues.GetValueOrDefault(Key(member), "0"),
                    CultureInfo.InvariantCulture);
            return context.HostValues.GetValueOrDefault(Key(member), "");
        }

        /// <summary>
        /// Mirrors GetMember. The final fallback stores bools as "true" or "false" and everything
        /// else as Text(value) under Key(member), which is the slot the generic getters read.
        /// </summary>
        public void SetMember(string member, object value)
        {
            if (member.Equals("LabelPosition", StringComparison.OrdinalIgnoreCase)
                || member.Equals("LabelTransparent", StringComparison.OrdinalIgnoreCase))
                throw Unsupported(member + " requires a source-created dynamic editor");
            // LabelCaption writes the Key("Caption") slot that the LabelCaption and label Caption
            // getters read.
            if (member.Equals("LabelCaption", StringComparison.OrdinalIgnoreCase))
                context.HostValues[Key("Caption")] = Text(value);
            else if (member.Equals("ActivePageIndex", StringComparison.OrdinalIgnoreCase))
            {
                if (owner is null || !name.StartsWith("$section:", StringComparison.Ordinal))
                    throw Unsupported("ActivePageIndex pager scope");
                var section = owner._layout.Sections.Single(item => item.Name == name[9..]);
                // The index must be a whole number within range that names a page that is not
                // hidden. For example, 1.5 is rejected, and so is 3 when there are three pages.
                decimal selected = Number(value);
                if (selected != decimal.Truncate(selected) || selected < 0
                    || selected >= section.Pages.Count || section.Pages[(int)selected].Hidden)
                    throw Unsupported("ActivePageIndex page unavailable");
                // SetActivePage receives every page name of the section together with the chosen
                // one.
                InvoiceFormPascalHost.SetActivePage(context,
                    section.Name, section.Pages.Select(page => page.Name),
                    section.Pages[(int)selected].Name);
            }
            else if (member.Equals("ItemIndex", StringComparison.OrdinalIgnoreCase))
            {
                var field = Field;
                if (field?.Editor == "radio")
                {
                    // The radio index is parsed from the text of the value. -1 clears the value to
                    // "", and an index at or past the option count throws.
                    if (!int.TryParse(Text(value), NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out int option)
                        || option < -1 || option >= field.Options.Count)
                        throw Unsupported("Radio ItemIndex selection");
                    context.Values[name] = option == -1 ? "" : field.Options[option].Value;
                }
                else context.Values[name] = ColumnChoices().ValueAt(value);
            }
            else if (member.Equals("EditorEnabled", StringComparison.OrdinalIgnoreCase))
            {
                // Only a real bool is accepted, which keeps the stored flag to "true" or "false".
                if (!TextEditor || value is not bool enabled)
                    throw Unsupported("EditorEnabled component scope");
                context.HostValues[Key("EditorEnabled")] = enabled ? "true" : "false";
            }
            else if (member.Equals("Position", StringComparison.OrdinalIgnoreCase))
            {
                if (!Progress)
                    throw Unsupported("Position component scope");
                // Position is clamped to 0..100 and rounded half to even. For example, 150 becomes
                // 100, 42.5 becomes 42 and 43.5 becomes 44.
                context.Values[name] = decimal.Round(
                    Math.Clamp(Number(value), 0m, 100m),
                    0, MidpointRounding.ToEven).ToString(CultureInfo.InvariantCulture);
            }
            else if (member.Equals("SelStart", StringComparison.OrdinalIgnoreCase))
            {
                // SelStart is accepted only for controls that already have an entry in
                // context.Values.
                if (!context.Values.ContainsKey(name))
                    throw Unsupported("SelStart control scope");
                NativeSelectEditLists.SetCaret(context, name, value);
            }
            else if (member.Equals("DroppedDown", StringComparison.OrdinalIgnoreCase)
                    || member.Equals("AutoComplete", StringComparison.OrdinalIgnoreCase))
            {
                // DroppedDown and AutoComplete apply only to combo fields. The key uses the
                // field's own casing, not the control name.
                var combo = owner?._form.Fields.SingleOrDefault(field =>
                    field.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (combo is null || !NativeSelectEditLists.IsCombo(combo))
                    throw Unsupported(member + " selectedit control scope");
                context.HostValues["field:" + combo.Name + ":" + (member.Equals(
                        "DroppedDown", StringComparison.OrdinalIgnoreCase)
                    ? "DroppedDown" : "AutoComplete")] = value is true ? "true" : "false";
                if (member.Equals("DroppedDown", StringComparison.OrdinalIgnoreCase))
                {
                    // The revision goes up on every DroppedDown assignment, even when the value
                    // does not change; with nothing stored it becomes "1". checked arithmetic
                    // throws OverflowException at long.MaxValue.
                    string revision = "field:" + combo.Name + ":DroppedDownRevision";
                    context.HostValues[revision] = (checked(long.Parse(context.HostValues.GetValueOrDefault(
                        revision, "0"), CultureInfo.InvariantCulture) + 1))
                        .ToString(CultureInfo.InvariantCulture);
                }
            }
            else if (member.Equals("Checked", StringComparison.OrdinalIgnoreCase))
            {
                // Checked requires a bool and an owner. Controls that are not checkboxes are
                // passed to SetDateChecked.
                if (owner is null || value is not bool flag)
                    throw Unsupported("Checked component scope");
                if (Checkbox) context.Values[name] = flag ? "1" : "0";
                else owner.SetDateChecked(name, flag);
            }
            else if (member.Equals("Color", StringComparison.OrdinalIgnoreCase))
            {
                // Stores the truncated integer for GetMember and the CSS form under Key("Color"),
                // then records the colour with InvoiceFieldBlink.
                context.HostValues["native:color:" + name] =
                    ((int)Number(value)).ToString(CultureInfo.InvariantCulture);
                string css = PascalNativeColors.ToCss(value);
                context.HostValues[Key("Color")] = css;
                InvoiceFieldBlink.RecordColor(context, name, css);
            }
            else if (member.Equals("BorderColor", StringComparison.OrdinalIgnoreCase))
            {
                // BorderColor fills the same two kinds of slot as Color but records no blink.
                string css = PascalNativeColors.ToCss(value);
                context.HostValues["native:bordercolor:" + name] =
                    ((int)Number(value)).ToString(CultureInfo.InvariantCulture);
                context.HostValues[Key("BorderColor")] = css;
            }
            else if (member.Equals("Caption", StringComparison.OrdinalIgnoreCase)
                     && name.StartsWith("$button:", StringComparison.Ordinal))
            {
                // The button record is replaced with a copy carrying the new caption, and the
                // caption is also stored under Key("Caption").
                int index = context.Buttons.FindIndex(
                    button => button.Name == name[8..]);
                context.Buttons[index] = context.Buttons[index] with { Caption = Text(value) };
                context.HostValues[Key("Caption")] = Text(value);
            }
            else if (member.Equals("TabPosition", StringComparison.OrdinalIgnoreCase))
            {
                if (!name.StartsWith("$section:", StringComparison.Ordinal))
                    throw Unsupported("TabPosition owner");
                // The unchecked cast truncates the number, and only 0 to 3 are accepted.
                int position = unchecked((int)Number(value));
                if (position is < 0 or > 3)
                    throw Unsupported("TabPosition value");
                context.HostValues["section:" + name[9..] + ":TabPosition"] =
                    position.ToString(CultureInfo.InvariantCulture);
            }
            else if (member.Equals("ActivePage", StringComparison.OrdinalIgnoreCase))
            {
                // ActivePage accepts only another FormControl and hands it to the owner.
                if (owner is null || value is not FormControl page)
                    throw Unsupported("ActivePage");
                owner.ActivatePage(name, page);
            }
            else if (member.Equals("Name", StringComparison.OrdinalIgnoreCase)
                     || member.Equals("Parent", StringComparison.OrdinalIgnoreCase)
                     || member.Equals("Handle", StringComparison.OrdinalIgnoreCase))
                throw Unsupported("Control structural assignment");
            else if (member.Equals("ActiveControl", StringComparison.OrdinalIgnoreCase))
            {
                // A FormControl moves focus to its Name, nil clears focus, and any other value
                // throws.
                if (value is FormControl focused) InvoiceFormPascalHost.RequestFocus(context, focused.Name);
                else if (value is PascalNil) InvoiceFormPascalHost.RequestFocus(context, null);
                else throw Unsupported("ActiveControl");
            }
            else if ((member.Equals("Text", StringComparison.OrdinalIgnoreCase)
                      || member.Equals("Value", StringComparison.OrdinalIgnoreCase)))
            {
                // Text and Value are writable only for names already present in context.Values.
                if (!context.Values.ContainsKey(name)) throw Unsupported("Control.Value");
                string nativeValue = Text(value);
                FormField? field = owner?._form.Fields.FirstOrDefault(field =>
                    field.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                // The matched field's NativeWrite turns the text into the stored form.
                // SourceSpecificDates.Apply runs after the value is stored.
                context.Values[name] = field is null ? nativeValue
                    : SourceBinaryFields.NativeWrite(field, nativeValue);
                if (owner is not null)
                    SourceSpecificDates.Apply(owner._form, context, name);
            }
            else context.HostValues[Key(member)] = value switch { bool b => b ? "true" : "false", _ => Text(value) };
        }

        /// <summary>
        /// Returns false for every member except Close, with result left at default. Close needs no
        /// arguments, the form object, an owner using this same context, and a CloseCurrentForm
        /// delegate.
        /// </summary>
        public bool TryInvokeMemberAsync(string member, IReadOnlyList<object?> arguments,
            out ValueTask<object?> result)
        {
            result = default;
            if (!member.Equals("Close", StringComparison.OrdinalIgnoreCase)) return false;
            if (arguments.Count != 0 || name != "$form" || owner is not {} form
                || !ReferenceEquals(form._context, context) || form.CloseCurrentForm is null)
                throw Unsupported("Close requires the current live form operation");
            result = form.CloseCurrentForm();
            return true;
        }
    }
}
