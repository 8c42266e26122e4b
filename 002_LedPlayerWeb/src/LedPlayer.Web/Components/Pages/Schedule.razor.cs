/*
 * Blazor page at /schedule for listing, creating, editing and deleting schedule rules, and for
 * turning the global scheduler flag on or off. Each rule ties a playlist to a perimeter zone for a
 * daily minute window, either on chosen weekdays or on one specific date. Load reads the config,
 * zones, playlists and rules untracked, after clearing the context's change tracker. The form
 * edits a detached draft plus TimeOnly fields, and these become minutes only in SaveRule. SaveRule
 * reloads the lists, and a delete reloads them once it is confirmed and the rule is found.
 */
using Microsoft.AspNetCore.Components;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Components.Pages;

[Route("/schedule")]
public partial class Schedule : ComponentBase, IDisposable
{
    [Inject] private ILocalization L { get; set; } = default!;
    [Inject] private SystemLogService SysLog { get; set; } = default!;
    /// <summary>
    /// One context serves every handler on this page, so Load clears its tracker before each
    /// reload.
    /// </summary>
    [Inject] private LedPlayerDbContext Db { get; set; } = default!;

    private List<PerimeterConfig> zones = new();
    private List<Playlist> playlists = new();
    /// <summary>
    /// Holds every playlist, quick-action ones included, so rules that point at them still show a
    /// real name.
    /// </summary>
    private Dictionary<int, string> playlistNames = new();
    private List<ScheduleRule> rules = new();
    private DateTime now = DateTime.Now;

    private bool schedulerEnabled;
    private ConfirmDialog confirm = default!;

    /// <summary>
    /// A detached copy, never a listed rule instance, so form edits do not touch the list until
    /// SaveRule stores them.
    /// </summary>
    private ScheduleRule draft = new();
    private TimeOnly draftStart = new(9, 0);
    private TimeOnly draftEnd = new(18, 0);
    /// <summary>
    /// Null makes the rule repeat on Days; a value pins it to that single date, and DaysLabel then
    /// shows the date instead.
    /// </summary>
    private DateOnly? draftDate;
    /// <summary>
    /// Null means the form creates a new rule; otherwise it holds the id that SaveRule updates.
    /// </summary>
    private int? editingId;

    /// <summary>
    /// Ordered Mon to Sun, and DaysLabel lists a custom day set in this order.
    /// </summary>
    private static readonly (ScheduleDays Flag, string Key)[] DayChips =
    {
        (ScheduleDays.Mon, "schedule.d_mon"), (ScheduleDays.Tue, "schedule.d_tue"),
        (ScheduleDays.Wed, "schedule.d_wed"), (ScheduleDays.Thu, "schedule.d_thu"),
        (ScheduleDays.Fri, "schedule.d_fri"), (ScheduleDays.Sat, "schedule.d_sat"),
        (ScheduleDays.Sun, "schedule.d_sun"),
    };

    /// <summary>Main zone, else the first zone.</summary>
    private int? PrimaryZoneId =>
        (zones.FirstOrDefault(z => z.Kind == PerimeterKind.Field) ?? zones.FirstOrDefault())?.Id;

    /// <summary>Multi-zone off → only the primary zone. Multi-zone on → all zones.</summary>
    private IEnumerable<PerimeterConfig> DisplayZones =>
        FeatureFlags.MultiRegion ? zones : zones.Where(z => z.Id == PrimaryZoneId);

