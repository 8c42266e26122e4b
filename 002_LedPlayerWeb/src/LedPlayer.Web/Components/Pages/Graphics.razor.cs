/*
 * Backs the graphic generator page. On start it checks the module licence, then loads presets,
 * teams, font families, each preset's last generated media asset and the image assets offered as
 * backgrounds. The user edits one draft preset at a time. Its template parameters live in a
 * separate string dictionary that is serialized into ParamsJson only when SaveInternal runs. The
 * preview URL is rebuilt from the draft, the selected player, the free text and the parameters.
 * Save, Generate and GenerateSquad all persist through SaveInternal and then reload the lists.
 * LoadSquadAsync must follow any change to the draft's team so that the squad and the selected
 * player stay consistent.
 */
using System.Globalization;
using System.Text.Json;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Components.Shared;
using LedPlayer.Web.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Components.Pages;

/// <summary>
/// Grafik üreteci sayfası mantığı: ön ayar şablonları (maç, MVP, gol, banner, genel), takım ve
/// yazı tipi seçimi, şablon parametreleri, oyuncu/serbest metin ile önizleme ve görsel üretimi.
/// </summary>
public partial class Graphics : ComponentBase
{
    /// <summary>
    /// Widest on-screen preview in pixels. For a 2048×128 graphic the scale is 1100/2048 ≈ 0.537,
    /// so the box height is ceil(128 × 0.537) = 69.
    /// </summary>
    private const int PreviewBoxWidth = 1100;

    [Inject] private ILocalization L { get; set; } = default!;
    [Inject] private SystemLogService SysLog { get; set; } = default!;
    [Inject] private HtmlRenderService Renderer { get; set; } = default!;
    [Inject] private GraphicAssetService GraphicSvc { get; set; } = default!;
    /// <summary>
    /// Presets are queried through this context with tracking, so edits made directly on a loaded
    /// preset are written by the next SaveChangesAsync.
    /// </summary>
    [Inject] private LedPlayerDbContext Db { get; set; } = default!;

    private List<GraphicPreset> presets = new();
    private List<Team> teams = new();
    private List<TeamPlayer> squad = new();
    private List<string> fontFamilies = new();           // AppFont'tan, sıralı tekil aile adları
    private Dictionary<int, MediaAsset> assets = new();  // ön ayarın son ürettiği MediaAsset (medyadan silindiyse yok)
    private List<MediaAsset> backgroundImages = new();   // zemin görsel (BG) picker'ı için
    private ConfirmDialog confirm = default!;

    private GraphicPreset? draft;                        // null = liste; nesne = create (Id=0) veya edit
    private Dictionary<string, string> draftParams = new();  // editlenen şablonun param değerlerinin kopyası
    private int selectedPlayerId;                        // önizleme/üretim için oyuncu (0 = yok)
    private string freeText = "";                        // oyuncu yerine serbest metin
    private int bandWidth = 2048;                        // banner boyu (LoadAsync'te çözülür)
    private int bandHeight = 128;
    private bool busy;
    private string? pageError;
    private string? pageInfo;
    /// <summary>
    /// Stays true until OnInitializedAsync replaces it with the service's answer.
    /// </summary>
    private bool momLicensed = true;

    protected override async Task OnInitializedAsync()
    {
        momLicensed = await GraphicSvc.IsModuleLicensedAsync();
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        presets = await Db.GraphicPresets.OrderBy(p => p.Id).ToListAsync();
        teams = await Db.Teams.OrderBy(t => t.Order).ThenBy(t => t.Id).ToListAsync();
        // Distinct is needed because several font rows can share one family.
        fontFamilies = await Db.AppFonts.Select(f => f.Family).Distinct().OrderBy(f => f).ToListAsync();

        // Only presets that point at a generated asset contribute ids. Assets missing from the
        // query simply stay absent from the dictionary.
        var ids = presets.Where(p => p.LastMediaAssetId != null).Select(p => p.LastMediaAssetId!.Value).ToList();
        assets = await Db.MediaAssets.AsNoTracking().Where(a => ids.Contains(a.Id)).ToDictionaryAsync(a => a.Id);
        backgroundImages = await Db.MediaAssets.AsNoTracking()
            .Where(a => a.Kind == MediaKind.Image)
            .OrderBy(a => a.OriginalFileName).ToListAsync();

        // Banner boyutu, varsayılan ön ayarla GraphicAssetService'ten çözülür
        var defaultPreset = new GraphicPreset();
        (bandWidth, bandHeight) = await GraphicSvc.ResolveSizeAsync(defaultPreset);
        // Runs last because the squad depends on the draft, which can still be open after a save
        // or generate.
        await LoadSquadAsync();
    }

