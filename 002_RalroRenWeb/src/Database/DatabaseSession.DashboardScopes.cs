/*
 * Builds a navigation item's dashboard with live metric values inside one read transaction. The
 * signed-in user, license, module and menu visibility and the item's conditions are checked first,
 * and any failure rejects the whole dashboard. Each visible metric cell is then bound and read,
 * with source tables checked once per dashboard. A cell that fails gets an error of its own
 * instead of aborting the other cells. Two other types cover feed column reads and
 * duplicate-preview matching.
 */
using System.Data.Common;
using MySqlConnector;
using RalroRen.Web.Forms;
using RalroRen.Web.Licensing;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

public sealed partial class DatabaseSession : IAsyncDisposable
{
	/// <summary>
	/// Reads every metric and feed cell of the item's dashboard in one read transaction.
	/// </summary>
	internal Task<NavigationDashboard> DashboardMetricsAsync(NavigationItem item, LicenseStatus license, CancellationToken ct) =>
		ReadAsync(new DashboardReadScope { session = this, item = item, license = license }.ReadAsync, ct);

	private sealed partial class DashboardReadScope
	{
		public DatabaseSession session;
		public NavigationItem item;
		public LicenseStatus license;

		internal async Task<NavigationDashboard> ReadAsync(DbConnection connection, DbTransaction? transaction, ConnectionInfo info, CancellationToken token)
		{
			NavigationDashboard dashboard = item.Dashboard;
			string username = session._applicationSession?.User.Id ?? throw new ApiException(401, "form_login_required", "Zaloguj się do aplikacji.");
			// The item's own conditions and those of every metric cell are merged and
			// de-duplicated, so one permission context can serve all the checks below.
			NavigationCondition[] referenced = [.. item.Conditions.Concat(dashboard.Rows.SelectMany(row => row.Cells).Where(cell => cell.Metric is not null).SelectMany(cell => cell.Conditions)).Distinct()];
			var context = await session.GetNavigationPermissionContextAsync(connection, transaction, info, token, referenced);
			// The menu entry is checked twice, once by module and menu and once with the item name
			// added.
			if (!license.CanUse || session._programs?.AllowsModule(item.Module, license, true) == false || session._programs?.Restrictions?.AllowsBookmark(item.Bookmark, license) == false || context.ModuleAccess.HiddenModules.Contains(item.Module) || context.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(item.Module, item.Menu)) || context.ModuleAccess.HiddenMenuEntries.Contains(ModuleAccessCatalog.MenuKey(item.Module, item.Menu, item.Name)) || NavigationConditions.Rejection(item.Conditions, license, context) is not null)
			{
				throw new ApiException(403, "dashboard_unavailable", "Pulpit jest niedostępny w bieżącej sesji.");
			}
			// All metrics bind to this one timestamp, so relative periods agree across cells.
			DateTime now = DateTime.Now;
			List<NavigationDashboardRow> rows = [];
			HashSet<string> checkedTables = new(StringComparer.OrdinalIgnoreCase);
			// Only visible metric cells spend this budget. Plain and hidden cells do not.
			int remaining = 24;
			foreach (NavigationDashboardRow row in dashboard.Rows)
			{
				List<NavigationDashboardCell> cells = [];
				foreach (NavigationDashboardCell cell in row.Cells)
				{
					SourceDashboardMetric? metric = cell.Metric;
					if (metric is null)
					{
						cells.Add(cell);
						continue;
					}
					if (!cell.Visible || NavigationConditions.Rejection(cell.Conditions, license, context) is not null)
					{
						cells.Add(cell with { Visible = false });
						continue;
					}
					// Because of the postfix decrement, the first 24 metric cells see 24 down to 1
					// and are read. The 25th sees 0 and gets the limit error.
					if (remaining-- <= 0)
					{
						cells.Add(cell with { Error = "Przekroczono limit odczytów wskaźników." });
						continue;
					}
					try
					{
						var (summary, command) = metric.Bind(username, now);
						// A null UserStatus also counts as not 0 here. In that case, or when the
						// metric has a feed limit, it must cover only the user's own activity.
						if ((context.UserStatus != 0 || metric.FeedLimit > 0) && !metric.OwnActivityOnly(summary)) throw new ApiException(403, "dashboard_metric_scope", "Brak uprawnień do tego wskaźnika.");
						foreach (string table in summary.Tables)
						{
							// The set ignores case, so the same table spelled differently is
							// checked only once.
							if (!checkedTables.Contains(table))
							{
								await session.RequireTableAllowedAsync(table, token, true);
								if (!LegacyPermissionPolicy.Allows(context.UserStatus ?? -1, table.ToLowerInvariant(), LegacyPermissionOperation.Read, true, [])) throw new ApiException(403, "dashboard_metric_scope", $"Brak dostępu do źródłowej tabeli {table}.");
								checkedTables.Add(table);
							}
						}
						cells.Add(await BoundDashboardCell(connection, transaction, command, token, metric, cell));
					}
					catch (ApiException failure)
					{
						cells.Add(cell with { Error = failure.Message });
					}
					catch (MySqlException failure) when (!token.IsCancellationRequested)
					{
						cells.Add(cell with { Error = $"Nie udało się odczytać wskaźnika z bazy. Kod SQL {failure.Number}." });
					}
				}
				rows.Add(new NavigationDashboardRow(cells));
			}
			// The stored dashboard is left unchanged, and a copy with the evaluated rows is
			// returned.
			return dashboard with { Rows = rows };
		}
	}

	private sealed class FeedFieldReader
	{
		public Dictionary<string, int> fields;
		public DbDataReader reader;

		internal bool IsMissing(string field)
		{
			return !fields.ContainsKey(field);
		}

		/// <summary>
		/// The field is looked up with the indexer, which throws if it is absent, so callers check
		/// IsMissing first.
		/// </summary>
		internal string? ReadValue(string name)
		{
			int ordinal = fields[name];
			if (reader.GetFieldType(ordinal) == typeof(byte[])) throw new ApiException(422, "dashboard_feed_binary", "Kanał zwrócił dane binarne.");
			string? value = FormService.StoredValue(reader, ordinal);
			// A value longer than ShowTableHeightLimit is cut to that many characters and an
			// ellipsis is added.
			return value?.Length > ShowTableHeightLimit ? value[..ShowTableHeightLimit] + "…" : value;
		}
	}

	private sealed class DuplicatePreviewScope
	{
		public DatabaseSession session;
		public NavigationItem list;
		public LicenseStatus license;
		public PascalRuntime runtime;
		public string scriptRoot;
		public DuplicatePreviewRequest request;

		internal bool MatchesFirstColumn(DuplicateColumnOption option)
		{
			// The column name must equal the request's first column exactly, case included.
			return option.Name == request.First;
		}
	}
}
