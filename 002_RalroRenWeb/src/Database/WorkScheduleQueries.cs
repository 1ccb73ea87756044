/*
 * Records carrying work-schedule employees, their minute ranges, vacations and a more-results
 * flag.
 */
using System.Data.Common;

namespace RalroRen.Web.Database;

internal sealed record WorkScheduleEmployee(string Id, string Name, int? StartMinute, int? EndMinute, IReadOnlyList<DateOnly> Vacations);
internal sealed record WorkScheduleDetail(IReadOnlyList<WorkScheduleEmployee> Employees, bool HasMore);
