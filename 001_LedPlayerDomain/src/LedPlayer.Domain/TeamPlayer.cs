/*
 * A team player with an optional shirt number and position, an order, and an active flag.
 */
namespace LedPlayer.Domain;

public class TeamPlayer
{
    public int Id { get; set; }
    public int TeamId { get; set; }
    public Team? Team { get; set; }
    public int? Number { get; set; }
    public string? Position { get; set; }
    public int Order { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
}
