/*
 * Holds small state-carrying helper classes nested in DatabaseSession. Each one has public fields
 * that callers set first, plus methods that are passed on as delegates or called inline while a
 * query is built. LoadChoicesAsync is the largest: it checks that the statistics report exposes a
 * filter, picks a dictionary table, builds a label expression from whatever name columns exist,
 * and runs an escaped LIKE search capped at 100 choices. The other classes resolve, quote and
 * qualify column names, rewrite table references inside raw SQL, check workspace identity before
 * an action, and prepare gallery previews.
 */
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

using FirebirdSql.Data.FirebirdClient;
using RalroRen.Web.Mail;
using RalroRen.Web.Support;
using RalroRen.Web.Tools;

using RalroRen.Web.Database.Providers;
namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
    private sealed partial class StatisticsContext {
        public DatabaseSession session = null!;
        public RalroRen.Web.Navigation.NavigationMenu menu = null!;
        public string kind = "";
        public string? search;

        /// <summary>
        /// Uses session, menu, kind and search, which must be set before the call; search is
        /// normalized in place, so the field holds the trimmed text afterwards.
        /// </summary>
        internal async Task<StatisticsChoices> LoadChoicesAsync(System.Data.Common.DbConnection c, System.Data.Common.DbTransaction tx, ConnectionInfo info, System.Threading.CancellationToken token) {
            IReadOnlyList<RalroRen.Web.Navigation.SourceStatistic> statistics = await this.session.CurrentStatisticsAsync(c, tx, info, this.menu, token);
            // The visibility check runs before the kind is mapped, so a kind that no supported
            // statistic lists fails with 403 even when it is not one of the three known kinds.
            if (!statistics.Any((RalroRen.Web.Navigation.SourceStatistic r) => r.Supported && Enumerable.Contains<string>(r.VisibleFields, this.kind)))
            {
                throw new ApiException(403, "statistics_filter", "Raport nie udostępnia tego filtra.", null);
            }
            string table = this.kind switch
            {
                "users" => "dk_users",
                "oddzialy" => "dk_oddzialy",
                "magazyn" => "dk_magazyny",
                _ => throw new ApiException(400, "statistics_filter", "Nieprawidłowy rodzaj filtra.", null)
            };
            await this.session.RequireTableAllowedAsync(table, token, false);
            Dictionary<string, string> columns = await this.session.NativeListColumnsAsync(c, tx, info, table, token);
            // Users are labelled by up to three name columns and the other kinds by one;
            // candidates missing from the table are dropped before being quoted.
            string[] names = ((this.kind == "users") ? new string[] { "imie", "nazwisko", "login" } : new string[] { "nazwa" })
                .Where(columns.ContainsKey)
                .Select((Func<string, string>)DatabaseSession.Identifier)
                .ToArray();
            // Without an id column or at least one label column the query below cannot be formed,
            // so this is reported as a schema problem (422) rather than returning an empty list.
            if (!columns.ContainsKey("id") || names.Length == 0)
            {
                throw new ApiException(422, "statistics_filter_schema", "Brakuje słownika nazw filtra raportu.", null);
            }
            // A null search becomes an empty string, which turns the pattern into "%%" and applies
            // no text narrowing.
            this.search = (this.search?.Trim() ?? "");
            if (this.search.Length > 200)
            {
                throw new ApiException(400, "statistics_filter_search", "Zbyt długi tekst wyszukiwania.", null);
            }
            // Each name is wrapped in NULLIF so empty strings become NULL and CONCAT_WS skips
            // them, which avoids double spaces in the joined label.
            string label = "CONCAT_WS(' '," + string.Join<string>(',', names.Select((string name) => "NULLIF(" + name + ",'')")) + ")";
            // When the table has a visdel column, only rows whose visdel is NULL or 0 are offered.
            string filter = columns.ContainsKey("visdel") ? "COALESCE(visdel,0)=0" : "1=1";
            if (this.kind == "users" && columns.ContainsKey("status"))
            {
                // Users are further limited to status values from 0 to 9 when that column exists.
                filter += " AND status>=0 AND status<10";
            }
            // LIMIT 101 fetches one row more than is returned, so the caller can tell that the
            // list was cut. Rows are ordered by label and then by id, which gives a stable order
            // for equal labels.
            await using DbCommand command = DatabaseSession.Command(c, tx, "SELECT CAST(id AS CHAR)," + label + " FROM " + DatabaseSession.Identifier(table) + " WHERE " + filter + " AND " + label + " LIKE @search ORDER BY 2,id LIMIT 101");
            // Backslash is escaped first so the escapes added for % and _ are not doubled; for
            // example the input a_b becomes the pattern %a\_b%, which matches the underscore
            // literally.
            BusinessDb.AddWithValue(command.Parameters, "@search", "%" + this.search.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_") + "%");
            await using MySqlReadLease lease = await MySqlReadLease.OpenAsync(command, token, "MariaDB/MySQL", CommandBehavior.Default);
            DbDataReader reader = lease.Reader;
            List<RalroRen.Web.Navigation.StatisticsChoice> list = new List<RalroRen.Web.Navigation.StatisticsChoice>();
            while (await reader.ReadAsync(token))
            {
                // When the label is NULL, the id text is shown as the label.
                list.Add(new RalroRen.Web.Navigation.StatisticsChoice(reader.GetString(0), (!reader.IsDBNull(1)) ? SqlTextValue.Read(reader, 1) : reader.GetString(0)));
            }
            // With 101 rows read, the first 100 are returned and the truncated flag is true; with
            // 100 or fewer, the flag is false.
            return new StatisticsChoices(list.Take(100).ToArray<RalroRen.Web.Navigation.StatisticsChoice>(), list.Count > 100);
        }
    }

    private sealed class SqlTableRewriter
    {
        public SqlTableRewriter()
        {
        }

        internal string QualifyColumn(DatabaseSession.UtilityColumn col)
        {
            return DatabaseSession.Identifier(this.table) + "." + DatabaseSession.Identifier(col.Name);
        }

        internal bool IsNumericColumn(string name)
        {
            DatabaseSession.UtilityColumn col;
            // Unknown columns count as non-numeric. The type must start with one of the listed
            // names followed by a word boundary, so "int(11) unsigned" and "decimal(10,2)" match.
            return this.columns.TryGetValue(name, out col) && Regex.IsMatch(col.Type, "^(tinyint|smallint|mediumint|int|integer|bigint|decimal|numeric|float|double|real|bit)\\b", RegexOptions.IgnoreCase);
        }

        internal bool IsForeignTable(string dependency)
        {
            // A dependency is foreign only when it matches neither the main table nor the link's
            // parent table, compared case-insensitively.
            return !dependency.Equals(this.table, StringComparison.OrdinalIgnoreCase) && !dependency.Equals(this.link.ParentTable, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Meant as a regex match evaluator: the pattern must supply "table" and "lead" groups, and
        /// match positions must refer to raw. The main table becomes the parenthesized scoped
        /// query. The parent table becomes privateHeader only when privateHeader is set; every
        /// other reference is returned unchanged.
        /// </summary>
        internal string RewriteTableReference(Match match)
        {
            if (!match.Groups["table"].Success)
            {
                return match.Value;
            }
            string value = match.Groups["table"].Value;
            bool isTable = value.Equals(this.table, StringComparison.OrdinalIgnoreCase);
            if (!isTable)
            {
                if (this.privateHeader == null || !value.Equals(this.link.ParentTable, StringComparison.OrdinalIgnoreCase))
                {
                    return match.Value;
                }
            }
            // Reads the text that follows the match to find out whether the table reference
            // already carries an alias.
            string input = this.raw.Substring(match.Index + match.Length);
            Match aliasMatch = Regex.Match(input, "^\\s+(?:AS\\s+)?(?<name>[A-Za-z_][A-Za-z0-9_]*)", RegexOptions.IgnoreCase);
            string[] reservedWords = new string[] { "WHERE", "LEFT", "RIGHT", "INNER", "JOIN", "ON", "GROUP", "ORDER", "LIMIT", "HAVING", "UNION" };
            // A following identifier counts as an alias unless it is a clause keyword. For "orders
            // o" the alias o is kept; for "orders WHERE ..." the replacement gets AS plus the
            // quoted original name, so later references to that name still resolve.
            bool hasAlias = aliasMatch.Success && !reservedWords.Contains(aliasMatch.Groups["name"].Value, StringComparer.OrdinalIgnoreCase);
            return string.Concat(new string[]
            {
                match.Groups["lead"].Value,
                isTable ? ("(" + this.@scoped + ")") : this.privateHeader,
                hasAlias ? "" : (" AS " + DatabaseSession.Identifier(value))
            });
        }

        public RalroRen.Web.Forms.LegacyParentLink link;

        public string table;

        public Dictionary<string, DatabaseSession.UtilityColumn> columns;

        public string privateHeader;

        public string raw;

        public string @scoped;

        public Func<string, bool> ColumnFilter;
    }

    private sealed class HeaderMatcher
    {
        public HeaderMatcher()
        {
        }

        internal bool MatchesHeader(string @field)
        {
            // The header name is regex-escaped, so its characters match literally. It must occur
            // as a whole word, ignoring case, anywhere in the field text.
            return Regex.IsMatch(@field, "\\b" + Regex.Escape(this.headerName) + "\\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        public string headerName;
    }

    private sealed class GalleryPreviewContext
    {
        public GalleryPreviewContext()
        {
        }

        /// <summary>
        /// Reads the main media file and prepares it with the source options, overriding the
        /// maximum width and limiting sizes to the requested one. Without a size the main image is
        /// returned; otherwise the variant keyed by that size's prefix is returned.
        /// </summary>
        internal async Task<byte[]> LoadPreviewBytesAsync(CancellationToken token)
        {
            byte[] bytes = await DatabaseSession.ReadMedia(this.source.Settings, this.ftp, this.main, this.main, -1L, token);
            byte[] obj = bytes;
            RalroRen.Web.Attachments.GalleryImageSet set = RalroRen.Web.Attachments.GalleryImages.Prepare(obj, this.source.Options with
            {
                MaxWidth = this.previewWidth,
                Sizes = ((this.size != null) ? new RalroRen.Web.Attachments.GallerySize[] { this.size } : Array.Empty<RalroRen.Web.Attachments.GallerySize>())
            }, 0);
            return (this.size == null) ? set.Main : set.Variants[this.size.Prefix];
        }

        public DatabaseSession.GalleryThumbnailSource source;

        public RalroRen.Web.Attachments.AttachmentFtp ftp;

        public string main;

        public int previewWidth;

        public RalroRen.Web.Attachments.GallerySize size;
    }

    private sealed class UiClickFilter
    {
        public UiClickFilter()
        {
        }

        internal bool IsUnattributedClick(RalroRen.Web.Diagnostics.UiClick c)
        {
            // A click is unattributed when its recorded context yields no match for the remembered
            // actor.
            return RalroRen.Web.Diagnostics.ErrorUiContext.MatchActor(c.Context, this.memory.Actor) == null;
        }

        public DatabaseSession.UiActivityMemory memory;
    }

    private sealed class SchemaParameterBuilder
    {
        public SchemaParameterBuilder()
        {
        }

        internal bool IsUnknownColumn(string f)
        {
            return !this.schema.ContainsKey(f);
        }

        /// <summary>
        /// The field and the parameter are paired by position, so parameters must be in the same
        /// order as the fields being assigned.
        /// </summary>
        internal string FormatAssignment(string f, int i)
        {
            return DatabaseSession.Identifier(f) + "=" + this.parameters[i];
        }

        public Dictionary<string, DatabaseSession.UtilityColumn> schema;

        public List<string> parameters;
    }

    private sealed class WorkspaceAction<T>
    {
        public WorkspaceAction()
        {
        }

        /// <summary>
        /// Runs the action only after confirming that an application login exists (401 otherwise)
        /// and that the user may read the business database.
        /// </summary>
        internal async Task<T> RunInWorkspaceAsync(System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction, ConnectionInfo info, CancellationToken token)
        {
            RalroRen.Web.Tools.WorkspaceContext context = default(RalroRen.Web.Tools.WorkspaceContext);
            ApplicationLoginResult identity = this.Owner._applicationSession;
            if (identity == null)
            {
                throw new ApiException(401, "workspace_login_required", "Zaloguj się, aby zapamiętać ostatnie miejsce.", null);
            }
            await this.Owner.RequireBusinessReadIdentityAsync(connection, transaction, info.Database, identity.User.Id, token, false);
            RalroRen.Web.Programs.ProgramSelection programs2 = this.Owner._programs;
            // The program id falls back from the session's selected program to the
            // SelectedProgramId setting and then to "none", so the context key is always defined.
            string selectedProgram = programs2?.SelectedId?.ToString(CultureInfo.InvariantCulture) ?? this.configuration["SelectedProgramId"] ?? "none";
            context = WorkspaceSettings.Context(info, identity, selectedProgram);
            // A null expected value skips the check. Otherwise the action runs only if the
            // computed generation still equals what the caller saw; a change of session or
            // database gives 409 and nothing is saved.
            if (this.expected != null && this.expected != context.Generation)
            {
                throw new ApiException(409, "workspace_session_changed", "Sesja lub baza zmieniła się. Ustawienia poprzedniego miejsca nie zostały zapisane.", null);
            }
            T t = await this.action(context, token);
            return t;
        }

        public DatabaseSession Owner;

        public Microsoft.Extensions.Configuration.IConfiguration configuration;

        public string expected;

        public Func<RalroRen.Web.Tools.WorkspaceContext, CancellationToken, Task<T>> action;
    }

    private sealed class ReadFieldResolver
    {
        public ReadFieldResolver()
        {
        }

        /// <summary>
        /// Returns null for a null, denied or unavailable name. A projected expression is used, in
        /// parentheses, only when there is no native query. Otherwise the name must be a schema
        /// column or, with a native query, one of the source names (case-insensitive); it is then
        /// quoted and given the prefix.
        /// </summary>
        internal string ResolveColumnSql(string name)
        {
            if (name == null || this.denied.Contains(name) || this.unavailable.ContainsKey(name))
            {
                return null;
            }
            string text;
            if (this.nativeQuery == null && this.projected.TryGetValue(name, out text))
            {
                return "(" + text + ")";
            }
            if (!this.schema.ContainsKey(name))
            {
                if (this.nativeQuery == null || !this.sourceNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    return null;
                }
            }
            return this.prefix + DatabaseSession.QuoteIdentifier(name);
        }

        internal ValueTuple<RalroRen.Web.Rag.AssistantRecordRead.ReadField, string> ResolveReadField(RalroRen.Web.Rag.AssistantRecordRead.ReadField @field)
        {
            // The field's column is first mapped to its output name for this table; the SQL part
            // of the result is null when that name cannot be resolved.
            string column = RalroRen.Web.Navigation.NavigationColumnIdentity.Output(this.table, @field.Column);
            return new ValueTuple<RalroRen.Web.Rag.AssistantRecordRead.ReadField, string>(@field, this.ResolveColumnSql(column));
        }

        /// <summary>
        /// Reusing a parameter name overwrites its value, but the predicate is still appended
        /// again.
        /// </summary>
        internal void AddPredicate(string sql, string parameter, object value)
        {
            this.predicates.Add(sql);
            this.parameters[parameter] = value;
        }

        public IReadOnlySet<string> denied;

        public IReadOnlyDictionary<string, string> unavailable;

        public RalroRen.Web.Forms.SourceSqlBoundCommand nativeQuery;

        public IReadOnlyDictionary<string, string> projected;

        public IReadOnlyDictionary<string, DatabaseSession.UtilityColumn> schema;

        public IReadOnlyList<string> sourceNames;

        public string prefix;

        public string table;

        public List<string> predicates;

        public Dictionary<string, object> parameters;
    }

    private sealed class ColumnNameResolver
    {
        public ColumnNameResolver()
        {
        }

        internal string ResolveName(string name)
        {
            // The dictionary indexer throws for a name that is not in the schema, so callers must
            // pass only known columns; the stored column name is returned rather than the key.
            return this.schema[name].Name;
        }

        internal string ResolveQuotedName(string name)
        {
            return DatabaseSession.QuoteIdentifier(this.schema[name].Name);
        }

        public Dictionary<string, DatabaseSession.UtilityColumn> schema;
    }

    private sealed class QuotedColumnResolver
    {
        public QuotedColumnResolver()
        {
        }

        /// <summary>
        /// Same lookup as ResolveQuotedName above: unknown names throw, and known ones come back as
        /// the quoted stored column name.
        /// </summary>
        internal string ResolveQuoted(string name)
        {
            return DatabaseSession.QuoteIdentifier(this.schema[name].Name);
        }

        public Dictionary<string, DatabaseSession.UtilityColumn> schema;
    }

    private sealed partial class SourceMailClaimContext
    {
        public SourceMailClaimContext()
        {
        }

        public DatabaseSession Owner;

        public Microsoft.Extensions.Configuration.IConfiguration configuration;

        public string scope;

        public long Id;

        public bool plannerOnly;
    }
}
