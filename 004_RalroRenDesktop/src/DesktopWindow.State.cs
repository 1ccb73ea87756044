using System.Diagnostics;
using Microsoft.AspNetCore.Builder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Desktop;

/// <summary>
/// The window's state: what the constructor builds, the web host and browser of this window, and the
/// flags that the closing, the file pickers, the update and the MariaDB installation share.
/// </summary>
internal sealed partial class DesktopWindow : Form
{
    private readonly DesktopOptions _options;
    private readonly DesktopApplicationContext _windows;
    private readonly DatabaseProfile? _initialProfile;
    private readonly int? _initialProgram;
    private readonly bool _primaryWindow;
    private readonly Uri _applicationUri;
    private readonly Icon _applicationIcon;
    private readonly Label _loading;
    private readonly WebView2 _browser;
    private readonly ProgressBar _installationProgress;

    private WebApplication? _application;
    private CoreWebView2Environment? _webEnvironment;
    private ErrorJournal? _windowErrorJournal;
    private Task? _startup;
    private DesktopContextMenus? _contextMenus;
    private DesktopScriptDialogs? _scriptDialogs;
    private DesktopBrowserReload? _browserReload;
    private PrintPreviewWindow? _printPreview;
    private ServiceMonitorWindow? _serviceMonitor;
    private NotifyIcon? _tray;

    // The MariaDB installation: its state is replaced as a whole under the gate.
    private readonly object _mariaDbStateGate = new();
    private MariaDbInstallState _mariaDbInstallState = new("", false, false, false, "idle",
        "Prywatna baza MariaDB nie była instalowana w tym uruchomieniu.", null, "", 0, null, 0, DateTimeOffset.UtcNow);
    private Stopwatch? _mariaDbInstallClock;
    private Task? _mariaDbInstallTask;
    private MariaDbInstaller _mariaDbInstaller;
    private MariaDbSettings _mariaDbSettings = new("", false, null, null);

    // Program updates: the progress and transfer are guarded by _appUpdateGate.
    private AppUpdateManager _appUpdates;
    private Task? _appUpdateTask;
    private AppUpdateTransfer? _appUpdateTransfer;
    private bool _appUpdateBusy;
    private AppSetupDownload? _preparedSetup;
    /// <summary>The version chosen to start in place of this one once the window has closed.</summary>
    private string? _appUpdateActivation;
    private bool _applySetupOnClose;

    // 0 or 1, changed with Interlocked.
    private int _fileDialogBusy;
    private int _openingDatabaseWindow;
    private int _initialProfileClaimed;
    private int _remoteHelpRunning;

    private bool _navigationCompleted;
    private bool _failureReported;
    private bool _shutdownInProgress;
    private bool _exitPromptOpen;
    private bool _canClose;
    private bool _explicitCloseRequested;
}
