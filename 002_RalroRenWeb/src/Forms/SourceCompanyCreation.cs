/*
 * Ties one company-creation contract to Pascal execution contexts through a weak table, so that an
 * Administrator's insert of a dk_company record can be checked at each step. Bind replaces any
 * prior binding, and Copy carries it over to derived contexts. BindSession, CaptureInitial and
 * PromoteInserted rebind modified copies of it, the last one under the numeric id returned by the
 * save. The Require methods compare form, connection, user, record id, identity and session
 * against the contract and throw a 403 ApiException on any mismatch.
 */
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Forms;

/// <summary>Skopiowany kontrakt pojedynczego PasInsert na sesji Administratora.</summary>
internal sealed record SourceCompanyCreation(
    ConnectionInfo Connection,
    FormSessionScope Scope,
    IReadOnlyDictionary<string, string> InitialValues = null)
{
    /// <summary>
    /// Weak keys let a binding disappear together with its context, without any explicit cleanup.
    /// </summary>
    private static readonly ConditionalWeakTable<PascalExecutionContext, SourceCompanyCreation> Bindings = new();

    /// <summary>
    /// Each constructed contract gets a new GUID, and `with` copies keep it, so RequireContext can
    /// tell the same contract apart across rebinding.
    /// </summary>
    internal Guid Identity { get; init; } = Guid.NewGuid();

    internal string SessionId { get; init; }

    internal string RecordId => Scope.RecordId;

    internal static SourceCompanyCreation Get(PascalExecutionContext context) =>
        Bindings.TryGetValue(context, out var creation) ? creation : null;

    internal static void Bind(PascalExecutionContext context, SourceCompanyCreation creation)
    {
        // Remove comes first because ConditionalWeakTable.Add throws when the key already exists.
        Bindings.Remove(context);
        Bindings.Add(context, creation);
    }

    internal static void Copy(PascalExecutionContext original, PascalExecutionContext copy)
    {
        var bound = Get(original);
        if (bound is not null)
        {
            Bind(copy, bound);
            return;
        }
        // When the original has no binding, any stale binding on the copy is cleared rather than
        // inherited.
        Bindings.Remove(copy);
    }

    internal static void BindSession(PascalExecutionContext context, string id)
    {
        var bound = Get(context);
        if (bound is not null)
            Bind(context, bound with { SessionId = id });
    }

    internal void RequireScope(FormSessionScope current)
    {
        // Uses record value equality, so every field of the scope must match.
        if (current != Scope)
            throw Failure();
    }

    internal void RequireTarget(DatabaseSession database, IConfiguration configuration, ConnectionInfo info)
    {
        // Requires the same connection and an administration user with Role 0 whose Id equals the
        // scope's user. Only then is write permission checked.
        if (info != Connection
            || database.AdministrationUser is not { Role: 0 } administrator
            || administrator.Id != Scope.UserId)
        {
            throw Failure();
        }
        database.RequireWritePermission(configuration, info, true);
    }

    internal void RequireContext(ConnectionInfo info, PascalExecutionContext context)
    {
        // The session checks work in two directions. A contract holding a SessionId needs the
        // bound copy to carry the same one, and a bound SessionId must equal the context's
        // native:fileInputSession host value.
        if (info != Connection
            || context.TableName != "dk_company"
            || context.RecordId != RecordId
            || context.LoginIdentity?.UserId != Scope.UserId
            || Get(context) is not { } bound
            || bound.Identity != Identity
            || bound.Connection != Connection
            || bound.Scope != Scope
            || (SessionId is not null && bound.SessionId != SessionId)
            || (bound.SessionId is not null
                && context.HostValues.GetValueOrDefault("native:fileInputSession") != bound.SessionId))
        {
            throw Failure();
        }
    }

    internal void RequireRow(XmlForm form, string id, IReadOnlyDictionary<string, string> stored)
    {
        // Id "0" marks a new row that must have no stored values. Any other id must have stored
        // values.
        if (!SourceSetupForms.IsCompany(form)
            || form.Module != Scope.Module
            || form.Key != Scope.FormKey
            || id != RecordId
            || (id == "0" ? stored is not null : stored is null))
        {
            throw Failure();
        }
    }

    internal static void CaptureInitial(PascalExecutionContext context)
    {
        var bound = Get(context);
        // Captured only once, and only for new-record contracts. Values are copied into a
        // read-only, case-insensitive dictionary, so later edits to context.Values do not change
        // the snapshot.
        if (bound is not null && bound.RecordId == "0" && bound.InitialValues is null)
        {
            Bind(context, bound with
            {
                InitialValues = new ReadOnlyDictionary<string, string>(
                    new Dictionary<string, string>(context.Values, StringComparer.OrdinalIgnoreCase))
            });
        }
    }

    /// <summary>Po zapisie przelicza nowy numer liczbowy do identyfikatora na liście.</summary>
    internal static void PromoteInserted(
        PascalExecutionContext source,
        PascalExecutionContext after,
        string id)
    {
        var bound = Get(source);
        if (bound is null)
            return;
        // Example: source and bound record "0", id "42" and after.RecordId "42" rebind the
        // contract with RecordId "42". An id of "-1", "abc" or "0" throws.
        if (bound.RecordId != "0" || source.RecordId != "0"
            || !long.TryParse(id, out var numericId)
            || numericId <= 0
            || after.RecordId != id)
        {
            throw Failure();
        }
        // Only the after context receives the promoted binding, and the source keeps its binding
        // to record "0".
        Bind(after, bound with { Scope = bound.Scope with { RecordId = id } });
    }
    internal static ApiException Failure() => new(
        403,
        "company_creation_scope",
        "Nowa firma wymaga własnego formularza, bieżącej sesji Administratora i identyfikatora nadanego przez zapis.");
}
