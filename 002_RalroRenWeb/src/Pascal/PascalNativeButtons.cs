namespace RalroRen.Web.Pascal;

/// <summary>
/// The script functions CreateButton(Name, Caption, OnClick[, Width[, Parent]]) and
/// DeleteButton(Name): buttons that a form script adds to its context, in the order created.
/// </summary>
public static class PascalNativeButtons
{
    /// <summary>
    /// Width defaults to 100 and the parent to the left button bar. A button created again under
    /// the same name replaces the earlier one at its place.
    /// </summary>
    public static PascalButton Create(PascalExecutionContext context, IReadOnlyList<object?> arguments)
    {
        if (arguments.Count is < 3 or > 5)
            throw Failure("CreateButton wymaga nazwy, opisu i funkcji obsługi, opcjonalnie szerokości i rodzica.");
        string Text(int index) => arguments[index] is null or PascalNil ? "" : PascalEvaluator.Text(arguments[index]);
        var name = Text(0).Trim();
        if (name.Length == 0) throw Failure("CreateButton wymaga nazwy przycisku.");
        var button = new PascalButton(name, Text(1), Text(2).Trim())
        {
            Width = arguments.Count > 3 ? (int)PascalEvaluator.Number(arguments[3]) : 100,
            Parent = arguments.Count > 4 && Text(4).Trim().Length > 0 ? Text(4).Trim() : "pnlBtnLeft",
        };
        var index = context.Buttons.FindIndex(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0) context.Buttons[index] = button;
        else context.Buttons.Add(button);
        return button;
    }

    public static PascalButton Create(PascalExecutionContext context, string name, string caption, string handler) =>
        Create(context, [name, caption, handler]);

    /// <summary>
    /// Removes the button of that name; a name that no button has changes nothing.
    /// </summary>
    public static void Delete(PascalExecutionContext context, string name) =>
        context.Buttons.RemoveAll(item => item.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase));

    private static PascalRuntimeException Failure(string message) =>
        new(new PascalDiagnostic("native_button", message));
}
