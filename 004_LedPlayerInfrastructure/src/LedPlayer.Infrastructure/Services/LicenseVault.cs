using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Machine-bound local license vault in the shared AppData locations. A row is
/// bound to ITS OWN machine fingerprint — a copied file simply yields no token
/// (Load's fp-row match is the binding).
/// Format per line: <c>fp|base64(json-ELEMENT-map)|hex(HMAC-SHA256(fp|base64))</c>.
/// </summary>
public sealed class LicenseVault : ILicenseVault
{
    private const string Seed = "vault-hmac-seed-placeholder";
    private const string FileName = ".lplic";

    /// <summary>Absolute AppData `.lplic` locations (CommonAppData → LocalAppData →
    /// RoamingAppData). Absence/blocked probes are skipped, never thrown.</summary>
    private static IEnumerable<string> Paths()
    {
        // Load returns the first matching row in this order, so CommonAppData wins over the
        // per-user folders. Save writes every location.
        Environment.SpecialFolder[] featured = [Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolder.ApplicationData];
        foreach (var sf in featured)
        {
            string dir;
            // A folder that cannot be resolved, or resolves to empty, is skipped rather than
            // thrown.
            try { dir = Environment.GetFolderPath(sf); } catch { continue; }
            if (!string.IsNullOrEmpty(dir)) yield return Path.Combine(dir, "LedPlayer", FileName);
        }
    }

    public void Save(Dictionary<string, JsonElement> row, IReadOnlyCollection<string> fingerprints)
    {
        // An empty or null row deletes every copy instead of writing an empty map.
        if (row is null || row.Count == 0) { Clear(); return; }
        var json = JsonSerializer.Serialize(row);
        var bodyB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
        var lines = new List<string>();
        // One row per fingerprint, each under its OWN fingerprint.
        foreach (var fp in Normalize(fingerprints))
            lines.Add($"{fp}|{bodyB64}|{Sign(fp, bodyB64)}");
        // With no usable fingerprint nothing is written and existing files stay as they are.
        if (lines.Count == 0) return;
        var txt = string.Join("\n", lines);
        foreach (var p in Paths())
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(p)!);
                // Each location is overwritten whole. A failure in one does not stop the others.
                File.WriteAllText(p, txt);
            }
            catch { /* best-effort */ }
        }
    }

    public Dictionary<string, JsonElement>? Load(IReadOnlyCollection<string> fingerprints)
    {
        // Fingerprints are trimmed and uppercased here and in Save, so file rows match regardless
        // of case.
        var haveFp = Normalize(fingerprints).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (haveFp.Count == 0) return null;
        foreach (var p in Paths())
        {
            try
            {
                if (!File.Exists(p)) continue;
                foreach (var line in File.ReadAllLines(p))
                {
                    var parts = line.Split('|');
                    // Standard base64 has no '|', so a well-formed line splits into exactly three
                    // fields.
                    if (parts.Length != 3) continue;
                    var fp = parts[0].Trim();
                    var bodyB64 = parts[1].Trim();
                    var sig = parts[2].Trim();
                    // Row must match one of THIS machine's fingerprints AND
                    // a valid HMAC — a copied file still yields no token.
                    if (!haveFp.Contains(fp)) continue;
                    // Sign emits lowercase hex and this byte comparison is case-sensitive, so an
                    // uppercase-hex signature fails.
                    if (!CryptographicOperations.FixedTimeEquals(
                            Encoding.ASCII.GetBytes(Sign(fp, bodyB64)), Encoding.ASCII.GetBytes(sig)))
                        continue;
                    // A base64 or JSON failure here abandons the rest of this file and moves to
                    // the next location.
                    var json = Encoding.UTF8.GetString(Convert.FromBase64String(bodyB64));
                    if (JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(json) is { Count: > 0 } row)
                        return row;
                }
            }
            catch { /* unreadable/locked — try the next location */ }
        }
        return null;
    }

    public void Clear()
    {
        foreach (var p in Paths())
        {
            try { if (File.Exists(p)) File.Delete(p); } catch { }
        }
    }

    private static IEnumerable<string> Normalize(IReadOnlyCollection<string> fingerprints)
        => fingerprints
            .Where(f => !string.IsNullOrWhiteSpace(f))
            .Select(f => f.Trim().ToUpperInvariant())
            .Distinct();

    private static string Sign(string fingerprint, string payload)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Seed));
        // The MAC covers fp + "|" + body, so editing either field of a line invalidates it.
        return Convert.ToHexString(hmac.ComputeHash(Encoding.UTF8.GetBytes(fingerprint + "|" + payload)))
            .ToLowerInvariant();
    }
}
