namespace LedPlayer.Web.Services;

/// <summary>Interface language of the panel (implemented by <see cref="Localization"/>).</summary>
public interface ILocalization
{
    string CurrentCulture { get; }
    bool IsRtl { get; }
    IReadOnlyList<(string, string, string)> AvailableCultures { get; }
    event Action? CultureChanged;
    void SetCulture(string code);
    string T(string key);
}
