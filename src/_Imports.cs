global using global::Microsoft.AspNetCore.Components;
global using global::System;
global using global::System.Collections.Generic;
global using global::System.Linq;
global using global::System.Threading.Tasks;
global using global::System.Net.Http;
global using global::Microsoft.AspNetCore.Components.Authorization;
global using global::Microsoft.AspNetCore.Components.Forms;
global using global::Microsoft.AspNetCore.Components.Routing;
global using global::Microsoft.AspNetCore.Components.Web;
global using static global::Microsoft.AspNetCore.Components.Web.RenderMode;
global using global::Microsoft.JSInterop;
global using global::Cyrodor.Analytics.Blazor;

namespace Cyrodor.Analytics.Blazor
{
    /// <summary>
    /// Empty type in the project namespace. The global usings above apply to every file in this
    /// assembly, not just to this class.
    /// </summary>
    public class _Imports
    {
        protected void Execute() { }
    }
}
