/*
 * Renders a button that, after a confirmation dialog, runs the demo restore in DemoContentService
 * and shows its progress and outcome. Progress reports from the service overwrite the private
 * progress fields and queue a re-render, so the bar follows the download and then switches to the
 * restore phase. On success the component writes a sessionStorage flag. The next first render of
 * any instance reads that flag, clears it and shows a completion note, so the result still appears
 * if the node restarts and the circuit drops. Dispose cancels a run that is still in flight.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using LedPlayer.Web.Services;

namespace LedPlayer.Web.Components.Shared;

/// <summary>
/// Shared "load the demo media + playlists" action with a confirmation.
/// </summary>
public class DemoLoader : ComponentBase, IDisposable
{
    /// <summary>
    /// Filled by the reference capture at the end of BuildRenderTree, so it is set only after the
    /// first render; LoadDemo runs from a click and can rely on it.
    /// </summary>
    private ConfirmDialog confirm = null!;
    private bool loading;
    private string? message;
    private bool error;
    /// <summary>
    /// Set once in OnInitialized; the offline-available note shows only while idle and before any
    /// result message.
    /// </summary>
    private bool bundled;

    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private DemoContentService Demo { get; set; } = null!;
    [Inject] private ILocalization L { get; set; } = null!;
    [Inject] private ILogger<DemoLoader> Logger { get; set; } = null!;

    [Parameter] public string? Label { get; set; }
    [Parameter] public EventCallback OnLoaded { get; set; }
    [Parameter] public string ButtonClass { get; set; } = "lp-btn lp-btn-secondary";
    [Parameter] public string OkClass { get; set; } = "alert alert-success py-2";
    [Parameter] public string ErrorClass { get; set; } = "alert alert-danger py-2";
    [Parameter] public bool ShowBackupHint { get; set; } = true;

    // ── Progress UI (bound from the service's Progress<DemoProgress> callback) ──
    private DemoContentService.DemoPhase _phase = DemoContentService.DemoPhase.Downloading;
    private int _pct = -1;             // download %, -1 = unknown → indeterminate
    private long _received;
    private long? _total;
    /// <summary>
    /// Exists only while LoadDemo runs: it is created after confirmation and disposed and nulled in
    /// its finally block, so Dispose has something to cancel only mid-run.
    /// </summary>
    private CancellationTokenSource? _cts;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", ButtonClass);
        builder.AddAttribute(2, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, LoadDemo));
        // Disabling during a run keeps a second click from starting a concurrent restore.
        builder.AddAttribute(3, "disabled", loading || Demo.RestoreBlockedBySlaveMode);
        builder.AddAttribute(4, "title", Demo.RestoreBlockedBySlaveMode ? L.T("backup.restore_slave_locked") : null);
        // An empty or null Label falls back to the localized default text.
        builder.AddContent(5, loading ? L.T("demo.loading") : string.IsNullOrEmpty(Label) ? L.T("demo.load_btn") : Label);
        builder.CloseElement();

        if (Demo.RestoreBlockedBySlaveMode)
        {
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "small");
            builder.AddAttribute(8, "style", "margin-top:.4rem;opacity:.85");
            builder.AddContent(9, L.T("backup.restore_slave_locked"));
            builder.CloseElement();
        }

        if (bundled && !loading && message is null)
        {
            builder.OpenElement(10, "div");
            builder.AddAttribute(11, "class", "small");
            builder.AddAttribute(12, "style", "margin-top:.4rem;opacity:.85");
            builder.AddMarkupContent(13, "✓ ");
            builder.AddContent(14, L.T("demo.offline_available"));
            builder.CloseElement();
        }

        if (loading)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "alert alert-info py-2");
            builder.AddAttribute(17, "style", "margin-top:.6rem");
            // A determinate bar needs both the Downloading phase and a known percent; any other
            // case takes the indeterminate branch below.
            if (_phase == DemoContentService.DemoPhase.Downloading && _pct >= 0)
            {
                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "style", "display:flex;justify-content:space-between;gap:.5rem;font-size:.82rem;margin-bottom:.3rem");
                builder.OpenElement(20, "span");
                builder.AddContent(21, L.T("demo.downloading"));
                builder.CloseElement();
                builder.AddMarkupContent(22, "\n                ");
                builder.OpenElement(23, "span");
                builder.AddAttribute(24, "class", "font-monospace");
                builder.AddContent(25, _pct);
                builder.AddContent(26, "%");
                // The MB suffix appears only when the total is known; e.g. 5,242,880 of 20,971,520
                // bytes gives " · 5.0/20.0 MB".
                builder.AddContent(27, _total is long total ? $" · {Mb(_received)}/{Mb(total)} MB" : "");
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(28, "\n            ");
                builder.OpenElement(29, "div");
                builder.AddAttribute(30, "style", "height:6px;border-radius:9999px;background:rgb(var(--surface-container-highest));overflow:hidden");
                builder.OpenElement(31, "div");
                // _pct is used directly as the CSS width, so 42 gives "width:42%".
                builder.AddAttribute(32, "style", "height:100%;border-radius:9999px;background:rgb(var(--primary));width:" + _pct + "%;transition:width .2s");
                builder.CloseElement();
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(33, "div");
                builder.AddAttribute(34, "style", "font-size:.82rem;margin-bottom:.35rem");
                // Reached for the Restoring phase or for a download of unknown size; only
                // Restoring changes the label.
                builder.AddContent(35, _phase == DemoContentService.DemoPhase.Restoring ? L.T("demo.restoring") : L.T("demo.downloading"));
                builder.CloseElement();
                builder.AddMarkupContent(36, "\n            <div class=\"lp-indet\"></div>");
            }
            builder.OpenElement(37, "div");
            builder.AddAttribute(38, "class", "small");
            builder.AddAttribute(39, "style", "margin-top:.45rem;opacity:.8");
            builder.AddContent(40, ShowBackupHint ? L.T("demo.busy_note") : L.T("demo.busy_note_backup"));
            builder.CloseElement();
            builder.CloseElement();
        }

        // doneMessage comes from the sessionStorage flag and is independent of message, so both
        // can be shown in the same render.
        if (doneMessage is not null)
        {
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", OkClass);
            builder.AddAttribute(43, "style", "margin-top:.6rem");
            builder.AddContent(44, doneMessage);
            builder.CloseElement();
        }

        if (message is not null)
        {
            builder.OpenElement(45, "div");
            builder.AddAttribute(46, "class", error ? ErrorClass : OkClass);
            builder.AddAttribute(47, "style", "margin-top:.6rem");
            builder.AddContent(48, message);
            // The restart warning is added only to success messages.
            if (!error)
            {
                builder.OpenElement(49, "div");
                builder.AddAttribute(50, "class", "small");
                builder.AddAttribute(51, "style", "margin-top:.25rem;opacity:.85");
                builder.AddContent(52, L.T("demo.restart_warn"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        builder.OpenComponent<ConfirmDialog>(53);
        // Capturing the dialog instance here is what makes confirm usable in LoadDemo.
        builder.AddComponentReferenceCapture(54, value => confirm = (ConfirmDialog)value);
        builder.CloseComponent();
    }

    protected override void OnInitialized() => bundled = Demo.HasBundled();

    /// <summary>
    /// The restore may restart the node → the circuit can close before the user sees the outcome.
    /// Confirm it on the next first render after the page is back.
    /// </summary>
    private const string DemoDoneKey = "lp-demo-done";
    private string? doneMessage;
    /// <summary>
    /// Only the first render reads the flag, so the note is checked once per component instance.
    /// The key is removed before the note is shown, so a later reload does not show it again.
    /// StateHasChanged is needed because setting a field in OnAfterRenderAsync does not trigger a
    /// render by itself.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender) return;
        try
        {
            var flag = await JS.InvokeAsync<string?>("sessionStorage.getItem", DemoDoneKey);
            if (string.IsNullOrEmpty(flag)) return;
            await JS.InvokeVoidAsync("sessionStorage.removeItem", DemoDoneKey);
            doneMessage = L.T("demo.loaded_done");
            StateHasChanged();
        }
        catch { /* no storage (circuit offline) → nothing to show */ }
    }

    private async Task LoadDemo()
    {
        // A declined confirmation returns before any state changes, so the UI stays as it was.
        if (!await confirm.ShowAsync(L.T("demo.confirm"), L.T("demo.confirm_title"))) return;
        loading = true;
        message = null;
        error = false;
        _phase = DemoContentService.DemoPhase.Downloading;
        // These fields are reset so the bar starts out indeterminate and is not left showing
        // values from a previous run.
        _pct = -1; _received = 0; _total = null;
        _cts = new CancellationTokenSource();
        // Each report overwrites all four progress fields. InvokeAsync runs the re-render on the
        // component's dispatcher, and the discard makes that call fire-and-forget.
        var progress = new Progress<DemoContentService.DemoProgress>(p =>
        {
            _phase = p.Phase;
            _pct = p.Percent;
            _received = p.BytesReceived;
            _total = p.TotalBytes;
            _ = InvokeAsync(StateHasChanged);
        });
        try
        {
            // The second tuple element is not used; restoreError is read only when ok is false,
            // and restarting only picks the success text.
            var (ok, _, restoreError, restarting) = await Demo.RestoreDemoAsync(progress, _cts.Token);
            if (ok)
            {
                message = restarting
                    ? L.T("demo.loaded_restarting")
                    : L.T("demo.loaded");
                error = false;
                // Queue the success confirmation for the next page load — the circuit may die
                // before we can show it.
                try { await JS.InvokeVoidAsync("sessionStorage.setItem", DemoDoneKey, "1"); }
                catch { /* no storage → confirmation skipped */ }
                await OnLoaded.InvokeAsync();
            }
            else
            {
                // The service's error text fills the placeholder in the localized format string.
                message = string.Format(L.T("demo.error"), restoreError);
                error = true;
            }
        }
        catch (OperationCanceledException) { /* cancelled — nothing to show */ }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Demo load failed");
            message = string.Format(L.T("demo.error"), ex.Message);
            error = true;
        }
        finally
        {
            loading = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Binary megabytes with one decimal: 1,572,864 bytes gives "1.5".
    /// </summary>
    private static string Mb(long bytes) => (bytes / 1024.0 / 1024.0).ToString("0.0");

    public void Dispose()
    {
        // Cancelling tells a running restore to stop through the token passed to RestoreDemoAsync;
        // after a run has finished, _cts is null and both calls do nothing.
        try { _cts?.Cancel(); } catch { /* already disposed */ }
        _cts?.Dispose();
    }
}
