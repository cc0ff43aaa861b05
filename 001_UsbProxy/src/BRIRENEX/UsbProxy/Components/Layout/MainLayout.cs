using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace BRIRENEX.UsbProxy.Components.Layout;

/// <summary>
/// Links the two pages and shows the current one below.
/// </summary>
public class MainLayout : LayoutComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.AddMarkupContent(0, "<nav class=\"nav\"><a href=\"\">USB Kartenterminals</a> | <a href=\"Proxy\">Proxy Manager</a></nav>");
        builder.OpenElement(1, "main");
        builder.AddContent(2, Body);
        builder.CloseElement();
    }
}
