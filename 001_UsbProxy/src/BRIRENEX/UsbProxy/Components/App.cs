/*
 * Builds the root HTML page by hand with a render tree: a German-language head with metadata and
 * the stylesheet, then a body that hosts the routed pages and loads the Blazor script.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BRIRENEX.UsbProxy.Components;

/// <summary>
/// Root document. Head outlet and routes run interactively on the server, so every page's
/// buttons work without a render mode of their own.
/// </summary>
public class App : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Each sequence number is a fixed position the renderer diffs by, so the numbers must stay
        // constant and unique when markup is added.
        builder.AddMarkupContent(0, "<!DOCTYPE html>\n");
        builder.OpenElement(1, "html");
        builder.AddAttribute(2, "lang", "de");
        builder.OpenElement(3, "head");
        builder.AddMarkupContent(4, "<meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width, initial-scale=1.0\"><base href=\"/\"><title>BRIRENEX.UsbProxy</title><link rel=\"stylesheet\" href=\"app.css\">");
        builder.OpenComponent<HeadOutlet>(5);
        // The render mode applies to the component just opened, so it must come before
        // CloseComponent.
        builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        builder.CloseComponent();
        builder.CloseElement();
        builder.OpenElement(6, "body");
        builder.OpenComponent<Routes>(7);
        builder.AddComponentRenderMode(RenderMode.InteractiveServer);
        builder.CloseComponent();
        builder.AddMarkupContent(8, "<script src=\"_framework/blazor.web.js\"></script>");
        builder.CloseElement();
        builder.CloseElement();
    }
}
