/*
 * A fixed page at /Error that writes a heading and one sentence as raw markup, with no parameters
 * and no state.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BRIRENEX.UsbProxy.Components.Pages;

[Route("/Error")]
public class Error : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<h1 class=\"text-danger\">Fehler</h1><p>Bei der Bearbeitung Ihrer Anfrage ist ein Fehler aufgetreten.</p>");
    }
}
