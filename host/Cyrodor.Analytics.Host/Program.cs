using Cyrodor.Analytics.Blazor;
using Cyrodor.Analytics.Host.Components;
using Cyrodor.Analytics.Stubs;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);
// The library's _content files and blazor.web.js in every environment, not only Development.
builder.WebHost.UseStaticWebAssets();
builder.Services.AddRazorComponents().AddInteractiveServerComponents();
// One instance for the process, so saved charts and dashboards survive page reloads.
builder.Services.AddSingleton<IAnalyticsClient, SqliteAnalyticsClient>();

var app = builder.Build();
var npm = Path.Combine(app.Environment.ContentRootPath, "node_modules");
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(npm, "highcharts")), RequestPath = "/lib/highcharts" });
app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(Path.Combine(npm, "@highcharts", "map-collection")), RequestPath = "/lib/maps" });
app.UseAntiforgery();
app.MapStaticAssets();
app.MapGet("/", () => Results.Redirect("/analytics/charts"));
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(IAnalyticsClient).Assembly);
app.Run();
