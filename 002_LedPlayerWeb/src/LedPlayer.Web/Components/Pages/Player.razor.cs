using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

// Renders the headless LED Player.
// Script caching: the script URL is imported with a ?v={PlayerVersion} query string.
// Whenever player.js changes, bump PlayerVersion (use any integer) so the browser can't
// keep serving the stale cached script.
namespace LedPlayer.Web.Components.Pages
{
    public partial class Player : ComponentBase
    {
        [Inject] private IJSRuntime JS { get; set; } = null!;

        [Parameter] public int? PlaylistId { get; set; }

        /// <summary>
        /// Null when the query omits them; startPlayer then gets true, so only an explicit false
        /// turns fitting or the status line off.
        /// </summary>
        [SupplyParameterFromQuery] public bool? Fit { get; set; }
        [SupplyParameterFromQuery] public bool? Status { get; set; }
        /// <summary>Optional ?display=N override passed to the player script.</summary>
        [SupplyParameterFromQuery] public int? Display { get; set; }
        /// <summary>Optional ?displays=1,2,3 list of displays passed to the player script.</summary>
        [SupplyParameterFromQuery] public string? Displays { get; set; }
        /// <summary>Internal use by the Editor only: preview flag passed to the player script.</summary>
        [SupplyParameterFromQuery] public int Preview { get; set; } = 0;

        // Cache-busting version for the player script. Bump this (any integer) whenever
        // player.js changes — that changes the import URL and forces fresh fetches.
        private const int PlayerVersion = 48;

        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            // Interop needs a rendered page, so this runs after render, and only on the first one,
            // so later re-renders never import the script or start the player again.
            if (firstRender)
            {
                var module = await JS.InvokeAsync<IJSObjectReference>(
                    "import", $"/player/player.js?v={PlayerVersion}");

                // Null PlaylistId, Display and Displays are sent as null, not replaced with
                // defaults.
                await module.InvokeVoidAsync("startPlayer",
                    new
                    {
                        rootId = "led-player-root",
                        stageId = "led-player-stage",
                        statusId = "led-player-status",
                        fit = Fit ?? true,
                        status = Status ?? true,
                        playlistId = PlaylistId,
                        display = Display,
                        displays = Displays,
                        preview = Preview
                    });
            }
        }
    }
}
