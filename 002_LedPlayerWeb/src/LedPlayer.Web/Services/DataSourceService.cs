using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using LedPlayer.Domain;
using LedPlayer.Infrastructure.Data;
using LedPlayer.Infrastructure.Services;
using LedPlayer.Web.Hubs;
using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Web.Services;

/// <summary>
/// Veri kaynakları — ŞABLONLAR sekmesi + TimerCard veri kaynağı ana modu.
///
/// Üç somut çekim (JSON / CSV / RSS) + bir sentetik "dahili" kaynak (saat/sayaç/kilit).
/// Her çekim DataSource.CachedJson'a yazılır; LastFetchedAt + PollSeconds TTL'i
/// aşmadığı sürece cache'ten döner. Hiçbir zaman exception fırlatmaz — hata olursa
/// CachedJson (varsa) ya da boş TemplateData döner.
///
/// Yerlilik / sınır:
///   - yalnızca http(s) URL'lere gidilir (file, gopher, ldap vb. engellenir — SSRF koruması)
///   - timeout 15 sn
///   - DataSource kayıtları authorize edilmiş admin tarafından oluşturulduğundan,
///     URL'i admin yazar; güvenilmeyen kullanıcının doğrudan URL yazma yolu YOK
/// </summary>
public sealed class DataSourceService
{
    private readonly LedPlayerDbContext _db;
    private readonly IHttpClientFactory _http;
    private readonly PlayerStateService _players;
    private readonly ILogger<DataSourceService> _log;

    public DataSourceService(
        LedPlayerDbContext db,
        IHttpClientFactory http,
        PlayerStateService players,
        ILogger<DataSourceService> log)
    {
        _db = db;
        _http = http;
        _players = players;
        _log = log;
    }

    /// <summary>Id'ye göre alanları getirir — TTL'e saygı duyar.</summary>
    public async Task<TemplateData> GetAsync(int? dataSourceId, CancellationToken ct = default)
    {
        if (dataSourceId is not int id) return TemplateData.Empty;
        var src = await _db.DataSources.FirstOrDefaultAsync(s => s.Id == id, ct);
        if (src is null || !src.IsActive) return TemplateData.Empty;
        return await GetAsync(src, ct: ct);
    }

