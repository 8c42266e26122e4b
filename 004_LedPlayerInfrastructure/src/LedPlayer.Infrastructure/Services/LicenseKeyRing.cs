using System.Security.Cryptography;

namespace LedPlayer.Infrastructure.Services;

/// <summary>
/// Lisans imzalarını doğrulamak için yerleşik, <b>yalnızca açık</b> ortak (public) anahtarlar,
/// anahtar kimliğine (kid) göre. İmzalayan (özel) anahtar oynatıcıda bulunmaz.
/// </summary>
public sealed class LicenseKeyRing : IDisposable
{
    /// <summary>Anahtar kimliği → SubjectPublicKeyInfo (Base64, P-256).</summary>
    private static readonly IReadOnlyDictionary<string, string> Spki = new Dictionary<string, string>
    {
        ["k1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE7ObpAP/mohdtrkUdJJckobOaA7DnUWdfI0HtsA+aT0XLPsNoA9cCd6e33CtH8WzGZOsbXupyi/qRgeSzheYSNQ=="
    };

    /// <summary>
    /// The ring owns these ECDsa instances and disposes them in Dispose.
    /// </summary>
    private readonly Dictionary<string, ECDsa> _keys = new();

    public LicenseKeyRing()
    {
        // A malformed Base64 or SPKI entry throws here, so the whole ring fails to construct.
        foreach (var (kid, b64) in Spki)
        {
            var e = ECDsa.Create();
            e.ImportSubjectPublicKeyInfo(Convert.FromBase64String(b64), out _);
            _keys[kid] = e;
        }
    }

    /// <summary>
    /// Returns the live instances. Callers must not dispose them, and after Dispose the dictionary
    /// is empty.
    /// </summary>
    public IReadOnlyDictionary<string, ECDsa> Keys => _keys;

    public void Dispose()
    {
        foreach (var e in _keys.Values) e.Dispose();
        _keys.Clear();
    }
}
