using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Owns the single license row: signed tokens (which contain a '.'), legacy LDP* keys and the
/// built-in trial. Every path that commits the row then calls SnapshotToVault, so the off-DB vault
/// follows the database.
/// </summary>
public class LicenseService : ILicenseService
{
    public const string TrialKey = "TRIAL";
    public const int TrialLengthDays = 30;

    private readonly LedPlayerDbContext _db;
    private readonly IMachineFingerprintService _fingerprint;
    private readonly ILogger<LicenseService> _log;
    private readonly RedundancyRuntime _redundancy;
    private readonly ITrialGuard _trialGuard;
    private readonly ILicenseVault _vault;
    private readonly LicenseKeyRing _keyRing; // C4
    private readonly SystemLogService _syslog; // C7

    public int TrialDays => TrialLengthDays;

    public LicenseService(
        LedPlayerDbContext db,
        IMachineFingerprintService fingerprint,
        ILogger<LicenseService> log,
        RedundancyRuntime redundancy,
        ITrialGuard trialGuard,
        ILicenseVault vault,
        LicenseKeyRing keyRing,
        SystemLogService syslog)
    {
        _db = db;
        _fingerprint = fingerprint;
        _log = log;
        _redundancy = redundancy;
        _trialGuard = trialGuard;
        _vault = vault;
        _keyRing = keyRing;
        _syslog = syslog;
    }

    public string GetMachineFingerprint() => _fingerprint.GetFingerprint();

