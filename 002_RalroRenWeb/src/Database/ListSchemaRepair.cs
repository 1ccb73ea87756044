namespace RalroRen.Web.Database;

// Programmer-facing target for adding a missing column or scalar parameter.
internal sealed record ListSchemaRepair(
    string ConnectionId,
    string Table,
    string Column,
    string? View = null);
