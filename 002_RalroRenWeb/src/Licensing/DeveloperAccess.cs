/*
 * Gates developer and service features behind a startup state taken from the runtime mode, which a
 * service login can replace with an override. Activate checks a password built from the local day
 * and month. It then sets an enabled override that ends three hours later, or never in turbo mode,
 * and Deactivate sets a disabled one. Current applies expiry when it is read, and every override
 * change increments a revision, which RequireServiceSession returns.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using RalroRen.Web.Database;
using RalroRen.Web.Diagnostics;

namespace RalroRen.Web.Licensing;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record DeveloperLoginRequest(string Password, int Edition = 4)
{
    /// <summary>
    /// Replaces the record's generated ToString so the password stays out of any text a formatted
    /// request produces.
    /// </summary>
    public override string ToString() => "DeveloperLoginRequest { hasło ukryte }";
}
public sealed record DeveloperAccessState(bool Enabled, int? Edition, DateTimeOffset? ExpiresAt, string Source);

public sealed class DeveloperAccess
{
    private readonly TimeProvider _clock;
    private readonly object _gate = new();
    private readonly DeveloperAccessState _startup;
    private LegacyRuntimeMode _runtimeMode;
    private DeveloperAccessState? _override;
    /// <summary>
    /// Incremented on each activation, deactivation or expiry and never reset.
    /// </summary>
    private long _serviceRevision;

    public DeveloperAccess(LegacyRuntimeMode runtimeMode, TimeProvider? timeProvider = null)
    {
        this._runtimeMode = runtimeMode;
        _clock = timeProvider ?? TimeProvider.System;
        _startup = new DeveloperAccessState(this._runtimeMode.DeveloperLicense, null, null, "startup");
    }

    public DeveloperAccessState RequireEnabled()
    {
        var state = Current;
        if (state is null || !state.Enabled)
            throw new ApiException(403, "developer_mode_required", "Ta funkcja jest dostępna w trybie developera (Ctrl+Alt+B).") { IsValidation = true };
        return state;
    }

    public long RequireServiceSession()
    {
        lock (_gate)
        {
            var state = Current;
            // Only the override counts here: an enabled startup state has Source "startup" and is
            // rejected.
            if (state is null || !state.Enabled || state.Source != "service")
                throw new ApiException(403, "service_login_required", "Najpierw podaj hasło serwisowe przez Ctrl+Alt+B.") { IsValidation = true };
            return _serviceRevision;
        }
    }

    public DeveloperAccessState Current
    {
        get
        {
            lock (_gate)
            {
                var active = _override;
                // The first read at or after ExpiresAt swaps in a disabled service state. Later
                // reads then do not fall back to an enabled startup state.
                if (active?.Enabled == true && active.ExpiresAt is { } expiry && _clock.GetUtcNow() >= expiry)
                {
                    _override = new DeveloperAccessState(false, null, null, "service");
                    _serviceRevision++;
                }
                return _override ?? _startup;
            }
        }
    }

    public void Activate(DeveloperLoginRequest request)
    {
        // Edition must be 0 to 5 and the password at most 80 characters, so Edition 6 or an
        // 81-character password gives 400 before any comparison.
        if (request is null || request.Edition is < 0 or > 5 || request.Password is null || request.Password.Length > 80)
            throw new ApiException(400, "developer_request", "Nieprawidłowe dane logowania serwisowego.");
        lock (_gate)
        {
            var now = _clock.GetLocalNow();
            var expectedSource = now.Day.ToString(CultureInfo.InvariantCulture) + "SERVICE_SECRET_PLACEHOLDER" + now.Month.ToString(CultureInfo.InvariantCulture);
            var expected = Encoding.UTF8.GetBytes(expectedSource);
            var supplied = Encoding.UTF8.GetBytes(request.Password);
            try
            {
                // Inputs of different lengths also fail. For equal lengths the time taken does not
                // depend on where the bytes differ.
                if (!CryptographicOperations.FixedTimeEquals(supplied, expected))
                    throw new ApiException(403, "developer_password", "Podano nieprawidłowe hasło serwisowe.") { IsValidation = true };
                _override = new DeveloperAccessState(true, request.Edition,
                    this._runtimeMode.Turbo ? null : now.AddHours(3), "service");
                _serviceRevision++;
            }
            finally { CryptographicOperations.ZeroMemory(supplied); CryptographicOperations.ZeroMemory(expected); }
        }
    }

    public void Deactivate()
    {
        lock (_gate)
        {
            _override = new DeveloperAccessState(false, null, null, "service");
            _serviceRevision++;
        }
    }
}
