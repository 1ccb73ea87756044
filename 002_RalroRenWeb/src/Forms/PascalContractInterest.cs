using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>Host function support for the legacy CalcInt interest function.</summary>
public static class PascalContractInterest
{
    private static ApiException Invalid(string reason) =>
        new(422, "interest_argument", "CalcInt: " + reason);
    /// <summary>
    /// CalcInt returns a string and takes five or more arguments, with no upper limit.
    /// </summary>
    public static Pascal.PascalHostFunctionSignature Signature { get; } = new("string", 5, int.MaxValue, true);

    /// <summary>
    /// CalcInt(amount, yearly rate in percent, from, to, days in the year[, payment date, payment
    /// amount]...): simple interest on the amount owed, day by day from the day after "from" up to
    /// "to". Each payment lowers the amount owed from its day on. The interest is returned rounded
    /// to grosze, with a dot, for example "12.34".
    /// </summary>
    public static string Invoke(IReadOnlyList<object?> args)
    {
        if (args.Count < 5 || (args.Count - 5) % 2 != 0)
            throw Invalid("podaj kwotę, stopę, daty od i do, liczbę dni roku oraz pary data i kwota wpłaty.");
        decimal amount = Number(args[0], "kwota"), rate = Number(args[1], "stopa"), year = Number(args[4], "liczba dni roku");
        DateTime from = Date(args[2]), to = Date(args[3]);
        if (amount < 0 || rate < 0 || year is not (360 or 365 or 366) || to < from)
            throw Invalid("kwota i stopa nie mogą być ujemne, rok ma 360, 365 lub 366 dni, a data do nie poprzedza daty od.");
        var payments = new List<(DateTime Day, decimal Amount)>();
        for (int i = 5; i < args.Count; i += 2)
            payments.Add((Date(args[i]), Number(args[i + 1], "wpłata")));
        decimal interest = 0m;
        for (var day = from.AddDays(1); day <= to; day = day.AddDays(1))
        {
            amount -= payments.Where(payment => payment.Day == day).Sum(payment => payment.Amount);
            if (amount > 0) interest += amount * rate / 100m / year;
        }
        return Math.Round(interest, 2, MidpointRounding.AwayFromZero).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    }

    private static decimal Number(object? value, string name)
    {
        try { return Convert.ToDecimal(value is string text ? text.Replace(',', '.') : value, System.Globalization.CultureInfo.InvariantCulture); }
        catch (Exception exception) when (exception is FormatException or InvalidCastException or OverflowException)
        { throw Invalid("niepoprawna wartość: " + name + "."); }
    }

    private static DateTime Date(object? value)
    {
        try { return Pascal.PascalDates.Convert(value ?? "").Date; }
        catch (FormatException) { throw Invalid("niepoprawna data."); }
    }
}
