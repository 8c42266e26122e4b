/*
 * Edits the LED perimeter templates on the /setup page: one field template and any number of
 * section templates, each shown as a tab. activeSectionId alone decides which template is active,
 * and null means the field template. RefreshTabs reads the tab lists without tracking.
 * LoadConfigForActive clears the shared Db change tracker and loads the active template with its
 * segments into model. The editing methods change model only in memory until Save writes it. Blind
 * slots stay as text in blindText until Save parses and normalizes them, and the cabinet test
 * sends commands straight to the hub display group of the saved template.
 */
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Hubs;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.JSInterop;

namespace LedPlayer.Web.Components.Pages;

// `/setup` sayfası — code-behind. Saha şablonu ve (çoklu bölge açıksa) kat
// şablonları sekmelerle düzenlenir; kör-kabin slotları kalıcılaştırılır.
public partial class Setup : ComponentBase, IDisposable
{
    /// <summary>
    /// DeleteCurrentSection dereferences this with !, so it must be bound before a deletion can
    /// run.
    /// </summary>
    private LedPlayer.Web.Components.Shared.ConfirmDialog? confirm;

    private List<PerimeterConfig> sections = new(); // kat şablonları
    private List<PerimeterConfig> allConfigs = new(); // Çıktı Haritası için tüm şablonlar
    private int? activeSectionId;                       // null = saha şablonu
    private string newSectionName = "";
    /// <summary>
    /// This is null when the active tab has no stored template, for example the field tab before
    /// CreateFieldTemplate. Loaded instances are tracked by Db, so edits stay pending until Save or
    /// a tab switch.
    /// </summary>
    private PerimeterConfig? model;
    private string? savedMessage;
    private string? errorMessage;
    private string? blindText; // kör kabin slotları ("3,11,19" / "21-23")
    private const int MaxGridCells = 1200; // bundan büyük panelde kör-kabin ızgarası çizilmez
    private bool fieldConfigExists;
    private bool showNewSection;

    // Kabin Test Modu: aktif şablonun ekranlarında uzaktan aç/kapa; doğrudan
    // hub grubu üzerinden gönderilir.
    private bool cabinetTestRunning;

    // Görsel matris: ızgara + raw throughput. Aktif şablon
    // (saha/kat) kabin sayısından anlık türer — Save gerektirmez.
    private int MatrixTotalCab => model?.Segments.Sum(s => s.CabinetCount) ?? 0;
    /// <summary>
    /// Without a processing width, the width falls back to all cabinets in one row, e.g. 50
    /// cabinets × 192 px = 9600 px.
    /// </summary>
    private int MatrixResW => model == null ? 0 : model.ProcessingWidthPx > 0 ? model.ProcessingWidthPx : MatrixTotalCab * model.CabinetWidthPx;
    /// <summary>
    /// Without a processing height, the height falls back to a single cabinet row.
    /// </summary>
    private int MatrixResH => model == null ? 0 : model.ProcessingHeightPx > 0 ? model.ProcessingHeightPx : model.CabinetHeightPx;
    /// <summary>
    /// Raw rate at 24 bits per pixel, with fps floored to 1. For example, 9600×96 at 50 fps gives
    /// 9600·96·50·24/1e9 ≈ 1.11 Gbps.
    /// </summary>
    private double MatrixGbps => (double)MatrixResW * MatrixResH * Math.Max(1, model?.TargetFps ?? 1) * 24 / 1e9;

    private async Task StartCabinetTest()
    {
        // Id 0 means the template is not stored yet, so no display group exists for it.
        if (model is null || model.Id == 0) return;
        await Hub.Clients.Group(PlayerHub.DisplayGroup(model.Id))
            .SendAsync("ShowCabinetTest");
        SysLog.Warn(SystemLogCategory.Setup, "log.cabinet_test_on", $"{model.Name} (kat #{model.Id})");
        // The flag is set only after SendAsync completes, so a failed send leaves it unchanged.
        cabinetTestRunning = true;
    }

    private async Task StopCabinetTest()
    {
        if (model is null || model.Id == 0) return;
        await Hub.Clients.Group(PlayerHub.DisplayGroup(model.Id))
            .SendAsync("HideCabinetTest");
        SysLog.Info(SystemLogCategory.Setup, "log.cabinet_test_off", $"{model.Name} (kat #{model.Id})");
        cabinetTestRunning = false;
    }

