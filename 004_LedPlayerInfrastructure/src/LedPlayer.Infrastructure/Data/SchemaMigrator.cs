using Microsoft.EntityFrameworkCore;

namespace LedPlayer.Infrastructure.Data;

/// <summary>
/// Aplica los cambios de esquema incrementales sobre una BD que ya puede estar
/// creada (EnsureCreated ignora cambios posteriores). Cada migración aquí es
/// idempotente: comprueba el estado vía pragma/sqlite_master antes de actuar,
/// así que puede correr varias veces sin romper nada.
///
/// Orden: 1) renombres (Sequences → Scenes), 2) EnsureCreated para las tablas mapeadas en el DbContext,
/// 3) ADD COLUMN por columna faltante y CREATE TABLE / CREATE INDEX IF NOT EXISTS para lo que falte.
/// </summary>
public static class SchemaMigrator
{
    public static void Apply(LedPlayerDbContext db)
    {
        // Renombros de tablas/columnas antes de EnsureCreated, para que la BD en curso conserve sus datos.
        RenameTableIfExists(db, "Sequences", "Scenes");
        RenameTableIfExists(db, "SequenceItems", "SceneItems");
        RenameColumnIfExists(db, "SceneItems", "SequenceId", "SceneId");
        RenameColumnIfExists(db, "PlaylistItems", "SequenceId", "SceneId");
        RenameColumnIfExists(db, "PlaybackEvents", "SequenceId", "SceneId");

        // Crea todas las tablas declaradas en el DbContext que aún no existan.
        db.Database.EnsureCreated();

        // Columnas nuevas sobre tablas ya existentes según entidad.
        // PerimeterConfig: parámetros de salida de control (brillo + transición).
        EnsureColumn(db, "PerimeterConfigs", "Brightness", "REAL NOT NULL DEFAULT 1.0");
        EnsureColumn(db, "PerimeterConfigs", "TransitionType", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(db, "PerimeterConfigs", "TransitionDurationMs", "INTEGER NOT NULL DEFAULT 300");
        EnsureColumn(db, "PerimeterConfigs", "BlindCabinets", "TEXT NULL");

        // Trazas de reproducción del playlist (cúmulo de reproducciones).
        EnsureTable(db, "PlaybackEvents", @"
            Id INTEGER NOT NULL CONSTRAINT PK_PlaybackEvents PRIMARY KEY AUTOINCREMENT,
            Type INTEGER NOT NULL,
            PlaylistId INTEGER NULL,
            SceneId INTEGER NULL,
            Timestamp INTEGER NOT NULL,
            DurationSec REAL NULL");

        // Estado de licencia, por si la BD se creó con un esquema sin ella.
        EnsureTable(db, "LicenseStates", @"
            Id INTEGER NOT NULL CONSTRAINT PK_LicenseStates PRIMARY KEY AUTOINCREMENT,
            IsLicensed INTEGER NOT NULL DEFAULT 0,
            LicenseKey TEXT NULL,
            Holder TEXT NULL,
            ActivatedAt INTEGER NULL,
            ValidUntil INTEGER NULL");

        // Playlist en modo panel: PerimeterConfigId, PanelOrder, arranque diferido y color del botón.
        EnsureColumn(db, "Playlists", "PerimeterConfigId", "INTEGER NULL");
        EnsureColumn(db, "Playlists", "PanelOrder", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "Playlists", "HoldUntilTaken", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "Playlists", "ButtonColor", "TEXT NULL");

        // Elementos de escena con ancho estirado en px y elemento fijado al lienzo.
        EnsureColumn(db, "SceneItems", "StretchWidthPx", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "SceneItems", "Pinned", "INTEGER NOT NULL DEFAULT 0");

        // Normalización al cargar + auto-compose.
        EnsureColumn(db, "MediaAssets", "AutoFitToPanel", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(db, "MediaAssets", "NormalizedSha256", "TEXT NULL");
        EnsureColumn(db, "MediaAssets", "StreamUrl", "TEXT NULL");
        EnsureColumn(db, "MediaAssets", "CampaignId", "INTEGER NULL");
        // Bandera de marca de agua: true si el render de este asset llevó marca (versión gratuita).
        EnsureColumn(db, "MediaAssets", "WatermarkApplied", "INTEGER NOT NULL DEFAULT 0");
        EnsureIndex(db, "MediaAssets", "IX_MediaAssets_CampaignId", "CampaignId");

        // Tipo de zona en el wizard física/panel.
        EnsureColumn(db, "PerimeterConfigs", "Kind", "INTEGER NOT NULL DEFAULT 1");

        // Tramos de zona (recorrido táctico): columna `Position` para ordenar sub-segmentos.
        EnsureColumn(db, "Segments", "Position", "INTEGER NOT NULL DEFAULT 0");

        // Atestación de licencia + bloqueo por fingerprint de máquina: aplica idempotente.
        EnsureColumn(db, "LicenseStates", "MachineFingerprint", "TEXT NULL");

        // Atestación offline de «superó el trial».
        EnsureColumn(db, "LicenseStates", "TrialStartedAt", "TEXT NULL");

        // Tipo de licencia.
        EnsureColumn(db, "LicenseStates", "Kind", "INTEGER NOT NULL DEFAULT 0");

        // Timestamp de la primera vez que se observó un build sin cobertura: aplica idempotente.
        EnsureColumn(db, "LicenseStates", "UncoveredBuildFirstSeenAt", "TEXT NULL");

        // Ajustes de UI clave/valor y pestillos de panel: multimedia/texto fijado sobre cabinets concretos de una zona.
        EnsureTable(db, "UiSettings", @"
            Key TEXT NOT NULL CONSTRAINT PK_UiSettings PRIMARY KEY,
            Value TEXT NOT NULL");

        EnsureTable(db, "PanelLocks", @"
            Id INTEGER NOT NULL CONSTRAINT PK_PanelLocks PRIMARY KEY AUTOINCREMENT,
            PerimeterConfigId INTEGER NOT NULL,
            Name TEXT NOT NULL,
            Kind INTEGER NOT NULL DEFAULT 1,
            StartCabinet INTEGER NOT NULL,
            CabinetCount INTEGER NOT NULL DEFAULT 1,
            MediaAssetId INTEGER NULL,
            Text TEXT NULL,
            TextColor TEXT NULL,
            BgColor TEXT NULL,
            FontSizePct INTEGER NOT NULL DEFAULT 70,
            IsActive INTEGER NOT NULL DEFAULT 1,
            CreatedAt INTEGER NOT NULL");

        // Pestillo vivo (reloj en directo o cronómetro de partido): patrón del reloj y
        // el estado serializable del cronómetro.
        EnsureColumn(db, "PanelLocks", "ClockFormat", "TEXT NULL");
        EnsureColumn(db, "PanelLocks", "MatchDirection", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "PanelLocks", "MatchStartSeconds", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "PanelLocks", "MatchAccumulatedSeconds", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "PanelLocks", "MatchRunningSince", "INTEGER NULL");

        // Cuentas self-service del demo online (v0.1.3+): tabla DemoUsers + índice único sobre Email.
        // Está pensada para que una BD creada antes de v0.1.3 (sin la tabla) se actualice sola al arrancar.
        EnsureTable(db, "DemoUsers", @"
            Id INTEGER NOT NULL CONSTRAINT PK_DemoUsers PRIMARY KEY AUTOINCREMENT,
            Email TEXT NOT NULL,
            OrgName TEXT NOT NULL,
            PasswordHash TEXT NOT NULL,
            EmailConfirmed INTEGER NOT NULL DEFAULT 0,
            ConfirmToken TEXT NULL,
            ConfirmTokenExpires INTEGER NULL,
            CreatedAt INTEGER NOT NULL,
            LastLoginAt INTEGER NULL");
        EnsureIndex(db, "DemoUsers", "IX_DemoUsers_Email", "Email", unique: true);

        // Driver de control de pantalla: tabla DeviceControllers + columna MaxBrightnessNits
        // (v0.1.4+). Son tablas nuevas que arrancan vacías — no requieren migración de datos.
        EnsureTable(db, "DeviceControllers", @"
            Id INTEGER NOT NULL CONSTRAINT PK_DeviceControllers PRIMARY KEY AUTOINCREMENT,
            Name TEXT NOT NULL,
            Vendor INTEGER NOT NULL DEFAULT 1,
            Host TEXT NOT NULL DEFAULT '',
            Port INTEGER NOT NULL DEFAULT 80,
            UseHttps INTEGER NOT NULL DEFAULT 0,
            Username TEXT NOT NULL DEFAULT '',
            Password TEXT NOT NULL DEFAULT '',
            IsEnabled INTEGER NOT NULL DEFAULT 1,
            Notes TEXT NULL,
            CreatedAt INTEGER NOT NULL");
        EnsureColumn(db, "DeviceControllers", "MaxBrightnessNits", "INTEGER NOT NULL DEFAULT 1000");

        // Cartelera del stack (v0.2+): banda de titulares sobre una zona activa.
        EnsureTable(db, "TickerPresets", @"
            Id INTEGER NOT NULL CONSTRAINT PK_TickerPresets PRIMARY KEY AUTOINCREMENT,
            PerimeterConfigId INTEGER NULL,
            Text TEXT NOT NULL,
            Speed INTEGER NOT NULL DEFAULT 120,
            SegmentIndex INTEGER NOT NULL DEFAULT -1,
            PauseUnder INTEGER NOT NULL DEFAULT 0,
            IsActive INTEGER NOT NULL DEFAULT 0,
            [Order] INTEGER NOT NULL DEFAULT 0");

        // Setup Wizard (v0.1.9+): la tabla AppConfigs y sus flags de arranque. Estas EnsureColumn cubren
        // BDs viejas que tengan la tabla pero sin alguna de las columnas más recientes (redundancia, AutoSyncEnabled, Last*).
        EnsureTable(db, "AppConfigs", @"
            Id INTEGER NOT NULL CONSTRAINT PK_AppConfigs PRIMARY KEY,
            SetupCompleted INTEGER NOT NULL DEFAULT 0,
            RequirePassword INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "AppConfigs", "RedundancyRole", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "AppConfigs", "MasterAddress", "TEXT NULL");
        EnsureColumn(db, "AppConfigs", "RedundancySecret", "TEXT NULL");
        EnsureColumn(db, "AppConfigs", "HeartbeatSeconds", "INTEGER NOT NULL DEFAULT 15");
        EnsureColumn(db, "AppConfigs", "AutoSyncEnabled", "INTEGER NOT NULL DEFAULT 1");
        EnsureColumn(db, "AppConfigs", "LastMasterContactUtc", "TEXT NULL");
        EnsureColumn(db, "AppConfigs", "LastMasterLicensedUtc", "TEXT NULL");
        EnsureColumn(db, "AppConfigs", "LastSyncUtc", "TEXT NULL");
        EnsureColumn(db, "AppConfigs", "LastSyncFingerprint", "TEXT NULL");
        // Espejado universal del overlay (botón T y comandos de control remoto).
        EnsureColumn(db, "AppConfigs", "MirrorOverride", "INTEGER NOT NULL DEFAULT 0");

        // Publicidad + métricas de reproducción (v0.1.10+). Son tablas nuevas que arrancan vacías — no
        // requieren migración de datos. Los índices cubren las consultas del panel de métricas.
        EnsureTable(db, "Advertisers", @"
            Id INTEGER NOT NULL CONSTRAINT PK_Advertisers PRIMARY KEY AUTOINCREMENT,
            Name TEXT NOT NULL,
            ContactName TEXT NULL,
            ContactEmail TEXT NULL,
            ContactPhone TEXT NULL,
            Notes TEXT NULL,
            IsActive INTEGER NOT NULL DEFAULT 1,
            CreatedAt INTEGER NOT NULL");
        EnsureTable(db, "Campaigns", @"
            Id INTEGER NOT NULL CONSTRAINT PK_Campaigns PRIMARY KEY AUTOINCREMENT,
            AdvertiserId INTEGER NOT NULL,
            Name TEXT NOT NULL,
            StartsAt INTEGER NULL,
            EndsAt INTEGER NULL,
            QuotaKind INTEGER NOT NULL DEFAULT 0,
            QuotaTarget INTEGER NOT NULL DEFAULT 0,
            IsActive INTEGER NOT NULL DEFAULT 1,
            CreatedAt INTEGER NOT NULL");
        EnsureIndex(db, "Campaigns", "IX_Campaigns_AdvertiserId", "AdvertiserId");
        EnsureTable(db, "MediaPlaybacks", @"
            Id INTEGER NOT NULL CONSTRAINT PK_MediaPlaybacks PRIMARY KEY AUTOINCREMENT,
            PlaybackEventId INTEGER NOT NULL,
            Timestamp INTEGER NOT NULL,
            PlaylistId INTEGER NULL,
            SceneId INTEGER NULL,
            DisplayId INTEGER NOT NULL DEFAULT 0,
            MediaAssetId INTEGER NULL,
            MediaName TEXT NOT NULL,
            Repetitions INTEGER NOT NULL DEFAULT 1,
            DurationSec REAL NOT NULL DEFAULT 0,
            CampaignId INTEGER NULL,
            CampaignName TEXT NULL,
            AdvertiserId INTEGER NULL,
            AdvertiserName TEXT NULL");
        EnsureColumn(db, "MediaPlaybacks", "DisplayId", "INTEGER NOT NULL DEFAULT 0");
        EnsureIndex(db, "MediaPlaybacks", "IX_MediaPlaybacks_Timestamp", "Timestamp");
        EnsureIndex(db, "MediaPlaybacks", "IX_MediaPlaybacks_Campaign_Ts", "CampaignId, Timestamp");
        EnsureIndex(db, "MediaPlaybacks", "IX_MediaPlaybacks_Media_Ts", "MediaAssetId, Timestamp");
        EnsureIndex(db, "MediaPlaybacks", "IX_MediaPlaybacks_Display_Ts", "DisplayId, Timestamp");

        // Auto-compose inline: estas dos columnas de Scenes marcan escenas curadas vs auto-generadas.
        EnsureColumn(db, "Scenes", "IsAutoGenerated", "INTEGER NOT NULL DEFAULT 0");
        EnsureColumn(db, "Scenes", "SourceMediaAssetId", "INTEGER NULL");

        // Agenda de partidos programados (Match Mode). Tabla nueva; arranca vacía, no requiere
        // migración de datos. Índices por kickoff y por zona.
        EnsureTable(db, "MatchEvents", @"
            Id INTEGER NOT NULL CONSTRAINT PK_MatchEvents PRIMARY KEY AUTOINCREMENT,
            Title TEXT NOT NULL,
            Competition TEXT NULL,
            KickoffAt INTEGER NOT NULL,
            PerimeterConfigId INTEGER NOT NULL,
            SlotSeconds INTEGER NOT NULL DEFAULT 10,
            Notes TEXT NULL,
            PlaylistId INTEGER NULL,
            CreatedAt INTEGER NOT NULL");
        EnsureIndex(db, "MatchEvents", "IX_MatchEvents_KickoffAt", "KickoffAt");
        EnsureIndex(db, "MatchEvents", "IX_MatchEvents_PerimeterConfigId", "PerimeterConfigId");

        // Playlist programador: AppConfig.SchedulerEnabled (interruptor maestro de la programación por franjas)
        // + tabla ScheduleRules (regla = «en esta zona, a esta hora, corre esta lista»).
        EnsureColumn(db, "AppConfigs", "SchedulerEnabled", "INTEGER NOT NULL DEFAULT 0");
        EnsureTable(db, "ScheduleRules", @"
            Id INTEGER NOT NULL CONSTRAINT PK_ScheduleRules PRIMARY KEY AUTOINCREMENT,
            PerimeterConfigId INTEGER NOT NULL,
            Name TEXT NOT NULL,
            PlaylistId INTEGER NOT NULL,
            Days INTEGER NOT NULL DEFAULT 127,
            StartMinutes INTEGER NOT NULL DEFAULT 0,
            EndMinutes INTEGER NOT NULL DEFAULT 1440,
            SpecificDate TEXT NULL,
            Priority INTEGER NOT NULL DEFAULT 0,
            IsActive INTEGER NOT NULL DEFAULT 1,
            CreatedAt INTEGER NOT NULL");
        EnsureIndex(db, "ScheduleRules", "IX_ScheduleRules_Zone_Active", "PerimeterConfigId, IsActive");

        // Emparejamiento móvil↔Stack. Tabla nueva con el secreto de cada dispositivo autorizado.
        EnsureTable(db, "PairedDevices", @"
            Id INTEGER NOT NULL CONSTRAINT PK_PairedDevices PRIMARY KEY AUTOINCREMENT,
            Name TEXT NOT NULL,
            Platform TEXT NOT NULL DEFAULT '',
            Secret TEXT NOT NULL,
            IsRevoked INTEGER NOT NULL DEFAULT 0,
            CreatedAt INTEGER NOT NULL,
            LastSeenAt INTEGER NULL,
            LastIp TEXT NULL");
        EnsureIndex(db, "PairedDevices", "IX_PairedDevices_IsRevoked", "IsRevoked");

        // Bitácora de eventos del sistema (v0.1.12+). Tabla nueva; arranca vacía, no requiere
        // migración de datos. Añadirla al esquema aquí evita el error «no such table: SystemLogs».
        EnsureTable(db, "SystemLogs", @"
            Id INTEGER NOT NULL CONSTRAINT PK_SystemLogs PRIMARY KEY AUTOINCREMENT,
            At INTEGER NOT NULL,
            Level INTEGER NOT NULL DEFAULT 0,
            Category INTEGER NOT NULL DEFAULT 0,
            Code TEXT NOT NULL,
            Detail TEXT NULL,
            Machine TEXT NULL,
            Role INTEGER NOT NULL DEFAULT 0");
        EnsureIndex(db, "SystemLogs", "IX_SystemLogs_At", "At");
        EnsureIndex(db, "SystemLogs", "IX_SystemLogs_Category_At", "Category, At");

        // Contenido web vivo: HtmlSource se renderiza a un PNG (Media) y puede ligarse a una DataSource.
        EnsureTable(db, "HtmlSources", @"
            Id INTEGER NOT NULL CONSTRAINT PK_HtmlSources PRIMARY KEY AUTOINCREMENT,
            Name TEXT NOT NULL,
            Mode INTEGER NOT NULL DEFAULT 2,
            Url TEXT NULL,
            Html TEXT NULL,
            TemplateKey TEXT NULL,
            ParamsJson TEXT NULL,
            WidthPx INTEGER NOT NULL DEFAULT 0,
            HeightPx INTEGER NOT NULL DEFAULT 0,
            RefreshSeconds INTEGER NOT NULL DEFAULT 60,
            IsActive INTEGER NOT NULL DEFAULT 1,
            MediaAssetId INTEGER NULL,
            LastRenderedAt INTEGER NULL,
            LastError TEXT NULL,
            CreatedAt INTEGER NOT NULL");
        EnsureIndex(db, "HtmlSources", "IX_HtmlSources_IsActive", "IsActive");
        EnsureColumn(db, "HtmlSources", "DataSourceId", "INTEGER NULL");

        // DataSource (fuente de datos: URL JSON o SQLite read-only).
        EnsureTable(db, "DataSources", @"
            Id INTEGER NOT NULL CONSTRAINT PK_DataSources PRIMARY KEY AUTOINCREMENT,
            Name TEXT NOT NULL,
            Kind INTEGER NOT NULL DEFAULT 1,
            Url TEXT NULL,
            HeadersJson TEXT NULL,
            RowsPath TEXT NULL,
            MappingJson TEXT NULL,
            PollSeconds INTEGER NOT NULL DEFAULT 60,
            IsActive INTEGER NOT NULL DEFAULT 1,
            CachedJson TEXT NULL,
            LastFetchedAt INTEGER NULL,
            LastError TEXT NULL,
            CreatedAt INTEGER NOT NULL");
        EnsureIndex(db, "DataSources", "IX_DataSources_IsActive", "IsActive");

        // Equipos (gráficas). Dos tablas nuevas: `Teams` (catálogo con escudo propio) y
        // `TeamPlayers` (plantilla por equipo). GraphicPresets.TeamId cubre el vínculo Preset.Team.
        EnsureTable(db, "Teams", @"
            Id INTEGER NOT NULL CONSTRAINT PK_Teams PRIMARY KEY AUTOINCREMENT,
            Name TEXT NOT NULL,
            ShortName TEXT NULL,
            Competition TEXT NULL,
            LogoFileName TEXT NULL,
            LogoWidthPx INTEGER NOT NULL DEFAULT 0,
            LogoHeightPx INTEGER NOT NULL DEFAULT 0,
            PrimaryColor TEXT NULL,
            SecondaryColor TEXT NULL,
            [Order] INTEGER NOT NULL DEFAULT 0,
            CreatedAt INTEGER NOT NULL");
        EnsureIndex(db, "Teams", "IX_Teams_Order", "[Order]");
        EnsureTable(db, "TeamPlayers", @"
            Id INTEGER NOT NULL CONSTRAINT PK_TeamPlayers PRIMARY KEY AUTOINCREMENT,
            TeamId INTEGER NOT NULL,
            Name TEXT NOT NULL,
            Number INTEGER NULL,
            Position TEXT NULL,
            IsActive INTEGER NOT NULL DEFAULT 1,
            [Order] INTEGER NOT NULL DEFAULT 0");
        EnsureIndex(db, "TeamPlayers", "IX_TeamPlayers_TeamId_Order", "TeamId, [Order]");

        // Catálogo de fuentes de marca: tabla propia con familia, peso, estilo, subset y fichero.
        EnsureTable(db, "AppFonts", @"
            Id INTEGER NOT NULL CONSTRAINT PK_AppFonts PRIMARY KEY AUTOINCREMENT,
            Family TEXT NOT NULL,
            Weight INTEGER NOT NULL DEFAULT 400,
            Style TEXT NOT NULL DEFAULT 'normal',
            Subset TEXT NULL,
            UnicodeRange TEXT NULL,
            FileName TEXT NOT NULL,
            Source TEXT NOT NULL DEFAULT 'upload',
            SizeBytes INTEGER NOT NULL DEFAULT 0,
            AddedAt INTEGER NOT NULL");
        EnsureIndex(db, "AppFonts", "IX_AppFonts_Family", "Family");

        // Generador de gráficas reutilizables: tabla nueva con la config del generador (plantilla +
        // params + tamaño + fuente + equipo) para re-emitir el PNG sin volver a rellenar el diálogo.
        EnsureTable(db, "GraphicPresets", @"
            Id INTEGER NOT NULL CONSTRAINT PK_GraphicPresets PRIMARY KEY AUTOINCREMENT,
            Name TEXT NOT NULL,
            TemplateKey TEXT NOT NULL DEFAULT 'motm',
            TeamId INTEGER NULL,
            WidthPx INTEGER NOT NULL DEFAULT 0,
            HeightPx INTEGER NOT NULL DEFAULT 0,
            FontFamily TEXT NULL,
            FontWeight INTEGER NOT NULL DEFAULT 500,
            ParamsJson TEXT NULL,
            LastMediaAssetId INTEGER NULL,
            LastGeneratedAt INTEGER NULL,
            CreatedAt INTEGER NOT NULL");

        // Flag de reinicio de las acciones rápidas.
        EnsureColumn(db, "AppConfigs", "QuickActionsReset", "INTEGER NOT NULL DEFAULT 0");
    }

    private static void EnsureColumn(LedPlayerDbContext db, string table, string column, string definition)
    {
        var conn = db.Database.GetDbConnection();
        conn.Open();
        try
        {
            using var check = conn.CreateCommand();
            check.CommandText = $"SELECT 1 FROM pragma_table_info('{table}') WHERE name = '{column}' LIMIT 1";
            if (check.ExecuteScalar() is null)
            {
                using var alter = conn.CreateCommand();
                alter.CommandText = $"ALTER TABLE {table} ADD COLUMN {column} {definition}";
                alter.ExecuteNonQuery();
            }
        }
        finally
        {
            conn.Close();
        }
    }

    /// <summary>Crea una tabla entera si no existe (idempotente vía CREATE TABLE IF NOT EXISTS).</summary>
    private static void EnsureTable(LedPlayerDbContext db, string table, string columnsDdl)
    {
        var conn = db.Database.GetDbConnection();
        conn.Open();
        try
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = $"CREATE TABLE IF NOT EXISTS {table} ({columnsDdl})";
            cmd.ExecuteNonQuery();
        }
        finally
        {
            conn.Close();
        }
    }

    private static void EnsureIndex(LedPlayerDbContext db, string table, string indexName, string columns, bool unique = false)
    {
        var conn = db.Database.GetDbConnection();
        conn.Open();
        try
        {
            using var cmd = conn.CreateCommand();
            var u = unique ? "UNIQUE " : "";
            cmd.CommandText = $"CREATE {u}INDEX IF NOT EXISTS {indexName} ON {table} ({columns})";
            cmd.ExecuteNonQuery();
        }
        finally
        {
            conn.Close();
        }
    }

    /// <summary>
    /// Renombra una tabla preservando filas cuando el origen existe y el destino aún no. Si el origen no
    /// existe (instalación fresca ya con el nombre nuevo) o el destino ya existe (migración ya aplicada),
    /// no toca nada — EnsureCreated se encarga de crear lo que falte.
    /// </summary>
    private static void RenameTableIfExists(LedPlayerDbContext db, string oldName, string newName)
    {
        var conn = db.Database.GetDbConnection();
        conn.Open();
        try
        {
            // Una sola pasada para inspección; el ALTER es otro command en la misma connection.
            using var probe = conn.CreateCommand();
            probe.CommandText = "SELECT name FROM sqlite_master WHERE type='table' AND name IN (@old, @new)";
            var pOld = probe.CreateParameter(); pOld.ParameterName = "@old"; pOld.Value = oldName; probe.Parameters.Add(pOld);
            var pNew = probe.CreateParameter(); pNew.ParameterName = "@new"; pNew.Value = newName; probe.Parameters.Add(pNew);
            var both = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var r = probe.ExecuteReader())
                while (r.Read()) both.Add(r.GetString(0));

            if (both.Contains(oldName) && !both.Contains(newName))
            {
                using var alter = conn.CreateCommand();
                alter.CommandText = $"ALTER TABLE {oldName} RENAME TO {newName}";
                alter.ExecuteNonQuery();
            }
        }
        finally { conn.Close(); }
    }

    /// <summary>
    /// Renombra una columna preservando datos si pragma_table_info confirma que la antigua existe y la nueva no.
    /// Si la tabla no existe (instalación fresca), lo dejamos pasar y EnsureCreated la crea con el nombre nuevo.
    /// </summary>
    private static void RenameColumnIfExists(LedPlayerDbContext db, string table, string oldCol, string newCol)
    {
        var conn = db.Database.GetDbConnection();
        conn.Open();
        try
        {
            using var tableExists = conn.CreateCommand();
            tableExists.CommandText = "SELECT 1 FROM sqlite_master WHERE type='table' AND name='" + table + "' LIMIT 1";
            if (tableExists.ExecuteScalar() is null) return;

            using var probe = conn.CreateCommand();
            probe.CommandText = $"SELECT name FROM pragma_table_info('{table}') WHERE name IN ('{oldCol}','{newCol}')";
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var r = probe.ExecuteReader())
                while (r.Read()) found.Add(r.GetString(0));

            if (found.Contains(oldCol) && !found.Contains(newCol))
            {
                using var alter = conn.CreateCommand();
                alter.CommandText = $"ALTER TABLE {table} RENAME COLUMN {oldCol} TO {newCol}";
                alter.ExecuteNonQuery();
            }
        }
        finally { conn.Close(); }
    }
}
