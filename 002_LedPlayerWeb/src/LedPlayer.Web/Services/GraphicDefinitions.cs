using LedPlayer.Infrastructure.Services;

namespace LedPlayer.Web.Services;

/// <summary>Bir şablonun URL parametresi (anahtar + varsayılan değer).</summary>
public sealed record GraphicParam(string Key, string Default);

/// <summary>
/// Grafik şablonu kaydı: anahtar, HTML dosyası, oyuncu kullanımı, tekrar ve parametreler.
/// </summary>
public sealed record GraphicTemplate(string Key, string File, bool UsesPlayer, bool Repeats,
                                     IReadOnlyList<GraphicParam> Params);
