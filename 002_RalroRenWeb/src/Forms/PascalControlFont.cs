/*
 * Gives a Pascal script a Font object for one named form control, whose only member is Color, read
 * and written as an integer TColor. Writes go into the shared execution context's HostValues under
 * two keys derived from the control name: a native integer entry and a CSS entry. Reads prefer the
 * stored native entry and otherwise derive a value from the initial color passed to the
 * constructor. All other members, methods and indexing throw.
 */
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>
/// Typed Control.Font view for a retained form control: only the Color member is
/// exposed, while unsupported operations raise explicit adapter diagnostics.
/// </summary>
public sealed class PascalControlFont : IPascalHostObject
{
    private readonly PascalExecutionContext _execution;
    private readonly string _controlName;
    private readonly string _initialColor;

    public PascalControlFont(PascalExecutionContext context, string controlName, string initialColor = "clBlack")
    {
        _execution = context;
        _controlName = controlName;
        _initialColor = initialColor;
    }

    public string PascalType => "TFormFont";

    /// <summary>
    /// For a control named Edit1 this is "field:Edit1:FontColor"; the native entry adds a "native:"
    /// prefix in front of it.
    /// </summary>
    private string Key => "field:" + _controlName + ":FontColor";

    public object? GetMember(string name)
    {
        if (!name.Equals("Color", StringComparison.OrdinalIgnoreCase))
            throw PascalDatabaseHost.Failure("Nieobsługiwana właściwość czcionki kontrolki.");
        // Until SetMember stores a native entry for this control, the value is derived from the
        // initial color, with "cl" names resolved as color constants.
        if (!_execution.HostValues.TryGetValue("native:" + Key, out var native))
        {
            if (!_initialColor.StartsWith("cl", StringComparison.OrdinalIgnoreCase))
            {
                // Only numeric or hex constants are converted here; other
                // names are rejected.
                if (!_initialColor.StartsWith('#') && !_initialColor.StartsWith('$') &&
                    !int.TryParse(_initialColor, out _))
                {
                    throw PascalDatabaseHost.Failure("Początkowy kolor czcionki wymaga adaptera.");
                }
                return PascalNativeColors.StrToColor(_initialColor);
            }
            return PascalNativeColors.GetColorConstant(_initialColor);
        }

        return int.Parse(native, System.Globalization.CultureInfo.InvariantCulture);
    }

    public void SetMember(string name, object? value)
    {
        if (!name.Equals("Color", StringComparison.OrdinalIgnoreCase))
            throw PascalDatabaseHost.Failure("Nieobsługiwana właściwość czcionki kontrolki.");
        // Fractional values such as 12.5 are rejected. Setting 255 stores "255" as the native
        // entry, which GetMember parses back to 255, and stores ToCss(255) under Key.
        var numeric = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture);
        if (numeric != decimal.Truncate(numeric))
            throw PascalDatabaseHost.Failure("Kolor czcionki wymaga całkowitego TColor.");
        _execution.HostValues["native:" + Key] = ((int)numeric).ToString(System.Globalization.CultureInfo.InvariantCulture);
        _execution.HostValues[Key] = PascalNativeColors.ToCss(numeric);
    }

    public object? InvokeMember(string name, IReadOnlyList<object?> arguments) =>
        throw PascalDatabaseHost.Failure("Nieobsługiwana metoda czcionki.");
    public object? GetIndex(IReadOnlyList<object?> indexes) =>
        throw PascalDatabaseHost.Failure("Czcionka nie jest kolekcją.");
    public void SetIndex(IReadOnlyList<object?> indexes, object? value) =>
        throw PascalDatabaseHost.Failure("Czcionka nie jest kolekcją.");
}
