/*
 * Enumerations shared by the domain classes. Every member has an explicit number, so moving
 * members around leaves their values unchanged.
 */
namespace LedPlayer.Domain;

/// <summary>
/// Numbering starts at 1, so default(DataSourceKind) matches no named member.
/// </summary>
public enum DataSourceKind
{
    RestJson = 1,
    Csv = 2,
    Rss = 3,
    Internal = 4,
}

public enum DeviceVendor
{
    Manual = 0,
    Aoto = 1,
    Novastar = 2,
    Colorlight = 3,
}

public enum DisplayFeed
{
    Primary = 1,
    Secondary = 2,
}

public enum HtmlSourceMode
{
    Url = 1,
    Inline = 2,
    Template = 3,
}

public enum LedRenderMode
{
    Continuous = 1,
    NewLine = 2,
}

public enum LicenseKind
{
    Standard = 0,
    MasterWithBackup = 1,
    Backup = 2,
}

public enum MatchTimerDirection
{
    CountUp = 0,
    CountDown = 1,
}

public enum MediaKind
{
    Video = 1,
    Image = 2,
    LiveStream = 3,
    Html = 4,
}

public enum PanelLockKind
{
    Media = 1,
    Text = 2,
    Clock = 3,
    MatchTimer = 4,
}

public enum PerimeterKind
{
    Field = 1,
    Section = 2,
}

public enum PlaybackEventType
{
    PlaylistStart = 1,
    PlaylistStop = 2,
    SceneStart = 3,
    QuickActionStart = 4,
    QuickActionEnd = 5,
}

public enum QuotaKind
{
    None = 0,
    AirtimeSeconds = 1,
    Plays = 2,
}

public enum RedundancyRole
{
    Standalone = 0,
    Master = 1,
    Slave = 2,
}

/// <summary>
/// Each day is its own bit, so days combine with '|' and can be tested with HasFlag. Mon | Wed is
/// 5, Weekdays is 31, Weekend is 96 and All is 127.
/// </summary>
[Flags]
public enum ScheduleDays
{
    None = 0,
    Mon = 1,
    Tue = 2,
    Wed = 4,
    Thu = 8,
    Fri = 16,
    Sat = 32,
    Sun = 64,
    Weekdays = Mon | Tue | Wed | Thu | Fri,
    Weekend = Sat | Sun,
    All = Weekdays | Weekend,
}

public enum SegmentPosition
{
    Custom = 0,
    FrontLong = 1,
    BackLong = 2,
    LeftShort = 3,
    RightShort = 4,
}

public enum Sport
{
    Football = 1,
    BasketballEU = 2,
    NBA = 3,
    Tennis = 4,
    NHL = 5,
    Rugby = 6,
}

/// <summary>
/// Categories run from 0 to 22. A new one needs a value that has not been used.
/// </summary>
public enum SystemLogCategory
{
    System = 0,
    Redundancy = 1,
    Sync = 2,
    License = 3,
    Backup = 4,
    Content = 5,
    Playout = 6,
    Config = 7,
    Navigation = 8,
    App = 9,
    Action = 10,
    General = 11,
    Media = 12,
    Campaign = 13,
    Design = 14,
    Player = 15,
    Playlist = 16,
    Scene = 17,
    Schedule = 18,
    Setup = 19,
    Teams = 20,
    Ticker = 21,
    Updates = 22,
}

public enum SystemLogLevel
{
    Info = 0,
    Warning = 1,
    Error = 2,
    Success = 3,
    Debug = 4,
}

public enum TransitionType
{
    Cut = 0,
    Fade = 1,
}
