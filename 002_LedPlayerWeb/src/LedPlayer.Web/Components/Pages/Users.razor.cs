/*
 * Admin page code that lists registered demo users newest first and deletes any of them except the
 * signed-in account. Initialization subscribes to culture changes, resolves the current email,
 * checks admin status through the auth options, and loads the list only for admins. A delete
 * saves, then reloads the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LedPlayer.Domain;
using LedPlayer.Web.Services;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// Yönetici paneli — demo/kayıt kullanıcıları (sadece LedPlayer:Auth:Admins'teki
/// mailler erişir). Anonim 'demo' hesabı listelenmez (kayıt tablosunda değil).
/// </summary>
public partial class Users : ComponentBase, IDisposable
{
    [Inject] private ILocalization L { get; set; } = default!;
    [Inject] private NavigationManager Nav { get; set; } = default!;
    [Inject] private IOptions<AuthOptions> AuthOpt { get; set; } = default!;
    [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
    [Inject] private LedPlayerDbContext Db { get; set; } = default!;

    private List<DemoUser> _users = new();
    private bool _authChecked;
    private bool _isAdmin;
    private bool _loaded;
    private string? _currentEmail;

    protected override async Task OnInitializedAsync()
    {
        // Subscribed before any await so a language switch re-renders the page; Dispose removes
        // the same handler.
        L.CultureChanged += Refresh;

        var state = await AuthState.GetAuthenticationStateAsync();
        // Prefers the standard email-address claim and falls back to the identity name when that
        // claim is absent.
        _currentEmail = state.User?.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress")?.Value
                        ?? state.User?.Identity?.Name;
        _isAdmin = AuthOpt.Value.IsAdmin(_currentEmail);
        // Marks the check as finished so the page can tell a pending check apart from a non-admin
        // result; non-admins never query the table.
        _authChecked = true;
        if (_isAdmin) await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Read-only snapshot without change tracking, ordered by CreatedAt descending.
        _users = await Db.DemoUsers.AsNoTracking().OrderByDescending(u => u.CreatedAt).ToListAsync();
        _loaded = true;
    }

    private async Task DeleteAsync(int id)
    {
        var u = await Db.DemoUsers.FirstOrDefaultAsync(x => x.Id == id);
        // An id that no longer exists is ignored without error.
        if (u is null) return;
        // Kendini silemez (yetkiyi kaybetme riski).
        if (string.Equals(u.Email, _currentEmail, StringComparison.OrdinalIgnoreCase)) return;
        Db.DemoUsers.Remove(u);
        await Db.SaveChangesAsync();
        await LoadAsync();
    }

    /// <summary>
    /// Uses the same case-insensitive email comparison as DeleteAsync, so the row that refuses
    /// deletion is the one flagged as self.
    /// </summary>
    private bool _isSelf(DemoUser u) => string.Equals(u.Email, _currentEmail, StringComparison.OrdinalIgnoreCase);

    private void Refresh() => InvokeAsync(StateHasChanged);
    public void Dispose() => L.CultureChanged -= Refresh;
}
