/*
 * Failure categories a server call can report; None is the default value.
 */
namespace LedPlayer.Shared;

public enum ApiError
{
    None,
    Network,
    Server,
    Unauthorized,
    PlayerOffline,
    NotFound,
    BadRequest,
}
