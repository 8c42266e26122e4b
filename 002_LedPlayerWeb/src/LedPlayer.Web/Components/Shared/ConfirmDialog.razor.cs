using Microsoft.AspNetCore.Components;
using System.Threading.Tasks;

namespace LedPlayer.Web.Components.Shared;

/// <summary>
/// Global onay diyaloğu host'u. Yıkıcı eylem (silme, sıfırlama) için
/// <c>danger</c> = true.
/// </summary>
public partial class ConfirmDialog
{
    [Inject] private LedPlayer.Web.Services.ILocalization L { get; set; } = null!;

    private bool _visible;
    private string _message = "";
    private string? _title;
    private string? _okText, _cancelText;
    private bool _danger;
    private bool _alert;
    /// <summary>
    /// Stays set after completion; TrySetResult turns repeated clicks or replacements into no-ops.
    /// </summary>
    private TaskCompletionSource<bool>? _tcs;

    /// <param name="alert">alert = true → yalnız tamam düğmesi (uyarı modu);
    /// false → onay/İptal (true/false döner).</param>
    public Task<bool> ShowAsync(string message, string? title = null, string? okText = null,
        string? cancelText = null, bool danger = false, bool alert = false)
    {
        _message = message; _title = title; _okText = okText; _cancelText = cancelText;
        _danger = danger; _alert = alert;
        // A dialog that is still open is answered false before it is replaced, so an earlier
        // awaiter never hangs.
        _tcs?.TrySetResult(false);
        _tcs = new TaskCompletionSource<bool>();
        _visible = true;
        StateHasChanged();
        return _tcs.Task;
    }

    /// <summary>
    /// The dialog is hidden before resolving. A continuation running inline may call ShowAsync
    /// again, and a later hide would undo it.
    /// </summary>
    private void Confirm() { _visible = false; _tcs?.TrySetResult(true); StateHasChanged(); }
    private void Cancel()  { _visible = false; _tcs?.TrySetResult(false); StateHasChanged(); }
}
