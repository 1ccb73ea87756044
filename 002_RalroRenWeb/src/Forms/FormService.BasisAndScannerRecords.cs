/*
 * Holds nested data types FormService keeps between calls: product selection rows and resource
 * drafts with expiry times, correction bases pairing an identifier with field data, scanner call
 * context with revisions, and selection definitions built from XML list and query elements. An
 * exception type carries an open command with validation messages.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.Json;
using System.Xml.Linq;
using RalroRen.Web.Diagnostics;
using RalroRen.Web.Modules;
using FirebirdSql.Data.FirebirdClient;
using MySqlConnector;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;
using Microsoft.Extensions.DependencyInjection;

namespace RalroRen.Web.Forms;

public sealed partial class FormService
{
/// <summary>
/// Rows are tied to Scope, Query and Field, and Expires gives the moment after which the entry is
/// out of date.
/// </summary>
private sealed record ProductSelection(
        FormSessionScope Scope, string Query, string Field,
        IReadOnlyList<InvoiceChildService.SourceProductChoice> Rows, DateTimeOffset Expires);
private sealed record PurchaseAdvanceCorrectionBasis(
        string Id, IReadOnlyDictionary<string, string> Header, SavedFinalFingerprint Positions);
private sealed record ReceiptCorrectionBasis(
        string Id, IReadOnlyDictionary<string, string> Invoice,
        Dictionary<string, string> Receipt);

private sealed class ResourceDraft(DateTimeOffset expires)
{
    /// <summary>
    /// Record and Opening start as null despite their non-nullable types, so they must be assigned
    /// before any read.
    /// </summary>
    internal FormRecord Record = null!;
    internal SourceOpeningDialogs.Job Opening = null!;
    internal DateTimeOffset Expires = expires;
}

    /// <summary>
    /// Exposes the command and messages as read-only properties next to a fixed exception message.
    /// </summary>
    internal sealed class SaveValidationOpen(
        FormOpenCommand command, PascalMessage[] messages)
        : Exception("Formularz zawiera błędy walidacji")
    {
        internal FormOpenCommand Command { get; } = command;
        internal PascalMessage[] Messages { get; } = messages;
    }

private sealed record FormScanner(
        SourceScannerCall Call, string SessionId, FormSessionScope Scope,
        FormLifecyclePlan Plan, long Revision, long? ParentRevision, ScannerChildOrigin Child);

private sealed partial record SelectionDefinition(
        XmlForm Form, string ListModule, XElement List, XElement Query,
        string Fingerprint, IReadOnlyList<NavigationCondition> Conditions,
        string PageName, bool Projected, IReadOnlyList<FormSelectionTab> Tabs,
        int Tab)
    {
        /// <summary>
        /// The explicit string conversion of the table attribute yields null when Query has no such
        /// attribute.
        /// </summary>
        internal string? Table => (string?)Query.Attribute("table");
        internal XmlDefinitionDiagnostic? PredicateSource { get; init; }
    }
}
