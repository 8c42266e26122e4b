/*
 * Serves translated interface text for eight cultures, each held in a static string table. The
 * tables are gathered into one lookup on first use, and each instance keeps only its own current
 * culture code. SetCulture switches that code and raises CultureChanged so listeners can redraw. T
 * looks a key up in the current table, then in English, then in Turkish, and finally returns the
 * key itself.
 */
namespace LedPlayer.Web.Services
{
    /// <summary>
    /// Cloud web panelinin arayuz dil yoneticisi.
    /// </summary>
    public partial class Localization : ILocalization
    {
        /// <summary>
        /// This is the starting culture and the first fallback in T. T indexes this code directly,
        /// so it must stay a key in the tables.
        /// </summary>
        private const string DefaultCulture = "en";

        /// <summary>
        /// Static initializers run in declaration order, so the per-culture tables below are still
        /// null when this field is set. Lazy waits to read them until Strings is first used, after
        /// all of them exist.
        /// </summary>
        private static readonly Lazy<Dictionary<string, Dictionary<string, string>>> _stringsLazy = new(() =>
        {
            // Ilk erisimde Dictionary insa edilir; statik sinif ctor'unda degil.
            return new Dictionary<string, Dictionary<string, string>>(StringComparer.Ordinal)
            {
                ["tr"] = TrStrings,
                ["en"] = EnStrings,
                ["es"] = EsStrings,
                ["ru"] = RuStrings,
                ["ar"] = ArStrings,
                ["it"] = ItStrings,
                ["fr"] = FrStrings,
                ["de"] = DeStrings,
            };
        });

        private string _current = DefaultCulture;

        public string CurrentCulture => _current;

        /// <summary>
        /// Only Arabic is treated as right-to-left.
        /// </summary>
        public bool IsRtl => _current == "ar";

        /// <summary>
        /// Each entry is a code, a display name and a flag. SetCulture checks codes against
        /// Strings, not this list, so the two must be kept in step.
        /// </summary>
        public IReadOnlyList<(string, string, string)> AvailableCultures { get; } = new[]
        {
            ("tr", "Türkçe", "🇹🇷"),
            ("en", "English", "🇬🇧"),
            ("es", "Español", "🇪🇸"),
            ("ru", "Русский", "🇷🇺"),
            ("ar", "العربية", "🇸🇦"),
            ("it", "Italiano", "🇮🇹"),
            ("fr", "Français", "🇫🇷"),
            ("de", "Deutsch", "🇩🇪"),
        };

        /// <summary>
        /// Raised only when SetCulture actually changes the culture.
        /// </summary>
        public event Action? CultureChanged;

        public void SetCulture(string code)
        {
            // Null, empty, unknown or unchanged codes are ignored silently, leaving the culture as
            // it was and raising no event.
            if (string.IsNullOrEmpty(code)) return;
            if (!Strings.ContainsKey(code)) return;
            if (code == _current) return;

            _current = code;
            CultureChanged?.Invoke();
        }

        /// <summary>
        /// Example: with culture "es" and key "tagline.home", the Spanish table lacks the key, so
        /// the English text is returned.
        /// </summary>
        public string T(string key)
        {
            var map = Strings;
            if (map.TryGetValue(_current, out var current) && current.TryGetValue(key, out var v))
                return v;
            // This step is skipped when the current culture is already English, since that table
            // was just searched. The indexer throws if "en" is ever removed from the tables.
            if (_current != DefaultCulture && map[DefaultCulture].TryGetValue(key, out var en))
                return en;
            // Turkish is the last table tried before the raw key itself is returned.
            if (_current != "tr" && map["tr"].TryGetValue(key, out var tr))
                return tr;
            return key;
        }

        /// <summary>
        /// Lazy is thread-safe by default, so concurrent first calls still build the lookup only
        /// once.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> Strings => _stringsLazy.Value;

        // --- Dil tablolari ---

