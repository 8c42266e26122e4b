/*
 * A team with short name, competition, logo file and size, colours, display order, and a player
 * list that starts empty.
 */
namespace LedPlayer.Domain;

public class Team
{
    public int Id { get; set; }
    public string? ShortName { get; set; }
    public string? Competition { get; set; }
    public string? LogoFileName { get; set; }
    public int LogoWidthPx { get; set; }
    public int LogoHeightPx { get; set; }
    public string? PrimaryColor { get; set; }
    public string? SecondaryColor { get; set; }
    public int Order { get; set; }
    public string Name { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<TeamPlayer> Players { get; set; } = new();
}
