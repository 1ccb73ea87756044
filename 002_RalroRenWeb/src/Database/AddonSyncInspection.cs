using System.Collections.Generic;

namespace RalroRen.Web.Database;

/// <summary>
/// Read-only diagnosis of a database for an add-on synchronization.
/// </summary>
public sealed record AddonSyncInspection(
    string ConnectionId,
    string Database,
    bool IntegrationTablePresent,
    long? ActiveIntegrations,
    bool CanSynchronize,
    string Diagnostic,
    IReadOnlyList<string> Requirements)
{
    /// <summary>
    /// Profile IDs of Presta integrations.
    /// </summary>
    public IReadOnlyList<long> PrestaProfiles { get; init; }

    /// <summary>
    /// Not a positional parameter, so it is set only through an object initializer or a
    /// with-expression, and stays null if omitted.
    /// </summary>
    public string PrestaScope { get; init; }
}