    public async Task<bool> IsLicensedAsync(CancellationToken ct = default)
    {
        // Checks the local license first. Only when that fails does it fall back to the master's
        // heartbeat, so a slave runs licensed without its own row.
        if (await IsLocallyLicensedAsync(ct)) return true;
        // H2.1: Slave role — delegate to fresh master heartbeat
        return _redundancy.HasFreshMasterLicense(DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// H2: Local-only license check (no role delegation). Used by the master's admin
    /// handler that decides whether to mint a Slave sub-license.
    /// </summary>
    public async Task<bool> IsLocallyLicensedAsync(CancellationToken ct = default)
    {
        var state = await GetStateAsync(ct);
        if (!state.IsLicensed || string.IsNullOrEmpty(state.LicenseKey)) return false;

        // A '.' is what separates signed tokens from legacy LDP* keys and the TRIAL marker.
        // Neither of those can contain one.
        if (state.LicenseKey.Contains('.'))
        {
            // İmzalı token → doğrulama tek merkezde: VerifyStored.
            var result = VerifyStored(state.LicenseKey);

            // Bakım bilgisi kripto-geçerli ama bu derleme kapsam dışı → 30 gün lütuf kuralı.
            // Lütuf bitince DEMO'ya düşülür; lisans ve anahtar korunur.
            if (result.Status == TokenStatus.MaintenanceLapsed)
            {
                // The token passes the crypto check, but this build is newer than its maintenance
                // stamp. This call can write UncoveredBuildFirstSeenAt on first sight, so even a
                // read-only license check may save to the database.
                var m = await EvaluateMaintenanceAsync(state, result.Payload, ct);
                if (m.Status == MaintenanceStatus.Lapsed)
                {
                    _log.LogWarning("Bakım lütuf süresi doldu ({Until:yyyy-MM-dd}); bu derleme kapsam dışı → DEMO.", m.Until);
                    return false;
                }
                return true;
            }

            if (!result.Ok) _log.LogWarning("License token failed verification: {Status}", result.Status);
            return result.Ok;
        }

        // Legacy key: expiry + re-verification (kept for backwards compatibility)
        if (state.ValidUntil.HasValue && state.ValidUntil.Value < DateTimeOffset.UtcNow)
            return false;
        // TRIAL is not in LDP* format and would always fail ClassifyKey. A trial relies only on
        // the ValidUntil check above and the fingerprint check below.
        if (state.LicenseKey != TrialKey) // P-17: stored key re-checked across ALL accepted machine ids
        {
            // Normalized the same way as ActivateAsync (trim, upper case), because the HMAC input
            // is compared ordinally.
            var restored = ClassifyForThisMachine(state.LicenseKey.Trim().ToUpperInvariant()).binding;
            if (restored == KeyKind.Invalid)
            {
                _log.LogWarning("Stored legacy key failed re-verification.");
                return false;
            }
        }
        // A legacy open key stores no fingerprint, so an empty value passes this check on any
        // machine.
        if (!string.IsNullOrEmpty(state.MachineFingerprint) && !IsThisMachine(state.MachineFingerprint))
            return false;

        return true;
    }

    /// <summary>
    /// Verifies a signed token, persists the activation, and reports the verdict.
    /// </summary>
    public async Task<(bool ok, string message, LicenseTokenPayload? token)> ActivateFromTokenAsync(string token, CancellationToken ct = default)
    {
        // A null token becomes empty and is rejected by VerifyStored like any malformed token.
        token = (token ?? "").Trim();
        var result = VerifyStored(token);
        // Activation needs only CryptoValid, not Ok. A crypto-valid token with a non-Valid status
        // (such as MaintenanceLapsed) is still stored, and the status name is returned as the
        // message.
        if (!result.CryptoValid || result.Payload is null)
        {
            _syslog.Warn(SystemLogCategory.App, "log.license_activate_fail", result.Status.ToString()); // C7
            return (false, result.Status.ToString(), result.Payload);
        }

        var p = result.Payload;
        var state = await _db.LicenseStates.FirstOrDefaultAsync(ct);
        // The table holds at most one row. FirstOrDefault finds it, and a missing row is created
        // here.
        if (state is null) { state = new LicenseState(); _db.LicenseStates.Add(state); }

        state.IsLicensed = true;
        state.LicenseKey = token;
        state.Holder = p.holder;
        state.Kind = TierToKind(p.tier);
        state.ActivatedAt = DateTimeOffset.FromUnixTimeSeconds(p.iat);
        // An exp of 0 or null both mean "no expiry", stored as a null ValidUntil.
        state.ValidUntil = p.exp is 0 or null ? null : DateTimeOffset.FromUnixTimeSeconds(p.exp.Value);
        state.MachineFingerprint = p.fp;
        if (p.trial)
        {
            // An earlier trial start is kept. Re-activating a trial token never moves the start
            // forward.
            if (state.TrialStartedAt is null)
                state.TrialStartedAt = DateTimeOffset.UtcNow;
        }
        state.UncoveredBuildFirstSeenAt = null; // yeni token → bakım yeniden SÜRELENDİRİLSİN
        await _db.SaveChangesAsync(ct);
        // Must run after SaveChanges, because the snapshot reads the committed row back from the
        // database file.
        SnapshotToVault();

        _log.LogInformation("License token activated (tier={Tier}, trial={Trial}, kid={Kid}, durum={Status}).", p.tier, p.trial, p.kid, result.Status);
        _syslog.Info(SystemLogCategory.App, "log.license_token_activated", DescribeToken(p, result.Status.ToString())); // C7
        return (true, result.Status.ToString(), p);
    }

    private static string DescribeToken(LicenseTokenPayload p, string status)
    {
        var parts = new List<string> { p.holder ?? "(sahip yok)", $"tip={p.tier}" };
        if (p.trial) parts.Add("deneme");
        if (p.vids is { } v) parts.Add($"video={v}");
        if (p.mp is { } mp) parts.Add($"MP={mp:0.##}");
        if (p.m2 is { } m2) parts.Add($"m2={m2:0.##}");
        if (p.mods is { Length: > 0 } md) parts.Add($"modül={md}");
        if (p.exp is { } e) parts.Add($"bitiş={DateTimeOffset.FromUnixTimeSeconds(e):yyyy-MM-dd}");
        if (p.mexp is { } me) parts.Add($"bakım={DateTimeOffset.FromUnixTimeSeconds(me):yyyy-MM-dd}");
        // Status is the enum name, so "Valid" matches TokenStatus.Valid. Only non-Valid statuses
        // are appended.
        if (!string.Equals(status, "Valid", StringComparison.OrdinalIgnoreCase)) parts.Add($"durum={status}");
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Any unknown or null tier maps to Standard.
    /// </summary>
    private static LicenseKind TierToKind(string tier) => tier switch
    {
        "master" => LicenseKind.MasterWithBackup,
        "backup" => LicenseKind.Backup,
        _ => LicenseKind.Standard
    };

    /// <summary>Raw current token (for the License page).</summary>
    public async Task<LicenseTokenPayload?> GetCurrentTokenAsync(CancellationToken ct = default)
    {
        var state = await GetStateAsync(ct);
        // Legacy keys, TRIAL and an empty row have no token payload to show.
        if (string.IsNullOrEmpty(state.LicenseKey) || !state.LicenseKey.Contains('.')) return null;
        var r = VerifyStored(state.LicenseKey);
        return r.CryptoValid ? r.Payload : null;
    }

    /// <summary>Versioned, portable bundle of this installation's raw component values.</summary>
    public string GetMachineIdBundle() => MachineIdBundle.Encode(_fingerprint.GetComponents());

    /// <summary>Binding, per-component breakdown and the stored token status.</summary>
    public async Task<LicenseDiagnostics> GetDiagnosticsAsync(CancellationToken ct = default)
    {
        var components = _fingerprint.GetComponents();
        var state = await GetStateAsync(ct);
        string? boundFp = null, boundHolder = null;
        string status;
        if (!string.IsNullOrEmpty(state.LicenseKey) && state.LicenseKey.Contains('.'))
        {
            var r = VerifyStored(state.LicenseKey);
            boundFp = r.Payload?.fp;
            boundHolder = r.Payload?.holder;
            status = r.Status.ToString();
        }
        else if (string.Equals(state.LicenseKey, TrialKey, StringComparison.Ordinal))
        {
            status = "Trial";
            boundFp = state.MachineFingerprint; // yalnız incelemede gösterilir
        }
        else if (!string.IsNullOrEmpty(state.LicenseKey))
        {
            status = "LegacyKey";
            boundFp = state.MachineFingerprint;
        }
        else status = "NoToken";

        // BoundSource is null when the bound fingerprint matches none of the current components.
        var boundSource = boundFp is null
            ? null
            : components.FirstOrDefault(c => string.Equals(c.Fingerprint, boundFp, StringComparison.OrdinalIgnoreCase))?.Source;

        return new LicenseDiagnostics(
            boundFp, boundSource, status, boundHolder, components,
            MachineIdBundle.Encode(components), _fingerprint.SealComponent?.Source);
    }

    /// <summary>
    /// True when a bound fingerprint exists but none of the freshly recomputed components
    /// of this host matches it any more.
    /// </summary>
    public async Task<bool> IsBindingDriftedAsync(CancellationToken ct = default)
    {
        var diagnostics = await GetDiagnosticsAsync(ct);
        // Drift is reported only when the bound fingerprint still matches a component from
        // GetComponents but none from RecomputeComponents. A bound fingerprint that matches
        // neither yields false.
        if (diagnostics.BoundFingerprint is null || diagnostics.BoundSource is null) return false;
        return _fingerprint.RecomputeComponents().All(c => !string.Equals(
            c.Fingerprint, diagnostics.BoundFingerprint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Verifies a stored token against this machine and the build date (the clock anchor).</summary>
    private TokenResult VerifyStored(string token) => LicenseToken.Verify(
        token,
        _fingerprint.GetAcceptableFingerprints(),
        _keyRing.Keys, // C4: rotasyon-destekli anahtar zinciri
        DateTimeOffset.UtcNow,
        BuildStamp.Date);

    /// <summary>
    /// A null or empty fingerprint never counts as this machine.
    /// </summary>
    private bool IsThisMachine(string fingerprint) => !string.IsNullOrEmpty(fingerprint)
                                                      && _fingerprint.GetAcceptableFingerprints()
                                                          .Any(f => string.Equals(f, fingerprint, StringComparison.OrdinalIgnoreCase));

    // P-17: legacy anahtarlar (LDP*) kabul edilen TÜM makine kimliklerine karşı çözülür.
    private (KeyKind binding, LicenseKind kind, string? error, string? matchedFp) ClassifyForThisMachine(string normalized)
    {
        // This default is returned when there are no acceptable fingerprints. Otherwise the error
        // from the last fingerprint tried is returned.
        var (binding, kind, error) = (KeyKind.Invalid, LicenseKind.Standard, (string?)"Lisans anahtarı doğrulanamadı.");
        foreach (var fp in _fingerprint.GetAcceptableFingerprints())
        {
            (binding, kind, error) = ClassifyKey(normalized, fp);
            // The first fingerprint that validates wins. A legacy open key ignores the
            // fingerprint, so it always matches on the first one.
            if (binding != KeyKind.Invalid) return (binding, kind, null, fp);
        }
        return (binding, kind, error, null);
    }

    // ---------------------------------------------------------------------
    // Maintenance 30-day rule
    //
    // A license is "covered" while BuildDate <= MaintenanceExpiry.
    // When a build newer than the stamp is seen, the app keeps running for
    // MaintenanceGraceDays more days before reverting to DEMO. The clock starts
    // on first sight of an uncovered build and is stored on the license row so
    // it survives restarts.
    // ---------------------------------------------------------------------

    public const int MaintenanceGraceDays = 30;

    public async Task<MaintenanceInfo> GetMaintenanceAsync(CancellationToken ct = default)
    {
        var state = await GetStateAsync(ct);

        if (string.IsNullOrEmpty(state.LicenseKey) || !state.LicenseKey.Contains('.'))
            return MaintenanceInfo.Covered; // legacy keys have no maintenance stamp

        var result = VerifyStored(state.LicenseKey);
        if (result.Status == TokenStatus.MaintenanceLapsed)
            return await EvaluateMaintenanceAsync(state, result.Payload, ct);

        // Every status other than MaintenanceLapsed, including verification failures, reports
        // Covered here. Until is the token's mexp when there is one.
        DateTimeOffset? until = result.Payload?.mexp is { } me ? DateTimeOffset.FromUnixTimeSeconds(me) : null;
        return new MaintenanceInfo(MaintenanceStatus.Covered, until, null);
    }

    /// <summary>
    /// Bakım (mexp) bu derlemeyi kapsamıyor: lütuf saati kapsam dışı derlemenin ilk
    /// görüldüğü anda başlar ve lisans satırına yazılır; MaintenanceGraceDays gün
    /// sonra durum Lapsed olur.
    /// </summary>
    private async Task<MaintenanceInfo> EvaluateMaintenanceAsync(LicenseState s, LicenseTokenPayload? p, CancellationToken ct)
    {
        DateTimeOffset? until = p?.mexp is { } me ? DateTimeOffset.FromUnixTimeSeconds(me) : null;
        var now = DateTimeOffset.UtcNow;

        var firstSeen = s.UncoveredBuildFirstSeenAt;
        // The first-seen time is stored on the row, and the vault is refreshed. This keeps the
        // grace window stable across restarts and database restores.
        if (firstSeen is null)
        {
            firstSeen = now;
            var tracked = await _db.LicenseStates.FirstOrDefaultAsync(ct);
            if (tracked is not null)
            {
                tracked.UncoveredBuildFirstSeenAt = now;
                await _db.SaveChangesAsync(ct);
                SnapshotToVault();
                _log.LogWarning("Bakım süresi {Until:yyyy-MM-dd} tarihinde bitmiş; bu derleme kapsam dışı. {Days} günlük lütuf başladı.", until, MaintenanceGraceDays);
            }
        }

        // Example: first seen at day 0 gives grace until day 30. At day 30 itself the strict ">"
        // already yields Lapsed.
        var grace = firstSeen.Value.AddDays(MaintenanceGraceDays);
        return new MaintenanceInfo(
            grace > now ? MaintenanceStatus.Grace : MaintenanceStatus.Lapsed,
            until,
            grace);
    }

    // ---------------------------------------------------------------------
    // Activation
    // ---------------------------------------------------------------------

    public async Task<LicenseState> GetStateAsync(CancellationToken ct = default)
        => await _db.LicenseStates.AsNoTracking().FirstOrDefaultAsync(ct)
           ?? new LicenseState { Id = 0, IsLicensed = false };

    /// <summary>
    /// Returns (false, error) without touching the database when the key does not classify for any
    /// acceptable fingerprint.
    /// </summary>
    public async Task<(bool ok, string? error)> ActivateAsync(string key, string? holder, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(key)) return (false, "Lisans anahtarı boş olamaz.");

        var normalized = key.Trim().ToUpperInvariant();
        // PERIMETER P1: machine-bound keys work; legacy keys are honored during the wave.
        var (binding, licKind, error, matchedFp) = ClassifyForThisMachine(normalized);
        if (binding == KeyKind.Invalid) return (false, error);

        var current = await _db.LicenseStates.FirstOrDefaultAsync(ct);
        if (current is null)
        {
            current = new LicenseState();
            _db.LicenseStates.Add(current);
        }

        current.IsLicensed = true;
        current.LicenseKey = normalized;
        current.Holder = holder;
        current.Kind = licKind;
        current.ActivatedAt = DateTimeOffset.UtcNow;
        current.ValidUntil = null; // keys carry no expiry
        // Machine-bound keys are pinned to this fingerprint; a legacy key carries none.
        current.MachineFingerprint = binding == KeyKind.MachineBound ? matchedFp : null;

        await _db.SaveChangesAsync(ct);
        SnapshotToVault();

        _log.LogInformation("License activated for {Holder} (binding={Binding}, kind={Kind})",
            holder ?? "(no holder)", binding, licKind);
        _syslog.Info(SystemLogCategory.App, "log.license_activated", $"{holder ?? "(sahip yok)"} — {licKind}"); // C7
        return (true, null);
    }

    // ---------------------------------------------------------------------
    // Backup license — slave sub-license
    // ---------------------------------------------------------------------

    /// <summary>True when the current installation holds a Master or Backup license — a
    /// 30-day trial counts as Master for seat purposes (local check only; no role
    /// delegation to avoid circular dependency with RedundancyRuntime).</summary>
    public async Task<bool> HasBackupSeatAsync(CancellationToken ct = default)
    {
        // Uses the local check only. Delegating to RedundancyRuntime here would let a slave claim
        // a backup seat from its master.
        if (!await IsLocallyLicensedAsync(ct)) return false;
        var state = await GetStateAsync(ct);
        // A trial always counts as a master seat.
        if (state.LicenseKey == TrialKey) return true;

        if (!string.IsNullOrEmpty(state.LicenseKey) && state.LicenseKey.Contains('.'))
        {
            // Unlike VerifyStored, no build date is passed here.
            var r = LicenseToken.Verify(state.LicenseKey, _fingerprint.GetAcceptableFingerprints(), _keyRing.Keys, DateTimeOffset.UtcNow, null); // C4
            return r.Ok && r.Payload is { } p && (p.trial || TierToKind(p.tier) == LicenseKind.MasterWithBackup);
        }

        // legacy key — Kind snapshot in LicenseState
        return state.Kind == LicenseKind.MasterWithBackup;
    }

    public string MintBackupKey(string slaveFingerprint)
    {
        if (string.IsNullOrWhiteSpace(slaveFingerprint)) throw new ArgumentException("Fingerprint required");
        // Example: slave fingerprint "3f-9..." becomes "3F-9...". Its alphanumerics give "3F9",
        // padded to "3F90", and the key becomes "LDPB-BKUP-3F90-xxxx-xxxx-xxxx".
        var normSlave = slaveFingerprint.ToUpperInvariant();
        // Customer prefix derived from the slave fp's first 4 alphanumeric chars, zero-padded
        var alnum = new string(normSlave.Where(IsAlnum).Take(4).ToArray()).PadRight(4, '0');
        return GenerateBoundKey("BKUP", alnum, normSlave, LicenseKind.Backup);
    }

    // ---------------------------------------------------------------------
    // PERIMETER: two-wave key format
    // ---------------------------------------------------------------------

    private static readonly Dictionary<string, LicenseKind> Prefixes = new(StringComparer.Ordinal)
    {
        ["LDPS"] = LicenseKind.Standard,
        ["LDPM"] = LicenseKind.MasterWithBackup,
        ["LDPB"] = LicenseKind.Backup
    };

    private enum KeyKind { Invalid, LegacyOpen, MachineBound }

    private static string PrefixFor(LicenseKind k) => k switch
    {
        LicenseKind.MasterWithBackup => "LDPM",
        LicenseKind.Backup => "LDPB",
        _ => "LDPS"
    };

    private static (KeyKind binding, LicenseKind kind, string? error) ClassifyKey(string normalized, string fingerprint)
    {
        var parts = normalized.Split('-');
        if (parts.Length == 0 || !Prefixes.TryGetValue(parts[0], out var kind))
            return (KeyKind.Invalid, LicenseKind.Standard, "Lisans anahtarı 'LDPS-/LDPM-/LDPB-' ile başlamalı.");

        // Legacy: PREFIX-MID1-MID2-CHECK (4 segments)
        if (parts.Length == 4)
        {
            // The prefix segment is already 4 characters, since it matched the dictionary. The
            // checksum segment must equal the first 4 hex characters of the HMAC.
            if (parts.Any(p => p.Length != 4) || parts.Skip(1).Any(p => !p.All(IsAlnum)))
                return (KeyKind.Invalid, kind, "Lisans anahtarı geçersiz format.");
            var openPayload = string.Join("-", parts[0], parts[1], parts[2]);
            var openExpected = ComputeShortChecksum(openPayload);
            if (!string.Equals(openExpected, parts[3], StringComparison.Ordinal))
                return (KeyKind.Invalid, kind, "Lisans anahtarı doğrulanamadı (checksum).");
            return (KeyKind.LegacyOpen, kind, null);
        }

        // Machine-bound: PREFIX-MID1-MID2-FP1-FP2-FP3 (6 segments) — checksum
        // is HMAC-based on the customer-known prefix and bound to the current
        // machine fingerprint. Format chars allow hex OR full alnum.
        if (parts.Length == 6)
        {
            if (parts.Any(p => p.Length != 4) || parts.Skip(1).Any(p => !p.All(IsHex) && !p.All(IsAlnum)))
                return (KeyKind.Invalid, kind, "Lisans anahtarı geçersiz format.");
            var customerPrefix = $"{parts[0]}-{parts[1]}-{parts[2]}";
            var expectedChk = ComputeBoundChecksum(customerPrefix, fingerprint);
            // The three 4-character segments are joined back into the 12-character checksum that
            // ComputeBoundChecksum produces.
            var providedChk = parts[3] + parts[4] + parts[5];
            if (!string.Equals(expectedChk, providedChk, StringComparison.Ordinal))
                // Generic info — doesn't open the door for a stolen
                // master prefix to be tested against other machines
                // (would otherwise reveal "wrong machine" vs "wrong prefix").
                return (KeyKind.Invalid, kind, "Bu anahtar bu makina için üretilmemiş (veya doğrulama başarısız).");
            return (KeyKind.MachineBound, kind, null);
        }

        return (KeyKind.Invalid, kind, "Lisans anahtarı geçersiz format.");
    }

    public static string GenerateOpenKey(string mid1, string mid2, LicenseKind kind = LicenseKind.Standard)
    {
        // Only the length is checked here. ClassifyKey also requires the middle segments to
        // contain only 0-9/A-Z after upper-casing, or the generated key will not activate.
        if (mid1.Length != 4 || mid2.Length != 4) throw new ArgumentException("Segments must be 4 chars");
        var prefix = $"{PrefixFor(kind)}-{mid1.ToUpperInvariant()}-{mid2.ToUpperInvariant()}";
        return prefix + "-" + ComputeShortChecksum(prefix);
    }

    public static string GenerateBoundKey(string mid1, string mid2, string fingerprint, LicenseKind kind = LicenseKind.Standard)
    {
        if (mid1.Length != 4 || mid2.Length != 4) throw new ArgumentException("Segments must be 4 chars");
        if (string.IsNullOrWhiteSpace(fingerprint)) throw new ArgumentException("Fingerprint required");
        var customerPrefix = $"{PrefixFor(kind)}-{mid1.ToUpperInvariant()}-{mid2.ToUpperInvariant()}";
        var chk = ComputeBoundChecksum(customerPrefix, fingerprint);
        // Splits the 12 hex characters as 4-4-4 to form the three trailing segments of the
        // six-segment format.
        return $"{customerPrefix}-{chk[..4]}-{chk[4..8]}-{chk[8..12]}";
    }

    // Shared HMAC key for the key checksums.
    private const string KeySeed = "<license-key-seed>";
    private static string ComputeShortChecksum(string prefix)
    {
        // Both checksums use the same HMAC key. Changing KeySeed invalidates every key already
        // issued, open or bound.
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(KeySeed));
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(prefix));
        // Four hex characters are the first 2 bytes of the HMAC-SHA256 output.
        return Convert.ToHexString(hash)[..4].ToUpperInvariant();
    }

    /// <summary>
    /// Machine-bound checksum: HMAC over (customerPrefix + "|" + fingerprint) so the output is
    /// useless on any other machine. We output 12 hex chars to fit the extended key format.
    /// </summary>
    private static string ComputeBoundChecksum(string customerPrefix, string fingerprint)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(KeySeed));
        // The fingerprint is upper-cased, so its case never matters. The prefix is not, so callers
        // pass it already upper-cased.
        var bytes = Encoding.UTF8.GetBytes(customerPrefix + "|" + fingerprint.ToUpperInvariant());
        var hash = hmac.ComputeHash(bytes);
        return Convert.ToHexString(hash)[..12].ToUpperInvariant();
    }

    private static bool IsAlnum(char c) => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z');

    private static bool IsHex(char c) => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F');

    /// <summary>
    /// Despite the name, this runs the full checksum check against this machine's fingerprints, not
    /// just a layout check. A null key throws.
    /// </summary>
    public bool ValidateKeyFormat(string key) => ClassifyForThisMachine(key.Trim().ToUpperInvariant()).binding != KeyKind.Invalid;

    /// <summary>
    /// Starts the no-key evaluation period: full features for TrialLengthDays, then DEMO.
    /// No server — the abuse layers are local: first activation binding, an encrypted
    /// off-DB vault (DB wipe) and off-DB markers (uninstall/reinstall).
    /// </summary>
    public async Task<(bool ok, string? error)> StartTrialAsync(CancellationToken ct = default)
    {
        var current = await _db.LicenseStates.FirstOrDefaultAsync(ct);
        if (current is null) { current = new LicenseState(); _db.LicenseStates.Add(current); }

        var fp = _fingerprint.GetFingerprint();
        var fps = _fingerprint.GetAcceptableFingerprints();

        // The trial counts as used if either the database row or the off-DB marker says so. Wiping
        // the database alone does not reopen it.
        if (current.TrialStartedAt.HasValue || _trialGuard.IsConsumed(fps))
        {
            // Deneme zaten kullanılmış (bu DB'de ya da off-DB işaretinde). İşaretteki
            // süre hâlâ geçerliyse sessizce geri yüklenir (DB silme denemeyi uzatmaz).
            if (_trialGuard.TryReadConsumed(fps, out var prevStart))
            {
                // Example: a marker start at day 0 stays valid until day 30. Before then, the same
                // trial is restored rather than a new one started.
                var prevUntil = prevStart.AddDays(TrialLengthDays);
                if (prevUntil > DateTimeOffset.UtcNow)
                {
                    ApplyTrial(current, fp, prevStart, prevUntil);
                    await _db.SaveChangesAsync(ct);
                    SnapshotToVault();
                    // Rewrites the marker with the original start, so it is present again for
                    // these fingerprints.
                    _trialGuard.MarkConsumed(fps, prevStart);
                    _log.LogInformation("Trial marker'dan sürdürüldü (StartTrial), geçerlilik {Until}", prevUntil);
                    _syslog.Info(SystemLogCategory.App, "log.trial_resumed", $"geçerlilik {prevUntil:yyyy-MM-dd HH:mm}"); // C7
                    return (true, null);
                }
                // The expired start is copied into the row, so later calls see the trial as
                // consumed without reading the marker.
                current.TrialStartedAt = prevStart; // süresi bitmiş deneme yenilenemez
            }
            else if (current.TrialStartedAt is null)
                current.TrialStartedAt = DateTimeOffset.UtcNow;
            await _db.SaveChangesAsync(ct);
            SnapshotToVault();
            _syslog.Warn(SystemLogCategory.App, "log.trial_refused", "bu makinede daha önce kullanılmış"); // C7
            return (false, "Deneme lisansı bu makinada zaten kullanılmış.");
        }
        // This is checked only after the consumed check, so a machine with a used trial always
        // gets the "already used" refusal.
        if (current.IsLicensed && (current.ValidUntil is null || current.ValidUntil > DateTimeOffset.UtcNow))
            return (false, "Zaten aktif bir lisansınız var.");

        var now = DateTimeOffset.UtcNow;
        // A fresh trial runs exactly TrialLengthDays from now.
        ApplyTrial(current, fp, now, now.AddDays(TrialLengthDays));
        await _db.SaveChangesAsync(ct);
        SnapshotToVault();
        // The marker is written after the database commit, with the same start time as the row.
        _trialGuard.MarkConsumed(fps, now);
        _log.LogInformation("Trial started, valid until {Until}", current.ValidUntil);
        _syslog.Info(SystemLogCategory.App, "log.trial_started", $"{TrialLengthDays} gün · geçerlilik {current.ValidUntil:yyyy-MM-dd HH:mm}"); // C7
        return (true, null);
    }

    private static void ApplyTrial(LicenseState s, string fp, DateTimeOffset startedAt, DateTimeOffset validUntil)
    {
        s.IsLicensed = true;
        s.LicenseKey = TrialKey;
        s.Holder = null;
        s.ActivatedAt = startedAt;
        s.ValidUntil = validUntil;
        s.MachineFingerprint = fp;
        s.TrialStartedAt = startedAt;
    }

    /// <summary>
    /// Startup restore: marker in place but DB has no license → an active trial is restored
    /// from the marker, so a database wipe no longer resets the trial. Returns true when a
    /// restore was applied.
    /// </summary>
    public async Task<bool> RestoreTrialFromMarkerAsync(CancellationToken ct = default)
    {
        // A valid local license takes precedence, and the marker is never applied over it.
        if (await IsLocallyLicensedAsync(ct)) return false;
        var fp = _fingerprint.GetFingerprint();
        var fps = _fingerprint.GetAcceptableFingerprints();
        if (!_trialGuard.TryReadConsumed(fps, out var startedAt)) return false;
        var validUntil = startedAt.AddDays(TrialLengthDays);
        // The end is exclusive: a trial whose end equals now is not restored.
        if (validUntil <= DateTimeOffset.UtcNow) return false;

        var current = await _db.LicenseStates.FirstOrDefaultAsync(ct);
        if (current is null) { current = new LicenseState(); _db.LicenseStates.Add(current); }
        ApplyTrial(current, fp, startedAt, validUntil);
        await _db.SaveChangesAsync(ct);
        SnapshotToVault();
        _trialGuard.MarkConsumed(fps, startedAt);
        _log.LogInformation("Trial off-DB işaretten geri yüklendi, geçerlilik {Until}", validUntil);
        _syslog.Info(SystemLogCategory.App, "log.trial_marker_restored", $"geçerlilik {validUntil:yyyy-MM-dd HH:mm}"); // C7
        return true;
    }

    public async Task DeactivateAsync(CancellationToken ct = default)
    {
        var current = await _db.LicenseStates.FirstOrDefaultAsync(ct);
        if (current is null) return;

        var holder = current.Holder;
        current.IsLicensed = false;
        current.LicenseKey = null;
        current.ActivatedAt = null;
        current.ValidUntil = null;
        current.MachineFingerprint = null;
        // NOT reset: TrialStartedAt / UncoveredBuildFirstSeenAt, and the trial marker is kept,
        // so a deactivate→reactivate cycle cannot start a fresh trial.
        await _db.SaveChangesAsync(ct);
        // Kasa da temizlenir; aksi hâlde deaktive edilen lisans sonraki açılışta geri yüklenirdi.
        try { _vault.Clear(); } catch (Exception ex) { _log.LogWarning(ex, "Lisans kasası temizlenemedi"); }
        _log.LogInformation("License deactivated");
        _syslog.Warn(SystemLogCategory.App, "log.license_deactivated", holder); // C7
    }

    // ---------------------------------------------------------------------
    // P-16 — lisans DB-dışı kasa.
    // Her commit'ten sonra lisans satırı kasaya yazılır; açılışta DB'de geçerli
    // lisans yoksa kasadan geri yüklenir ve yeniden doğrulanır.
    // ---------------------------------------------------------------------

    /// <summary>Commit sonrası kasayı tazele.</summary>
    private void SnapshotToVault()
    {
        try
        {
            // Reads the committed row straight from the database file. Any failure is only logged,
            // so activation or trial start never fails because of the vault.
            var raw = PendingRestore.ReadLicenseRaw(_db.Database.GetDbConnection().DataSource);
            _vault.Save(raw, _fingerprint.GetAcceptableFingerprints());
        }
        catch (Exception ex) { _log.LogWarning(ex, "Lisans kasasına yazılamadı"); }
    }

    /// <summary>Yerel lisans geçerliyse kasayı tazele.</summary>
    public async Task EnsureVaultSnapshotAsync(CancellationToken ct = default)
    {
        // An invalid or absent license is never snapshotted, so it cannot overwrite a good vault
        // copy.
        if (await IsLocallyLicensedAsync(ct)) SnapshotToVault();
    }

    /// <summary>Startup: lisans yoksa kasadan geri yükle.</summary>
    public async Task<bool> RestoreFromVaultAsync(CancellationToken ct = default)
    {
        // A valid local license is never replaced from the vault.
        if (await IsLocallyLicensedAsync(ct)) return false; // yereldeki zaten geçerli
        var vault = _vault.Load(_fingerprint.GetAcceptableFingerprints());
        if (vault is null) return false;
        // Writes the row directly to the database file, bypassing EF. The tracker must be cleared
        // afterwards or EF would keep serving the row it read before.
        if (!PendingRestore.WriteLicenseRaw(_db.Database.GetDbConnection().DataSource, vault)) return false;
        _db.ChangeTracker.Clear(); // bu aşamada okunmuş bayat satır izlenmesin

        // Kasanın geri yazdığı lisans doğrulanmadan kabul edilmez.
        if (!await IsLocallyLicensedAsync(ct))
        {
            _log.LogInformation("Kasadaki lisans bu makine için geçerli değil — yok sayıldı.");
            _syslog.Warn(SystemLogCategory.App, "log.license_vault_rejected", null); // C7
            return false;
        }
        _log.LogInformation("Lisans DB-dışı kasadan geri yüklendi.");
        return true;
    }
}
