using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Collects a versioned, multi-source machine-identity bundle.
///
/// <para>Each source is hashed and <b>namespaced by source</b> (a MAC can
/// never masquerade as the SMBIOS UUID) and carries a strength class, so a
/// weak-only machine is never sealed. The components are listed
/// strongest-first, followed by the legacy v1 (MAC + MachineName +
/// OSVersion.Platform + COMPUTERNAME) fingerprint so existing seals keep
/// matching. <see cref="RecomputeComponents"/> re-derives the components
/// without the cache.</para>
///
/// <para>SMBIOS is read via <c>GetSystemFirmwareTable('RSMB')</c> and the
/// MachineGuid via the registry, both only on Windows. Source collection is
/// best-effort and never throws; on other platforms only the MAC and the v1
/// fingerprint are produced.</para>
/// </summary>
public class MachineFingerprintService : IMachineFingerprintService
{
    /// <summary>SMBIOS placeholder values that the firmware returns when the
    /// vendor never populated a field. Treat every one of these as "no real
    /// serial" so a factory-blank board never contributes a constant
    /// <c>hash("OEM")</c> that collides every bare box into one fingerprint.</summary>
    private static readonly HashSet<string> Junk = new(StringComparer.OrdinalIgnoreCase)
    {
        "0", "00", "000", "0000", "1", "NONE", "N/A", "NA", "NULL", "NIL",
        "INVALID", "DEFAULT STRING", "TO BE FILLED BY O.E.M.", "TO BE FILLED BY OEM",
        "OEM", "SYSTEM SERIAL NUMBER", "BASE BOARD SERIAL NUMBER",
        "CHASSIS SERIAL NUMBER", "NOT SPECIFIED", "NOT APPLICABLE",
        "NOT AVAILABLE", "UNKNOWN", "EMPTY", "SERIAL NUMBER", "SERNUM",
        "XXXXXXXX", "123456789", "0123456789",
        "00000000-0000-0000-0000-000000000000",
        "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"
    };

    /// <summary>
    /// Guards the first build only; later reads of the cache take the lock-free path.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Built once per instance and reused. RecomputeComponents never writes here.
    /// </summary>
    private IReadOnlyList<MachineIdComponent>? _components;
    /// <summary>
    /// Distinct fingerprints of the cached components, case-insensitive. Set together with
    /// _components.
    /// </summary>
    private IReadOnlyList<string>? _acceptable;

    /// <summary>
    /// The single best component to seal an ownership token against: the
    /// first non-weak component in the strongest-first list. On Windows that
    /// is normally the SMBIOS system UUID (<c>uuid</c>).
    ///
    /// <para>Null when only weak sources (MAC, v1) are available; such a
    /// machine must not be sealed.</para>
    /// </summary>
    public MachineIdComponent? SealComponent
    {
        // Build order is uuid, board, sys, chas, mguid, mac, v1. So a Windows host with no usable
        // SMBIOS serial seals on mguid, and a host with neither gets null.
        get
        {
            // Walk the ordered component chain (strongest-first) and pick the
            // first non-weak source, or null if none.
            return Components()
                .FirstOrDefault(c => !MachineIdSource.IsWeak(c.Source));
        }
    }

    /// <summary>True iff this machine has at least one hardware-strength
    /// identity (an SMBIOS source).</summary>
    public bool HasHardwareIdentity
    {
        // Only uuid, board, sys and chas count. mguid (Install) does not.
        get { return Components().Any(c => MachineIdSource.StrengthOf(c.Source) == MachineIdStrength.Hardware); }
    }

    /// <summary>
    /// The strongest sealable machine id: the fingerprint of
    /// <see cref="SealComponent"/>, or of the first component when no
    /// non-weak source exists.
    /// </summary>
    public string GetFingerprint()
    {
        // The Components()[0] fallback only fires on a host with no non-weak
        // identity at all.
        return (SealComponent ?? Components()[0]).Fingerprint;
    }