    private async Task LoadSquadAsync()
    {
        // A squad is loaded only for a positive team id; otherwise it is an empty list. The
        // selected player is then cleared if that player is no longer in it.
        squad = draft?.TeamId is { } tid && tid > 0
            ? await Db.TeamPlayers.AsNoTracking().Where(p => p.TeamId == tid && p.IsActive)
                .OrderBy(p => p.Order).ThenBy(p => p.Id).ToListAsync()
            : new List<TeamPlayer>();
        // seçili oyuncu takımla birlikte değişirse eskisi listede yoktur — sıfırla
        if (!squad.Any(p => p.Id == selectedPlayerId)) { selectedPlayerId = 0; }
    }

    /// <summary>
    /// These parameter keys are edited with the background image picker instead of a text field.
    /// </summary>
    private static bool BgImageField(string key) => key is "zemin_gorsel" or "zemin_gorsel_sig";

    /// <summary>
    /// Null when the preset has no last asset or that asset was not found at load time.
    /// </summary>
    private MediaAsset? AssetOf(GraphicPreset p) =>
        p.LastMediaAssetId is { } aid && assets.TryGetValue(aid, out var a) ? a : null;

    /// <summary>
    /// With no draft, the lookup is made with a null key.
    /// </summary>
    private GraphicTemplate? CurrentTemplate => GraphicTemplateCatalog.Find(draft?.TemplateKey);

    /// <summary>Kart alt başlığı: şablon adı, takım seçiliyse takım adıyla birlikte.</summary>
    private string Subtitle(GraphicPreset p)
    {
        var tplName = L.T("graphics.tpl." + p.TemplateKey);
        // A team missing from the loaded list just drops the " · team" suffix.
        var teamName = p.TeamId is { } id ? teams.FirstOrDefault(t => t.Id == id)?.Name : null;
        return teamName != null ? tplName + " · " + teamName : tplName;
    }

    /// <summary>Draft'ın takım seçimi select bağlaması (0 = takım yok).</summary>
    private int DraftTeamId
    {
        get => draft?.TeamId ?? 0;
        // Zero or a negative value clears the team, so the select's "no team" option maps to null.
        set { if (draft != null) draft.TeamId = value > 0 ? value : null; }
    }

    /// <summary>Draft'ın yazı tipi select bağlaması — boş = varsayılan (GraphicAssetService'in seçtiği aile)</summary>
    private string DraftFont
    {
        get => draft?.FontFamily ?? "";
        // Blank input is stored as null so the service chooses its default family.
        set { if (draft != null) draft.FontFamily = string.IsNullOrWhiteSpace(value) ? null : value; }
    }

    /// <summary>Takım seçimi değişince: takımın kadrosu yeniden yüklenir ve seçilen takımın birincil
    /// rengi draftParams'taki "renk" alanına otomatik yazılır (şablonda renk alanı varsa).</summary>
    private async Task OnTeamChanged()
    {
        // The squad is reloaded first, which also resets a player who belonged to the previous
        // team.
        await LoadSquadAsync();
        // The colour is overwritten only when the team has a non-blank primary colour and the
        // current template has a "renk" field.
        if (draft?.TeamId is { } tid && teams.FirstOrDefault(t => t.Id == tid) is { } team
            && !string.IsNullOrWhiteSpace(team.PrimaryColor) && draftParams.ContainsKey("renk"))
        {
            draftParams["renk"] = team.PrimaryColor;
        }
    }

    private void OnPlayerChanged()
    {
        // Choosing a player clears the free text; going back to 0 leaves it as it is.
        if (selectedPlayerId > 0) { freeText = ""; }
    }

    private async Task StartNew()
    {
        var tpl = GraphicTemplateCatalog.Default;
        // Id stays 0, which makes SaveInternal add this preset as a new row.
        draft = new GraphicPreset
        {
            Name = "",
            TemplateKey = tpl.Key,
            TeamId = teams.FirstOrDefault()?.Id,
            // varsayılan olarak banner boyu
            WidthPx = bandWidth,
            HeightPx = bandHeight,
            FontWeight = 500
        };
        draftParams = FreshParams(tpl);
        selectedPlayerId = 0;
        freeText = "";
        pageError = pageInfo = null;
        // Loads the squad of the first team, which is preselected above.
        await LoadSquadAsync();
    }

    private async Task Edit(GraphicPreset p)
    {
        // The draft is the listed preset object itself, not a copy.
        draft = p;
        // An unknown stored template key falls back to the default template.
        var tpl = GraphicTemplateCatalog.Find(p.TemplateKey) ?? GraphicTemplateCatalog.Default;
        draftParams = GraphicTemplateCatalog.ReadParams(tpl, p.ParamsJson);
        selectedPlayerId = 0;
        freeText = "";
        pageError = pageInfo = null;
        await LoadSquadAsync();
    }

