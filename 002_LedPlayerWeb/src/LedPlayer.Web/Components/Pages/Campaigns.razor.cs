/*
 * Runs the page that manages advertisers and their campaigns, assigns media to a campaign's pool,
 * and shows each campaign's delivery progress and pace. Load rereads advertisers, campaigns, media
 * and delivery totals from the shared DbContext. Most save and delete handlers call it afterwards.
 * ToggleMedia patches the in-memory media item instead. Form state lives in draft objects and
 * nullable ids, and a null edit id means "add new". OnInitializedAsync subscribes to culture
 * changes and Dispose removes that handler, so the two must stay paired.
 */
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Domain;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Components.Pages;

public partial class Campaigns : IDisposable
{
    [Inject] private ILocalization L { get; set; } = default!;
    [Inject] private LedPlayer.Infrastructure.Services.SystemLogService SysLog { get; set; } = default!;
    [Inject] private LedPlayer.Infrastructure.Data.LedPlayerDbContext Db { get; set; } = default!;

    // Dil değişiminde sayfa yeniden render edilir.
    protected override async Task OnInitializedAsync()
    {
        // Without the matching unsubscribe in Dispose, the localization service would keep
        // invoking this page after it is gone.
        L.CultureChanged += OnCultureChanged;
        await Load();
    }

    /// <summary>
    /// InvokeAsync marshals the rerender onto the renderer's context, because the event can fire
    /// from outside it.
    /// </summary>
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => L.CultureChanged -= OnCultureChanged;

    private LedPlayer.Web.Components.Shared.ConfirmDialog confirm = default!;
    private List<Advertiser> advertisers = [];
    /// <summary>
    /// Keyed by campaign Id. Campaigns missing here are shown through Delivered's empty fallback.
    /// </summary>
    private Dictionary<int, CampaignDelivery> deliveries = [];
    private List<MediaAsset> allMedia = [];
    /// <summary>
    /// Campaign Id to name lookup, used only to label media pool log entries.
    /// </summary>
    private Dictionary<int, string> campaignName = [];

    // Yeni reklamveren formu
    private Advertiser advDraft = new();
    /// <summary>
    /// The advertiser row in inline edit. Its fields are bound straight to the tracked entity from
    /// Load, which is why SaveAdvertiser only needs SaveChangesAsync.
    /// </summary>
    private int? editingAdvId;

    // Yeni/düzenle kampanya formu (bir reklamverenin altında, aynı anda tek biri açık)
    private int? campFormAdvId;
    /// <summary>
    /// Null while campFormAdvId is set means the form adds a new campaign.
    /// </summary>
    private int? editingCampId;
    private Campaign campDraft = new();
    /// <summary>
    /// Local calendar dates from the form, converted to DateTimeOffset by ToDto on save.
    /// </summary>
    private DateOnly? campStart;
    private DateOnly? campEnd;

    // Havuz seçici
    private int? pickerCampId;

    /// <summary>
    /// Entities are loaded with tracking, so later edits to them are saved directly. Clearing the
    /// tracker first also discards unsaved edits, which is how CancelEdit reverts a row.
    /// </summary>
    private async Task Load()
    {
        // Change tracker'ı boşalt: önceki Load'dan kalan izlenen nesneler yeniden kullanılmasın.
        Db.ChangeTracker.Clear();

        // Reklamverenler, kampanyalarıyla birlikte.
        advertisers = await Db.Advertisers
            .Include(a => a.Campaigns)
            .OrderBy(a => a.Name)
            .ToListAsync();

        allMedia = await Db.MediaAssets.OrderByDescending(m => m.UploadedAt).ToListAsync();

        var all = advertisers.SelectMany(a => a.Campaigns).ToList();
        campaignName = all.ToDictionary(c => c.Id, c => c.Name);
        // Delivery totals are computed in one batch for every campaign of every advertiser.
        deliveries = await CampaignDashboardBuilder.BuildAllAsync(Db, all);
    }

    private CampaignDelivery Delivered(Campaign c)
        => deliveries.TryGetValue(c.Id, out var d) ? d : CampaignDelivery.Empty(c.Id);

