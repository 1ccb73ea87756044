/*
 * Holds maintenance data: a named check with an optional provider code, and an overview pairing a
 * status with a report.
 */
namespace RalroRen.Web.Tools;

public sealed record AdministrationMaintenanceCheck(
    string Name,
    string Kind,
    string Status,
    string Message,
    int? ProviderCode = null);

public sealed record AdministrationMaintenanceOverview(
    AdministrationStatus Status,
    AdministrationMaintenanceResult Report);
