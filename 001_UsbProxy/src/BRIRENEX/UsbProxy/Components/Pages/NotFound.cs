/*
 * A fixed page at /not-found that writes a heading and one sentence as markup; Routes hands this
 * type to the router as NotFoundPage.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BRIRENEX.UsbProxy.Components.Pages;

[Route("/not-found")]
public class NotFound : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h1>Nicht gefunden</h1><p>Unter dieser Adresse gibt es keine Seite.</p>");
    }
}