    protected override async Task OnInitializedAsync()
    {
        L.CultureChanged += OnCultureChanged;
        await RefreshTabs();
        // At first load activeSectionId is null, so the field template is loaded.
        await LoadConfigForActive();
    }

    // Dil değiştiğinde yeniden çiz.
    private void OnCultureChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Removes the handler added in OnInitializedAsync so no redraw is requested for a disposed
    /// page.
    /// </summary>
    public void Dispose() => L.CultureChanged -= OnCultureChanged;

    // Sekmeleri (saha + tüm kat şablonları) DB'den tazele.
    private async Task RefreshTabs()
    {
        // AsNoTracking keeps these lists at stored values and keeps them from sharing instances
        // with the tracked model being edited.
        fieldConfigExists = await Db.PerimeterConfigs.AsNoTracking()
            .AnyAsync(c => c.Kind == PerimeterKind.Field);
        sections = await Db.PerimeterConfigs.AsNoTracking()
            .Where(c => c.Kind == PerimeterKind.Section)
            .OrderBy(c => c.Id).ToListAsync();
        allConfigs = await Db.PerimeterConfigs.AsNoTracking()
            .Include(c => c.Segments).OrderBy(c => c.Kind).ThenBy(c => c.Id).ToListAsync();
    }

    // Aktif sekmenin şablonunu yükle (yoksa null).
    private async Task LoadConfigForActive()
    {
        Db.ChangeTracker.Clear(); // önceki sekmenin kaydedilmemiş değişiklikleri atılır
        // On the field tab the lowest-Id field config is taken if several exist. On a section tab
        // the config is matched by its id.
        PerimeterConfig? loaded = IsFieldActive
            ? await Db.PerimeterConfigs.Include(c => c.Segments)
                .Where(c => c.Kind == PerimeterKind.Field).OrderBy(c => c.Id).FirstOrDefaultAsync()
            : await Db.PerimeterConfigs.Include(c => c.Segments)
                .Where(c => c.Id == activeSectionId).FirstOrDefaultAsync();
        if (loaded is not null)
        {
            model = loaded;
            // Sorting by Order makes list indexes match Order, which RemoveSegment relies on.
            model.Segments = model.Segments.OrderBy(s => s.Order).ToList();
        }
        else model = null;
        // The blind text is copied so that text edits do not touch model until Save.
        blindText = model?.BlindCabinets;
        errorMessage = null;
    }

    // Sekme-seçiciden şablon değiştir.
    private async Task SwitchToField()
    {
        // The early return prevents a reload, which would clear the tracker and discard unsaved
        // edits on the same tab.
        if (IsFieldActive) return;
        activeSectionId = null;
        savedMessage = null;
        showNewSection = false;
        cabinetTestRunning = false; // test durumu yeni şablon için sıfırlanır
        await LoadConfigForActive();
    }

    private async Task SwitchToSection(int sectionId)
    {
        // Same guard as SwitchToField, so clicking the current tab keeps unsaved edits.
        if (activeSectionId == sectionId) return;
        activeSectionId = sectionId;
        savedMessage = null;
        showNewSection = false;
        cabinetTestRunning = false;
        await LoadConfigForActive();
    }

    // Boş saha şablonu — butonla oluşturulur; kullanıcı adını kendisi girer.
    private void CreateFieldTemplate()
    {
        // This instance is not added to Db, so it keeps Id 0 and Save inserts it.
        model = new PerimeterConfig
        {
            Name = L.T("setup.kind_field"), Kind = PerimeterKind.Field
        };
        // The default field layout is a single 50-cabinet front segment.
        model.Segments.Add(new Segment
        {
            Order = 0, Label = "Front", CabinetCount = 50, Position = SegmentPosition.FrontLong
        });
        blindText = null;
        errorMessage = null;
    }

    private void OpenNewSection()
    {
        showNewSection = true;
        newSectionName = "";
    }

    private void CancelNewSection()
    {
        showNewSection = false;
        newSectionName = "";
    }

    private async Task OnNewSectionKey(KeyboardEventArgs e)
    {
        // Enter with a blank name does nothing; Escape closes the input.
        if (e.Key == "Enter" && !string.IsNullOrWhiteSpace(newSectionName)) await CreateNewSection();
        else if (e.Key == "Escape") CancelNewSection();
    }

