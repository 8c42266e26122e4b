using System.Text.Json.Serialization;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Signed license token body:
/// `{v, fp, tier, trial, holder, iat, exp, kid, vids, mp, m2, mods, mexp, app, ag}`.
/// Unknown keys are skipped instead of making the whole token `BadFormat`.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Skip)]
public sealed record LicenseTokenPayload(
    [property: JsonPropertyName("v")] int v,
    [property: JsonPropertyName("fp")] string fp,
    [property: JsonPropertyName("tier")] string tier,
    [property: JsonPropertyName("trial")] bool trial,
    [property: JsonPropertyName("holder")] string holder,
    [property: JsonPropertyName("iat")] long iat,
    [property: JsonPropertyName("exp")] long? exp,
    [property: JsonPropertyName("kid")] string kid,
    [property: JsonPropertyName("vids")] int? vids = null,
    [property: JsonPropertyName("mp")] double? mp = null,
    [property: JsonPropertyName("m2")] double? m2 = null,
    [property: JsonPropertyName("mods")] string? mods = null,
    [property: JsonPropertyName("mexp")] long? mexp = null,
    [property: JsonPropertyName("app")] string? app = null,
    [property: JsonPropertyName("ag")] int? ag = null);

/// <summary>Product codes (`app` claim). Absent = LedPlayMeter.</summary>
public static class LicenseApps
{
    public const string LedPlayMeter = "ldpm";
    public const string PlatformGrafik = "pg";
    public const string Opus1 = "op1";

    public static readonly string[] All = [LedPlayMeter, PlatformGrafik, Opus1];

    /// <summary>Normalizes a raw `app` claim (absent/unknown → LedPlayMeter).</summary>
    public static string Normalize(string? raw)
    {
        // Trimmed and lowercased, so " PG " matches pg. Null, empty or any code not in All counts
        // as LedPlayMeter.
        var a = (raw ?? "").Trim().ToLowerInvariant();
        return All.Contains(a) ? a : LedPlayMeter;
    }

    public static bool Is(string? tokenApp, string product) =>
        string.Equals(Normalize(tokenApp), product, StringComparison.Ordinal);
}

/// <summary>
/// Add-on module codes (`mods` claim), lowercase on the wire.
/// </summary>
public static class LicenseModules
{
    public const string Obs = "obs";
    public const string Html = "html";
    public const string Fleet = "fleet";
    public const string Mos = "mos";
    public const string Mom = "mom";

    /// <summary>Full module portfolio.</summary>
    public static readonly string[] All = [Obs, Html, Fleet, Mos, Mom];

    /// <summary>An ABSENT `mods` claim covers everything; listed codes cover only
    /// themselves (case-insensitive).</summary>
    public static bool Covers(string? mods, string code) =>
        mods is null || mods.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Contains(code, StringComparer.OrdinalIgnoreCase);

    /// <summary>Issuer-side normalizer:
    /// lowercased/deduped/portfolio-ordered; an empty, all-unknown OR FULL-PORTFOLIO selection
    /// collapses to null.</summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // "Obs, HTML ,zz" becomes the set {obs, html, zz}. Duplicates and empty entries collapse
        // here.
        var want = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.ToLowerInvariant()).ToHashSet();
        // Unknown codes drop out and the output follows portfolio order: "mom,obs,zz" gives
        // ["obs","mom"].
        var sel = All.Where(want.Contains).ToArray();
        // Null, never "", is returned for no selection. Covers treats null as all modules but ""
        // as none. The full portfolio also becomes null since it means the same.
        return sel.Length == 0 || sel.Length == All.Length ? null : string.Join(',', sel);
    }
}

/// <summary>
/// Opus1 module codes, lowercase on the wire. An absent claim covers every module.
/// </summary>
public static class Opus1Modules
{
    public const string Ajans = "ajans";
    public const string Rapor = "rapor";
    public const string Nrcs = "nrcs";

    public static readonly string[] All = [Ajans, Rapor, Nrcs];

    /// <summary>
    /// Same parsing as LicenseModules, checked against Opus1 codes. A null claim covers every Opus1
    /// module.
    /// </summary>
    public static bool Covers(string? mods, string code) => LicenseModules.Covers(mods, code);

    /// <summary>Issuer-side normalizer — same shape as <see cref="LicenseModules.Normalize"/>
    /// (every module selected = no claim).</summary>
    public static string? Normalize(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var want = raw.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(s => s.ToLowerInvariant()).ToHashSet();
        // "nrcs,ajans" gives "ajans,nrcs". All three codes give null.
        var sel = All.Where(want.Contains).ToArray();
        return sel.Length == 0 || sel.Length == All.Length ? null : string.Join(',', sel);
    }
}