    public async Task<TemplateData> GetAsync(DataSource src, bool force = false,
                                              CancellationToken ct = default)
    {
        if (src.Kind == DataSourceKind.Internal)
            return await BuildInternalAsync(ct);

        // TTL — DB'deki son getirme yoksa force; varsa elapsed < PollSeconds ise cache'ten dön.
        var since = src.LastFetchedAt is { } last
            ? DateTimeOffset.UtcNow - last
            : TimeSpan.MaxValue;
        var ttl = TimeSpan.FromSeconds(Math.Max(10, src.PollSeconds));
        if (!force && src.CachedJson is not null && since < ttl)
            return Deserialize(src.CachedJson);

        try
        {
            var data = await FetchAsync(src, ct);
            src.CachedJson = Serialize(data);
            src.LastFetchedAt = DateTimeOffset.UtcNow;
            src.LastError = null;
            await _db.SaveChangesAsync(ct);
            return data;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "Veri kaynağı çekilemedi: {Name}", src.Name);
            src.LastError = ex.Message.Length > 900 ? ex.Message[..900] : ex.Message;
            src.LastFetchedAt = DateTimeOffset.UtcNow;
            try { await _db.SaveChangesAsync(ct); }
            catch (DbUpdateException) { /* çok sık tetikleme durumunda eş zamanlı yazma — yutuyoruz */ }
            // Geri dönüş: son iyi cache varsa onu kullan
            return src.CachedJson is not null ? Deserialize(src.CachedJson) : TemplateData.Empty;
        }
    }

    // ─────────────────────────────────────────────────────────────
    // FETCHERS — kind'a göre
    // ─────────────────────────────────────────────────────────────
    private async Task<TemplateData> FetchAsync(DataSource src, CancellationToken ct)
    {
        if (!Uri.TryCreate(src.Url ?? "", UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException("Geçerli bir http/https adresi gerekli.");

        var http = _http.CreateClient();
        http.Timeout = TimeSpan.FromSeconds(15);

        // Özel HTTP başlıkları (API key vs.) src.HeadersJson'da — basit JSON {"Authorization": "Bearer ..."}
        using var req = new HttpRequestMessage(HttpMethod.Get, uri);
        foreach (var h in ParseJsonMap(src.HeadersJson))
            req.Headers.TryAddWithoutValidation(h.Key, h.Value);

        using var res = await http.SendAsync(req, ct);
        res.EnsureSuccessStatusCode();
        var body = await res.Content.ReadAsStringAsync(ct);

        return src.Kind switch
        {
            DataSourceKind.RestJson => FromJson(body, src),
            DataSourceKind.Csv => FromCsv(body, src),
            DataSourceKind.Rss => FromRss(body),
            _ => TemplateData.Empty
        };
    }

    /// <summary>JSON — MappingJson: {"templateAlanı": "json.yol.uçlê[0].alan"}.
    /// Boşsa Rows: JSON dizisinin her elemanı, Fields: kök scalar değerler.</summary>
    private static TemplateData FromJson(string body, DataSource src)
    {
        using var doc = JsonDocument.Parse(body);
        var mapping = ParseJsonMap(src.MappingJson);
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var rows = new List<IReadOnlyDictionary<string, string>>();

        // Alan eşlemeleri — her alan yolu tek bir değer
        foreach (var kv in mapping)
        {
            var v = Resolve(doc.RootElement, kv.Value);
            if (v.HasValue && v.Value.ValueKind != JsonValueKind.Array
                          && v.Value.ValueKind != JsonValueKind.Object)
                fields[kv.Key] = Scalar(v.Value);
        }

        // RowsPath — kök dizi bir elementin altındaki bir yoldan başlar
        // (örn GitHub'da  rows: "items"  — JSON {"items":[...]} çünkü)
        var rowsEl = !string.IsNullOrWhiteSpace(src.RowsPath)
            ? Resolve(doc.RootElement, src.RowsPath)
            : doc.RootElement;
        if (rowsEl is { ValueKind: JsonValueKind.Array } arr)
        {
            foreach (var item in arr.EnumerateArray())
            {
                var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (mapping.Count > 0)
                {
                    foreach (var kv in mapping)
                    {
                        var v = Resolve(item, kv.Value);
                        if (v.HasValue) row[kv.Key] = Scalar(v.Value);
                    }
                }
                else if (item.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in item.EnumerateObject())
                        row[p.Name] = Scalar(p.Value);
                }
                else row["value"] = Scalar(item);
                rows.Add(row);
            }
        }

        // Mapping yoksa kök nesnenin scalar'larının hepsini fields'a do
        if (mapping.Count == 0 && doc.RootElement.ValueKind == JsonValueKind.Object)
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Value.ValueKind is not JsonValueKind.Array and not JsonValueKind.Object)
                    fields[p.Name] = Scalar(p.Value);

        fields["count"] = rows.Count.ToString(CultureInfo.InvariantCulture);
        return new TemplateData(fields, rows);
    }

    /// <summary>CSV — ilk satır kolon başlıkları, MappingJson {"templateAlanı": "CSVColumn"}.</summary>
    private static TemplateData FromCsv(string body, DataSource src)
    {
        var lines = body.Replace("\r\n", "\n").Split('\n',
            StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length == 0) return TemplateData.Empty;

        var headers = SplitCsv(lines[0]);
        var mapping = ParseJsonMap(src.MappingJson);

        var rows = new List<IReadOnlyDictionary<string, string>>();
        for (int i = 1; i < lines.Length; i++)
        {
            var cells = SplitCsv(lines[i]);
            // Satır hücreleri başlıkla eşleşsin
            var rowRaw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int c = 0; c < headers.Length && c < cells.Length; c++)
                rowRaw[headers[c]] = cells[c];

            // Mapping'le önce yeniden adlandır (opsiyonel)
            Dictionary<string, string> row;
            if (mapping.Count > 0)
            {
                row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var kv in mapping)
                    if (rowRaw.TryGetValue(kv.Value, out var v)) row[kv.Key] = v;
                    else row[kv.Key] = "";
            }
            else row = rowRaw;
            rows.Add(row);
        }

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["count"] = rows.Count.ToString(CultureInfo.InvariantCulture),
        };
        return new TemplateData(fields, rows);
    }

    /// <summary>RSS 2.0 / Atom 1.0 — title, link, date, summary alanları.</summary>
    private static TemplateData FromRss(string body)
    {
        var doc = XDocument.Parse(body);
        var atom = XNamespace.Get("http://www.w3.org/2005/Atom");

        // RSS 2.0: rss→channel→item
        // Atom: feed→entry
        var items = doc.Descendants("item").ToList();
        bool isAtom = items.Count == 0;
        if (isAtom) items = doc.Descendants(atom + "entry").ToList();

        var rows = new List<IReadOnlyDictionary<string, string>>();
        foreach (var item in items)
        {
            var row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["title"] = Val(item, atom, isAtom, "title"),
                ["link"]  = isAtom
                    ? (item.Element(atom + "link")?.Attribute("href")?.Value ?? "")
                    : Val(item, atom, isAtom, "link"),
                ["date"]  = Val(item, atom, isAtom, isAtom ? "updated" : "pubDate"),
                ["summary"] = StripTags(Val(item, atom, isAtom, isAtom ? "summary" : "description")),
            };
            rows.Add(row);
        }

        // Kanal başlığı — feed/title (Atom) veya rss/channel/title
        string? channelTitle = isAtom
            ? doc.Root?.Element(atom + "title")?.Value
            : doc.Descendants("channel").FirstOrDefault()?.Element("title")?.Value;

        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["title"] = (channelTitle ?? "").Trim(),
            ["count"] = rows.Count.ToString(CultureInfo.InvariantCulture),
        };
        return new TemplateData(fields, rows);
    }

    private static string Val(XElement item, XNamespace atom, bool isAtom, string local)
    {
        var el = isAtom ? item.Element(atom + local) : item.Element(local);
        return (el?.Value ?? "").Trim();
    }

    // ─────────────────────────────────────────────────────────────
    // DAHİLİ — Saat / Sayaç / Kilit durumu (sentetik)
    // ─────────────────────────────────────────────────────────────
    private async Task<TemplateData> BuildInternalAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.Now;
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["time"]       = now.ToString("HH:mm", CultureInfo.InvariantCulture),
            ["time_sec"]   = now.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
            ["date"]       = now.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
            ["weekday"]    = now.ToString("dddd", CultureInfo.CurrentCulture),
            // Oynatıcıdan gelen "şu anki" — heartbeat'ten okunur
            ["playlist"]   = "",
            ["scene"]      = "",
            ["match_timer"]= "",
        };

        // Heartbeat'ten playlist/sahne — PlayerStateService memory'de tutar
        var state = _players.States.Values
            .OrderByDescending(s => s.ReportedAt).FirstOrDefault();
        if (state is not null)
        {
            fields["playlist"] = state.PlaylistName;
            fields["scene"]    = state.SceneName;
        }

        // Aktif maç sayacı
        var lock_ = await _db.PanelLocks.AsNoTracking()
            .Where(l => l.Kind == PanelLockKind.MatchTimer && l.IsActive)
            .OrderBy(l => l.Id).FirstOrDefaultAsync(ct);
        if (lock_ is not null)
        {
            fields["match_timer"] = FormatMatchTimer(lock_);
        }

        return new TemplateData(fields, Array.Empty<IReadOnlyDictionary<string, string>>());
    }

    private static string FormatMatchTimer(PanelLock l)
    {
        int total = l.MatchAccumulatedSeconds;
        if (l.MatchRunningSince is { } since)
            total += (int)(DateTimeOffset.UtcNow - since).TotalSeconds;

        int displayed = l.MatchDirection == MatchTimerDirection.CountDown
            ? Math.Max(0, l.MatchStartSeconds - total)
            : l.MatchStartSeconds + total;
        return $"{displayed / 60:00}:{displayed % 60:00}";
    }

    // ─────────────────────────────────────────────────────────────
    // JSON YARDIMCILARI — basit yol çözücü
    //  Yol formatı:  "data.items[0].title"
    //   - nokta-ayraçlı segmentler, [N] → array index
    // ─────────────────────────────────────────────────────────────
    private static JsonElement? Resolve(JsonElement root, string path)
    {
        var el = root;
        foreach (var part in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            string key = part;
            int idx = -1;
            int b = key.IndexOf('[');
            if (b > 0 && key.EndsWith(']'))
            {
                int.TryParse(key[(b + 1)..^1], out idx);
                key = key[..b];
            }
            if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(key, out var next))
                return null;
            el = next;
            if (idx >= 0)
            {
                if (el.ValueKind != JsonValueKind.Array || idx >= el.GetArrayLength())
                    return null;
                el = el[idx];
            }
        }
        return el;
    }

    private static string Scalar(JsonElement el) => el.ValueKind switch
    {
        JsonValueKind.String => el.GetString() ?? "",
        JsonValueKind.Number => el.ToString(),
        JsonValueKind.True => "1",
        JsonValueKind.False => "0",
        JsonValueKind.Null or JsonValueKind.Undefined => "",
        _ => el.ToString()
    };

    private static Dictionary<string, string> ParseJsonMap(string? json)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(json)) return d;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return d;
            foreach (var p in doc.RootElement.EnumerateObject())
                d[p.Name] = p.Value.ValueKind == JsonValueKind.String
                    ? (p.Value.GetString() ?? "")
                    : p.Value.ToString();
        }
        catch (JsonException) { /* geçersiz — boş mapping kabul */ }
        return d;
    }

    // ─────────────────────────────────────────────────────────────
    // CSV — RFC 4180 hafifçe; tırnaklı hücreleri handle eder
    // ─────────────────────────────────────────────────────────────
    private static string[] SplitCsv(string line)
    {
        var cells = new List<string>();
        var sb = new StringBuilder();
        bool inQ = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (inQ)
            {
                if (c == '"' && i + 1 < line.Length && line[i + 1] == '"') { sb.Append('"'); i++; }
                else if (c == '"') inQ = false;
                else sb.Append(c);
            }
            else
            {
                if (c == '"') inQ = true;
                else if (c == ',' || c == ';') { cells.Add(sb.ToString().Trim()); sb.Clear(); }
                else sb.Append(c);
            }
        }
        cells.Add(sb.ToString().Trim());
        return cells.ToArray();
    }

    /// <summary>RSS/HTML tag'lerini sadeleştir — summary alanı için.</summary>
    private static string StripTags(string s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var sb = new StringBuilder(s.Length);
        bool inTag = false;
        foreach (char c in s)
        {
            if (c == '<') inTag = true;
            else if (c == '>') { inTag = false; continue; }
            if (!inTag) sb.Append(c);
        }
        return sb.ToString().Trim();
    }

    // ─────────────────────────────────────────────────────────────
    // CACHE — JSON serileştirme
    // ─────────────────────────────────────────────────────────────
    /// <summary>{Fields:{k:v}, Rows:[{k:v}]} JSON kabı. Deserialize ters yapıyı üretir.</summary>
    private sealed record CacheShape(
        IReadOnlyDictionary<string, string> Fields,
        IReadOnlyList<IReadOnlyDictionary<string, string>> Rows);

    private static string Serialize(TemplateData d) =>
        JsonSerializer.Serialize(new CacheShape(d.Fields, d.Rows));

    private static TemplateData Deserialize(string json)
    {
        try
        {
            var s = JsonSerializer.Deserialize<CacheShape>(json);
            if (s is null) return TemplateData.Empty;
            return new TemplateData(s.Fields ?? new Dictionary<string, string>(),
                                     s.Rows ?? Array.Empty<IReadOnlyDictionary<string, string>>());
        }
        catch (JsonException) { return TemplateData.Empty; }
    }
}
