using System.Collections.ObjectModel;

namespace RalroRen.Web.Forms;

/// <summary>
/// Describes the two known planner cron jobs, SMS and email, each as a name and a routine, and
/// identifies which one a stored name and reference pair denotes. The constants hold the module,
/// form, table, kind and cycle values that both jobs share.
/// </summary>
internal sealed record SourcePlannerCronJob(string Name, string Routine)
{
    internal const string Module = "02_zaplanowane_zadania_markpro";
    internal const string Form = "dk_planner:default";
    internal const string Table = "dk_cron";
    internal const int Kind = 10;
    internal const int Cycle = -11;
    internal static readonly SourcePlannerCronJob Sms = new("crnmcrnZadaniaNaSMS", "fnc_zadania_sms");
    internal static readonly SourcePlannerCronJob Email = new("crnmcrnZadaniaNaEmail", "fnc_zadania_email");
    internal static readonly IReadOnlyList<SourcePlannerCronJob> All = new ReadOnlyCollection<SourcePlannerCronJob>([Sms, Email]);
    /// <summary>
    /// For example, the SMS job's reference is "@[cron.pas]%fnc_zadania_sms".
    /// </summary>
    internal string Reference => "@[cron.pas]%" + Routine;

    /// <summary>
    /// Both the name and the reference must match without regard to case; any other pair returns
    /// null.
    /// </summary>
    internal static SourcePlannerCronJob? Resolve(string name, string reference) =>
        Sms.Matches(name, reference) ? Sms : Email.Matches(name, reference) ? Email : null;

    private bool Matches(string name, string reference) =>
        Name.Equals(name, StringComparison.OrdinalIgnoreCase) && Reference.Equals(reference, StringComparison.OrdinalIgnoreCase);
}
