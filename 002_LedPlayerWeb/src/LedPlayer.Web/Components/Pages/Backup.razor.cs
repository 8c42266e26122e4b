/*
 * Backup page for the app, built as a hand-written render tree. It shows three cards: demo data, a
 * download link to the backup API, and a restore card. On restore, the chosen zip is first copied
 * to a temp file, and the copy drives a percentage bar; the file is then posted as multipart to
 * the restore endpoint with the caller's cookies, and the reply's "restarting" flag picks the
 * success text. The restoring, uploading and uploadPercent fields drive the progress section,
 * while the message fields drive the result alerts. On success the file name is written to
 * sessionStorage, and a later first render reads it once to show a lasting banner; contentEmpty is
 * recomputed from the database after init, after a demo load and on that banner path.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// Implements IDisposable only so the culture-change handler added in OnInitialized is removed
/// again.
/// </summary>
[Route("/backup")]
public class Backup : ComponentBase, IDisposable
{
    [Inject] private RedundancyRuntime Redundancy { get; set; } = default!;

    /// <summary>
    /// When true, the restore card renders a warning with links in place of the file input and
    /// button, so DoRestore cannot be reached from this page.
    /// </summary>
    private bool RestoreLocked => Redundancy.IsSlave && !Redundancy.MirrorOverride;
    [Inject] private LedPlayerDbContext Db { get; set; } = default!;
    [Inject] private ILocalization L { get; set; } = default!;
    [Inject] private ILogger<Backup> Logger { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IJSRuntime JS { get; set; } = default!;
    /// <summary>
    /// Used only to copy the incoming request's Cookie header onto the internal HttpClient; a null
    /// HttpContext yields an empty header.
    /// </summary>
    [Inject] private IHttpContextAccessor HttpContextAccessor { get; set; } = default!;

    /// <summary>
    /// Set on file selection and cleared after a successful restore; while null, the restore button
    /// is disabled.
    /// </summary>
    private IBrowserFile? restoreFile;
    private ConfirmDialog confirm = default!;
    /// <summary>
    /// restoring spans all of DoRestore after confirmation, uploading only the copy to the temp
    /// file, and uploadPercent runs 0 to 100 within that copy.
    /// </summary>
    private bool restoring;
    private bool uploading;
    private int uploadPercent;
    private string? restoreMessage;
    /// <summary>
    /// restoreError picks the danger style for restoreMessage; restoreRestarting hides the "restart
    /// needed" note when the engine restarts on its own.
    /// </summary>
    private bool restoreError;
    private bool restoreRestarting;
    private string? restoreDoneMessage;   // persistent success banner after restore
    private const string RestoreDoneKey = "lp-restore-done"; // carried across the post-restore reload

    protected override void OnInitialized() => L.CultureChanged += OnCultureChanged;
    /// <summary>
    /// InvokeAsync marshals the re-render onto the component's dispatcher, since the event may be
    /// raised outside it.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => L.CultureChanged -= OnCultureChanged;
    /// <summary>
    /// True when there are no media assets, no scenes and no playlists other than quick actions; it
    /// emphasises the demo card and adds its call-to-action alert.
    /// </summary>
    private bool contentEmpty;

    /// <summary>
    /// Sequence numbers are fixed literals so the diff matches frames across renders; each
    /// conditional block has its own numbers, so toggling one does not shift the others.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, L.T("page.backup"))));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\n\n");
        builder.OpenElement(4, "h1");
        builder.AddContent(5, L.T("page.backup"));
        builder.CloseElement();
        builder.AddMarkupContent(6, "\n");
        builder.OpenElement(7, "p");
        builder.AddAttribute(8, "class", "text-muted");
        builder.AddContent(9, L.T("backup.intro"));
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n\n");

        // Demo data card
        builder.OpenElement(11, "div");
        // An empty install gets a thicker border and shadow to draw attention to the demo loader.
        builder.AddAttribute(12, "class", "card mb-3 " + (contentEmpty ? "border-info border-2 shadow-sm" : "border-info"));
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "card-header bg-info bg-opacity-10");
        builder.OpenElement(15, "strong");
        builder.AddContent(16, L.T("demo.card_title"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(17, "\n    ");
        builder.OpenElement(18, "div");
        builder.AddAttribute(19, "class", "card-body");
        if (contentEmpty)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "alert alert-info py-2 mb-2");
            builder.OpenElement(22, "strong");
            builder.AddContent(23, L.T("demo.backup_cta"));
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.OpenElement(24, "p");
        builder.AddAttribute(25, "class", "small text-muted");
        builder.AddContent(26, L.T("demo.card_help"));
        builder.CloseElement();
        builder.AddMarkupContent(27, "\n        ");
        builder.OpenComponent<DemoLoader>(28);
        builder.AddAttribute(29, "ButtonClass", "btn btn-info");
        builder.AddAttribute(30, "ShowBackupHint", false);
        // After the demo loader finishes, OnDemoLoaded recomputes contentEmpty so the highlight
        // and call-to-action go away.
        builder.AddAttribute(31, "OnLoaded", EventCallback.Factory.Create(this, OnDemoLoaded));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(32, "\n\n");

        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "row g-3");

        // Download card
        builder.OpenElement(35, "div");
        builder.AddAttribute(36, "class", "col-md-6");
        builder.OpenElement(37, "div");
        builder.AddAttribute(38, "class", "card h-100");
        builder.OpenElement(39, "div");
        builder.AddAttribute(40, "class", "card-header");
        builder.OpenElement(41, "strong");
        builder.AddContent(42, L.T("backup.download_title"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(43, "\n            ");
        builder.OpenElement(44, "div");
        builder.AddAttribute(45, "class", "card-body");
        builder.OpenElement(46, "p");
        builder.AddAttribute(47, "class", "small text-muted");
        builder.AddContent(48, L.T("backup.download_help"));
        builder.CloseElement();
        builder.AddMarkupContent(49, "\n                ");
        builder.OpenElement(50, "a");
        // A plain link with the download attribute; the archive is produced by the API endpoint,
        // not by this component.
        builder.AddAttribute(51, "href", "/api/backup/download");
        builder.AddAttribute(52, "class", "btn btn-primary");
        builder.AddAttribute(53, "download");
        builder.AddContent(54, L.T("backup.download_btn"));
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(55, "\n\n    ");

        // Restore card
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "col-md-6");
        builder.OpenElement(58, "div");
        builder.AddAttribute(59, "class", "card h-100 border-warning");
        builder.OpenElement(60, "div");
        builder.AddAttribute(61, "class", "card-header bg-warning bg-opacity-10");
        builder.OpenElement(62, "strong");
        builder.AddContent(63, L.T("backup.restore_title"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(64, "\n            ");
        builder.OpenElement(65, "div");
        builder.AddAttribute(66, "class", "card-body");
        builder.OpenElement(67, "p");
        builder.AddAttribute(68, "class", "small text-muted");
        builder.AddContent(69, L.T("backup.restore_help"));
        builder.CloseElement();
        if (RestoreLocked)
        {
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "alert alert-warning py-2 small mb-0");
            builder.OpenElement(72, "strong");
            builder.AddContent(73, L.T("red.slave_locked_title"));
            builder.CloseElement();
            builder.AddMarkupContent(74, "<br>\n                        ");
            builder.AddContent(75, L.T("backup.restore_slave_locked"));
            builder.AddMarkupContent(76, "\n                        ");
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "mt-2");
            builder.OpenElement(79, "a");
            builder.AddAttribute(80, "href", "/redundancy");
            builder.AddAttribute(81, "class", "btn btn-sm btn-outline-secondary");
            builder.AddContent(82, L.T("nav.redundancy"));
            builder.CloseElement();
            builder.AddMarkupContent(83, "\n                            ");
            builder.OpenElement(84, "a");
            builder.AddAttribute(85, "href", "/");
            builder.AddAttribute(86, "class", "btn btn-sm btn-outline-secondary");
            builder.AddContent(87, L.T("red.slave_locked_back"));
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(88, "div");
            builder.AddAttribute(89, "class", "mb-2");
            builder.OpenComponent<InputFile>(90);
            builder.AddAttribute(91, "OnChange",
                EventCallback.Factory.Create<InputFileChangeEventArgs>(this, OnRestoreFileSelected));
            builder.AddAttribute(92, "accept", ".zip");
            builder.AddAttribute(93, "class", "form-control form-control-sm");
            builder.CloseComponent();
            builder.CloseElement();
            builder.OpenElement(94, "button");
            builder.AddAttribute(95, "class", "btn btn-danger");
            builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DoRestore));
            // Disabled until a file is chosen and while a restore runs, so a second click cannot
            // start an overlapping restore.
            builder.AddAttribute(97, "disabled", restoreFile == null || restoring);
            builder.AddContent(98, restoring ? L.T("backup.restoring") : L.T("backup.restore_btn"));
            builder.CloseElement();
        }
        if (restoring)
        {
            builder.OpenElement(99, "div");
            builder.AddAttribute(100, "class", "mt-2");
            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "d-flex justify-content-between small text-muted mb-1");
            builder.OpenElement(103, "span");
            builder.AddContent(104, uploading ? L.T("backup.uploading") : L.T("backup.processing"));
            builder.CloseElement();
            if (uploading)
            {
                builder.OpenElement(105, "span");
                builder.AddContent(106, uploadPercent);
                builder.AddContent(107, "%");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(108, "\n                        ");
            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "progress");
            builder.AddAttribute(111, "role", "progressbar");
            builder.AddAttribute(112, "style", "height:1rem");
            builder.OpenElement(113, "div");
            // During upload the bar width follows uploadPercent (for example 40 gives width:40%);
            // afterwards it becomes a full-width striped warning bar, standing in for the
            // server-side import of unknown length.
            builder.AddAttribute(114, "class", "progress-bar progress-bar-striped progress-bar-animated " + (uploading ? "" : "bg-warning"));
            builder.AddAttribute(115, "style", $"width:{(uploading ? uploadPercent : 100)}%");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        // This banner comes from sessionStorage on first render and is separate from
        // restoreMessage, so both can show at once.
        if (restoreDoneMessage != null)
        {
            builder.OpenElement(116, "div");
            builder.AddAttribute(117, "class", "alert alert-success mt-2 mb-0 py-2 d-flex align-items-center gap-2");
            builder.AddMarkupContent(118, "<span class=\"material-symbols-outlined\">task_alt</span>\n                        ");
            builder.OpenElement(119, "span");
            builder.AddContent(120, restoreDoneMessage);
            builder.CloseElement();
            builder.CloseElement();
        }
        if (restoreMessage != null)
        {
            builder.OpenElement(121, "div");
            builder.AddAttribute(122, "class", "alert mt-2 mb-0 py-2 " + (restoreError ? "alert-danger" : "alert-success"));
            builder.AddContent(123, restoreMessage);
            // The restart warning appears only for a success where the server did not report an
            // automatic restart.
            if (!restoreError && !restoreRestarting)
            {
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "class", "small mt-1");
                builder.AddContent(126, L.T("backup.restart_warn"));
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(127, "\n\n");

        builder.OpenComponent<ConfirmDialog>(128);
        // Captures the dialog instance into confirm, which DoRestore awaits; it is only assigned
        // once this tree has rendered.
        builder.AddComponentReferenceCapture(129, value => confirm = (ConfirmDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Computes contentEmpty before the first render finishes, so the demo card starts in the right
    /// state.
    /// </summary>
    protected override async Task OnInitializedAsync() => await RefreshContentEmpty();

    // After a restore the page reloads; picks up the persisted success flag.
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the first render checks the flag, and JS interop is used here because it is
        // available after rendering.
        if (!firstRender) return;
        try
        {
            var done = await JS.InvokeAsync<string?>("sessionStorage.getItem", RestoreDoneKey);
            if (string.IsNullOrEmpty(done)) return;
            // The key is removed right after reading, so the banner appears once per stored
            // success.
            await JS.InvokeVoidAsync("sessionStorage.removeItem", RestoreDoneKey);
            // The stored value is the restored file's name, inserted into the localized text.
            restoreDoneMessage = string.Format(L.T("backup.restored_done"), done);
            // Restored data can change whether any content exists, so the demo card state is
            // refreshed before re-rendering.
            await RefreshContentEmpty();
            StateHasChanged();
        }
        catch { /* sessionStorage unavailable — just skip the banner */ }
    }

    /// <summary>
    /// Runs up to three existence queries without tracking; the &amp;&amp; chain stops at the first
    /// table that has rows, so a media asset skips the scene and playlist queries.
    /// </summary>
    private async Task RefreshContentEmpty()
    {
        // No user content → demo data is safe to load without first backing up.
        contentEmpty = !await Db.MediaAssets.AsNoTracking().AnyAsync()
                  && !await Db.Scenes.AsNoTracking().AnyAsync()
                  && !await Db.Playlists.AsNoTracking().AnyAsync(p => !p.IsQuickAction);
    }

    // Called by the demo buttons after a successful load.
    private async Task OnDemoLoaded()
    {
        await RefreshContentEmpty();
        // Goes through InvokeAsync because the callback arrives from the child component's event.
        await InvokeAsync(StateHasChanged);
    }

    private void OnRestoreFileSelected(InputFileChangeEventArgs e)
    {
        // Keeps the selected file and clears any previous result so an old success or error does
        // not stay next to a new choice.
        restoreFile = e.File;
        restoreMessage = null;
    }

    private async Task DoRestore()
    {
        // Guard for a click with no file, even though the button is disabled in that state.
        if (restoreFile == null) return;

        // A cancelled confirmation returns before any state changes, leaving the page as it was.
        var ok = await confirm.ShowAsync(string.Format(L.T("backup.restore_confirm"), restoreFile.Name),
            danger: true);
        if (!ok) return;
        // All progress and result fields are reset together so no alert from an earlier attempt
        // shows during this one.
        restoring = true;
        uploading = true;          // → "Uploading 0%…" phase
        uploadPercent = 0;
        restoreMessage = null;
        restoreError = false;
        restoreRestarting = false;

        // Browser gives us a stream; upload it in-process over HTTP.
        var tempZip = Path.Combine(Path.GetTempPath(), $"ledplayer-restore-upload-{Guid.NewGuid():N}.zip");
        // The temp path is unique per call through a GUID and is deleted in finally, whether or
        // not the restore succeeds.
        try
        {
            // Stream the selected file to a local temp zip so the real transferred byte count
            // drives the progress bar (total = file size), instead of waiting for the whole zip to
            // arrive inside the multipart request.
            long total = restoreFile.Size;
            // The read limit is 4 GiB (4 × 1024³ = 4,294,967,296 bytes); a larger file throws and
            // ends in the catch below with an error message.
            await using (var stream = restoreFile.OpenReadStream(maxAllowedSize: 4L * 1024 * 1024 * 1024))
            await using (var fs = File.Create(tempZip))
            {
                // Copies in 80 KiB chunks and writes each chunk before counting it, so read always
                // equals the bytes already on disk.
                var buffer = new byte[81920];
                long read = 0;
                int lastPercent = -1;
                int n;
                while ((n = await stream.ReadAsync(buffer)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, n));
                    read += n;
                    // Percent is truncated integer math, e.g. 250,000 of 1,000,000 bytes gives 25;
                    // re-rendering only when it changes caps updates at about 101, and a zero-size
                    // file stays at 0 instead of dividing by zero.
                    int pct = total > 0 ? (int)(read * 100 / total) : 0;
                    if (pct != lastPercent)
                    {
                        lastPercent = pct;
                        uploadPercent = pct;
                        await InvokeAsync(StateHasChanged);
                    }
                }
            }

            // Switching off uploading moves the bar to its full-width processing look while the
            // server works.
            uploading = false;          // → "Importing…" phase (server-side work until it responds)
            await InvokeAsync(StateHasChanged);

            // The client targets this app's own base URI with a 30-minute timeout to allow a long
            // import; the user's cookies are added so the authenticated endpoint accepts the call.
            using var http = new HttpClient
            {
                BaseAddress = new Uri(Nav.BaseUri),
                Timeout = TimeSpan.FromMinutes(30)
            };
            // The restore endpoint sits behind the login: send the user's session cookie along.
            http.DefaultRequestHeaders.Add("Cookie", HttpContextAccessor.HttpContext?.Request.Headers.Cookie.ToString() ?? "");

            // The part is named "backup", carries the original file name and an application/zip
            // type, and streams from the temp file instead of holding the archive in memory.
            using var content = new MultipartFormDataContent();
            await using var uploadStream = File.OpenRead(tempZip);
            using var streamContent = new StreamContent(uploadStream);
            streamContent.Headers.ContentType =
                new System.Net.Http.Headers.MediaTypeHeaderValue("application/zip");
            content.Add(streamContent, "backup", restoreFile.Name);

            var response = await http.PostAsync("/api/backup/restore", content);
            // The body is read in both outcomes: success parses it for the restart flag, failure
            // shows it raw.
            var responseText = await response.Content.ReadAsStringAsync();
            if (response.IsSuccessStatusCode)
            {
                // restarting:true  → engine is about to exit; AppRestarter starts it again.
                // restarting:false → engine stayed up.
                restoreRestarting = false;
                try
                {
                    using var doc = System.Text.Json.JsonDocument.Parse(responseText);
                    // Only a JSON boolean true counts; a missing property, a string "true" or any
                    // other kind leaves restoreRestarting false.
                    restoreRestarting = doc.RootElement.TryGetProperty("restarting", out var r)
                                        && r.ValueKind == System.Text.Json.JsonValueKind.True;
                }
                catch { /* non-JSON body (defensive) — treat as no restart */ }

                restoreMessage = restoreRestarting
                    ? L.T("backup.restored_restarting")
                    : L.T("backup.restored");
                restoreError = false;
                // Persist a success banner that survives the next page reload.
                try { await JS.InvokeVoidAsync("sessionStorage.setItem",
                          RestoreDoneKey, restoreFile.Name); } catch { }
                // Clearing the file disables the button again, so the same archive is not restored
                // twice by accident.
                restoreFile = null;
            }
            else
            {
                // The failure text includes the numeric status code and the server's raw reply.
                restoreMessage = string.Format(L.T("backup.failed"), (int)response.StatusCode, responseText);
                restoreError = true;
            }
        }
        catch (Exception ex)
        {
            // Catches failures from every stage (size limit, disk I/O, HTTP errors and timeouts)
            // and shows the exception message in the danger alert.
            Logger.LogError(ex, "Restore failed");
            restoreMessage = string.Format(L.T("backup.error"), ex.Message);
            restoreError = true;
        }
        finally
        {
            // No explicit re-render here: the handler was wired through EventCallback, which
            // re-renders the component once this task completes.
            restoring = false;
            uploading = false;
            // A failed delete of the temp zip is ignored so cleanup never hides the restore's own
            // result.
            try { File.Delete(tempZip); } catch { }
        }
    }
}
