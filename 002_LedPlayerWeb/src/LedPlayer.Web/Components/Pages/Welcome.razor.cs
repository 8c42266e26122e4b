/*
 * Welcome page code that re-renders when the culture changes and turns the Err query value into a
 * localized error message.
 */
using System;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;

namespace LedPlayer.Web.Components.Pages;

/// <summary>Kayıt/ilk girişte ayar: şifre veya şifresiz hesap aç (POST /auth/...).</summary>
public partial class Welcome : ComponentBase, IDisposable
{
    [Inject] private ILocalization L { get; set; } = default!;
    [SupplyParameterFromQuery] public string? Err { get; set; }

    protected override void OnInitialized() => L.CultureChanged += OnCultureChanged;
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);
    public void Dispose() => L.CultureChanged -= OnCultureChanged;

    /// <summary>
    /// Each known code maps to its own key. Null or any other value, e.g. Err=foo, yields the
    /// generic welcome.err_unknown text.
    /// </summary>
    private string ErrText(string? e) => e switch
    {
        "accept" => L.T("welcome.err_accept"),
        "email" => L.T("welcome.err_email"),
        "password" => L.T("welcome.err_password"),
        "taken" => L.T("welcome.err_taken"),
        "localonly" => L.T("security.err_localonly"),
        _ => L.T("welcome.err_unknown"),
    };
}
