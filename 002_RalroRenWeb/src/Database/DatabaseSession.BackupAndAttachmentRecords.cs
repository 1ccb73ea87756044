/*
 * Declares the nested data carriers DatabaseSession uses: a deconstructible record with backing
 * fields, positional records that bundle attachment and recovery state, a matcher for archive
 * attachment names, a per-transaction cache of lazily loaded table lists, and a link record that
 * fingerprints its current fields on demand. Their only behavior is name matching, deconstruction
 * and hash computation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using RalroRen.Web.Attachments;
using RalroRen.Web.Forms;
using RalroRen.Web.Integrations;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    internal sealed partial record RestoredBackupTarget
    {
        /// <summary>
        /// Field initializers cannot read instance members, so these names resolve to the record's
        /// positional parameters; the init accessors below can still replace the seeded values.
        /// </summary>
        private string _database = Database;
        private int _tables = Tables;
        private int _views = Views;

        public string Database
        {
            get => _database;
            init => _database = value;
        }

        public int Tables
        {
            get => _tables;
            init => _tables = value;
        }

        public int Views
        {
            get => _views;
            init => _views = value;
        }

        /// <summary>
        /// Reads through the properties, so values set by an initializer or with-expression are
        /// what callers receive.
        /// </summary>
        public void Deconstruct(out string Database, out int Tables, out int Views)
        {
            Database = this.Database;
            Tables = this.Tables;
            Views = this.Views;
        }
    }

    internal sealed record AssistantItemsResult(long Id, string Number, string Currency, RowPreview Data);

    private sealed record KsefArchiveFiles(string NumberName, string ReferenceName, string Digest, string ShortName)
    {
        /// <summary>
        /// Digest acts as a gate: with an empty Digest only an exact FileName match counts; with a
        /// non-empty one, a Name equal to NumberName or ShortName also matches.
        /// </summary>
        internal bool MatchesNumber(AttachmentItem item)
        {
            return NumberName != null
                && (item.FileName == NumberName
                    || Digest.Length > 0 && (item.Name == NumberName || item.Name == ShortName));
        }
    }

    private sealed record AttachmentMetadataState(
        AttachmentMetadataSnapshot Snapshot,
        AttachmentScope Scope,
        XmlForm? Form,
        LegacyMediaObject? Media,
        Dictionary<string, UtilityColumn> Schema);

    private sealed record PendingAttachmentRecovery(
        AttachmentScope Scope,
        string Table,
        string Folder,
        AttachmentSettings Settings,
        Dictionary<string, UtilityColumn> Schema,
        HashSet<string> Known);

    private sealed class TransactionCatalog
    {
        /// <summary>
        /// Wrapping each task in Lazy lets callers for the same key share one load instead of
        /// starting parallel ones.
        /// </summary>
        internal readonly Dictionary<(string, string), Lazy<Task<IReadOnlyList<TableInfo>>>> Entries = new();
        internal readonly Dictionary<(string, string), TableInfo> KnownTables = new();
    }

    private sealed partial record GoogleLink(
        long RecordId,
        string Resource,
        string LocalHash,
        string LocalFields,
        string RemoteHash,
        string PriorETag,
        bool Removed,
        string[] CurrentFields)
    {
        internal string? CurrentHash
        {
            // Recomputed on every read, and null fields give null rather than a fingerprint.
            get
            {
                if (CurrentFields != null)
                {
                    return GoogleContactProjection.Fingerprint(CurrentFields);
                }
                return null;
            }
        }
    }
}
