/*
 * Records describe one year of calendar days with three holiday flags, and a save request that
 * lists company-flag changes for a given year and revision.
 */
using FirebirdSql.Data.FirebirdClient;

namespace RalroRen.Web.Database;

internal sealed record WorkScheduleDay(
    DateOnly Date,
    bool National,
    bool Company,
    bool Vacation);

internal sealed record WorkScheduleYear(
    int Year,
    string Revision,
    bool CanEdit,
    IReadOnlyList<WorkScheduleDay> Days);

internal sealed record WorkScheduleChange(DateOnly Date, bool Company);

internal sealed record WorkScheduleSave(
    string Scope,
    int Year,
    string Revision,
    IReadOnlyList<WorkScheduleChange> Changes);
