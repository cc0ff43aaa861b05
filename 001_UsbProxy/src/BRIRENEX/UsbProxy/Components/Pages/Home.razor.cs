/*
 * Renders the page that lists USB card terminals, with columns read from the Ct and Ncm members of
 * each ProxyUsbCtList entry, and lets the user sort, mark one row, open a details dialog, reset
 * all routing data and switch the monitor worker on or off. BuildRenderTree builds the markup by
 * hand, and BuildModalContent supplies the body of one shared ModalDialog, chosen by ModalType and
 * titled by ModalTitle. Change events from NcmState and the worker control go through OnNCMChange,
 * which reloads fkts and re-renders. Sort state and the marked row live only in this component's
 * fields. The details and reset actions open the dialog through the reference captured when the
 * page first renders.
 */
using System.Globalization;
using System.Runtime.Versioning;
using CtApi;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NcmRest.Controller;
using BRIRENEX.UsbProxy.Services;

namespace BRIRENEX.UsbProxy.Components.Pages;

/// <summary>
/// Routed component for the site root; it implements IDisposable so that Dispose can detach its
/// handlers from the events it subscribes to in OnInitializedAsync.
/// </summary>
[Route("/")]
public class Home
    : ComponentBase, IDisposable
{
    /// <summary>
    /// Used only by copySite, to call the browser clipboard API.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; }

    /// <summary>
    /// Stopped together with the TCP proxy in ResetSubmit, and only when the TCP proxy reports that
    /// it is running.
    /// </summary>
    [Inject] private UdpProxyManager udpProxyManager { get; set; }

    [Inject] private TcpProxyManager tcpProxyManager { get; set; }

    /// <summary>
    /// Holds the monitor worker state: the switch and its label read State, ResetSubmit stops and
    /// restarts the worker, and its OnChange event triggers a reload of the list.
    /// </summary>
    [Inject] private NcmIpMonitorWorkerlControl WorkerControl { get; set; }

    /// <summary>
    /// Rows of the terminal table, in display order; SortTable replaces the list with a sorted
    /// copy, while OnNCMChange and openDeviceStatus replace it with a fresh list from
    /// ProxyUsbCtList.
    /// </summary>
    List<ProxyUsbCt> fkts = new();
    /// <summary>
    /// MAC addresses of marked rows; markDataset keeps at most one entry, and the details button is
    /// rendered only when exactly one is present.
    /// </summary>
    List<string> datasetMarked = new();
    /// <summary>
    /// Status of the last terminal queried by openDeviceStatus, shown in the details dialog; it
    /// starts as an empty instance, so the dialog fields never read from a null object.
    /// </summary>
    private CTAPIDeviceStatus deviceStatus = new CTAPIDeviceStatus();
    /// <summary>
    /// Display strings for the two gSMC-KT expiry dates, recomputed on every render of the details
    /// dialog.
    /// </summary>
    private string dateAut;
    private string dateEcc;
    /// <summary>
    /// Set by the component reference capture in BuildRenderTree, so it is null until the first
    /// render has completed.
    /// </summary>
    private ModalDialog ModalDialog { get; set; }

    /// <summary>
    /// Selects the dialog body in BuildModalContent: "Details" or "Reset"; any other value,
    /// including the initial null, renders an empty body.
    /// </summary>
    private string ModalType;

    private string ModalTitle;
    /// <summary>
    /// Direction of the active sort column; SortTable sets it to true on a new column and flips it
    /// on each repeated click of the same column, and SetSortIcon reads it.
    /// </summary>
    bool isSortedAscending;
    /// <summary>
    /// Name of the column last sorted by SortTable, or null before any sort; only this column shows
    /// a sort icon.
    /// </summary>
    string? activeSortColumn;

    /// <summary>
    /// Builds the page by hand with RenderTreeBuilder; each sequence number marks a fixed position
    /// in the source so that Blazor can diff renders, so new elements need new numbers that are not
    /// used anywhere else in the component.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", " row");
        builder.AddMarkupContent(2, "<div class=\"col\"><h1><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1.2em\" height=\"1.2em\" fill=\"currentColor\" class=\"bi bi-usb-drive\" viewBox=\"0 0 16 16\"><path d=\"M6 .5a.5.5 0 0 1 .5-.5h4a.5.5 0 0 1 .5.5v4H6zM7 1v1h1V1zm2 0v1h1V1zM6 5a1 1 0 0 0-1 1v8.5A1.5 1.5 0 0 0 6.5 16h4a1.5 1.5 0 0 0 1.5-1.5V6a1 1 0 0 0-1-1zm0 1h5v8.5a.5.5 0 0 1-.5.5h-4a.5.5 0 0 1-.5-.5z\"></path></svg>\r\n            USB Kartenterminals\r\n        </h1></div>\r\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "col");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "btn btn-sm btn-outline-dark shadow float-end copy");
        builder.AddAttribute(8, "title", "Inhalte der Seite kopieren");
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, copySite));
        builder.AddMarkupContent(10, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1.2em\" height=\"1.2em\" fill=\"currentColor\" class=\"bi bi-copy\" viewBox=\"0 0 16 16\"><path fill-rule=\"evenodd\" d=\"M4 2a2 2 0 0 1 2-2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2zm2-1a1 1 0 0 0-1 1v8a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1V2a1 1 0 0 0-1-1zM2 5a1 1 0 0 0-1 1v8a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1v-1h1v1a2 2 0 0 1-2 2H2a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2h1v1z\"></path></svg>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n<hr>");

        // fkts starts as an empty list, so the search message appears only if ProxyUsbCtList.Get
        // or ChangeCt has returned null.
        if (fkts == null)
        {
            builder.AddMarkupContent(12, "<p><em>Suche nach Kartenterminals im USB-Netzwerk läuft... </em></p>");
        }
        else
        {
            builder.OpenElement(13, "div");
            builder.AddAttribute(14, "class", "row");
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "col-12");
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "row");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "col-4");
            // The heading uses a fixed singular text for exactly one terminal; any other count,
            // zero included, uses the plural text with the number.
            if (fkts.Count == 1)
            {
                builder.AddMarkupContent(21, "<h5>Aktuell ein gefundenes Kartenterminal</h5>");
            }
            else
            {
                builder.OpenElement(22, "h5");
                builder.AddContent(23, "Aktuell ");
                builder.AddContent(24, fkts.Count);
                builder.AddContent(25, " gefundene Kartenterminals");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(26, "\r\n                ");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "col-8 text-end");
            builder.OpenElement(29, "div");
            builder.AddAttribute(30, "class", "row");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "col");
            // The details button appears only when exactly one row is marked, which lets
            // openDeviceStatus take the first marked MAC without checking whether the list is
            // empty.
            if (datasetMarked.Count == 1)
            {
                builder.OpenElement(33, "button");
                builder.AddAttribute(34, "type", "button");
                builder.AddAttribute(35, "class", "btn btn-sm btn-outline-dark shadow w-100");
                builder.AddAttribute(36, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, openDeviceStatus));
                builder.AddMarkupContent(37, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1.2em\" height=\"1.2em\" fill=\"currentColor\" class=\"bi bi-zoom-in\" viewBox=\"0 0 16 16\" data-toggle=\"tooltip\" title=\"Detailansicht...\"><path fill-rule=\"evenodd\" d=\"M6.5 12a5.5 5.5 0 1 0 0-11 5.5 5.5 0 0 0 0 11zM13 6.5a6.5 6.5 0 1 1-13 0 6.5 6.5 0 0 1 13 0z\"></path>\r\n                                        <path d=\"M10.344 11.742c.03.04.062.078.098.115l3.85 3.85a1 1 0 0 0 1.415-1.414l-3.85-3.85a1.007 1.007 0 0 0-.115-.1 6.538 6.538 0 0 1-1.398 1.4z\"></path>\r\n                                        <path fill-rule=\"evenodd\" d=\"M6.5 3a.5.5 0 0 1 .5.5V6h2.5a.5.5 0 0 1 0 1H7v2.5a.5.5 0 0 1-1 0V7H3.5a.5.5 0 0 1 0-1H6V3.5a.5.5 0 0 1 .5-.5z\"></path></svg>\r\n                                    Kartenterminal Details\r\n                                ");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(38, "\r\n                        ");
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "col");
            builder.OpenElement(41, "button");
            builder.AddAttribute(42, "type", "button");
            builder.AddAttribute(43, "class", "btn btn-sm btn-outline-danger shadow w-100");
            builder.AddAttribute(44, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, openReset));
            builder.AddMarkupContent(45, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1.2em\" height=\"1.2em\" fill=\"currentColor\" class=\"bi bi-arrow-counterclockwise\" viewBox=\"0 0 16 16\"><path fill-rule=\"evenodd\" d=\"M8 3a5 5 0 1 1-4.546 2.914.5.5 0 0 0-.908-.417A6 6 0 1 0 8 2z\"></path>\r\n                                    <path d=\"M8 4.466V.534a.25.25 0 0 0-.41-.192L5.23 2.308a.25.25 0 0 0 0 .384l2.36 1.966A.25.25 0 0 0 8 4.466\"></path></svg>\r\n                                Reset\r\n                            ");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(46, "\r\n                        ");
            builder.OpenElement(47, "div");
            builder.AddAttribute(48, "class", "col");
            builder.OpenElement(49, "div");
            builder.AddAttribute(50, "class", "form-switch mb-3");
            builder.OpenElement(51, "input");
            builder.AddAttribute(52, "type", "checkbox");
            builder.AddAttribute(53, "class", "form-check-input switchService");
            // The checkbox state follows the worker state on each render, not the user's click;
            // after a toggle, the worker's OnChange event re-renders the switch and its label.
            builder.AddAttribute(54, "checked", WorkerControl.State == NcmIpMonitorWorkerlControl.WorkerState.Running);
            builder.AddAttribute(55, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, changeWorkerState));
            builder.CloseElement();
            if (WorkerControl.State == NcmIpMonitorWorkerlControl.WorkerState.Running)
            {
                builder.AddMarkupContent(56, "<span class=\"ms-2\">NCM Prozess gestartet</span>");
            }
            else
            {
                builder.AddMarkupContent(57, "<span class=\"ms-2\">NCM Prozess gestoppt</span>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(58, "\r\n                ");
            builder.OpenElement(59, "div");
            builder.AddAttribute(60, "class", "col-12 mt-3");
            builder.OpenElement(61, "div");
            builder.AddAttribute(62, "id", "table");
            builder.OpenElement(63, "table");
            builder.AddAttribute(64, "class", "table table-borderless text-center");
            builder.OpenElement(65, "thead");
            builder.AddAttribute(66, "class", "table-header sticky-top align-middle");
            builder.OpenElement(67, "tr");
            builder.OpenElement(68, "th");
            builder.AddAttribute(69, "class", "sortcol");
            // The three sortable headers pass their column key to SortTable and show the arrow
            // returned by SetSortIcon; the key strings must match the names tested in SortTable,
            // or a click sorts nothing.
            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortTable("deviceName")));
            builder.AddMarkupContent(71, "Gerätename ");
            builder.AddContent(72, new MarkupString(SetSortIcon("deviceName")));
            builder.CloseElement();
            builder.AddMarkupContent(73, "\r\n                                    ");
            builder.OpenElement(74, "th");
            builder.AddAttribute(75, "class", "sortcol");
            builder.AddAttribute(76, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortTable("macAddress")));
            builder.AddContent(77, "MAC-Adresse ");
            builder.AddContent(78, new MarkupString(SetSortIcon("macAddress")));
            builder.CloseElement();
            builder.AddMarkupContent(79, "\r\n                                    ");
            builder.OpenElement(80, "th");
            builder.AddAttribute(81, "class", "sortcol");
            builder.AddAttribute(82, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortTable("ipAddress")));
            builder.AddContent(83, "KT-IP ");
            builder.AddContent(84, new MarkupString(SetSortIcon("ipAddress")));
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n                                    ");
            builder.AddMarkupContent(86, "<th class=\"th\">KT-Port</th>\r\n                                    ");
            builder.AddMarkupContent(87, "<th>USB-Adapter</th>\r\n                                    ");
            builder.AddMarkupContent(88, "<th>Adapter-Beschreibung</th>\r\n                                    ");
            builder.AddMarkupContent(89, "<th>Adapter-IP</th>\r\n                                    ");
            builder.AddMarkupContent(90, "<th>Adapter-Port</th>\r\n                                    ");
            builder.AddMarkupContent(91, "<th>Verbunden</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(92, "\r\n                            ");
            builder.OpenElement(93, "tbody");
            // One row per entry in fkts, in the list's current order.
            foreach (var kt in fkts)
            {
                builder.OpenElement(94, "tr");
                // Rows are matched to the marking by MAC address, so a row keeps its highlight
                // after a reload or sort as long as its MAC is unchanged.
                builder.AddAttribute(95, "class", datasetMarked.Contains(kt.Ct.macAddress) ? "table-marked" : "");
                // The lambda captures kt from the foreach, and C# gives each iteration its own
                // variable, so each row passes its own MAC to markDataset.
                builder.AddAttribute(96, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs args) => markDataset(kt.Ct.macAddress, args)));
                builder.OpenElement(97, "td");
                builder.AddContent(98, kt.Ct.deviceName);
                builder.CloseElement();
                builder.AddMarkupContent(99, "\r\n                                        ");
                builder.OpenElement(100, "td");
                builder.AddContent(101, kt.Ct.macAddress);
                builder.CloseElement();
                builder.AddMarkupContent(102, "\r\n                                        ");
                builder.OpenElement(103, "td");
                builder.AddContent(104, kt.Ct.ipAddress);
                builder.CloseElement();
                builder.AddMarkupContent(105, "\r\n                                        ");
                builder.OpenElement(106, "td");
                builder.AddContent(107, kt.Ct.port);
                builder.CloseElement();
                builder.AddMarkupContent(108, "\r\n                                        ");
                builder.OpenElement(109, "td");
                builder.AddContent(110, kt.Ncm.adapter);
                builder.CloseElement();
                builder.AddMarkupContent(111, "\r\n                                        ");
                builder.OpenElement(112, "td");
                builder.AddContent(113, kt.Ncm.adapterDescription);
                builder.CloseElement();
                builder.AddMarkupContent(114, "\r\n                                        ");
                builder.OpenElement(115, "td");
                builder.AddContent(116, kt.Ncm.adapterIpAddress);
                builder.CloseElement();
                builder.AddMarkupContent(117, "\r\n                                        ");
                builder.OpenElement(118, "td");
                builder.AddContent(119, kt.Ncm.adapterPort);
                builder.CloseElement();
                // The connection state is shown only as a green or red dot class; the text form of
                // the same state appears in copySite.
                if (kt.Ncm.connected)
                {
                    builder.AddMarkupContent(120, "<td><div class=\"green-dot\"></div></td>");
                }
                else
                {
                    builder.AddMarkupContent(121, "<td><div class=\"red-dot\"></div></td>");
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        // The dialog is rendered on every page render, whether or not the list has loaded, with
        // the title and body taken from ModalTitle and ModalType at render time.
        builder.OpenComponent<ModalDialog>(122);
        builder.AddComponentParameter(123, "Title", ModalTitle);
        builder.AddAttribute(124, "ChildContent", (RenderFragment)BuildModalContent);
        // Stores the rendered ModalDialog instance in the property that openReset,
        // openDeviceStatus and the dialog buttons call Open and Close on.
        builder.AddComponentReferenceCapture(233, value => ModalDialog = (ModalDialog)value);
        builder.CloseComponent();
    }

    /// <summary>
    /// Child content of the shared dialog; it runs again each time the page re-renders, so it
    /// always shows the current deviceStatus and ModalType.
    /// </summary>
    private void BuildModalContent(RenderTreeBuilder builder)
    {
        // The details body lists the fields of deviceStatus as loaded by openDeviceStatus.
        if (ModalType == "Details")
        {
            builder.OpenElement(125, "div");
            builder.OpenElement(126, "table");
            builder.AddAttribute(127, "class", "table table-borderless");
            builder.OpenElement(128, "tbody");
            builder.OpenElement(129, "tr");
            builder.AddMarkupContent(130, "<th>Gerätename</th>\r\n                        ");
            builder.OpenElement(131, "td");
            builder.AddContent(132, deviceStatus.deviceName);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(133, "\r\n                    ");
            builder.OpenElement(134, "tr");
            builder.AddMarkupContent(135, "<th>Seriennummer</th>\r\n                        ");
            builder.OpenElement(136, "td");
            builder.AddContent(137, deviceStatus.deviceSerialNumber);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(138, "\r\n                    ");
            builder.OpenElement(139, "tr");
            builder.AddMarkupContent(140, "<th>Firmware-Version</th>\r\n                        ");
            builder.OpenElement(141, "td");
            builder.AddContent(142, deviceStatus.fwVersion);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(143, "\r\n                    ");
            builder.OpenElement(144, "tr");
            builder.AddMarkupContent(145, "<th>Hardware-Version</th>\r\n                        ");
            builder.OpenElement(146, "td");
            builder.AddContent(147, deviceStatus.hwVersion);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(148, "\r\n                    ");
            builder.OpenElement(149, "tr");
            builder.AddMarkupContent(150, "<th>IP-Adresse</th>\r\n                        ");
            builder.OpenElement(151, "td");
            builder.AddContent(152, deviceStatus.ipAddress);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(153, "\r\n                    ");
            builder.OpenElement(154, "tr");
            builder.AddMarkupContent(155, "<th>MAC-Adresse</th>\r\n                        ");
            builder.OpenElement(156, "td");
            builder.AddContent(157, deviceStatus.macAddress);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(158, "\r\n                    ");
            builder.OpenElement(159, "tr");
            builder.AddMarkupContent(160, "<th>Aktive Schnittstelle</th>\r\n                        ");
            builder.OpenElement(161, "td");
            builder.AddContent(162, deviceStatus.activeInterface);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(163, "\r\n                    ");
            builder.OpenElement(164, "tr");
            builder.AddMarkupContent(165, "<th>SICCT Verbindungsstatus</th>\r\n                        ");
            builder.OpenElement(166, "td");
            builder.AddContent(167, deviceStatus.sicctConnectionStatus);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(168, "\r\n                    ");
            builder.OpenElement(169, "tr");
            builder.AddMarkupContent(170, "<th>SICCT IP-Addresse</th>\r\n                        ");
            builder.OpenElement(171, "td");
            builder.AddContent(172, deviceStatus.sicctClientIp);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(173, "\r\n                    ");
            builder.OpenElement(174, "tr");
            builder.AddMarkupContent(175, "<th>Konnektor IP-Addresse</th>\r\n                        ");
            builder.OpenElement(176, "td");
            builder.AddContent(177, deviceStatus.lastSicctPeerIp);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(178, "\r\n                    ");
            builder.OpenElement(179, "tr");
            builder.AddMarkupContent(180, "<th>Konnektor Status</th>\r\n                        ");
            builder.OpenElement(181, "td");
            builder.AddContent(182, deviceStatus.sicctPeerConnected);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(183, "\r\n                    ");
            builder.OpenElement(184, "tr");
            builder.AddMarkupContent(185, "<th>IPSec Status</th>\r\n                        ");
            builder.OpenElement(186, "td");
            builder.AddContent(187, deviceStatus.vpnStatus);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(188, "\r\n                    ");
            builder.OpenElement(189, "tr");
            builder.AddMarkupContent(190, "<th>WireGuardStatus</th>\r\n                        ");
            builder.OpenElement(191, "td");
            builder.AddContent(192, deviceStatus.wireguardStatus);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(193, "\r\n                    ");
            builder.OpenElement(194, "tr");
            builder.AddMarkupContent(195, "<th>gSMC-KT Personalisierung</th>\r\n                        ");
            builder.OpenElement(196, "td");
            builder.AddContent(197, deviceStatus.smcktPersonalization);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(198, "\r\n                    ");
            builder.OpenElement(199, "tr");
            builder.AddMarkupContent(200, "<th>gSMC-KT Ablaufdatum RSA</th>\r\n                        ");
            builder.OpenElement(201, "td");
            // Each expiry date is stored as an eight-digit year-month-day string and shown as
            // day.month.year; an empty or null value leaves the cell blank, and a value that does
            // not match the format makes ParseExact throw a FormatException during rendering.
            dateAut = "";
            if (!string.IsNullOrEmpty(deviceStatus.smcktExpirationDateAUT))
            {
                dateAut = DateTime.ParseExact(deviceStatus.smcktExpirationDateAUT, "yyyyMMdd", CultureInfo.InvariantCulture).ToString("dd.MM.yyyy");
            }
            builder.AddContent(202, dateAut);
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(203, "\r\n                    ");
            builder.OpenElement(204, "tr");
            builder.AddMarkupContent(205, "<th>gSMC-KT Ablaufdatum ECC</th>\r\n                        ");
            builder.OpenElement(206, "td");
            dateEcc = "";
            // Same conversion as the RSA date, applied to the second expiry field, which is shown
            // as the ECC date.
            if (!string.IsNullOrEmpty(deviceStatus.smcktExpirationDateAUT2))
            {
                dateEcc = DateTime.ParseExact(deviceStatus.smcktExpirationDateAUT2, "yyyyMMdd", CultureInfo.InvariantCulture).ToString("dd.MM.yyyy");
            }
            builder.AddContent(207, dateEcc);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(208, "\r\n        ");
            builder.OpenElement(209, "div");
            builder.OpenElement(210, "div");
            builder.AddAttribute(211, "class", "text-end");
            builder.OpenElement(212, "button");
            builder.AddAttribute(213, "class", "btn btn-outline-dark w-25");
            // Closing only hides the dialog; deviceStatus and ModalType keep their values until
            // the next open.
            builder.AddAttribute(214, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ModalDialog.Close()));
            builder.AddMarkupContent(215, "Schließen");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
        else if (ModalType == "Reset")
        {
            // The warning text tells the user that the reset drops all routing configurations; the
            // actual reset runs in ResetSubmit.
            builder.AddMarkupContent(216, "<div>\r\n            Beim Zurücksetzen gehen alle Routing-Konfigurationen verloren. Wollen Sie alle Datensätze zurücksetzen?\r\n        </div>\r\n        ");
            builder.OpenElement(217, "div");
            builder.AddAttribute(218, "class", "row mt-4");
            builder.AddMarkupContent(219, "<div class=\"col-8\"></div>\r\n            ");
            builder.OpenElement(220, "div");
            builder.AddAttribute(221, "class", "col-2");
            builder.OpenElement(222, "button");
            builder.AddAttribute(223, "class", "btn btn-outline-danger w-100");
            // Confirming runs ResetSubmit, which also closes the dialog; "Nein" only closes it.
            builder.AddAttribute(224, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ResetSubmit));
            builder.AddContent(225, "Ja");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(226, "\r\n            ");
            builder.OpenElement(227, "div");
            builder.AddAttribute(228, "class", "col");
            builder.OpenElement(229, "button");
            builder.AddAttribute(230, "class", "btn btn-outline-dark w-100");
            builder.AddAttribute(231, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ModalDialog.Close()));
            builder.AddContent(232, "Nein");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Loads the current terminal list and subscribes to both change sources, so that later changes
    /// reach the page through OnNCMChange.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
        fkts = ProxyUsbCtList.Get();
        // NcmState is used through its type name, and the page subscribes to it and to the worker
        // control. Both call OnNCMChange, which reloads the whole list. Dispose unsubscribes both.
        NcmState.OnChange += OnNCMChange;
        WorkerControl.OnChange += OnNCMChange;
    }

    /// <summary>
    /// Removing both handlers keeps the event sources from holding on to, and calling into, a page
    /// that is no longer displayed.
    /// </summary>
    public void Dispose()
    {
        NcmState.OnChange -= OnNCMChange;
        WorkerControl.OnChange -= OnNCMChange;
    }

    /// <summary>
    /// The events can be raised outside the renderer's context, so the reload and StateHasChanged
    /// are dispatched through InvokeAsync; the returned task is discarded, so the handler returns
    /// without waiting for the render.
    /// </summary>
    private void OnNCMChange()
    {
        _ = InvokeAsync(() =>
        {
            fkts = ProxyUsbCtList.Get();
            StateHasChanged();
        });
    }

    /// <summary>
    /// Sorts fkts by one column, switching direction on each repeated click: a new column always
    /// starts ascending, and every further click on the same column reverses it. For example, three
    /// clicks on deviceName give ascending, then descending, then ascending again.
    /// </summary>
    private void SortTable(string columnName)
    {
        // A column other than the active one is sorted ascending and becomes the active column; an
        // unknown name still becomes active, but it leaves the list unchanged.
        if (columnName != activeSortColumn)
        {

            if (columnName == "ipAddress")
            {
                fkts = fkts.OrderBy(x => x.Ct.ipAddress, new IPComparer()).ToList();
            }
            else if (columnName == "deviceName")
            {
                fkts = fkts.OrderBy(x => x.Ct.deviceName).ToList();
            }
            else if (columnName == "macAddress")
            {
                fkts = fkts.OrderBy(x => x.Ct.macAddress).ToList();
            }
            // This is set after the first ascending sort so that the next click on the same column
            // takes the descending branch.
            isSortedAscending = true;
            activeSortColumn = columnName;
        }
        else
        {
            //Call the correct sorting method depending upon
            //whether the column has been sorted or not
            if (isSortedAscending)
            {
                // IP addresses go through IPComparer so that they sort by number, not by text.
                if (columnName == "ipAddress")
                {
                    fkts = fkts.OrderByDescending(x => x.Ct.ipAddress,new IPComparer()).ToList();
                }
                else if (columnName == "deviceName")
                {
                    fkts = fkts.OrderByDescending(x => x.Ct.deviceName).ToList();
                }
                else if (columnName == "macAddress")
                {
                    fkts = fkts.OrderByDescending(x => x.Ct.macAddress).ToList();
                }
            }
            else
            {
                if (columnName == "ipAddress")
                {
                    fkts = fkts.OrderBy(x => x.Ct.ipAddress, new IPComparer()).ToList();
                }
                else if (columnName == "deviceName")
                {
                    fkts = fkts.OrderBy(x => x.Ct.deviceName).ToList();
                }
                else if (columnName == "macAddress")
                {
                    fkts = fkts.OrderBy(x => x.Ct.macAddress).ToList();
                }
            }
            // Flips the flag after the sort that was just applied, so the flag always describes
            // the order now shown.
            isSortedAscending = !isSortedAscending;

        }
    }

    /// <summary>
    /// Orders address strings numerically, one segment at a time, instead of comparing the text.
    /// </summary>
    class IPComparer : IComparer<string>
    {
        /// <summary>
        /// Replaces '/' with '.', splits both strings on '.', and compares the pairs of segments as
        /// integers; the first pair that differs decides. For example, segments 2 and 10 compare as
        /// -1, so 2 sorts before 10, where an ordinal text compare would put "10" first. If all
        /// paired segments are equal, FirstOrDefault returns 0, and Zip ignores any extra segments
        /// in the longer string. A segment that is not a number makes int.Parse throw.
        /// </summary>
        public int Compare(string a, string b)
        {
            return a.Replace('/', '.').Split('.')
                .Zip(b.Replace('/', '.').Split('.'), (x, y) => int.Parse(x).CompareTo(int.Parse(y)))
                .FirstOrDefault(i => i != 0);

        }
    }

    /// <summary>
    /// Prepares the reset confirmation; the title and type are set before Open so that the dialog
    /// renders with the reset body.
    /// </summary>
    private void openReset()
    {
        ModalTitle = "Zurücksetzen der Routing-Konfigurationen";
        ModalType = "Reset";
        // The argument is passed to ModalDialog.Open unchanged; the reference is valid only after
        // the first render has captured it.
        ModalDialog.Open("modal-dialog-scrollable");
    }

    /// <summary>
    /// Resets the routing data: it stops the proxies if they run, stops the worker, removes the
    /// stored terminal list, closes the dialog and restarts the worker one second later.
    /// </summary>
    async Task ResetSubmit()
    {
        // Both proxies are stopped only when the TCP proxy is running; while it is stopped, the
        // UDP proxy is left as it is and no removal notifications are sent.
        if (this.tcpProxyManager.IsRunning)
        {
            this.tcpProxyManager.Stop();
            this.udpProxyManager.Stop();
            // Sends NcmState a removal for each terminal currently in fkts, by device name, with
            // null as the second argument.
            foreach (var it in fkts)
                NcmState.OnKtRemove(it.Ct.deviceName, null);

        }
        // The worker is stopped before ProxyUsbCtList.Remove, and started again only after the
        // delay.
        WorkerControl.StopWorker();
        ProxyUsbCtList.Remove();
        this.ModalDialog.Close();
        // While this delay runs, the dialog is already closed and the worker stays stopped.
        await Task.Delay(1000);
        WorkerControl.StartWorker();
    }

    /// <summary>
    /// Returns the arrow for a sortable header: an empty string for any column that is not the
    /// active one, otherwise an HTML entity that renders as an up triangle for ascending or a down
    /// triangle for descending. The caller wraps it in a MarkupString so the browser interprets the
    /// entity.
    /// </summary>
    string SetSortIcon(string columnName)
    {
        if (activeSortColumn != columnName)
        {
            return "";
        }
        else
        {
            if (isSortedAscending)
            {
                return "&#9650;";
            }

            return "&#9660;";
        }
    }

    /// <summary>
    /// Toggles the marking of a row: clicking the marked row unmarks it, and clicking any other row
    /// replaces the old marking, so at most one MAC is marked at any time.
    /// </summary>
    void markDataset(string mac, MouseEventArgs ev)
    {
        if (datasetMarked.Contains(mac))
        {
            datasetMarked.Remove(mac);
        }
        else
        {
            // Clearing before adding keeps the single-row marking that the details button and
            // openDeviceStatus depend on.
            datasetMarked.Clear();
            datasetMarked.Add(mac);
        }
    }

    /// <summary>
    /// Hands the toggle to the worker control; the page shows the new state when the control's
    /// OnChange event triggers OnNCMChange.
    /// </summary>
    async Task changeWorkerState()
    {
        this.WorkerControl.ChangeWorkerStatus();
    }

    /// <summary>
    /// Queries the marked terminal by its IP address and opens the details dialog only if the query
    /// reports no error; on an error the dialog stays closed and nothing is shown.
    /// </summary>
    private async Task openDeviceStatus()
    {
        // Matches the marked MAC against the current list; if the row has gone since it was
        // marked, the result is null and nothing happens.
        var fktcurrent = fkts.Where(k => k.Ct.macAddress == datasetMarked.First()).FirstOrDefault();
        if (fktcurrent is not null)
        {
            // Replaces deviceStatus even when the query fails, so the previous terminal's details
            // are discarded before the error check.
            deviceStatus = await GetDeviceStatus.exec(fktcurrent.Ct.ipAddress, 5000);
            if (deviceStatus.error is null)
            {
                // The port is taken from the list entry and copied onto the status before the
                // status is written back.
                deviceStatus.port = fktcurrent.Ct.port;
                // Hands the fresh status to ProxyUsbCtList.ChangeCt and uses the list it returns
                // as the new table content.
                fkts = ProxyUsbCtList.ChangeCt(deviceStatus);
                ModalTitle = "Details für " + fktcurrent.Ct.deviceName;
                ModalType = "Details";
                ModalDialog.Open("modal-dialog-scrollable");
            }
        }

    }

    /// <summary>
    /// Copies the table as semicolon-separated text to the clipboard: a header line, then one line
    /// per row in the current display order, with the connection state written as text.
    /// </summary>
    async Task copySite()
    {
        // The header names must stay in the same order as the fields in the row line below.
        var ret = $"Gerätename;MAC-Adresse;KT-IP;KT-Port;USB-Adapter;Adapter-Beschreibung;Adapter-IP;Adapter-Port;Verbindungsstatus";
        ret += Environment.NewLine;
        foreach (var it in fkts)
        {
            ret += $"{it.Ct.deviceName};{it.Ct.macAddress};{it.Ct.ipAddress};{it.Ct.port};{it.Ncm.adapter};{it.Ncm.adapterDescription};{it.Ncm.adapterIpAddress};{it.Ncm.adapterPort};{(it.Ncm.connected ? "Verbunden" : "Nicht verbunden")}";
            // Rows are separated by newlines with none after the last row; with an empty list the
            // text is the header followed by a single newline.
            if (it != fkts.Last())
            {
                ret += Environment.NewLine;
            }
        }
        // Calls the browser's navigator.clipboard.writeText through JS interop.
        await JS.InvokeVoidAsync("navigator.clipboard.writeText", ret);
    }
}