    /// <summary>
    /// Every distinct fingerprint of this machine's components, including the
    /// legacy v1 value.
    /// </summary>
    public IReadOnlyList<string> GetAcceptableFingerprints()
    {
        // Called for its side effect: the first call fills _acceptable under the lock.
        Components();
        return _acceptable!;
    }

    /// <inheritdoc />
    public IReadOnlyList<MachineIdComponent> GetComponents()
    {
        return Components();
    }

    /// <inheritdoc />
    public IReadOnlyList<MachineIdComponent> RecomputeComponents()
    {
        // Reads every source again on each call. The cached list and _acceptable stay as they
        // were.
        return Build();
    }

    private IReadOnlyList<MachineIdComponent> Components()
    {
        // Fast path without the lock. Safe to read because _components is only ever assigned once,
        // as a complete list.
        if (_components != null) return _components;
        lock (_gate)
        {
            // Checked again inside the lock, so two first callers don't both run Build.
            if (_components == null)
            {
                var built = Build();
                // Must be assigned before _components. A caller that sees _components on the fast
                // path then finds _acceptable already set.
                _acceptable = built.Select(c => c.Fingerprint).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                _components = built;
            }
        }
        return _components;
    }

    /// <summary>Assembles every available source: on Windows the SMBIOS
    /// sources and the MachineGuid, then the MAC, then the legacy v1
    /// fingerprint, which is always present.</summary>
    private static List<MachineIdComponent> Build()
    {
        // Never empty on return, because v1 is added unconditionally. GetFingerprint relies on
        // this for its [0] fallback.
        var list = new List<MachineIdComponent>();
        if (OperatingSystem.IsWindows())
        {
            // SMBIOS system UUID first, then the board/system/chassis serial
            // combos, then the MachineGuid install id.
            var smb = Smbios.Read();
            // Junk or repeated readings are dropped inside Add, so any of these entries can be
            // missing.
            Add("uuid", smb.Uuid, ref list);
            Add("board", smb.Board, ref list);
            Add("sys", smb.System, ref list);
            Add("chas", smb.Chassis, ref list);
            Add("mguid", WindowsRegistry.MachineGuid(), ref list);
        }

        // MAC — a weak, namespaced source after the Windows-only block.
        Add("mac", PrimaryMac(), ref list);

        // The legacy v1 value, always included so stored seals keep matching.
        // Weak strength, so it is never chosen as the seal.
        list.Add(new MachineIdComponent("v1", LegacyFingerprint()));
        // Weak sources come last, so "first non-weak" is also "strongest available".
        return list;
    }

    /// <summary>The legacy single fingerprint, computed from the same inputs
    /// in the same order as before so existing activations and signed tokens
    /// stay valid.</summary>
    private static string LegacyFingerprint()
    {
        // The input order is MAC, MachineName, OSVersion.Platform, then
        // COMPUTERNAME. Keep the order identical.
        var parts = new List<string>();
        // A MAC failure must not stop the legacy value being produced. Without a MAC, the hash
        // covers only the remaining three parts.
        try
        {
            var primaryMac = PrimaryMac();
            if (!string.IsNullOrEmpty(primaryMac)) parts.Add($"mac:{primaryMac}");
        }
        catch { /* ignore — no usable NIC */ }
        // Changing any prefix, separator or the order of these parts changes every v1 hash and
        // breaks existing seals.
        parts.Add($"name:{Environment.MachineName}");
        parts.Add($"os:{Environment.OSVersion.Platform}");
        // When COMPUTERNAME is unset, the literal "anon" is hashed in its place, so the v1 value
        // stays reproducible on that host.
        var cn = Environment.GetEnvironmentVariable("COMPUTERNAME") ?? "anon";
        parts.Add($"cn:{cn}");
        if (parts.Count == 0) parts.Add("unknown");

        // Example input: "mac:001122334455|name:HOST|os:Win32NT|cn:HOST".
        return Hash(string.Join("|", parts));
    }

