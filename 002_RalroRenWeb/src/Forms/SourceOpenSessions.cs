/*
 * Keeps short-lived, single-use tokens that carry form-open defaults and drafts from Issue to a
 * later Take, with every access to the shared dictionary made under one lock. Issue first drops
 * expired entries and then refuses a new entry while 128 remain. Otherwise it stores a
 * case-insensitive copy of the defaults under a random token that expires five minutes later. Take
 * accepts a token only while it is unexpired, uncancelled and issued for the scope rebuilt from
 * the current database status, and it consumes the token on success. Revoke discards a token
 * without checks.
 */
using System.Security.Cryptography;

using RalroRen.Web.Database;

namespace RalroRen.Web.Forms;

/// <summary>Transient, one-use sessions supplying intentional source-form defaults.</summary>
internal sealed class SourceOpenSessions
{
    private readonly object _gate = new();
    /// <summary>
    /// Tokens are matched exactly and case-sensitively, so the uppercase hex produced by Issue must
    /// come back unchanged.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);

    internal sealed record Pending(FormSessionScope Scope, FormOpenCommand Command, IReadOnlyDictionary<string, string> Defaults, DateTimeOffset Expires)
    {
        internal string? VirtualDialog { get; init; }
        /// <summary>
        /// Once this token is cancelled, Take rejects the entry and discards it even if it has not
        /// yet expired.
        /// </summary>
        internal System.Threading.CancellationToken OwnerCancellation { get; init; }
        internal RelatedFormRequest? Related { get; init; }
        internal SourceDocumentDraft? DocumentDraft { get; init; }
        internal SourceFormDraft? FormDraft { get; init; }
        internal InvoiceAdvanceDraft? InvoiceAdvance { get; init; }
        internal InvoiceFinalDraft? InvoiceFinal { get; init; }
        internal string? CampaignHistoryContact { get; init; }
    }

    internal string Issue(FormSessionScope scope, FormOpenCommand command,
        IReadOnlyDictionary<string, string> defaults, string? virtualDialog = null,
        RelatedFormRequest? related = null, SourceDocumentDraft? documentDraft = null,
        System.Threading.CancellationToken ownerCancellation = default,
        InvoiceAdvanceDraft? invoiceAdvance = null, InvoiceFinalDraft? invoiceFinal = null,
        string? campaignHistoryContact = null,
        SourceFormDraft? formDraft = null)
    {
        // The result of Snapshot is stored rather than the draft object that was passed in, and it
        // is taken before the lock is acquired.
        var draft = documentDraft?.Snapshot();
        lock (_gate)
        {
            // The keys are copied to an array before any removal, because changing a Dictionary
            // while enumerating it throws; an entry whose expiry equals the current time counts as
            // expired.
            foreach (var key in _pending.Where(pair => pair.Value.Expires <= DateTimeOffset.UtcNow).Select(pair => pair.Key).ToArray())
                _pending.Remove(key);
            // The cap is counted after pruning, so only 128 live entries trigger the 429 response.
            if (_pending.Count >= 128)
                throw new ApiException(429, "form_open_limit", "Zbyt wiele oczekujących formularzy.");
            // 32 random bytes become a 64-character uppercase hex token.
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            _pending.Add(token, new Pending(scope, command,
                new Dictionary<string, string>(defaults, StringComparer.OrdinalIgnoreCase),
                DateTimeOffset.UtcNow.AddMinutes(5))
                {
                    OwnerCancellation = ownerCancellation,
                    DocumentDraft = draft,
                    FormDraft = formDraft,
                    InvoiceAdvance = invoiceAdvance,
                    InvoiceFinal = invoiceFinal,
                    CampaignHistoryContact = campaignHistoryContact,
                    VirtualDialog = virtualDialog,
                    Related = related is null ? null : related with { Values = related.Values is null
                        ? null : new Dictionary<string, string>(related.Values, StringComparer.OrdinalIgnoreCase) }
                });
            return token;
        }
    }

    internal Pending Take(string? token, DatabaseStatus status)
    {
        lock (_gate)
        {
            // A null, unknown or already-taken token gets the same 409 code as an expired one.
            if (token is null || !_pending.TryGetValue(token, out var pending))
                throw new ApiException(409, "form_open_expired", "Polecenie otwarcia wygasło lub zostało już wykonane.");
            // Expired or cancelled entries are removed before the throw, so a retry then fails
            // with the unknown-token error.
            if (pending.Expires <= DateTimeOffset.UtcNow || pending.OwnerCancellation.IsCancellationRequested)
            {
                _pending.Remove(token);
                throw new ApiException(409, "form_open_expired", "Polecenie otwarcia wygasło lub zostało już wykonane.");
            }
            // The stored module, form key and record id are reused, so only the parts of the scope
            // that depend on the database status can differ.
            var current = FormSessionScope.From(status, pending.Scope.Module, pending.Scope.FormKey, pending.Scope.RecordId);
            // On a scope mismatch the entry is left in place, and a caller whose scope matches can
            // still take it before it expires.
            if (current != pending.Scope)
                throw new ApiException(409, "form_open_scope", "Polecenie pochodzi z innej sesji bazy danych.");
            // Removal happens only after every check passes, and this is what makes a token
            // single-use.
            _pending.Remove(token);
            return pending;
        }
    }

    internal void Revoke(string? token)
    {
        // A null token is ignored, and an unknown token is a no-op because Remove just returns
        // false.
        if (token is null)
            return;
        lock (_gate) _pending.Remove(token);
    }
}