    // --- Reklamveren CRUD ---
    private async Task AddAdvertiser()
    {
        // A blank name is rejected with a warning, and the draft stays in the form.
        if (string.IsNullOrWhiteSpace(advDraft.Name))
        {
            SysLog.Warn(SystemLogCategory.Campaign, "log.save_rejected", "Reklamveren — ad boş");
            return;
        }
        advDraft.CreatedAt = DateTimeOffset.UtcNow;
        Db.Advertisers.Add(advDraft);
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Campaign, "log.advertiser_created", $"#{advDraft.Id} \"{advDraft.Name}\"");
        // A fresh draft clears the form, so the next Add does not re-add the already inserted
        // entity.
        advDraft = new Advertiser();
        await Load();
    }

    private void StartEditAdvertiser(Advertiser a) => editingAdvId = a.Id;

    private async Task SaveAdvertiser(Advertiser a)
    {
        // A blank name skips the save, but the edit stays in the tracker until the next Load
        // clears it.
        if (string.IsNullOrWhiteSpace(a.Name)) return;
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Campaign, "log.advertiser_updated", $"#{a.Id} \"{a.Name}\"");
        editingAdvId = null;
        await Load();
    }

    private async Task CancelEdit()
    {
        editingAdvId = null;
        await Load();
    }

    private async Task DeleteAdvertiser(Advertiser a)
    {
        var ok = await confirm.ShowAsync(string.Format(L.T("campaigns.del_adv_confirm"), a.Name), danger: true);
        if (!ok) return;
        // FindAsync returns the instance already tracked from Load. Null means the row vanished,
        // and nothing happens.
        var tracked = await Db.Advertisers.FindAsync(a.Id);
        if (tracked is null) return;
        Db.Advertisers.Remove(tracked);
        await Db.SaveChangesAsync();
        SysLog.Warn(SystemLogCategory.Campaign, "log.advertiser_deleted", $"#{a.Id} \"{a.Name}\" (kampanyalarıyla)");
        if (editingAdvId == a.Id) editingAdvId = null;
        await Load();
    }

    // --- Kampanya CRUD ---
    private void StartAddCampaign(Advertiser a)
    {
        campFormAdvId = a.Id;
        editingCampId = null;
        // New campaigns default to active with an airtime-seconds quota and no date range.
        campDraft = new Campaign { AdvertiserId = a.Id, IsActive = true, QuotaKind = QuotaKind.AirtimeSeconds };
        campStart = null; campEnd = null;
    }

    private void StartEditCampaign(Advertiser a, Campaign c)
    {
        campFormAdvId = a.Id;
        editingCampId = c.Id;
        // The form edits a detached copy, so cancelling leaves the listed entity untouched.
        // SaveCampaign copies the fields back onto the tracked one.
        campDraft = new Campaign
        {
            Id = c.Id, AdvertiserId = c.AdvertiserId, Name = c.Name,
            StartsAt = c.StartsAt, EndsAt = c.EndsAt,
            QuotaKind = c.QuotaKind, QuotaTarget = c.QuotaTarget,
            IsActive = c.IsActive, CreatedAt = c.CreatedAt
        };
        // Shows the stored instant as a local calendar date. For example, 22:00 UTC at a +03:00
        // offset becomes 01:00 local, so the next day's date is shown.
        campStart = c.StartsAt?.ToLocalTime().Date is { } s1 ? DateOnly.FromDateTime(s1) : null;
        campEnd = c.EndsAt?.ToLocalTime().Date is { } s2 ? DateOnly.FromDateTime(s2) : null;
    }

    private void CancelCampaignForm()
    {
        campFormAdvId = null;
        editingCampId = null;
    }

    private async Task SaveCampaign(Advertiser a)
    {
        if (string.IsNullOrWhiteSpace(campDraft.Name))
        {
            SysLog.Warn(SystemLogCategory.Campaign, "log.save_rejected", "Kampanya — ad boş (" + a.Name + ")");
            return;
        }
        campDraft.StartsAt = ToDto(campStart, endOfDay: false);
        campDraft.EndsAt = ToDto(campEnd, endOfDay: true);
        // A target is meaningless without a quota kind, so it is zeroed.
        if (campDraft.QuotaKind == QuotaKind.None) campDraft.QuotaTarget = 0;

        if (editingCampId is { } id)
        {
            var tracked = await Db.Campaigns.FindAsync(id);
            // If the campaign was deleted meanwhile, nothing is saved, but the form still closes
            // and the page reloads.
            if (tracked is not null)
            {
                tracked.Name = campDraft.Name.Trim();
                tracked.StartsAt = campDraft.StartsAt;
                tracked.EndsAt = campDraft.EndsAt;
                tracked.QuotaKind = campDraft.QuotaKind;
                tracked.QuotaTarget = campDraft.QuotaTarget;
                tracked.IsActive = campDraft.IsActive;
                await Db.SaveChangesAsync();
                SysLog.Info(SystemLogCategory.Campaign, "log.campaign_updated", DescribeCampaign(a, tracked));
            }
        }
        else
        {
            campDraft.AdvertiserId = a.Id;
            campDraft.Name = campDraft.Name.Trim();
            campDraft.CreatedAt = DateTimeOffset.UtcNow;
            Db.Campaigns.Add(campDraft);
            await Db.SaveChangesAsync();
            SysLog.Info(SystemLogCategory.Campaign, "log.campaign_created", DescribeCampaign(a, campDraft));
        }
        CancelCampaignForm();
        await Load();
    }

    private async Task DeleteCampaign(Campaign c)
    {
        var ok = await confirm.ShowAsync(string.Format(L.T("campaigns.del_camp_confirm"), c.Name), danger: true);
        if (!ok) return;
        var tracked = await Db.Campaigns.FindAsync(c.Id);
        if (tracked is null) return;
        Db.Campaigns.Remove(tracked);
        await Db.SaveChangesAsync();
        SysLog.Warn(SystemLogCategory.Campaign, "log.campaign_deleted", $"#{c.Id} \"{c.Name}\"");
        // Closes the media picker if it was open on the deleted campaign.
        if (pickerCampId == c.Id) pickerCampId = null;
        await Load();
    }

    /// <summary>
    /// Clicking the open campaign again closes the picker, and clicking another one moves it there.
    /// </summary>
    private void TogglePicker(int campId) => pickerCampId = pickerCampId == campId ? null : campId;

    private async Task ToggleMedia(MediaAsset m, bool inPool)
    {
        var tracked = await Db.MediaAssets.FindAsync(m.Id);
        if (tracked is null) return;
        // Adding assigns the media to the campaign currently open in the picker. Removing clears
        // its link.
        tracked.CampaignId = inPool ? pickerCampId : null;
        await Db.SaveChangesAsync();
        // Updates the rendered item in place instead of calling Load, so the picker keeps its
        // state.
        m.CampaignId = tracked.CampaignId;
        // Falls back to "#id" when the campaign is not in the lookup.
        var name = pickerCampId is { } id && campaignName.TryGetValue(id, out var nm) ? nm : $"#{pickerCampId}";
        SysLog.Info(SystemLogCategory.Campaign,
            inPool ? "log.campaign_media_added" : "log.campaign_media_removed",
            m.OriginalFileName + " · kampanya \"" + name + "\"");
    }

    /// <summary>
    /// Builds the single-line log summary: id, name, advertiser, optional local date range, quota,
    /// and active state.
    /// </summary>
    private string DescribeCampaign(Advertiser a, Campaign c)
    {
        var range = c.StartsAt is not null || c.EndsAt is not null
            ? $" · {c.StartsAt?.ToLocalTime():dd.MM.yyyy}–{c.EndsAt?.ToLocalTime():dd.MM.yyyy}"
            : "";
        var quota = c.QuotaKind == QuotaKind.None ? "kotasız"
            : $"{QuotaKindLabel(c.QuotaKind)} {c.QuotaTarget:0.##}";
        return $"#{c.Id} \"{c.Name}\" · {a.Name}{range} · {quota} · {(c.IsActive ? "aktif" : "pasif")}";
    }

    // --- Yardımcılar ---
    private static DateTimeOffset? ToDto(DateOnly? date, bool endOfDay)
    {
        // Start dates map to 00:00:00 and end dates to 23:59:59 of the same day, so the end day is
        // inclusive. The offset is the server's current local offset.
        if (date is null) return null;
        var dt = date.Value.ToDateTime(TimeOnly.MinValue);
        if (endOfDay) dt = dt.AddDays(1).AddSeconds(-1);
        return new DateTimeOffset(dt, DateTimeOffset.Now.Offset);
    }

    private double ProgressPct(Campaign c, CampaignDelivery d)
    {
        // Without a positive target, progress is 0, which avoids dividing by zero.
        if (c.QuotaTarget <= 0) return 0;
        // For example, 450 of 600 airtime seconds gives 75. Over-delivery is capped at 100.
        return Math.Clamp(d.DeliveredFor(c.QuotaKind) / c.QuotaTarget * 100.0, 0, 100);
    }

    private string QuotaKindLabel(QuotaKind k) => k switch
    {
        QuotaKind.AirtimeSeconds => L.T("campaigns.quota_airtime"),
        QuotaKind.Plays => L.T("campaigns.quota_plays"),
        _ => L.T("campaigns.quota_none"),
    };

    // Oynatma sayısı mı, yayın süresi mi; "ne teslim edildi" satırı.
    private string DeliveredLabel(Campaign c, CampaignDelivery d) => c.QuotaKind switch
    {
        QuotaKind.Plays => $"{d.Plays}",
        _ => FormatDur(d.AirtimeSec),
    };

    private string TargetLabel(Campaign c) => c.QuotaKind == QuotaKind.Plays
        ? $"{c.QuotaTarget}"
        : FormatDur(c.QuotaTarget);

    // Kartta görünür biçim: "22-05-2026 → 21-06-2026".
    private string DateRangeLabel(Campaign c)
    {
        // Either end may be missing. An open start renders as "→ end", and an open end renders as
        // "start →".
        string? s = c.StartsAt?.ToLocalTime().ToString("dd-MM-yyyy");
        string? e = c.EndsAt?.ToLocalTime().ToString("dd-MM-yyyy");
        if (s is not null && e is not null) return $"{s} → {e}";
        if (s is not null) return $"{s} →";
        return $"→ {e}";
    }

    /// <summary>Teslim hızı, kampanya aktif aralığı ile kotaya oranlanarak.
    /// Başlangıç ve bitişi birlikte tanımlı olmayan kampanyada yalnızca kotanın dolup dolmadığına bakılır.</summary>
    private Pace PaceOf(Campaign c, CampaignDelivery d)
    {
        // Without a quota there is no pace. The date checks come before the ratio is judged, so
        // NotStarted and Ended win over delivery.
        if (c.QuotaKind == QuotaKind.None || c.QuotaTarget <= 0) return Pace.NoQuota;
        var now = DateTimeOffset.UtcNow;
        // Can exceed 1 when delivery overshoots the target.
        double pct = d.DeliveredFor(c.QuotaKind) / c.QuotaTarget; // 0..1+
        if (c.StartsAt is { } starts && now < starts) return Pace.NotStarted;
        if (c.EndsAt is { } ends && now > ends) return Pace.Ended;
        if (c.StartsAt is { } s && c.EndsAt is { } e && e > s)
        {
            // Expected is the fraction of the window already elapsed. For a 10-day window with 4
            // days gone, expected is 0.4. Then pct 0.52 is Ahead (at least 0.50), 0.39 is OnTrack
            // (at least 0.38), and 0.30 is Behind.
            double expected = Math.Clamp((now - s).TotalSeconds / (e - s).TotalSeconds, 0, 1);
            if (pct >= expected + 0.10) return Pace.Ahead;
            if (pct >= expected - 0.02) return Pace.OnTrack;
            return Pace.Behind;
        }
        // With an open-ended range there is no schedule to compare against, so only a filled quota
        // counts as Ahead.
        return pct >= 1 ? Pace.Ahead : Pace.OnTrack;
    }

    /// <summary>
    /// Pairs a localization key with a chip CSS class. NoQuota yields null, meaning no chip.
    /// </summary>
    private (string label, string css)? PaceChip(Pace p) => p switch
    {
        Pace.Behind => ("campaigns.pace_behind", "lp-chip-qa"),
        Pace.OnTrack => ("campaigns.pace_ontrack", "lp-chip-cued"),
        Pace.Ahead => ("campaigns.pace_ahead", "lp-chip-live"),
        Pace.NotStarted => ("campaigns.pace_notstarted", "lp-chip-neutral"),
        Pace.Ended => ("campaigns.pace_ended", "lp-chip-neutral"),
        _ => null,
    };

    /// <summary>
    /// Only Behind and Ahead get distinct bar colors. All other paces share the secondary color.
    /// </summary>
    private static string BarColor(Pace p) => p switch
    {
        Pace.Behind => "bg-error",
        Pace.Ahead => "bg-primary",
        _ => "bg-secondary",
    };

    private string FormatDur(double sec) => DurationText.Format(sec, L, "0s");

    /// <summary>
    /// The order of the enum values does not matter here, because every comparison above is by
    /// name.
    /// </summary>
    private enum Pace { NoQuota, NotStarted, Behind, OnTrack, Ahead, Ended }
}