    /// <summary>Lowest physical MAC of an Ethernet or Wi-Fi adapter that is
    /// not virtual (stable order — so a multi-NIC box keeps the same MAC
    /// across reboots).</summary>
    private static string? PrimaryMac()
    {
        try
        {
            // Any exception here means "no MAC" (null). Add then treats null as junk and skips the
            // source.
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(ni => ni.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                             ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
                             ni.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet)
                .Where(ni => !ni.Description.Contains("virtual", StringComparison.OrdinalIgnoreCase) &&
                             !ni.Description.Contains("vmware", StringComparison.OrdinalIgnoreCase) &&
                             !ni.Description.Contains("hyper-v", StringComparison.OrdinalIgnoreCase))
                .Select(ni => ni.GetPhysicalAddress().ToString())
                .Where(s => !string.IsNullOrEmpty(s) && s != "000000000000")
                .OrderBy(s => s, StringComparer.Ordinal)
                .FirstOrDefault();
        }
        catch { return null; }
    }

    private static string Hash(string s)
    {
        // SHA-256 gives 64 hex characters. Only the first 32 are kept (128 bits), which is the
        // length MachineIdBundle.IsFp requires.
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(s));
        return Convert.ToHexString(bytes)[..32].ToUpperInvariant();
    }

    private static void Add(string source, string? value, ref List<MachineIdComponent> list)
    {
        // Null, blank, short, listed placeholder and single-repeated-character values never become
        // components.
        if (IsJunk(value)) return;
        // Fold the source name into the fingerprint input so equal raw values
        // from different sources produce different fingerprints.
        var fp = Hash(source + ":" + value!.Trim().ToUpperInvariant());
        // Skip exact-duplicate fingerprints across sources.
        if (list.All(c => c.Fingerprint != fp)) list.Add(new MachineIdComponent(source, fp));
    }

    /// <summary>
    /// Applied to the raw reading before hashing. Once a value is hashed, a placeholder can no
    /// longer be recognised.
    /// </summary>
    private static bool IsJunk(string? value)
    {
        var v = value?.Trim();
        // Anything under three characters is too short to identify a machine.
        if (string.IsNullOrEmpty(v) || v.Length < 3) return true;
        if (Junk.Contains(v)) return true;
        // Strings of a single repeated character ("AAAAAAAA", "00000000",
        // "11111111") carry no identity even if not pinned in the junk list.
        return v.All(c => c == v[0]);
    }

    // ---------------------------------------------------------------------
    // Windows SMBIOS reader.
    // ---------------------------------------------------------------------

    /// <summary>
    /// Reads the raw SMBIOS table via <c>GetSystemFirmwareTable</c> and pulls
    /// out the System UUID (type 1) plus the board/system/chassis serials
    /// (types 2/1/3). Only called on Windows. A missing table or any failure
    /// returns all nulls.
    /// </summary>
    private static class Smbios
    {
        /// <summary>
        /// The four ASCII bytes of 'RSMB' read as a big-endian uint, which is the provider id the
        /// API expects.
        /// </summary>
        private const uint RawSmbiosProvider = 0x52534D42; // 'RSMB'
        private const int RawHeaderLength = 8;

        [DllImport("kernel32.dll", EntryPoint = "GetSystemFirmwareTable", SetLastError = true)]
        private static extern uint GetSystemFirmwareTable(uint provider, uint tableId,
            byte[]? buffer, uint bufferSize);

        internal readonly record struct Result(
            string? Uuid, string? Board, string? System, string? Chassis);

        internal static Result Read()
        {
            try
            {
                // The first call, with a null buffer, only returns the size needed. Zero means no
                // table or a failure.
                var needed = GetSystemFirmwareTable(RawSmbiosProvider, 0, null, 0);
                if (needed == 0) return default;
                var raw = new byte[needed];
                // A size mismatch, for example if the table changed between the two calls, is
                // treated as no data.
                if (GetSystemFirmwareTable(RawSmbiosProvider, 0, raw, needed) != needed) return default;
                return Parse(raw);
            }
            catch { return default; }
        }

        /// <summary>Walks consecutive SMBIOS structures; raw SMBIOS firmware
        /// tables prepend an 8-byte header (with the table length at offset
        /// 4), so structures start at offset 8.</summary>
        private static Result Parse(byte[] raw)
        {
            // Raw.Length must exceed the 8-byte header, or there are no structures to walk.
            if (raw.Length <= RawHeaderLength) return default;
            var length = BitConverter.ToInt32(raw, 4);
            // The declared table length is clamped to the buffer, so an overlong length can't read
            // past the array. A non-positive length falls back to the buffer size.
            var end = length > 0 ? Math.Min(raw.Length, RawHeaderLength + length) : raw.Length;

            string? uuid = null, board = null, system = null, chassis = null;
            var offset = RawHeaderLength;
            // Each structure header needs 4 bytes: type, length and a 2-byte handle.
            while (offset + 4 <= end)
            {
                var type = raw[offset];
                var formattedLength = raw[offset + 1];
                // A formatted length under 4, or one running past the end, means the data is
                // corrupt. Stopping also keeps the walk from looping forever.
                if (formattedLength < 4 || offset + formattedLength > end) break; // corrupt — stop, don't loop forever

                // Strings follow the formatted area. next points to the start of the following
                // structure.
                var strings = ReadStrings(raw, offset + formattedLength, end, out var next);

                // The UUID sits at structure bytes 8–23. The 0x19 minimum keeps those bytes inside
                // the formatted area.
                if (type == 1 && formattedLength >= 0x19) // System Information
                {
                    // Only the first occurrence of each structure type is used.
                    if (uuid == null) uuid = FormatUuid(raw, offset + 8);
                    if (system == null) system = Combine(StringAt(raw, offset, formattedLength, 0x04, strings), StringAt(raw, offset, formattedLength, 0x05, strings), StringAt(raw, offset, formattedLength, 0x07, strings));
                }
                else if (type == 3 && chassis == null) // Chassis Information
                {
                    // Chassis has no product string, so that slot is passed as null.
                    chassis = Combine(StringAt(raw, offset, formattedLength, 0x04, strings), null, StringAt(raw, offset, formattedLength, 0x07, strings));
                }
                else if (type == 2 && board == null) // Base-board Information
                {
                    var serial = StringAt(raw, offset, formattedLength, 0x07, strings);
                    if (!IsJunk(serial))
                    {
                        var maker = StringAt(raw, offset, formattedLength, 0x04, strings) ?? "";
                        var product = StringAt(raw, offset, formattedLength, 0x05, strings) ?? "";
                        board = $"{maker}|{product}|{serial!.Trim()}";
                    }
                }

                // next <= offset would mean no progress was made, so the walk stops instead of
                // spinning.
                if (type == 127 || next <= offset) break; // 127 = End-of-Table
                offset = next;
            }
            return new Result(uuid, board, system, chassis);
        }

        private static string? Combine(string? maker, string? product, string? serial)
            => !IsJunk(serial) ? $"{maker ?? ""}|{product ?? ""}|{serial!.Trim()}" : null;

        private static string? StringAt(byte[] raw, int structStart, int structLength, int offset, List<string> strings)
        {
            // Fields beyond the formatted length don't exist in older SMBIOS versions, so they
            // read as absent.
            if (offset >= structLength) return null;
            // String references are 1-based. 0, or an index past the parsed strings, means no
            // string.
            var idx = raw[structStart + offset];
            return idx >= 1 && idx <= strings.Count ? strings[idx - 1] : null;
        }

        /// <summary>Reads the NUL-terminated string section following a
        /// structure's formatted area. The section ends with an empty string
        /// (a second NUL); a structure without strings has a double NUL.</summary>
        private static List<string> ReadStrings(byte[] raw, int start, int end, out int next)
        {
            var result = new List<string>();
            var p = start;
            // A structure with no strings still ends in two NULs, and both must be skipped.
            if (p + 1 < end && raw[p] == 0 && raw[p + 1] == 0) { next = p + 2; return result; }
            while (p < end)
            {
                var s = p;
                while (p < end && raw[p] != 0) p++;
                // An empty string marks the end of the section, and its NUL is consumed. If the
                // data is truncated without one, the walk stops at end.
                if (p == s) { p++; break; } // the section's terminating NUL
                result.Add(Encoding.ASCII.GetString(raw, s, p - s));
                p++; // skip the string's own NUL
            }
            // Always past the terminator, or equal to end.
            next = p;
            return result;
        }

        private static string? FormatUuid(byte[] b, int o)
        {
            // All-zero and all-FF UUIDs mean the UUID is not set, so they are dropped rather than
            // hashed.
            if (o + 16 > b.Length) return null;
            var allZero = true; var allOnes = true;
            for (var i = 0; i < 16; i++)
            {
                if (b[o + i] != 0x00) allZero = false;
                if (b[o + i] != 0xFF) allOnes = false;
            }
            if (allZero || allOnes) return null;
            // The first three fields (u32/u16/u16) are little-endian on the
            // wire; the rest are big-endian.
            var hex = Convert.ToHexString(new[]
            {
                b[o + 3], b[o + 2], b[o + 1], b[o], b[o + 5], b[o + 4], b[o + 7], b[o + 6],
                b[o + 8], b[o + 9], b[o + 10], b[o + 11], b[o + 12], b[o + 13], b[o + 14], b[o + 15]
            });
            // Example: bytes 00 11 22 33 44 55 66 77 88… format as 33221100-5544-7766-8899-….
            return $"{hex[..8]}-{hex[8..12]}-{hex[12..16]}-{hex[16..20]}-{hex[20..]}";
        }
    }

    /// <summary>
    /// Reads the MachineGuid from <c>HKLM\SOFTWARE\Microsoft\Cryptography</c>
    /// (64-bit view). Only called on Windows.
    /// </summary>
    private static class WindowsRegistry
    {
        [DllImport("advapi32.dll", EntryPoint = "RegGetValueW", CharSet = CharSet.Unicode)]
        private static extern int RegGetValue(nint hkey, string subKey,
            string? valueName, uint flags, nint type, System.Text.StringBuilder? data, ref uint dataSizeBytes);

        /// <summary>
        /// Cast through int so the value sign-extends to the predefined HKEY_LOCAL_MACHINE handle
        /// on 64-bit.
        /// </summary>
        private static readonly nint HkeyLocalMachine = unchecked((nint)(int)0x80000002);
        private const uint RrfRtRegSz = 0x00000002;
        /// <summary>
        /// Forces the 64-bit registry view, so a 32-bit process is not redirected to WOW6432Node.
        /// </summary>
        private const uint RrfSubkeyWow6464Key = 0x00010000;

        internal static string? MachineGuid()
        {
            try
            {
                // The first call passes no buffer and only learns the size in bytes, including the
                // terminator.
                uint size = 0;
                const string subKey = @"SOFTWARE\Microsoft\Cryptography";
                const string valueName = "MachineGuid";
                if (RegGetValue(HkeyLocalMachine, subKey, valueName,
                        RrfRtRegSz | RrfSubkeyWow6464Key, nint.Zero, null, ref size) != 0 || size == 0)
                    return null;
                // The size is in bytes of UTF-16, so halve it for characters. Example: 74 bytes
                // gives 37 chars, plus 1 spare.
                var sb = new System.Text.StringBuilder((int)(size / 2) + 1);
                return RegGetValue(HkeyLocalMachine, subKey, valueName,
                    RrfRtRegSz | RrfSubkeyWow6464Key, nint.Zero, sb, ref size) == 0
                    ? sb.ToString()
                    : null;
            }
            catch { return null; }
        }
    }
}