        private static readonly Dictionary<string, string> TrStrings = new()
        {
            ["nav.home"] = "Ana Sayfa",
            ["nav.deploy"] = "Son Dağıtım",
            ["nav.flows.manage"] = "Akış Yönetimi",
            ["nav.devices"] = "Cihazlar",
            ["nav.users"] = "Kullanıcılar",
            ["tagline.home"] = "LED ekranlara akış bas — telefondan, cihaz başında otururken sıraya ekle ya da istediğini hemen oynat.",
            ["home.cta.flow"] = "Akış Oluştur",
            ["home.cta.deploy"] = "Son Akış Dağıtımı",
            ["home.cta.devices"] = "Cihazları Gör",
        };

        // Sayfa metinleri Localization.En.cs'de; burada kalanlar onlara eklenir.
        private static readonly Dictionary<string, string> EnStrings = new(EnPageStrings())
        {
            ["nav.home"] = "Home",
            ["nav.deploy"] = "Latest Deploy",
            ["nav.flows.manage"] = "Manage Flows",
            ["nav.devices"] = "Devices",
            ["nav.users"] = "Users",
            ["tagline.home"] = "Push flows to LED screens — add to the queue or play instantly from your phone while working at the device.",
            ["home.cta.flow"] = "Create Flow",
            ["home.cta.deploy"] = "Latest Deployment",
            ["home.cta.devices"] = "View Devices",
        };

        /// <summary>
        /// Among these tables, Spanish and Russian also define btn.ok and cancel. Other cultures
        /// resolve these keys through T's fallback.
        /// </summary>
        private static readonly Dictionary<string, string> EsStrings = new()
        {
            ["nav.home"] = "Inicio",
            ["nav.deploy"] = "Última publicación",
            ["nav.flows.manage"] = "Administrar flujos",
            ["nav.devices"] = "Dispositivos",
            ["nav.users"] = "Usuarios",
            ["btn.ok"] = "Aceptar",
            ["cancel"] = "Cancelar",
        };

        private static readonly Dictionary<string, string> RuStrings = new()
        {
            ["nav.home"] = "Главная",
            ["nav.deploy"] = "Последний деплой",
            ["nav.flows.manage"] = "Управление потоками",
            ["nav.devices"] = "Устройства",
            ["nav.users"] = "Пользователи",
            ["btn.ok"] = "ОК",
            ["cancel"] = "Отмена",
        };

        /// <summary>
        /// Arabic is the culture that makes IsRtl true.
        /// </summary>
        private static readonly Dictionary<string, string> ArStrings = new()
        {
            ["nav.home"] = "الرئيسية",
            ["nav.deploy"] = "آخر نشر",
            ["nav.flows.manage"] = "إدارة التدفقات",
            ["nav.devices"] = "الأجهزة",
            ["nav.users"] = "المستخدمون",
        };

        /// <summary>
        /// Italian, like French and German, covers only the navigation keys.
        /// </summary>
        private static readonly Dictionary<string, string> ItStrings = new()
        {
            ["nav.home"] = "Home",
            ["nav.deploy"] = "Ultimo deploy",
            ["nav.flows.manage"] = "Gestisci flussi",
            ["nav.devices"] = "Dispositivi",
            ["nav.users"] = "Utenti",
        };

        private static readonly Dictionary<string, string> FrStrings = new()
        {
            ["nav.home"] = "Accueil",
            ["nav.deploy"] = "Dernier déploiement",
            ["nav.flows.manage"] = "Gérer les flux",
            ["nav.devices"] = "Appareils",
            ["nav.users"] = "Utilisateurs",
        };

        /// <summary>
        /// Any key missing here falls back to English, then Turkish, through T.
        /// </summary>
        private static readonly Dictionary<string, string> DeStrings = new()
        {
            ["nav.home"] = "Start",
            ["nav.deploy"] = "Letztes Deployment",
            ["nav.flows.manage"] = "Streams verwalten",
            ["nav.devices"] = "Geräte",
            ["nav.users"] = "Benutzer",
        };
    }
}
