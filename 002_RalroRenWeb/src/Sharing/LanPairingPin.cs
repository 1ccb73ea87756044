/*
 * Holds a six-digit pairing code that is valid for five minutes and checks guesses against it
 * under a throttle. The throttle window is shared by all callers. It restarts on the first check
 * made at least five minutes after it began, and the restart clears all failure counts. Within one
 * window, five failures from one peer or twenty in total lock callers out until the window ends.
 */
using System.Security.Cryptography;
using System.Text;

namespace RalroRen.Web.Sharing;

public sealed class LanPairingPin
{
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(5);
    private readonly TimeProvider _clock;
    private readonly Dictionary<string, int> _failures;
    private DateTimeOffset _window;
    private int _totalFailures;

    public LanPairingPin(TimeProvider? clock = null)
    {
        _clock = clock ?? TimeProvider.System;
        _failures = new Dictionary<string, int>(StringComparer.Ordinal);
    }

    public string? Code { get; private set; }
    public DateTimeOffset? ExpiresAt { get; private set; }

    // A number for the moment a lockout ends. Any other wait guesses on a client's side and either
    // gives up too soon or hammers through the lockout.
    public int RetryAfterSeconds
        => Math.Max(1, (int)Math.Ceiling((_window + Lifetime - _clock.GetUtcNow()).TotalSeconds));

    public void Rotate()
    {
        string code;
        // D6 zero-pads, so 4217 becomes "004217". The loop makes sure a rotation never reissues
        // the current code.
        do { code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture); }
        while (code == Code);
        Code = code;
        ExpiresAt = _clock.GetUtcNow() + Lifetime;
    }

    public void Disable()
    {
        Code = null;
        ExpiresAt = null;
    }

    /// <summary>
    /// Before a code is set, ExpiresAt is null and the lifted comparison is false. The length check
    /// keeps unequal-length inputs out of the byte comparison.
    /// </summary>
    public LanPinResult Verify(string pin, string peer) => VerifyProof(
        () => Code is not null && _clock.GetUtcNow() < ExpiresAt && pin.Length == 6
            && CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(pin),
                Encoding.ASCII.GetBytes(Code)),
        peer);

    /// <summary>
    /// The match runs as a delegate so it is evaluated only after the throttle passes. During a
    /// lockout even the correct code returns Throttled.
    /// </summary>
    internal LanPinResult VerifyProof(Func<bool> matches, string peer)
    {
        var now = _clock.GetUtcNow();
        // _window starts at its default minimum value, so the very first check always opens a
        // fresh window. For example, five failures at minute 1 followed by a try at minute 2 is
        // throttled, and RetryAfterSeconds gives 180 if the window began at minute 0.
        if (now - _window >= Lifetime)
        {
            _window = now;
            _totalFailures = 0;
            _failures.Clear();
        }

        _failures.TryGetValue(peer, out var failures);
        if (_totalFailures >= 20 || failures >= 5) return LanPinResult.Throttled;
        if (matches()) return LanPinResult.Accepted;
        _totalFailures++;
        _failures[peer] = failures + 1;
        return LanPinResult.Rejected;
    }
}