    // Yeni kat şablonu — adıyla oluşturulur ve sekmesi açılır.
    private async Task CreateNewSection()
    {
        if (string.IsNullOrWhiteSpace(newSectionName)) return;
        string name = newSectionName.Trim();
        // Unlike the field template, a section is written to the database right away with 192×96
        // px cabinets.
        PerimeterConfig section = new()
        {
            Name = name, Kind = PerimeterKind.Section,
            CabinetWidthPx = 192, CabinetHeightPx = 96
        };
        section.Segments.Add(new Segment
        {
            Order = 0, Label = name, CabinetCount = 10, Position = SegmentPosition.Custom
        });
        Db.PerimeterConfigs.Add(section);
        // After SaveChangesAsync, section.Id holds the generated key used in the log and as the
        // new tab id.
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Setup, "log.section_created", $"#{section.Id} \"{name}\"");
        showNewSection = false;
        newSectionName = "";
        activeSectionId = section.Id; // yeni sekme açıksın
        await RefreshTabs();
        await LoadConfigForActive();
    }

    // Aktif kat şablonunu sil (onaylı).
    private async Task DeleteCurrentSection()
    {
        // The field template and unsaved templates cannot be deleted here.
        if (model is null || IsFieldActive || model.Id == 0) return;
        bool ok = await confirm!.ShowAsync(string.Format(L.T("setup.delete_section_confirm"), model.Name),
            danger: true);
        if (!ok) return;
        SysLog.Warn(SystemLogCategory.Setup, "log.section_deleted", $"#{model.Id} \"{model.Name}\"");
        // model is tracked from LoadConfigForActive, so Remove deletes it together with whatever
        // Db deletes along with it.
        Db.PerimeterConfigs.Remove(model);
        await Db.SaveChangesAsync();
        activeSectionId = null; // saha şablonuna dön
        await RefreshTabs();
        await LoadConfigForActive();
    }

    // ----- Modelleme -----
    private void AddSegment()
    {
        if (model is null) return;
        // Setting Order to the current count keeps the orders contiguous from 0 to n-1.
        model.Segments.Add(new Segment
        {
            Order = model.Segments.Count,
            Label = IsFieldActive ? $"Kenar {model.Segments.Count + 1}" : $"Parça {model.Segments.Count + 1}",
            CabinetCount = 10,
            Position = SegmentPosition.Custom
        });
    }

    private void RemoveSegment(int idx)
    {
        if (model is null) return;
        model.Segments.RemoveAt(idx);
        // Renumbering after removal keeps Order contiguous. For example, removing index 1 of three
        // segments turns the orders 0,2 into 0,1.
        for (int i = 0; i < model.Segments.Count; i++) model.Segments[i].Order = i;
    }

    private void AutoCalcResolution()
    {
        if (model is null) return;
        int totalCab = model.Segments.Sum(s => s.CabinetCount);
        // With zero cabinets the resolution is left unchanged.
        if (totalCab == 0) return;
        // Without CabinetsPerRow, all cabinets sit in one row and rows is 1.
        int cpr = model.CabinetsPerRow > 0 ? model.CabinetsPerRow : totalCab;
        // Satır sayısı kör slotları hesaba katar — kör slotlar işlem boyutunda yer tutar.
        int rows = model.CabinetsPerRow > 0
            ? CabinetGrid.Rows(totalCab, cpr, CabinetGrid.ParseBlind(blindText, out _))
            : 1;
        // For example, 10 per row at 192 px gives a width of 1920 px. The height is the row count
        // from CabinetGrid.Rows times the cabinet height.
        model.ProcessingWidthPx = cpr * model.CabinetWidthPx;
        model.ProcessingHeightPx = rows * model.CabinetHeightPx;
    }

    // Izgarada bir slotun kör durumunu aç/kapa; metin alanıyla aynı listeyi
    // günceller. Geçersiz metin → hata.
    private void ToggleBlind(int slot)
    {
        if (model is null) return;
        // On a parse error, blindText is left as typed so the user can correct it.
        SortedSet<int> set = CabinetGrid.ParseBlind(blindText, out string? err);
        if (err is not null)
        {
            errorMessage = string.Format(L.T("setup.blind_invalid"), err);
            return;
        }
        errorMessage = null;
        // Remove returns false when the slot is absent, so a click either clears or adds that
        // slot.
        if (!set.Remove(slot)) set.Add(slot);
        // An empty set is stored as null rather than as an empty string.
        blindText = set.Count == 0 ? null : CabinetGrid.FormatBlind(set);
    }

    private async Task Save()
    {
        if (model is null) return;
        errorMessage = null;
        SortedSet<int> blindSet = CabinetGrid.ParseBlind(blindText, out string? blindError);
        if (blindError is not null)
        {
            errorMessage = string.Format(L.T("setup.blind_invalid"), blindError);
            return;
        }
        // Kör slotların açtığı fazla slot sayısı gerçek kabin sayısını aşarsa kaydetme.
        int totalCab = model.Segments.Sum(s => s.CabinetCount);
        // For example, if SlotCount returns 45 for 20 cabinets, extraPossible is 25, which exceeds
        // 20, so Save stops. This limit applies only when CabinetsPerRow is set.
        int extraPossible = CabinetGrid.SlotCount(totalCab, blindSet) - totalCab;
        if (model.CabinetsPerRow > 0 && totalCab > 0 && extraPossible > totalCab)
        {
            errorMessage = string.Format(L.T("setup.blind_too_many"), extraPossible, totalCab);
            return;
        }
        model.BlindCabinets = blindSet.Count == 0 ? null : CabinetGrid.FormatBlind(blindSet);
        blindText = model.BlindCabinets; // normalize (ör. "11,3,3" → "3,11")
        // Kind always follows the active tab, not any value carried by the model.
        model.Kind = IsFieldActive ? PerimeterKind.Field : PerimeterKind.Section;
        if (!IsFieldActive)
            foreach (Segment seg in model.Segments) seg.Position = SegmentPosition.Custom;

        // Id 0 marks a new template to insert. Otherwise Update marks the model and its segments
        // as modified.
        if (model.Id == 0) Db.PerimeterConfigs.Add(model);
        else Db.PerimeterConfigs.Update(model);
        try
        {
            await Db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            SysLog.Error(SystemLogCategory.Setup, "log.save_failed", "Saha/kat şablonu — " + ex.Message);
            // Rethrowing after logging lets the failure propagate, and the saved message is not
            // shown.
            throw;
        }
        // Kaydedilen şablonun özet satırı.
        SysLog.Warn(
            SystemLogCategory.Setup, "log.setup_saved",
            $"#{model.Id} \"{model.Name}\" ({model.Kind}) · {model.Segments.Count} parça" +
            $" · {model.Segments.Sum(x => x.CabinetCount)} kabin · kabin {model.CabinetWidthPx}×{model.CabinetHeightPx}" +
            $" · işlem {model.ProcessingWidthPx}×{model.ProcessingHeightPx} · {model.TargetFps} fps" +
            (blindSet.Count > 0 ? $" · kör {blindSet.Count} slot ({model.BlindCabinets})" : ""));
        if (!IsFieldActive && activeSectionId is null) activeSectionId = model.Id; // yeni kat — sekme aç
        await RefreshTabs();
        savedMessage = L.T("common.saved");
        // The confirmation text is cleared 1.5 s after a successful save.
        await Task.Delay(1500);
        savedMessage = null;
    }

    // Saha görünümündeki kenar etiketi: ad · kabin sayısı (piksel genişliği).
    private string SegmentSummary(Segment? s)
    {
        if (s is null) return "—";
        // The pixel width is cabinet count × cabinet width, e.g. 50 × 192 = 9600 px. A blank label
        // falls back to "Kenar". model must be non-null when this is called.
        return $"{(string.IsNullOrWhiteSpace(s.Label) ? "Kenar" : s.Label)} · {s.CabinetCount} {L.T("scenes.cabinet_word")} ({s.CabinetCount * model!.CabinetWidthPx} px)";
    }

    [Inject] private ILocalization L { get; set; } = null!;
    [Inject] private NavigationManager Nav { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IHubContext<PlayerHub> Hub { get; set; } = null!;
    [Inject] private SystemLogService SysLog { get; set; } = null!;
    /// <summary>
    /// A single context is shared by every method here, so ChangeTracker.Clear and SaveChangesAsync
    /// affect everything it tracks.
    /// </summary>
    [Inject] private LedPlayerDbContext Db { get; set; } = null!;

    private bool IsFieldActive => activeSectionId is null;
}
