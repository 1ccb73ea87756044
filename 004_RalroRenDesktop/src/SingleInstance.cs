/*
 * Keeps one primary process per port and optional program id, using a named mutex to decide
 * primacy and a named auto-reset event that later instances set to ask the primary to come
 * forward. Create builds both handles; the primary calls Listen to run a callback each time the
 * event is signalled, and a secondary calls ActivatePrimary. Dispose stops listening and releases
 * the mutex only when this instance owns it.
 */
namespace RalroRen.Desktop;

internal sealed class SingleInstance : IDisposable {
  private readonly Mutex _mutex;
  private readonly EventWaitHandle _activation;
  private RegisteredWaitHandle? _listener;
  private bool _disposed;

  private SingleInstance(Mutex mutex, EventWaitHandle activation, bool isPrimary) {
    _mutex = mutex;
    _activation = activation;
    IsPrimary = isPrimary;
  }

  internal bool IsPrimary { get; }

  internal static SingleInstance Create(int port, int? shortcutProgramId) {
    // Adding the program id gives each shortcut program its own mutex and event names, so they do
    // not block each other.
    var identity = $@"Local\AsystentG5.Desktop.{port}";
    if (shortcutProgramId is { } program)
      identity += $".Program.{program}";
    var activation = new EventWaitHandle(
      false, EventResetMode.AutoReset, identity + ".Activate");
    try {
      // createdNew reports whether this process created, and so owns, the mutex.
      var mutex = new Mutex(true, identity + ".Mutex", out var isPrimary);
      return new SingleInstance(mutex, activation, isPrimary);
    } catch {
      activation.Dispose();
      throw;
    }
  }

  internal void ActivatePrimary() {
    // Passing -1 lets any process take the foreground, so the signalled primary can bring its
    // window forward.
    NativeMethods.AllowSetForegroundWindow(-1);
    _activation.Set();
  }

  internal void Listen(Action activate) {
    if (!IsPrimary || _listener != null)
      return;
    // executeOnlyOnce is false, so the wait stays registered after each signal; the callback runs
    // on a thread-pool thread.
    _listener = ThreadPool.RegisterWaitForSingleObject(
      _activation, (_, _) => activate(), null, Timeout.Infinite, false);
  }

  internal void StopListening() {
    _listener?.Unregister(null);
    _listener = null;
  }

  public void Dispose() {
    if (_disposed)
      return;
    _disposed = true;
    StopListening();
    // Only the owner can release the mutex, so a secondary just disposes it.
    if (IsPrimary)
      _mutex.ReleaseMutex();
    _mutex.Dispose();
    _activation.Dispose();
  }
}
