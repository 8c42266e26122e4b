namespace LedPlayer.Web.Services;

/// <summary>Restarts the application in place (implemented by <see cref="AppRestarter"/>).</summary>
public interface IAppRestarter
{
    bool RequestRestart(string reason);
}
