using System.Collections.Concurrent;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using RalroRen.Web.Forms;
using RalroRen.Web.Modules;
using RalroRen.Web.Navigation;
using RalroRen.Web.Pascal;

namespace RalroRen.Web.Database;

/// <summary>
/// Session state read and written by the other pieces of DatabaseSession: the gate that
/// serialises session work, the source job queue and list windows, source backups, activity,
/// thumbnails, lifecycle and reconnection state.
/// </summary>
public sealed partial class DatabaseSession
{
    /// <summary>Serialises every operation on the session's connection and fields.</summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    // Source jobs (StartThread) and the list windows that collect them.
    private readonly object _sourceThreadQueueGate = new();
    private readonly List<SourceThreadWork> _sourceThreadQueue = [];
    private readonly List<SourceThreadFinished> _sourceThreadFinished = [];
    private readonly List<SourceThreadReceipt> _sourceThreadReceipts = [];
    private readonly Dictionary<string, SourceThreadListWindow> _sourceListWindows = new(StringComparer.Ordinal);
    private readonly Dictionary<SourceThreadListWindowKey, SourceThreadListWindow> _sourceListWindowInstances = [];
    private readonly Dictionary<SourceThreadListWindowKey, DateTimeOffset> _sourceListWindowClosed = [];
    private readonly SourceListCellPages _sourceListCells = new();
    private CancellationTokenSource _sourceThreadEpoch = new();
    private TaskCompletionSource _sourceThreadChanged = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private long _sourceThreadRevision;
    private int _sourceThreadStatusWaiters;
    private int _sourceThreadWorkers;
    /// <summary>Running places of the queued jobs: a job waits here before its worker session runs.</summary>
    private readonly SemaphoreSlim _sourceThreadSlots = new(4, 4);
    private PascalRuntime? _sourceThreadRuntime;
    /// <summary>Set on a worker session: its jobs are admitted to the parent session's queue.</summary>
    private Func<SourceThreadCollector, SourceThreadRequest, SourceThreadAdmission?>? _sourceThreadParentAdmission;

    // Automatic backups requested by source operations.
    private CancellationTokenSource _sourceBackupEpoch = new();
    private readonly CancellationTokenSource _sourceBackupShutdown = new();
    private readonly List<BackupWork> _sourceBackupWorks = [];
    private readonly object _sourceBackupReceiptGate = new();
    private readonly List<SourceBackupReceipt> _sourceBackupReceipts = [];
    private int _sourceBackupDisposed;
    /// <summary>Serialises the backups that worker sessions start through the parent's admission.</summary>
    private readonly object _sourceBackupGate = new();
    private Func<ValueTask>? _sourceBackupParentAdmission;
    private SourceAutomaticBackupWriter? _sourceAutomaticBackup;
    private Func<DbConnectionRequest, ConnectionInfo, CancellationToken, Task<string>>? _automaticBackup;

    // Click history of the open window and gallery thumbnails handed to the lists.
    private readonly object _uiActivityGate = new();
    private UiActivityMemory? _uiActivity;
    private readonly Dictionary<string, ThumbnailGrant> _thumbnailGrants = new(StringComparer.Ordinal);
    private ReadSchemaCache? _readSchema;
    private MonitorGrant? _monitorGrant;

    // Module lifecycle scripts and the planner cron.
    private readonly Dictionary<string, string> _lifecycleValues = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<DatabaseLifecycleExecution> _lifecycleExecutions = [];
    private bool _lifecycleReady;
    private int _handlingSourceException;
    private Action<ModuleLifecycleProgress>? _lifecycleProgress;
    private Action<PascalMessage>? _lifecycleNotify;
    private Func<IReadOnlyList<object>, int>? _lifecycleConfirm;
    private Func<string, CancellationToken, Task>? _lifecycleSettings;
    private bool _lifecycleSettingsPending;
    private PascalRuntime? _statisticsRuntime;
    private FormCatalog? _sourcePlannerCronCatalog;
    private string _cronState = "stopped";
    private CancellationTokenSource? _cronCancellation;
    private Task? _cronTask;
    private readonly Queue<(long Expires, SourceCronToast Toast)> _cronToasts = new();
    private long _cronToastId;

    // Module access checks collected during one operation and the targets this program created.
    private ModuleAccessSnapshot _moduleAccess = ModuleAccessSnapshot.Empty;
    private SessionModuleAccess? _sessionModuleAccess;

    // One-use operation tokens of Gantt record creation, so a retried request replays its stored
    // result instead of writing twice.
    private readonly SourceResourcePlannerOperations _ganttCreateOperations = new();
    private readonly ConditionalWeakTable<DbTransaction, ModuleAccessReadSnapshot> _moduleAccessSnapshots = new();
    private readonly HashSet<string> _moduleTablesChecked = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _moduleNamesChecked = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<LocalWriteTarget, byte> _createdLocalTargets = new();
    private readonly DatabasePreparationJournal _preparationProgress = new();

    // Reconnection after a lost connection, and the lease held by this session.
    private bool _reconnecting;
    private int _recoveryAttempts;
    private bool _recoveryWriteUnconfirmed;
    private DateTimeOffset _recoveryNextAttempt;
    private bool _ownsApplicationLease = true;

    // What a read transaction may see, and the column memos kept for it; both end with the transaction.
    private static readonly ConditionalWeakTable<DbTransaction, ReadAuthorization> ReadAuthorizations = new();
    private static readonly ConditionalWeakTable<DbTransaction, Dictionary<(string Database, string Table), Dictionary<string, UtilityColumn>>> ReadPermissionColumns = new();
    private static readonly ConditionalWeakTable<DbTransaction, Dictionary<(string Database, string Table), Dictionary<string, UtilityColumn>>> SchemaAuthorizationColumns = new();

    /// <summary>Per-session keys of review and collector fingerprints; never leave the process.</summary>
    private readonly byte[] _gsReviewKey = RandomNumberGenerator.GetBytes(32);
    private readonly byte[] _collectorKey = RandomNumberGenerator.GetBytes(32);

    /// <summary>
    /// The script buffers of this session, shared by every script it runs; a source thread's
    /// worker session borrows a view of its parent's.
    /// </summary>
    internal SourceRuntimeBuffers SourceBuffers { get; private init; } = new();

    /// <summary>
    /// The connection, the signed-in application user and what the window shows beside them,
    /// read together under the session gate.
    /// </summary>
    public async Task<DatabaseStatus> GetStatusAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            var connection = _connectionInfo;
            return new DatabaseStatus(connection is not null, connection, CatalogRevision, _applicationSession)
            {
                Recovery = RecoveryStatus(),
                LicenseSessionNotice = _licenseSessionNotice,
                LifecycleListRefresh = _lifecycleListRefresh,
                CronToasts = SnapshotCronToasts()
            };
        }
        finally { _gate.Release(); }
    }

    /// <summary>The same status read for checks of a form's scope; it changes nothing.</summary>
    public Task<DatabaseStatus> GetStatusSnapshotAsync(CancellationToken ct = default) => GetStatusAsync(ct);

    /// <summary>MySQL identifiers go in backquotes; a backquote inside the name is doubled.</summary>
    internal static string QuoteIdentifier(string name) => "`" + name.Replace("`", "``") + "`";

    internal static DbCommand CreateCommand(DbConnection connection, DbTransaction? transaction, string sql)
        => Command(connection, transaction, sql);
}
