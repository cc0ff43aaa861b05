/*
 * Renders a modal dialog only while it is open. Open stores an extra CSS class and sets the open
 * flag. Close clears the flag, and both call StateHasChanged so that BuildRenderTree runs again.
 * While the dialog is closed the render tree is empty, so the overlay, header and body are all
 * absent from the page. The header's close button calls Close directly, so the dialog can close
 * itself without its owner.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace BRIRENEX.UsbProxy.Components;

/// <summary>
/// Dialog shown over the page while open: the title, a close button and the child content.
/// </summary>
public class ModalDialog : ComponentBase
{
    [Parameter] public string? Title { get; set; }

    [Parameter] public RenderFragment? ChildContent { get; set; }

    private bool isOpen;

    /// <summary>
    /// Appended after "modal-dialog " by string concatenation, so a null class leaves only the
    /// trailing space.
    /// </summary>
    private string? cssClass;

    public void Open(string cssClass)
    {
        this.cssClass = cssClass;
        isOpen = true;
        StateHasChanged();
    }

    public void Close()
    {
        isOpen = false;
        StateHasChanged();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!isOpen)
        {
            return;
        }
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "modal-overlay");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "modal-dialog " + cssClass);
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "modal-header");
        builder.OpenElement(6, "h5");
        builder.AddContent(7, Title);
        builder.CloseElement();
        builder.OpenElement(8, "button");
        builder.AddAttribute(9, "type", "button");
        builder.AddAttribute(10, "class", "btn-close");
        builder.AddAttribute(11, "aria-label", "Schließen");
        // The EventCallback has this component as its receiver, so the click both runs Close and
        // re-renders the component.
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddContent(13, "×");
        builder.CloseElement();
        builder.CloseElement();
        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "modal-body");
        builder.AddContent(16, ChildContent);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
