using Microsoft.JSInterop;

namespace LedPlayer.Web.Services;

/// <summary>After a content sync, tells an open scene sort view in the browser to re-read its rows.</summary>
public static class SortOpenManager
{
    public static async Task RefreshIfSceneOpen(IJSRuntime js)
    {
        try { await js.InvokeVoidAsync("eval", "document.dispatchEvent(new Event('lp:content-synced'))"); }
        catch (JSException) { }
        catch (JSDisconnectedException) { }
        catch (InvalidOperationException) { }
    }
}