    /// <summary>Şablon değişince: yeni şablonun varsayılanları alınır; kullanıcının girdiği ve eski
    /// şablonun varsayılanından farklı olan değerler, yeni şablonda aynı key'li alan varsa taşınır.</summary>
    private void OnTemplateChanged(ChangeEventArgs e)
    {
        // The change is ignored without a draft or for an unknown template key.
        if (draft == null) return;
        var newTpl = GraphicTemplateCatalog.Find(e.Value?.ToString());
        if (newTpl == null) return;
        var oldTpl = GraphicTemplateCatalog.Find(draft.TemplateKey);
        draft.TemplateKey = newTpl.Key;
        var oldDefaults = oldTpl == null ? new Dictionary<string, string>() : FreshParams(oldTpl);
        var newDefaults = FreshParams(newTpl);
        // Only keys of the new template are considered, so values for keys it lacks are dropped. A
        // non-blank value is carried over when it differs from the old default. For example, an
        // untouched localized "ust_metin" is replaced by the new template's own default, while
        // typed text is kept.
        foreach (var p in newTpl.Params)
        {
            if (draftParams.TryGetValue(p.Key, out var cur) && !string.IsNullOrWhiteSpace(cur)
                && (!oldDefaults.TryGetValue(p.Key, out var oldDef) || oldDef != cur))
            {
                newDefaults[p.Key] = cur;
            }
        }
        draftParams = newDefaults;
    }

    /// <summary>
    /// Missing or null values read as an empty string.
    /// </summary>
    private string GetParam(string key) => draftParams.TryGetValue(key, out var v) ? v ?? "" : "";
    private void SetParam(string key, string value) => draftParams[key] = value;
    /// <summary>
    /// Flags are stored as "1" or "0"; anything else counts as off.
    /// </summary>
    private bool ParamOn(string key) => GetParam(key) == "1";
    /// <summary>
    /// A non-bool event value stores "0".
    /// </summary>
    private void SetParamFlag(string key, ChangeEventArgs e) => SetParam(key, e.Value is bool b && b ? "1" : "0");

    private string ParamLabel(string key)
    {
        var loc = L.T("graphics.param." + key);
        return loc == "graphics.param." + key ? key : loc;  // yerel metin yoksa ham key göster
    }

    /// <summary>Param varsayılanları; MVP/gol şablonlarının "ust_metin"i ve banner'ın "metin"i
    /// yerelleştirilmiş kelimeden alınır.</summary>
    private Dictionary<string, string> FreshParams(GraphicTemplate t)
    {
        // A null JSON argument yields the template's defaults.
        var p = GraphicTemplateCatalog.ReadParams(t, null);
        // The pattern binds as t.Key is ("motm" or "goal"), so both template keys get their own
        // localized word.
        if (p.ContainsKey("ust_metin") && t.Key is "motm" or "goal")
        { p["ust_metin"] = L.T("graphics.word." + t.Key); }
        if (p.ContainsKey("metin") && t.Key == "banner")
        { p["metin"] = L.T("graphics.word.banner"); }
        return p;
    }

    private void UseBandSize()
    {
        // Resets the draft to the banner size resolved in LoadAsync.
        if (draft is not null) { draft.WidthPx = bandWidth; draft.HeightPx = bandHeight; }
    }

    // ---------- Önizleme ----------

    private int PreviewW => draft is { WidthPx: > 0 } ? draft.WidthPx : bandWidth;
    /// <summary>
    /// A zero or negative draft size falls back to the banner size, both here and for the width.
    /// </summary>
    private int PreviewH => draft is { HeightPx: > 0 } ? draft.HeightPx : bandHeight;

    /// <summary>iframe'in ölçeği (orijinal boyutu değiştirmez; küçük ekranlara sığdırmak için).</summary>
    private double PreviewScale =>
        PreviewW > 0 ? Math.Min(1.0, PreviewBoxWidth / (double)PreviewW) : 1.0;

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator for CSS, with at most four decimals,
    /// for example 0.5371.
    /// </summary>
    private string PreviewScaleCss => PreviewScale.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>Önizleme kutusunun ölçeklenmiş iframe'e göre yüksekliği.</summary>
    private int PreviewBoxHeight => (int)Math.Ceiling(PreviewH * PreviewScale);

    /// <summary>
    /// Recomputed on each render, so parameter, player or text changes show up in the iframe.
    /// </summary>
    private string PreviewUrl => draft is null ? "about:blank" :
        GraphicSvc.PageUrl(draft, selectedPlayerId, freeText, draftParams, false);

    // ---------- Kaydet / üret ----------

