/*
 * Links a playlist to a scene, with Order giving the scene's position.
 */
namespace LedPlayer.Domain;

public class PlaylistItem
{
    public int Id { get; set; }
    public int PlaylistId { get; set; }
    public Playlist? Playlist { get; set; }
    public int SceneId { get; set; }
    public Scene? Scene { get; set; }
    public int Order { get; set; }
}
