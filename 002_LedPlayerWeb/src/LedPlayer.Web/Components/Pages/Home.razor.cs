/*
 * Holds the state of the page component served at the site root and imports the Windows
 * GetSystemMetrics function from user32; the component also implements IDisposable.
 */
using System.Runtime.InteropServices;
using LedPlayer.Web.Components.Shared;
using Microsoft.AspNetCore.Components;

namespace LedPlayer.Web.Components.Pages;

[Route("/")]
public partial class Home : ComponentBase, IDisposable
{
    private int? targetId;
    private bool _regionRestored;
    private const int PreviewCabinets = 10;
    private bool? _previewOverride;
    private int _elapsedFreeze;

    private ConfirmDialog confirm = default!; private string takeoverMsg = "";
    private string? _flash;
    private string? playWarning;
    private bool _playWarningShown;

    private int? lockSavedId, lockSettingsId;
    private System.Threading.Timer? _matchRefreshTimer;
    private string? launchMsg;
    private bool _launching;

    /// <summary>
    /// Passing 80 to GetSystemMetrics returns the number of display monitors on the desktop.
    /// </summary>
    private const int SM_CMONITORS = 80;
    private bool singleMonitorWarning;
    private bool _confirmClose;

    private bool layoutEdit;
    private string? panelDragId;
    private string? panelDragOver;
    private const string UiKeyOrder = "dash.order";
    private const string UiKeySize = "dash.size";
    private const string UiKeyHidden = "dash.hidden";

    private bool _prevPlayerConnected = false;
    private int? lastPlayedId;

    /// <summary>
    /// This binds to a native user32 export, so calling it needs Windows, where that library can be
    /// loaded.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static extern int GetSystemMetrics(int nIndex);
}
