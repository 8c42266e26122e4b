namespace LedPlayer.Infrastructure.Services;

/// <summary>Settings of the "Html" section used by <see cref="HtmlRenderService"/>.</summary>
public class HtmlRenderOptions
{
    public string? BrowserPath { get; set; }
    public int TimeoutSeconds { get; set; } = 30;
    /// <summary>
    /// In milliseconds, unlike TimeoutSeconds, which is in whole seconds.
    /// </summary>
    public int VirtualTimeBudgetMs { get; set; } = 2000;
}
