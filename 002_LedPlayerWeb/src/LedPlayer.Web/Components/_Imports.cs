/*
 * Declares the namespace and static RenderMode imports shared by the components in this folder
 * tree. The class itself does nothing, because Execute is empty.
 */
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Routing;
using LedPlayer.Web.Components;
using LedPlayer.Web.Components.Layout;
using Microsoft.AspNetCore.Components.Web;
using static Microsoft.AspNetCore.Components.Web.RenderMode;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.JSInterop;
using LedPlayer.Web;
using LedPlayer.Web.Components.Shared;

namespace LedPlayer.Web.Components
{
    public class _Imports
    {
        protected void Execute()
        {
        }
    }
}
