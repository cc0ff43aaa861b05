/*
 * Builds the application's router over the routable components in the program's assembly. A
 * matched address renders through RouteView inside MainLayout, and an unmatched one shows the
 * NotFound page.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace BRIRENEX.UsbProxy.Components;

public class Routes : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<Router>(0);
        builder.AddComponentParameter(1, "AppAssembly", typeof(Program).Assembly);
        builder.AddComponentParameter(2, "NotFoundPage", typeof(Pages.NotFound));
        // The Found fragment receives the matched route data and wraps it in a RouteView; its
        // sequence numbers 4 to 6 continue the outer numbering.
        builder.AddComponentParameter(3, "Found", (RenderFragment<Microsoft.AspNetCore.Components.RouteData>)(routeData => routeBuilder =>
        {
            routeBuilder.OpenComponent<RouteView>(4);
            routeBuilder.AddComponentParameter(5, "RouteData", routeData);
            routeBuilder.AddComponentParameter(6, "DefaultLayout", typeof(Layout.MainLayout));
            routeBuilder.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
