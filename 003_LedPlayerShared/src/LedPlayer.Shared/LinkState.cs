/*
 * States of the client's link to the server; Disconnected is the default.
 */
namespace LedPlayer.Shared;

public enum LinkState
{
    Disconnected,
    Connecting,
    Live,
    Polling,
}
