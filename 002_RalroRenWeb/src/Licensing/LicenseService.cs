/*
 * Keeps the local licence state: when the trial started, the latest time the clock was seen, an
 * optional serial and, in desktop mode, the program the installation is tied to. Status and
 * entitlement calls defer to a shared licence authority if one is given, answer from developer
 * access when it is on, or else take the single gate and call ReadAsync. ReadAsync loads the
 * protected store, folds in the trial clock copies and moves the last-seen time forward. Status
 * turns the store into a LicenseStatus that allows full use, read-only preview or refusal.
 * Registration and program selection validate against that status and save through a temp-file
 * replace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using RalroRen.Web.Database;

namespace RalroRen.Web.Licensing;

public sealed partial class LicenseService
{
    /// <summary>
    /// Length of the trial in days; Status counts the remaining days from StartedAt against this
    /// and clamps the result to 0..TrialDays.
    /// </summary>
    public const int TrialDays = 7;
    public static bool IsDeveloper => false;
    private readonly IConfiguration _configuration;
    private readonly LegacyLicenseImport _legacyImport;
    private readonly Diagnostics.ErrorJournal? _errorJournal;
    private readonly Programs.ProgramSelection? _programs;
    private readonly ISharedLicenseAuthority? _sharedAuthority;
    private readonly TimeProvider _clock;
    private readonly Programs.DesktopProgramAssignment? _desktopAssignment;
    private readonly Diagnostics.LegacyRuntimeMode _runtimeMode;
    private readonly DeveloperAccess _developerAccess;
    /// <summary>
    /// Serialises every read and write of the store, and is shared with the desktop assignment when
    /// there is one so both wait on the same semaphore. Private helpers such as ReadAsync,
    /// SaveAsync and ProgramChange expect it to be held.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Recent exception summaries for developer diagnostics, capped at 100 entries and guarded by
    /// locking the queue itself; _nextError gives each entry a rising id.
    /// </summary>
    private readonly Queue<DeveloperError> _errors = [];
    private long _nextError;
    private readonly string _basePath;
    /// <summary>
    /// The last store read or written. ReadAsync reuses it only while _statePath still equals the
    /// current store path and, in desktop mode, the assignment revision is unchanged.
    /// </summary>
    private Store? _state;
    private string? _statePath;
    /// <summary>
    /// Assignment revision that _state was last read or saved at.
    /// </summary>
    private long _desktopRevision = -1;
    /// <summary>
    /// Last answer from the shared authority, cached by StatusAsync so the ReadOnly property can
    /// answer without awaiting; null until the first call.
    /// </summary>
    private LicenseStatus? _sharedStatus;
    private const string PreviewMessage = "Możesz przeglądać i drukować zapisane dokumenty. Zarejestruj program, aby dodawać, zapisywać i usuwać rekordy.";
    /// <summary>
    /// Baseline for ReadAsync's periodic rewrite. It starts at the default value, so the first read
    /// in a process always writes.
    /// </summary>
    private DateTimeOffset _lastSavedAt;
    /// <summary>
    /// Program whose store file and serial check Status uses; ReadAsync refreshes it from Product,
    /// and program selection and registration set it to the chosen id.
    /// </summary>
    private int _loadedProduct;

    public LicenseService(IConfiguration configuration, LegacyLicenseImport legacy,
        Diagnostics.ErrorJournal? errors = null, Programs.ProgramSelection? programs = null,
        Diagnostics.LegacyRuntimeMode? runtimeMode = null, DeveloperAccess? developerAccess = null,
        ISharedLicenseAuthority? sharedAuthority = null, TimeProvider? clock = null,
        Programs.DesktopProgramAssignment? desktopAssignment = null)
    {
        _configuration = configuration;
        _legacyImport = legacy;
        _errorJournal = errors;
        _programs = programs;
        _sharedAuthority = sharedAuthority;
        // May stay null; Now then falls back to the system clock.
        _clock = clock!;
        _desktopAssignment = desktopAssignment;
        _runtimeMode = runtimeMode ?? new Diagnostics.LegacyRuntimeMode(_configuration);
        // When no runtime mode is passed, developer access gets a separate LegacyRuntimeMode built
        // from the same configuration rather than the instance held in _runtimeMode.
        _developerAccess = developerAccess ?? new DeveloperAccess(runtimeMode ?? new Diagnostics.LegacyRuntimeMode(_configuration));
        // Uses the assignment's gate when there is one, so this service serialises on the same
        // semaphore; otherwise a private one-slot semaphore.
        _gate = _desktopAssignment?.Gate ?? new(1, 1);
        // LicenseStorePath from configuration wins over the default license.dat location. Every
        // other file (desktop store, per-program stores, trial clock and its lock) is named by
        // adding a suffix to this full path.
        _basePath = Path.GetFullPath(_configuration["LicenseStorePath"]
            ?? ProductIdentity.LocalPath("license.dat"));
    }

    public bool DeveloperEnabled => _developerAccess.Current.Enabled;

    /// <summary>Cached hosted entitlement rejects writes without blocking the render.</summary>
    public bool ReadOnly => _sharedAuthority is null
        ? !DeveloperEnabled && _state is { } state && Status(state).ReadOnly
        : _sharedStatus?.ReadOnly == true;

    /// <summary>
    /// Builds the 403 license_read_only error; the status description is used only when that status
    /// is read-only, otherwise the fixed preview text.
    /// </summary>
    public static ApiException ReadOnlyFailure(LicenseStatus? status = null) =>
        new(StatusCodes.Status403Forbidden, "license_read_only",
            status?.ReadOnly == true
                ? status.Description
                : "Program działa w trybie podglądu. Możesz przeglądać i drukować zapisane dokumenty. Zarejestruj program, aby dodawać, zapisywać i usuwać rekordy.");

    /// <summary>
    /// Guard for write operations: a status that cannot be used at all fails with license_expired
    /// first, and a usable but read-only one fails with license_read_only.
    /// </summary>
    public async Task RequireWriteAsync(CancellationToken ct)
    {
        LicenseStatus status = await StatusAsync(ct);
        if (!status.CanUse)
            throw new ApiException(StatusCodes.Status403Forbidden, "license_expired", status.Description);
        if (status.ReadOnly) throw ReadOnlyFailure(status);
    }
    /// <summary>
    /// The selected program's id, or 63 when there is no selection service or nothing is selected.
    /// </summary>
    private int Product => _programs?.Current?.Id ?? 63;
    /// <summary>
    /// TrialEdition setting, default 4, clamped to 0..5; a configured 9 becomes 5 and -2 becomes 0.
    /// </summary>
    private int TrialVariant => Math.Clamp(_configuration.GetValue("TrialEdition", 4), 0, 5);
    /// <summary>
    /// Local time from the injected clock, or from the system clock when none was given.
    /// </summary>
    private DateTimeOffset Now => (_clock ?? TimeProvider.System).GetLocalNow();
    /// <summary>
    /// Desktop mode needs a desktop assignment, program selection switched on and no shared
    /// authority; only then do all programs share one store.
    /// </summary>
    private bool DesktopPrograms => _desktopAssignment is not null && (_programs?.Enabled ?? false) && _sharedAuthority is null;
    private int? ShortcutProgram => _desktopAssignment?.ShortcutProgramId;
    private string DesktopPath => _basePath + ".desktop";
    private string TrialClockPath => _basePath + ".trial-clock";
    /// <summary>
    /// Program 63 keeps the bare base path; any other program gets a .product&lt;id&gt; suffix,
    /// e.g. 12 gives license.dat.product12 with the default location.
    /// </summary>
    private string ProductPath(int product) => product == 63 ? _basePath : _basePath + ".product" + product;
    /// <summary>
    /// Desktop mode uses the .desktop store, or a .desktop.product&lt;id&gt; store when a shortcut
    /// pins the program; otherwise the per-program store of _loadedProduct.
    /// </summary>
    private string _path => DesktopPrograms
        ? ShortcutProgram is { } pinned ? DesktopPath + ".product" + pinned : DesktopPath
        : ProductPath(_loadedProduct);

    /// <summary>
    /// Start-up program in desktop mode: the assigned program, else the trial program while the
    /// store is read-only, else null so the user may pick.
    /// </summary>
    public async Task<int?> GetDesktopStartupProgramAsync(CancellationToken ct)
    {
        if (!DesktopPrograms) return null;
        await _gate.WaitAsync(ct);
        try
        {
            Store state = await ReadAsync(ct);
            return AssignedProgram(state) ?? (Status(state).ReadOnly ? TrialProgram(state) : null);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Precedence: the shortcut's pinned program, then a program a developer fixed in the store,
    /// then the program of the stored serial, then the installer's program; null when none applies.
    /// </summary>
    private int? AssignedProgram(Store state) => ShortcutProgram ?? state.DeveloperProgramId
        ?? (LegacySerial.Decode(state.Serial)?.Product ?? _desktopAssignment?.InstallerProgramId);

    /// <summary>
    /// Program used in desktop mode once the store is read-only: the one remembered in the store,
    /// else 63 if it is offered, else the first offered program.
    /// </summary>
    private int TrialProgram(Store state)
    {
        int product = state.TrialProgramId ?? (_programs!.Choices().Programs.Any(p => p.Id == 63)
            ? 63 : _programs.Choices().Programs.First().Id);
        return product;
    }

    /// <summary>
    /// Returns whether the program may change and whether the change is written as
    /// DeveloperProgramId. A shortcut-pinned program never changes. An unassigned, usable
    /// installation may switch freely but not durably. An assigned or read-only one may switch only
    /// when the assignment allows management and developer access is on, and then the change is
    /// durable.
    /// </summary>
    private (bool Allowed, bool Durable) ProgramChange(Store state)
    {
        if (ShortcutProgram is not null) return (false, false);
        bool assigned = AssignedProgram(state) is not null || Status(state).ReadOnly;
        bool developer = assigned && _desktopAssignment!.CanManage && DeveloperEnabled;
        return (!assigned || developer, developer);
    }

    /// <summary>
    /// Outside desktop mode, program changes are always allowed and never stored.
    /// </summary>
    public async Task<(bool Allowed, bool Durable)> ProgramChangeAsync(CancellationToken ct)
    {
        if (!DesktopPrograms) return (true, false);
        await _gate.WaitAsync(ct);
        try { return ProgramChange(await ReadAsync(ct)); }
        finally { _gate.Release(); }
    }
    /// <summary>
    /// Outside desktop mode, only the selection changes. In desktop mode the request is checked
    /// against the pinned program, the choice is recorded in the store when needed, and the program
    /// is activated only after that save.
    /// </summary>
    public async Task SelectProgramAsync(int id, CancellationToken ct)
    {
        if (!DesktopPrograms) { _programs!.Select(id); return; }
        await _gate.WaitAsync(ct);
        try
        {
            Store state = await ReadAsync(ct);
            (bool allowed, bool durable) = ProgramChange(state);
            int? pinned = AssignedProgram(state) ?? (Status(state).ReadOnly ? TrialProgram(state) : null);
            // Choosing the pinned id itself, or having no pin, passes even when changes are not
            // allowed.
            if (pinned is not null && id != pinned && !allowed)
                throw new ApiException(StatusCodes.Status403Forbidden, "program_assigned",
                    "Ten program jest przypisany do instalacji. Zmiana wymaga uprawnień developera.");
            // The selection is prepared here but applied only by calling activate at the end,
            // after any store write.
            Func<Programs.LegacyProgram> activate = _programs!.PrepareSelection(id);
            // A change transaction on the assignment is opened only when the id differs from the
            // current (or pinned) program, and is disposed when the method leaves.
            int? current = _programs.SelectedId ?? pinned;
            using IDisposable? transaction = id != current ? _desktopAssignment!.BeginChange() : null;
            Store selected = state;
            // A durable developer change records the new program. With no pin, the choice is
            // remembered as the trial program; e.g. choosing 12 on an unregistered, usable
            // installation sets TrialProgramId to 12.
            if (durable && id != pinned)
                selected = selected with { DeveloperProgramId = id };
            else if (pinned is null) selected = selected with { TrialProgramId = id };
            // Record equality means an unchanged choice causes no write.
            if (selected != state)
            {
                await SaveAsync(selected, ct);
                _state = selected;
            }
            // Runs only after the save succeeded; a failed write throws before the new program is
            // applied.
            activate();
            _loadedProduct = id;
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the shared authority's status, a synthetic developer status, or the local store's
    /// status with the current debug and turbo flags. The developer serial, when asked for, is read
    /// through ErrorSubmissionSerialAsync, which takes the gate itself, so this branch must not
    /// hold it.
    /// </summary>
    public async Task<LicenseStatus> StatusAsync(CancellationToken ct = default, bool includeDeveloperSerial = false)
    {
        if (_sharedAuthority is not null)
            return _sharedStatus = await _sharedAuthority.StatusAsync(Product, ct);
        DeveloperAccessState developer = _developerAccess.Current;
        // Developer access skips the store and the gate entirely.
        if (developer.Enabled)
            return new LicenseStatus("developer", true, true, Product, 2026, 7, 7, null, null, developer.Edition, 999,
                includeDeveloperSerial ? MaskSerial(await ErrorSubmissionSerialAsync(ct)) : null,
                developer.ExpiresAt is { } expiresAt ? $"Tryb developera aktywny do {expiresAt.ToLocalTime():HH:mm}. Diagnostyka błędów jest włączona."
                    : "Wydanie deweloperskie bez ograniczenia czasu. Diagnostyka błędów jest włączona.")
            { DebugMode = _runtimeMode.DebugMode, Turbo = _runtimeMode.Turbo,
                DeveloperExpiresAt = developer.ExpiresAt, DeveloperEdition = developer.Edition };
        await _gate.WaitAsync(ct);
        try { return Status(await ReadAsync(ct)) with
            { DebugMode = _runtimeMode.DebugMode, Turbo = _runtimeMode.Turbo }; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Outside desktop mode the serial must fit the selected program both for today and for the
    /// store's last-seen day, and the program must not change while the gate is awaited. Desktop
    /// mode goes through RegisterDesktopAsync, which may switch program.
    /// </summary>
    public async Task<LicenseStatus> RegisterAsync(RegistrationRequest request,
        CancellationToken ct, bool allowProgramChange = false)
    {
        string serial = LegacySerial.Normalize(request?.Serial);
        // Long input is refused before decoding; ReadStoreAsync rejects stored serials over the
        // same 120-character limit.
        if (serial.Length > 120)
            throw new ApiException(400, "serial_invalid", "Nieprawidłowy numer seryjny.");
        LegacySerialInfo? info = LegacySerial.Decode(serial);
        if (DesktopPrograms)
            return await RegisterDesktopAsync(serial, info, allowProgramChange, ct);
        _programs?.RequireSelected();
        int requestProduct = Product;
        // Checked first against today's date, before waiting on the gate.
        string? invalid = LegacySerial.InvalidReason(
            info, DateOnly.FromDateTime(Now.LocalDateTime), requestProduct);
        if (invalid is not null) throw new ApiException(422, "serial_invalid", invalid);
        await _gate.WaitAsync(ct);
        try
        {
            Store state = await ReadAsync(ct);
            // Another request may have switched program while this one waited; registering then
            // would store the serial under the other program's file.
            if (_loadedProduct != requestProduct || Product != requestProduct)
                throw new ApiException(409, "program_changed",
                    "Program zmienił się podczas rejestracji. Otwórz ponownie okno licencji.");
            // Checked again against the last-seen day, which ReadAsync has already moved up to at
            // least now, so setting the clock back does not let an expired serial register.
            DateOnly registeredAt = DateOnly.FromDateTime(state.LastSeenAt.LocalDateTime);
            invalid = LegacySerial.InvalidReason(info, registeredAt, requestProduct);
            if (invalid is not null) throw new ApiException(422, "serial_invalid", invalid);
            state = state with { Serial = serial };
            await SaveAsync(state, ct);
            _state = state;
            // With developer access on, the reply stays a developer status that only reports the
            // verified serial.
            return DeveloperEnabled ? await DeveloperRegisteredStatus(info, serial) : Status(state);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// True only in desktop mode for a serial of at most 120 characters that decodes to a program
    /// other than the selected one and passes ValidateDesktopSerial; a failing check throws instead
    /// of returning false. The raw request serial is decoded here, without Normalize.
    /// </summary>
    public async Task<bool> RegistrationMayChangeProgramAsync(RegistrationRequest request, CancellationToken ct)
    {
        if (!DesktopPrograms || request.Serial is not { Length: <= 120 }
            || LegacySerial.Decode(request.Serial) is not { } info || info.Product == _programs!.SelectedId)
            return false;
        await _gate.WaitAsync(ct);
        try { ValidateDesktopSerial(await ReadAsync(ct), info); return true; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Returns the program the serial targets (the current program when it does not decode), after
    /// checking the serial against the last-seen day and against any assigned program.
    /// </summary>
    private int ValidateDesktopSerial(Store state, LegacySerialInfo? info)
    {
        int target = info?.Product ?? Product;
        string? invalid = LegacySerial.InvalidReason(
            info, DateOnly.FromDateTime(state.LastSeenAt.LocalDateTime), target);
        if (invalid is not null) throw new ApiException(422, "serial_invalid", invalid);
        // An installation tied to one program refuses a serial for another, naming both titles.
        if (AssignedProgram(state) is { } assigned && target != assigned)
            throw new ApiException(422, "serial_program_mismatch",
                $"Numer seryjny jest przeznaczony dla programu {_programs!.Validate(target).Title}. Instalacja jest przypisana do programu {_programs.Validate(assigned).Title}.");
        _programs!.Validate(target);
        return target;
    }

    /// <summary>
    /// Under the gate: validate, refuse an unrequested program switch with 409, then save the
    /// serial inside a change transaction and activate the target only after the save.
    /// </summary>
    private async Task<LicenseStatus> RegisterDesktopAsync(string serial, LegacySerialInfo? info, bool allowProgramChange, CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try
        {
            Store state = await ReadAsync(ct);
            int target = ValidateDesktopSerial(state, info);
            bool changing = _programs!.SelectedId != target;
            if (changing && !allowProgramChange)
                throw new ApiException(409, "program_changed",
                    "Program zmienił się podczas rejestracji. Ponów rejestrację.");
            using IDisposable? transaction = _desktopAssignment!.BeginChange();
            // Prepared only when the serial's program differs from the selected one.
            Func<Programs.LegacyProgram>? activate = changing ? _programs.PrepareSelection(target) : null;
            Store next = state with { Serial = serial };
            await SaveAsync(next, ct);
            _state = next;
            activate?.Invoke();
            _loadedProduct = target;
            return DeveloperEnabled ? await DeveloperRegisteredStatus(info, serial) : Status(next);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Developer status that reports the verified serial's expiry, edition, seats and masked form
    /// while keeping developer mode.
    /// </summary>
    private Task<LicenseStatus> DeveloperRegisteredStatus(LegacySerialInfo info, string serial)
    {
        DeveloperAccessState developer = _developerAccess.Current;
        return Task.FromResult(new LicenseStatus("developer", true, true, Product, 2026, 7, 7, null,
            info.ValidUntil, info.Edition, info.Seats, MaskSerial(serial),
            "Numer został zweryfikowany lokalnie. Wydanie pozostaje deweloperskie.")
        { DebugMode = _runtimeMode.DebugMode, Turbo = _runtimeMode.Turbo,
            DeveloperExpiresAt = developer.ExpiresAt, DeveloperEdition = developer.Edition });
    }

    /// <summary>
    /// Derives the local status. observed takes the later of now and LastSeenAt, so moving the
    /// clock back neither restores trial days nor revives an expired serial.
    /// </summary>
    private LicenseStatus Status(Store state)
    {
        DateTimeOffset now = Now, observed = state.LastSeenAt > now ? state.LastSeenAt : now;
        // Example: a trial started 2.5 days ago gives 7 − 2.5 = 4.5, rounded up to 5 days; one
        // started 9 days ago gives −2, clamped to 0.
        int days = Math.Clamp((int)Math.Ceiling((state.StartedAt.AddDays(TrialDays) - observed).TotalDays), 0, TrialDays);
        var info = LegacySerial.Decode(state.Serial);
        DateOnly clock = DateOnly.FromDateTime(observed.LocalDateTime);
        // A serial that is valid on the observed day for the loaded program.
        bool cachedOffline = LegacySerial.InvalidReason(
            info, clock, _loadedProduct) is null;
        // A lapsed serial: not valid now, its last valid day has passed, and it was still valid
        // the day before that day. The MinValue guard keeps AddDays(-1) in range.
        bool valid = !cachedOffline && info?.ValidUntil is { } finalDay && finalDay <= clock
            && finalDay > DateOnly.MinValue
            && LegacySerial.InvalidReason(info, finalDay.AddDays(-1), _loadedProduct) is null;
        // Precedence: a valid serial is registered; any other stored serial is
        // registration-expired; without a serial the remaining days choose trial or trial-expired.
        string status = cachedOffline ? "registered" : state.Serial is not null ? "registration-expired" : days > 0 ? "trial" : "trial-expired";
        bool developer = false;
        // The third flag is true for a valid serial, a lapsed one or no serial, so a serial
        // failing for another reason (such as another program) blocks use, while an ended trial or
        // lapsed serial only sets ReadOnly.
        return new LicenseStatus(status, developer, cachedOffline || valid || state.Serial is null, _loadedProduct, 2026, 7, days, state.StartedAt, info?.ValidUntil,
            info?.Edition, info?.Seats, MaskSerial(state.Serial),
            cachedOffline ? "Numer zweryfikowany lokalnie według starego formatu. Blokady i przedłużenia serwera wymagają osobnego połączenia."
                : status == "trial" ? $"Okres próbny: pozostało {days} dni."
                : status == "trial-expired" ? "Okres próbny się zakończył. Możesz przeglądać i drukować zapisane dokumenty. Zarejestruj program, aby dodawać, zapisywać i usuwać rekordy."
                : valid ? "Ważność licencji się zakończyła. Możesz przeglądać i drukować zapisane dokumenty. Zarejestruj program, aby dodawać, zapisywać i usuwać rekordy."
                : DesktopPrograms && info?.Product != _loadedProduct
                    ? "Wybrany program wymaga właściwego numeru seryjnego. Otwórz Pomoc → Zarejestruj nr seryjny."
                    : "Okres ważności zakończony. Otwórz Pomoc → Zarejestruj nr seryjny.")
        { TrialEdition = TrialVariant, ReadOnly = valid || status is "trial-expired" };
    }

    /// <summary>
    /// Hides the last eight characters, e.g. ABCD-1234-5678 becomes ABCD-1 followed by eight
    /// bullets; a serial of eight or fewer characters becomes all bullets.
    /// </summary>
    private static string? MaskSerial(string? serial)
    {
        if (string.IsNullOrEmpty(serial)) return null;
        int n = Math.Min(8, serial.Length);
        return serial[..^n] + new string('•', n);
    }

    /// <summary>
    /// Seats for a session: from the shared authority, a fixed developer entitlement with an empty
    /// serial, or the stored serial with the status's effective seats; an unusable local status
    /// throws 403.
    /// </summary>
    public async Task<LicenseSessionEntitlement> SessionEntitlementAsync(CancellationToken ct)
    {
        if (_sharedAuthority is not null) return await _sharedAuthority.SessionEntitlementAsync(Product, ct);
        if (DeveloperEnabled) return new("", 999, true);
        await _gate.WaitAsync(ct);
        try
        {
            Store state = await ReadAsync(ct);
            LicenseStatus status = Status(state);
            if (!status.CanUse) throw new ApiException(StatusCodes.Status403Forbidden, "license_expired", status.Description);
            return new(state.Serial ?? "", status.EffectiveSeats, false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Serial sent with error reports; an empty string when none is stored.
    /// </summary>
    public async Task<string> ErrorSubmissionSerialAsync(CancellationToken ct)
    {
        if (_sharedAuthority is not null) return (await _sharedAuthority.SessionEntitlementAsync(Product, ct)).Serial;
        await _gate.WaitAsync(ct);
        try { return (await ReadAsync(ct)).Serial ?? ""; }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// True when suffix starts with prefix in any case and the rest is digits only, e.g. .Product12
    /// for prefix .product; NumberStyles.None refuses signs and spaces, and an empty rest fails.
    /// </summary>
    private static bool IsProductStore(ReadOnlySpan<char> suffix, string prefix) =>
        suffix.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
        && int.TryParse(suffix[prefix.Length..], NumberStyles.None,
            CultureInfo.InvariantCulture, out _);

    /// <summary>
    /// Keeps the earliest start and the latest sighting of the two, so combining copies can only
    /// shorten the trial.
    /// </summary>
    private static Store MergeClock(Store state, Store clock)
        => state with { StartedAt = clock.StartedAt < state.StartedAt ? clock.StartedAt : state.StartedAt,
            LastSeenAt = clock.LastSeenAt > state.LastSeenAt ? clock.LastSeenAt : state.LastSeenAt };

    /// <summary>
    /// Reads and checks one protected store; the size and content checks fail with
    /// CryptographicException, which ReadAsync catches as an unreadable store.
    /// </summary>
    private static async Task<Store> ReadStoreAsync(string path, CancellationToken ct)
    {
        // Files over 32 KB are refused before being read into memory.
        if (new FileInfo(path).Length > 32 * 1024) throw new CryptographicException();
        byte[] protectedPayload = await RetryStoreSharingAsync(
            () => File.ReadAllBytesAsync(path, ct), ct);
        byte[] payload = Tools.LocalSecretProtection.Unprotect(protectedPayload);
        try
        {
            Store state = JsonSerializer.Deserialize<Store>(payload) ?? throw new CryptographicException();
            // Only version 1, a start not after the last sighting, and a serial of at most 120
            // characters are accepted.
            if (state.Version != 1 || state.StartedAt > state.LastSeenAt || state.Serial is { Length: > 120 })
                throw new CryptographicException();
            return state;
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// Builds the first shared desktop store from older stores: each offered program's per-program
    /// file and, when a shortcut pins a program, the plain desktop store counted under that
    /// program. The trial spans the earliest start to the latest sighting across all of them; null
    /// when none exist.
    /// </summary>
    private async Task<Store?> MigrateDesktopStoreAsync(CancellationToken ct)
    {
        List<KeyValuePair<int, Store>> previous = [];
        foreach (var program in _programs!.Choices().Programs)
        {
            string candidate = ProductPath(program.Id);
            if (File.Exists(candidate))
                previous.Add(new KeyValuePair<int, Store>(program.Id, await ReadStoreAsync(candidate, ct)));
        }
        if (ShortcutProgram is { } target)
        {
            if (File.Exists(DesktopPath))
                previous.Add(new KeyValuePair<int, Store>(target, await ReadStoreAsync(DesktopPath, ct)));
            if (previous.Count == 0) return null;
            // Pinned case: the newest store under the pinned program whose serial is for that
            // program supplies the serial; otherwise there is none.
            string? serial = previous.Where(p => p.Key == target
                && LegacySerial.Decode(p.Value.Serial)?.Product == target)
                .OrderByDescending(p => p.Value.LastSeenAt).FirstOrDefault().Value?.Serial;
            return new Store(1, previous.Min(p => p.Value.StartedAt),
                previous.Max(p => p.Value.LastSeenAt), serial);
        }
        if (previous.Count == 0) return null;
        // Unpinned case: a serial comes only from a store whose serial fits its own program,
        // preferring the installer's program, then the newest sighting, then the lowest id; if
        // none fits, the default pair gives no serial.
        var shared = previous.Where(p => LegacySerial.Decode(p.Value.Serial)?.Product == p.Key)
            .OrderByDescending(p => p.Key == _desktopAssignment!.InstallerProgramId)
            .ThenByDescending(p => p.Value.LastSeenAt).ThenBy(p => p.Key).FirstOrDefault();
        // The most recently seen program becomes the trial program, ties going to the lowest id.
        var range = previous.OrderByDescending(p => p.Value.LastSeenAt).ThenBy(p => p.Key).First();
        return new Store(1, previous.Min(p => p.Value.StartedAt), previous.Max(p => p.Value.LastSeenAt), shared.Value?.Serial,
            null, range.Key);
    }

    /// <summary>
    /// Reads the store of the current program (in desktop mode the shared one), merges the trial
    /// clock kept beside it so that no store restarts the trial, and records the time it was seen.
    /// Called under the gate. A store that cannot be read counts as an ended trial, never as a new
    /// one.
    /// </summary>
    private async Task<Store> ReadAsync(CancellationToken ct)
    {
        // Outside desktop mode, or once a program is selected, the loaded program follows the
        // selection; in desktop mode with nothing selected it keeps its last value.
        if (!DesktopPrograms || _programs?.SelectedId is not null)
            _loadedProduct = Product;
        string path = _path;
        // The cached store is reused only for the same path and, in desktop mode, the same
        // assignment revision; a changed revision means another save may have replaced the file.
        Store? state = _state is not null && _statePath == path
            && (!DesktopPrograms || _desktopRevision == _desktopAssignment!.Revision) ? _state : null;
        bool changed = false;
        DateTimeOffset now = Now;
        if (state is null)
        {
            try
            {
                state = File.Exists(path) ? await ReadStoreAsync(path, ct)
                    : DesktopPrograms ? await MigrateDesktopStoreAsync(ct) : null;
            }
            catch (CryptographicException error)
            {
                _errorJournal?.RecordException(error, "license", "store/read", "license_store_invalid");
                // An unreadable store is treated as begun TrialDays ago, so Status sees zero days
                // left.
                state = new Store(1, now.AddDays(-TrialDays), now, null);
            }
            // A missing file, including one rebuilt by migration, is written straight away; a file
            // that exists but failed to read waits for the periodic rewrite.
            changed = state is null || !File.Exists(path);
            state ??= new Store(1, now, now, null);
            // The registry copy is merged first, then the file copy under its lock; a bad file
            // copy is journaled and ignored.
            if (ReadTrialClockBackup() is { } backup)
                state = MergeClock(state, backup);
            Directory.CreateDirectory(Path.GetDirectoryName(TrialClockPath)!);
            // The lock file is opened exclusively, so trial clock access in another process waits
            // through the sharing retries.
            using (await RetryStoreSharingAsync(OpenTrialClockLockAsync, ct))
            {
                if (File.Exists(TrialClockPath))
                {
                    try { state = MergeClock(state, await ReadStoreAsync(TrialClockPath, ct)); }
                    catch (CryptographicException error)
                    {
                        _errorJournal?.RecordException(error, "license", "store/trial-clock", "trial_clock_invalid");
                    }
                }
            }
            // Records which assignment revision this disk read reflects.
            if (DesktopPrograms) _desktopRevision = _desktopAssignment!.Revision;
        }
        // The sighting moves forward only; it is written at most every ten minutes, and always
        // when the store is new, so the trial keeps counting after the clock is set back.
        if (now > state.LastSeenAt) state = state with { LastSeenAt = now };
        if (changed || state.LastSeenAt - _lastSavedAt >= TimeSpan.FromMinutes(10))
        {
            // The store is written first, then the trial clock file under its lock, then the
            // registry copy; the clock file keeps only the two times, without the serial.
            await SaveAsync(state, ct);
            using (await RetryStoreSharingAsync(OpenTrialClockLockAsync, ct))
                await WriteStoreAsync(TrialClockPath, new Store(1, state.StartedAt, state.LastSeenAt, null), ct);
            SaveTrialClockBackup(state);
        }
        _state = state;
        _statePath = path;
        return state;
    }

    /// <summary>
    /// The trial clock kept in the registry beside the default store (Windows only), or null.
    /// </summary>
    private Store? ReadTrialClockBackup()
    {
        // Only for the default store location on Windows; a configured store path has no registry
        // copy.
        if (_configuration["LicenseStorePath"] is not null || !OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Selsalin.pl\" + ProductIdentity.Brand.Name);
            // A missing key, or a value that is not binary, counts as no backup.
            if (key?.GetValue("TrialClock") is not byte[] protectedPayload) return null;
            byte[] payload = Tools.LocalSecretProtection.Unprotect(protectedPayload);
            // Accepts only version 1 with the start not after the last sighting; the decrypted
            // bytes are wiped either way.
            try { return JsonSerializer.Deserialize<Store>(payload) is { Version: 1 } clock && clock.StartedAt <= clock.LastSeenAt ? clock : null; }
            finally { CryptographicOperations.ZeroMemory(payload); }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or CryptographicException or JsonException)
        {
            _errorJournal?.RecordException(error, "license", "store/trial-clock", "trial_clock_backup_unreadable");
            return null;
        }
    }

    /// <summary>
    /// Another process (a second window, a virus scanner) may hold the store for a moment: the
    /// action is tried up to five times, 100 ms apart. Replacing a file may also be refused for a
    /// moment.
    /// </summary>
    private static async Task<T> RetryStoreSharingAsync<T>(Func<Task<T>> action, CancellationToken ct, bool replacement = false)
    {
        // Example: four sharing failures then success waits 4 × 100 ms; a fifth failure is
        // rethrown. Missing files and folders fail at once, and access denied is retried only for
        // replacements.
        for (int attempt = 1; ; attempt++)
        {
            try { return await action(); }
            catch (Exception error) when (attempt < 5 && (error is IOException and not FileNotFoundException and not DirectoryNotFoundException
                || replacement && error is UnauthorizedAccessException))
            {
                await Task.Delay(100, ct);
            }
        }
    }

    /// <summary>
    /// Writes the store at the current path and records the sighting it carried.
    /// </summary>
    private async Task SaveAsync(Store state, CancellationToken ct)
    {
        await WriteStoreAsync(_path, state, ct);
        // In desktop mode the shared revision is bumped and mirrored here, so other holders of the
        // assignment treat their cache as stale while this one keeps its copy.
        if (DesktopPrograms) { _desktopRevision = ++_desktopAssignment!.Revision; _state = state; }
        _lastSavedAt = state.LastSeenAt;
    }

    private void SaveTrialClockBackup(Store state)
    {
        if (_configuration["LicenseStorePath"] is not null || !OperatingSystem.IsWindows()) return;
        // The whole store, serial included, is protected and saved under the current user's key;
        // failures are only journaled.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(state);
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"Software\Selsalin.pl\" + ProductIdentity.Brand.Name);
            key.SetValue("TrialClock", Tools.LocalSecretProtection.Protect(payload),
                Microsoft.Win32.RegistryValueKind.Binary);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.Security.SecurityException)
        {
            _errorJournal?.RecordException(error, "license", "store/trial-clock",
                "trial_clock_backup_failed");
        }
        finally { CryptographicOperations.ZeroMemory(payload); }
    }

    /// <summary>
    /// The protected bytes go to a uniquely named temp file beside the target, which then replaces
    /// or becomes the target, so readers do not meet a half-written store.
    /// </summary>
    private async Task WriteStoreAsync(string path, Store state, CancellationToken ct)
    {
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(state);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            byte[] protectedPayload = Tools.LocalSecretProtection.Protect(payload);
            await File.WriteAllBytesAsync(temp, protectedPayload, ct);
            // Replacing can be refused for a moment while another process holds the file, so
            // access denied is retried here too.
            await RetryStoreSharingAsync(() => { if (File.Exists(path)) File.Replace(temp, path, null!);
                else File.Move(temp, path); return Task.FromResult(true);
            }, ct, replacement: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            // Removes the temp file when replace or move did not consume it; a cleanup failure is
            // journaled, not thrown.
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            { _errorJournal?.RecordException(error, "license", "store/temp-cleanup", "license_temp_cleanup_failed"); }
        }
    }

    /// <summary>
    /// Only with developer access or debug mode on; keeps the exception type and up to 20 method
    /// names, without messages or file details.
    /// </summary>
    public void RecordError(Exception error)
    {
        if (!DeveloperEnabled && !_runtimeMode.DebugMode) return;
        string[] frames = new StackTrace(error, false).GetFrames()?.Take(20)
            .Select(f => f.GetMethod())
            .Where(m => m is not null)
            .Select(m => m!.DeclaringType?.FullName + "." + m.Name).ToArray() ?? Array.Empty<string>();
        lock (_errors)
        {
            // Ids keep rising even after older entries are dropped beyond the newest 100.
            _errors.Enqueue(new DeveloperError(++_nextError, DateTimeOffset.UtcNow,
                error.GetType().FullName ?? "Exception", frames));
            while (_errors.Count > 100) _errors.Dequeue();
        }
    }

    /// <summary>
    /// Snapshot taken under the lock, newest first.
    /// </summary>
    public IReadOnlyList<DeveloperError> Errors() { lock (_errors) return _errors.Reverse().ToArray(); }

    /// <summary>
    /// Exclusive handle on a side file; a second opener gets an IOException, which the retry loop
    /// waits out.
    /// </summary>
    private Task<FileStream> OpenTrialClockLockAsync()
        => Task.FromResult(new FileStream(TrialClockPath + ".lock", FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None));
    /// <summary>
    /// Persisted shape; ReadStoreAsync accepts only Version 1. DeveloperProgramId and
    /// TrialProgramId are used only in desktop mode.
    /// </summary>
    private sealed record Store(int Version, DateTimeOffset StartedAt, DateTimeOffset LastSeenAt, string? Serial,
        int? DeveloperProgramId = null, int? TrialProgramId = null);
}