    private async Task<bool> SaveInternal()
    {
        if (draft is null) { return false; }
        // draftParams is the only source of parameter values, so it is serialized again on every
        // save.
        draft.ParamsJson = JsonSerializer.Serialize(draftParams);
        var isNew = draft.Id == 0;
        // Existing presets are already tracked and need no Add.
        if (isNew) { Db.GraphicPresets.Add(draft); }
        // After saving, a new preset has its database Id, which the log line then uses.
        await Db.SaveChangesAsync();
        SysLog.Info(SystemLogCategory.Design, isNew ? "log.graphic_preset_created" : "log.graphic_preset_updated",
            $"#{draft.Id} \"{draft.Name}\" · {draft.TemplateKey} · {draft.WidthPx}×{draft.HeightPx}");
        return true;
    }

    private async Task Save()
    {
        busy = true; pageError = pageInfo = null;
        try
        {
            // SaveInternal returns false only when there is no draft; in that case no message is
            // shown.
            if (await SaveInternal())
            {
                pageInfo = L.T("graphics.saved");
                await LoadAsync();
            }
        }
        catch (Exception ex)
        {
            pageError = ex.Message;
            SysLog.Error(SystemLogCategory.Design, "log.save_failed", "Grafik ön ayarı — " + ex.Message);
        }
        finally { busy = false; }
    }

    private async Task Generate()
    {
        if (draft is null) { return; }
        busy = true; pageError = pageInfo = null;
        try
        {
            // Saving first means the image is built from the stored preset. If saving throws,
            // nothing is generated.
            await SaveInternal();
            // The name comes from the squad when a player is chosen, otherwise from the free text,
            // which may be empty.
            var playerName = selectedPlayerId > 0
                ? squad.FirstOrDefault(p => p.Id == selectedPlayerId)?.Name : freeText;
            var asset = await GraphicSvc.GenerateAsync(draft, selectedPlayerId, freeText, draftParams, playerName);
            pageInfo = string.Format(L.T("graphics.generated"), asset.OriginalFileName, asset.WidthPx, asset.HeightPx);
            SysLog.Info(SystemLogCategory.Design, "log.graphic_generated", $"{asset.OriginalFileName} ({asset.WidthPx}×{asset.HeightPx})");
            // Reloading refreshes the assets dictionary so the card shows the new image.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            pageError = ex.Message;
            SysLog.Error(SystemLogCategory.Design, "log.graphic_failed", ex.Message);
        }
        finally { busy = false; }
    }

    /// <summary>Seçili takımın kadrosundaki her oyuncu için ayrı bir görsel üretir.</summary>
    private async Task GenerateSquad()
    {
        // Without a draft or with an empty squad there is nothing to ask about or generate.
        if (draft is null || squad.Count == 0) { return; }
        if (!await confirm.ShowAsync(string.Format(L.T("graphics.squad_confirm"), squad.Count)))
        { return; }
        busy = true; pageError = pageInfo = null;
        var ok = 0; var failed = 0;
        try
        {
            // The preset is saved once, before the loop.
            await SaveInternal();
            foreach (var p in squad)
            {
                // Each player is tried separately, so one failure is counted and logged while the
                // rest still run. For example, 11 players with one failure ends at 10 ok and 1
                // failed.
                try
                {
                    await GraphicSvc.GenerateAsync(draft, p.Id, null, draftParams, p.Name);
                    ok++;
                }
                catch (Exception ex)
                {
                    failed++;
                    SysLog.Warn(SystemLogCategory.Design, "log.graphic_failed", p.Name + " — " + ex.Message);
                }
                pageInfo = string.Format(L.T("graphics.squad_progress"), ok + failed, squad.Count);
                // Pushes the progress text to the UI after each player, since the loop runs inside
                // a single handler.
                StateHasChanged();
            }
            pageInfo = string.Format(L.T("graphics.squad_done"), ok, failed);
            await LoadAsync();
        }
        catch (Exception ex) { pageError = ex.Message; }
        finally { busy = false; }
    }

    private async Task Delete(GraphicPreset p)
    {
        if (!await confirm.ShowAsync(string.Format(L.T("graphics.delete_confirm"), p.Name))) { return; }
        try
        {
            // The preset comes from the tracked list, so Remove deletes it directly.
            Db.GraphicPresets.Remove(p);
            await Db.SaveChangesAsync();
            // Closes the editor when the deleted preset is the one being edited.
            if (draft?.Id == p.Id) { draft = null; }
            SysLog.Info(SystemLogCategory.Design, "log.graphic_preset_deleted", $"#{p.Id} \"{p.Name}\"");
            await LoadAsync();
        }
        catch (Exception ex) { pageError = ex.Message; }
    }
}