    /// <summary>
    /// The subscription comes first, and ResetDraft runs after Load because its defaults come from
    /// the loaded zones and playlists.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        L.CultureChanged += OnCultureChanged;
        await Load();
        ResetDraft();
    }

    // Language switch → re-render; Dispose unsubscribes so the
    // event does not keep a dead page alive.
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    public void Dispose() => L.CultureChanged -= OnCultureChanged;

    private async Task Load()
    {
        // Detaches entities tracked by earlier FindAsync or config edits, so the next lookup reads
        // the database instead of stale tracked copies.
        Db.ChangeTracker.Clear();
        now = DateTime.Now;
        // With no config row, the scheduler is shown as off.
        var cfg = await Db.AppConfigs.AsNoTracking().FirstOrDefaultAsync();
        schedulerEnabled = cfg?.SchedulerEnabled ?? false;
        zones = await Db.PerimeterConfigs.AsNoTracking().OrderBy(z => z.Id).ToListAsync();
        var pls = await Db.Playlists.AsNoTracking().OrderBy(p => p.Name).ToListAsync();
        playlistNames = pls.ToDictionary(p => p.Id, p => p.Name);
        // Quick-action playlists are not offered as rule targets.
        playlists = pls.Where(p => !p.IsQuickAction).ToList();
        rules = await Db.ScheduleRules.AsNoTracking().ToListAsync();
    }

    /// Fresh rule defaults: main perimeter when present, else the first
    /// perimeter, else 0.
    private void ResetDraft()
    {
        editingId = null;
        // When there is no zone or no playlist, the id defaults to 0, and SaveRule then refuses to
        // store the rule.
        draft = new ScheduleRule
        {
            PerimeterConfigId =
                (zones.FirstOrDefault(z => z.Kind == PerimeterKind.Field) ?? zones.FirstOrDefault())?.Id ?? 0,
            PlaylistId = playlists.FirstOrDefault()?.Id ?? 0,
            Days = ScheduleDays.All,
            Priority = 0,
            IsActive = true,
        };
        draftStart = new TimeOnly(9, 0);
        draftEnd = new TimeOnly(18, 0);
        draftDate = null;
    }

    /// <summary>
    /// An unknown id shows as a plain tag, so 7 becomes "#7".
    /// </summary>
    private string PlaylistName(int id) =>
        playlistNames.TryGetValue(id, out var name) ? name : $"#{id}";

    private static string Hhmm(int minutes)
    {
        // Wraps any value into 0..1439, negatives included: -30 becomes 1410, shown as "23:30",
        // and 1440 becomes 0, shown as "00:00".
        minutes = ((minutes % 1440) + 1440) % 1440;
        return $"{minutes / 60:00}:{minutes % 60:00}";
    }

    private string DaysLabel(ScheduleRule r)
    {
        if (r.SpecificDate is { } d) return d.ToString("dd-MM-yyyy");
        if (r.Days == ScheduleDays.All) return L.T("schedule.preset_all");
        if (r.Days == ScheduleDays.Weekdays) return L.T("schedule.preset_weekdays");
        if (r.Days == ScheduleDays.Weekend) return L.T("schedule.preset_weekend");
        // A custom set such as Mon|Wed|Fri joins the three localized day names.
        return string.Join(" ", DayChips.Where(c => (r.Days & c.Flag) != ScheduleDays.None)
            .Select(c => L.T(c.Key)));
    }

    private void ToggleDay(ScheduleDays flag)
    {
        if ((draft.Days & flag) != ScheduleDays.None)
            draft.Days &= ~flag;
        else
            draft.Days |= flag;
    }

    private async Task ToggleScheduler(ChangeEventArgs e)
    {
        var on = (bool)e.Value!;
        var cfg = await Db.AppConfigs.FirstOrDefaultAsync();
        // If the config row is missing, it is created here with Id 1.
        if (cfg is null)
        {
            cfg = new AppConfig { Id = 1 };
            Db.AppConfigs.Add(cfg);
        }
        cfg.SchedulerEnabled = on;
        await Db.SaveChangesAsync();
        SysLog.Warn(SystemLogCategory.Schedule,
            on ? "log.scheduler_on" : "log.scheduler_off");
        schedulerEnabled = on;
    }

    private void StartEdit(ScheduleRule r)
    {
        editingId = r.Id;
        draft = new ScheduleRule
        {
            Id = r.Id,
            PerimeterConfigId = r.PerimeterConfigId,
            Name = r.Name,
            PlaylistId = r.PlaylistId,
            Days = r.Days,
            StartMinutes = r.StartMinutes,
            EndMinutes = r.EndMinutes,
            SpecificDate = r.SpecificDate,
            Priority = r.Priority,
            IsActive = r.IsActive,
            CreatedAt = r.CreatedAt,
        };
        // Clamping keeps TimeSpan inside TimeOnly's single-day range.
        draftStart = TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(Math.Clamp(r.StartMinutes, 0, 1439)));
        // A stored end of 1440 maps to 00:00, and SaveRule turns that back into 1440, so the
        // end-of-day value survives an edit.
        draftEnd = TimeOnly.FromTimeSpan(TimeSpan.FromMinutes(Math.Clamp(r.EndMinutes % 1440, 0, 1439)));
        draftDate = r.SpecificDate;
    }

    private async Task SaveRule()
    {
        // Rejects the zero defaults from ResetDraft, logs the rejection and leaves the draft as it
        // is.
        if (draft.PlaylistId <= 0 || draft.PerimeterConfigId <= 0)
        {
            SysLog.Warn(SystemLogCategory.Schedule, "log.save_rejected", "Zamanlama kuralı — playlist ya da kat seçilmedi");
            return;
        }
        // For example, 09:30 gives 9 * 60 + 30 = 570.
        draft.StartMinutes = draftStart.Hour * 60 + draftStart.Minute;
        draft.EndMinutes = draftEnd.Hour * 60 + draftEnd.Minute;
        // An end of midnight means the end of the day.
        if (draft.EndMinutes == 0) draft.EndMinutes = 1440;
        draft.SpecificDate = draftDate;

        if (editingId is { } id)
        {
            // The rule is fetched again by id. If it no longer exists, nothing is saved or logged,
            // but the lists still reload.
            var existing = await Db.ScheduleRules.FindAsync(id);
            if (existing is not null)
            {
                existing.PerimeterConfigId = draft.PerimeterConfigId;
                // Trims the name, and a null name is stored as empty.
                existing.Name = draft.Name?.Trim() ?? "";
                existing.PlaylistId = draft.PlaylistId;
                existing.Days = draft.Days;
                existing.StartMinutes = draft.StartMinutes;
                existing.EndMinutes = draft.EndMinutes;
                existing.SpecificDate = draft.SpecificDate;
                existing.Priority = draft.Priority;
                existing.IsActive = draft.IsActive;
                await Db.SaveChangesAsync();
                SysLog.Info(SystemLogCategory.Schedule, "log.schedule_rule_updated", DescribeRule(existing));
            }
        }
        else
        {
            draft.Name = draft.Name?.Trim() ?? "";
            draft.CreatedAt = DateTimeOffset.UtcNow;
            // The draft instance itself becomes tracked. ResetDraft then replaces the field, and
            // the next Load detaches the entity.
            Db.ScheduleRules.Add(draft);
            await Db.SaveChangesAsync();
            SysLog.Info(SystemLogCategory.Schedule, "log.schedule_rule_created", DescribeRule(draft));
        }
        await Load();
        ResetDraft();
    }

    private async Task DeleteRule(ScheduleRule r)
    {
        // Rules without a name are labelled by their playlist.
        var label = string.IsNullOrWhiteSpace(r.Name) ? PlaylistName(r.PlaylistId) : r.Name;
        // Scheduling runs on air — never delete without an in-app confirm.
        if (!await confirm.ShowAsync(string.Format(L.T("schedule.del_confirm"), label))) return;
        var rule = await Db.ScheduleRules.FindAsync(r.Id);
        // If the rule is already gone, the method returns without a reload.
        if (rule is null) return;
        // The log runs before Remove, so the description is built from the stored entity.
        SysLog.Warn(SystemLogCategory.Schedule, "log.schedule_rule_deleted", DescribeRule(rule));
        Db.ScheduleRules.Remove(rule);
        await Db.SaveChangesAsync();
        // Clears a form that was editing the deleted rule, so a later save does not target the
        // removed id.
        if (editingId == r.Id) ResetDraft();
        await Load();
    }

    /// <summary>
    /// Formats minutes directly rather than through Hhmm, so an end of 1440 reads "24:00". Days
    /// prints as the enum's own name or names.
    /// </summary>
    private string DescribeRule(ScheduleRule r) =>
        $"#{r.Id} \"{(string.IsNullOrWhiteSpace(r.Name) ? PlaylistName(r.PlaylistId) : r.Name)}\"" +
        $" · {PlaylistName(r.PlaylistId)} · kat #{r.PerimeterConfigId} · {r.StartMinutes / 60:00}:{r.StartMinutes % 60:00}–{r.EndMinutes / 60:00}:{r.EndMinutes % 60:00}" +
        (r.SpecificDate is { } d ? $" · {d:dd.MM.yyyy}" : $" · {r.Days}") +
        $" · öncelik {r.Priority} · {(r.IsActive ? "aktif" : "pasif")}";
}
