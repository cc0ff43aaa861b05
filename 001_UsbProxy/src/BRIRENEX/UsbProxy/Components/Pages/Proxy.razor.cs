/*
 * Renders a Blazor page at /Proxy that lists card terminals from ProxyUsbCtList as a table with
 * one row per proxy entry. From this page the user can mark a terminal, assign network adapters to
 * it in a modal dialog, switch single entries or both proxy managers on and off, sort, edit ports
 * and copy the table. Every view reads the shared list fkts, which OnInitializedAsync loads and
 * OnNCMChange reloads when NcmState or either proxy manager raises OnChange. A connection edit
 * runs through three steps: openConnection fills netAdapter with copies and rebuilds the adapter
 * list, BuildConnectionDialog binds the inputs to those copies and validates connector addresses,
 * and ConnectionSubmit rejects duplicate adapters and writes each entry back through
 * ProxyUsbCtList.ChangeAdapter. The activation switch goes through NcmState.OnKtAdd and OnKtRemove
 * instead of setting proxy.activated.
 */
using System.Net;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using BRIRENEX.UsbProxy.Services;
using UsbProxy;
using System.Linq;

namespace BRIRENEX.UsbProxy.Components.Pages;

/// <summary>
/// Page component for /Proxy. Because it implements IDisposable, the framework calls Dispose when
/// the page is removed, and Dispose detaches the three OnChange handlers attached in
/// OnInitializedAsync. Without that, the services' events would keep referencing this component.
/// </summary>
[Route("/Proxy")]
public class Proxy : ComponentBase, IDisposable
{
    /// <summary>
    /// Active network adapters as (name, description, address). Adapter is the value the adapter
    /// select writes into ProxyKon.adapter. openConnection refreshes the list with another
    /// exclusion list.
    /// </summary>
    private IEnumerable<(string Adapter, string Description, IPAddress IPAddress)> netAdapterList;

    /// <summary>
    /// Message shown under the dialog's inputs. ConnectionSubmit sets it when two entries name the
    /// same adapter, and ResetErrorOutput clears it on the next input change. While it is null, the
    /// message block is not rendered.
    /// </summary>
    private string? errorOutput;

    /// <summary>
    /// Direction of the current sort, and only meaningful for the column in activeSortColumn.
    /// SortTable sets it to true when a new column is clicked and flips it on each repeat click.
    /// </summary>
    private bool isSortedAscending;

    /// <summary>
    /// Column last sorted by SortTable, or null before any sort. SetSortIcon shows a marker only in
    /// the header whose name equals this value.
    /// </summary>
    private string? activeSortColumn;

    /// <summary>
    /// Reference to the dialog component. It is filled by the reference capture in BuildRenderTree
    /// once the component has been rendered. openConnection, ConnectionSubmit and the close button
    /// call Open and Close on it.
    /// </summary>
    private ModalDialog ModalDialog { get; set; }

    //------------------------------> Oberfläche <-------------------------------

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        //----> Kopfzeile mit Kopier-Schalter <----
        builder.OpenElement(0, "div");
        // The sequence numbers passed to the builder are fixed literals that Blazor's diffing uses
        // to match output between renders. Each call site has its own number, and inside loops the
        // same numbers repeat for every iteration.
        builder.AddAttribute(1, "class", " row");
        builder.AddMarkupContent(2, "<div class=\"col\"><h1><svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1em\" height=\"1em\" fill=\"currentColor\" class=\"bi bi-hdd-network\" viewBox=\"0 0 16 16\"><path d=\"M4.5 5a.5.5 0 1 0 0-1 .5.5 0 0 0 0 1M3 4.5a.5.5 0 1 1-1 0 .5.5 0 0 1 1 0\"></path>\r\n                <path d=\"M0 4a2 2 0 0 1 2-2h12a2 2 0 0 1 2 2v1a2 2 0 0 1-2 2H8.5v3a1.5 1.5 0 0 1 1.5 1.5h5.5a.5.5 0 0 1 0 1H10A1.5 1.5 0 0 1 8.5 14h-1A1.5 1.5 0 0 1 6 12.5H.5a.5.5 0 0 1 0-1H6A1.5 1.5 0 0 1 7.5 10V7H2a2 2 0 0 1-2-2zm1 0v1a1 1 0 0 0 1 1h12a1 1 0 0 0 1-1V4a1 1 0 0 0-1-1H2a1 1 0 0 0-1 1m6 7.5v1a.5.5 0 0 0 .5.5h1a.5.5 0 0 0 .5-.5v-1a.5.5 0 0 0-.5-.5h-1a.5.5 0 0 0-.5.5\"></path></svg>\r\n            Proxy Manager\r\n        </h1></div>\r\n    ");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "col");
        builder.OpenElement(5, "button");
        builder.AddAttribute(6, "type", "button");
        builder.AddAttribute(7, "class", "btn btn-sm btn-outline-dark shadow float-end copy");
        builder.AddAttribute(8, "title", "Inhalte der Seite kopieren");
        // Copies the whole table to the clipboard as semicolon-separated text through copySite.
        builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, copySite));
        builder.AddMarkupContent(10, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1.2em\" height=\"1.2em\" fill=\"currentColor\" class=\"bi bi-copy\" viewBox=\"0 0 16 16\"><path fill-rule=\"evenodd\" d=\"M4 2a2 2 0 0 1 2-2h8a2 2 0 0 1 2 2v8a2 2 0 0 1-2 2H6a2 2 0 0 1-2-2zm2-1a1 1 0 0 0-1 1v8a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1V2a1 1 0 0 0-1-1zM2 5a1 1 0 0 0-1 1v8a1 1 0 0 0 1 1h8a1 1 0 0 0 1-1v-1h1v1a2 2 0 0 1-2 2H2a2 2 0 0 1-2-2V6a2 2 0 0 1 2-2h1v1z\"></path></svg>");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(11, "\r\n<hr>");

        // Three states: a null fkts shows a search message, an empty list shows a not-found
        // message, and anything else shows the table. fkts starts as an empty list, so the null
        // branch appears only if ProxyUsbCtList.Get returns null.
        if (fkts == null)
        {
            builder.AddMarkupContent(12, "<p><em>Suche nach Kartenterminals im USB-Netzwerk läuft... </em></p>");
        }
        else if (fkts.Count == 0)
        {
            builder.AddMarkupContent(13, "<p><em>Aktuell werden keine Kartenterminals im USB-Netzwerk gefunden!</em></p>");
        }
        else
        {
            builder.OpenElement(14, "div");
            builder.AddAttribute(15, "class", "row");
            builder.OpenElement(16, "div");
            builder.AddAttribute(17, "class", "col-12");
            builder.OpenElement(18, "div");
            builder.AddAttribute(19, "class", "row");

            //----> Anzahl der gefundenen KTs <----
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "col-4");
            // Exactly one terminal gets a fixed singular heading. Otherwise the count is inserted,
            // so 3 terminals give "Aktuell 3 gefundene Kartenterminals".
            if (fkts.Count == 1)
            {
                builder.AddMarkupContent(22, "<h5>Aktuell ein gefundenes Kartenterminal</h5>");
            }
            else
            {
                builder.OpenElement(23, "h5");
                builder.AddContent(24, "Aktuell ");
                builder.AddContent(25, fkts.Count);
                builder.AddContent(26, " gefundene Kartenterminals");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(27, "\r\n                ");

            //----> Verbindung und Dienstschalter <----
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "col-8 text-end");
            builder.OpenElement(30, "div");
            builder.AddAttribute(31, "class", "row");
            builder.AddMarkupContent(32, "<div class=\"col\"></div>\r\n                        ");
            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "col");
            // The connection button needs exactly one marked terminal, because openConnection and
            // ConnectionSubmit read datasetMarked.First(). markDataset never keeps more than one
            // MAC, so this amounts to a row being marked.
            if (datasetMarked.Count == 1)
            {
                builder.OpenElement(35, "button");
                builder.AddAttribute(36, "type", "button");
                builder.AddAttribute(37, "class", "btn btn-sm btn-outline-dark shadow w-100");
                builder.AddAttribute(38, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, openConnection));
                builder.AddMarkupContent(39, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"1.2em\" height=\"1.2em\" fill=\"currentColor\" class=\"bi bi-plug\" viewBox=\"0 0 16 16\"><path d=\"M6 0a.5.5 0 0 1 .5.5V3h3V.5a.5.5 0 0 1 1 0V3h1a.5.5 0 0 1 .5.5v3A3.5 3.5 0 0 1 8.5 10c-.002.434-.01.845-.04 1.22-.041.514-.126 1.003-.317 1.424a2.08 2.08 0 0 1-.97 1.028C6.725 13.9 6.169 14 5.5 14c-.998 0-1.61.33-1.974.718A1.920 1.920 0 0 0 3 16H2c0-.616.232-1.367.797-1.968C3.374 13.42 4.261 13 5.5 13c.581 0 .962-.088 1.218-.219.241-.123.4-.3.514-.55.121-.266.193-.621.23-1.090.027-.34.035-.718.037-1.141A3.5 3.5 0 0 1 4 6.5v-3a.5.5 0 0 1 .5-.5h1V.5A.5.5 0 0 1 6 0M5 4v2.5A2.5 2.5 0 0 0 7.5 9h1A2.5 2.5 0 0 0 11 6.5V4z\"></path></svg>\r\n                                   Verbindung\r\n                                ");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(40, "\r\n                        ");
            builder.OpenElement(41, "div");
            builder.AddAttribute(42, "class", "col");
            builder.OpenElement(43, "div");
            builder.AddAttribute(44, "class", "form-switch mb-3");
            builder.OpenElement(45, "input");
            builder.AddAttribute(46, "type", "checkbox");
            builder.AddAttribute(47, "class", "form-check-input switchService");
            // The switch shows only the TCP manager's state. changeWorkerState starts and stops
            // the UDP manager alongside it, and the UDP manager's own state is not displayed.
            builder.AddAttribute(48, "checked", tcpProxyManager.IsRunning);
            builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, changeWorkerState));
            builder.CloseElement();
            if (tcpProxyManager.IsRunning)
            {
                builder.AddMarkupContent(50, "<span class=\"ms-2\">Proxy Prozess gestartet</span>");
            }
            else
            {
                builder.AddMarkupContent(51, "<span class=\"ms-2\">Proxy Prozess gestoppt</span>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(52, "\r\n                ");

            //----> Tabelle <----
            builder.OpenElement(53, "div");
            builder.AddAttribute(54, "class", "col-12 mt-3");
            builder.OpenElement(55, "div");
            builder.AddAttribute(56, "id", "table");
            builder.OpenElement(57, "table");
            builder.AddAttribute(58, "class", "table table-borderless text-center");
            builder.OpenElement(59, "thead");
            builder.AddAttribute(60, "class", "table-header sticky-top align-middle");
            builder.OpenElement(61, "tr");
            builder.OpenElement(62, "th");
            builder.AddAttribute(63, "class", "sortcol");
            // Each header click passes a fixed column name to SortTable. These strings must match
            // the names that SortTable and SetSortIcon compare against.
            builder.AddAttribute(64, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortTable("deviceName")));
            builder.AddMarkupContent(65, "Gerätename ");
            // The cast to MarkupString makes the renderer insert the returned character reference
            // as HTML instead of escaping it as text.
            builder.AddContent(66, (MarkupString)SetSortIcon("deviceName"));
            builder.CloseElement();
            builder.AddMarkupContent(67, "\r\n                                    ");
            builder.OpenElement(68, "th");
            builder.AddAttribute(69, "class", "sortcol");
            builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SortTable("ipAddress")));
            builder.AddContent(71, "KT-IP ");
            builder.AddContent(72, (MarkupString)SetSortIcon("ipAddress"));
            builder.CloseElement();
            builder.AddMarkupContent(73, "\r\n                                    ");
            builder.AddMarkupContent(74, "<th class=\"th\">KT-Port</th>\r\n                                    ");
            builder.AddMarkupContent(75, "<th>Adapter</th>\r\n                                    ");
            builder.AddMarkupContent(76, "<th>Adapter-Beschreibung</th>\r\n                                    ");
            builder.AddMarkupContent(77, "<th>Adapter-IP</th>\r\n                                    ");
            builder.AddMarkupContent(78, "<th>Adapter-Port</th>\r\n                                    ");
            builder.AddMarkupContent(79, "<th>Konnektor/BRIRENEX-IP</th>\r\n                                    ");
            builder.AddMarkupContent(80, "<th>Tunnel</th>\r\n                                    ");
            builder.AddMarkupContent(81, "<th>Aktiviert</th>");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(82, "\r\n                            ");
            builder.OpenElement(83, "tbody");
            foreach (ProxyUsbCt kt in fkts)
            {
                // A terminal whose Proxy list is null gets no rows at all, so it can be neither
                // marked nor edited from this table.
                if (kt.Proxy == null)
                {
                    continue;
                }
                foreach (ProxyKon proxy in kt.Proxy)
                {
                    builder.OpenElement(84, "tr");
                    // Every row of a terminal carries that terminal's MAC. Clicking any one of its
                    // rows therefore marks or unmarks all of them together.
                    builder.AddAttribute(85, "class", datasetMarked.Contains(kt.Ct.macAddress) ? "table-marked" : "");
                    builder.AddAttribute(86, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs args) => markDataset(kt.Ct.macAddress, args)));

                    //----> KT-Spalten nur in der ersten Zeile <----
                    if (proxy == kt.Proxy.First())
                    {
                        // Only the terminal's first entry emits the three terminal cells, and each
                        // of them spans kt.Proxy.Count rows. With two entries, the name, IP and
                        // port cells cover both rows, and the second row starts at the Adapter
                        // column.
                        builder.OpenElement(87, "td");
                        builder.AddAttribute(88, "rowspan", kt.Proxy.Count);
                        builder.AddContent(89, kt.Ct.deviceName);
                        builder.CloseElement();
                        builder.AddMarkupContent(90, "\r\n                                                    ");
                        builder.OpenElement(91, "td");
                        builder.AddAttribute(92, "rowspan", kt.Proxy.Count);
                        builder.AddContent(93, kt.Ct.ipAddress);
                        builder.CloseElement();
                        builder.AddMarkupContent(94, "\r\n                                                    ");
                        builder.OpenElement(95, "td");
                        builder.AddAttribute(96, "rowspan", kt.Proxy.Count);
                        builder.AddContent(97, kt.Ct.port);
                        builder.CloseElement();
                    }
                    builder.OpenElement(98, "td");
                    builder.AddContent(99, proxy.adapter);
                    builder.CloseElement();
                    builder.AddMarkupContent(100, "\r\n                                                ");
                    builder.OpenElement(101, "td");
                    builder.AddContent(102, proxy.adapterDescription);
                    builder.CloseElement();
                    builder.AddMarkupContent(103, "\r\n                                                ");
                    builder.OpenElement(104, "td");
                    builder.AddContent(105, proxy.adapterIpAddress);
                    builder.CloseElement();
                    builder.AddMarkupContent(106, "\r\n                                                ");

                    //----> Port, mit Strg+Klick editierbar <----
                    builder.OpenElement(107, "td");
                    // The cell key joins device name and adapter with "|", so device "KT1" on
                    // adapter "eth0" gives "KT1|eth0". portClickEvent stores this key on
                    // Ctrl+click, and the cell with the matching key then renders an input. The
                    // click also bubbles up to the row's mark handler.
                    builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, (MouseEventArgs ev) => portClickEvent(kt.Ct.deviceName + "|" + proxy.adapter, ev)));
                    // Key presses from the input bubble up to this cell, so Enter clears
                    // porteditable and the cell returns to plain text.
                    builder.AddAttribute(109, "onkeypress", EventCallback.Factory.Create<KeyboardEventArgs>(this, (KeyboardEventArgs ev) => portKeyEvent(ev)));
                    if (porteditable == kt.Ct.deviceName + "|" + proxy.adapter)
                    {
                        builder.OpenElement(110, "input");
                        builder.AddAttribute(111, "type", "text");
                        builder.AddAttribute(112, "class", "form-control text-center");
                        builder.AddAttribute(113, "style", "max-width: 6em;");
                        // The input binds proxy.adapterPort as an int through CreateBinder and
                        // writes it when the browser raises change. The value therefore lands on
                        // the entry object held in fkts; ProxyUsbCtList is not called here.
                        builder.AddAttribute(114, "value", BindConverter.FormatValue(proxy.adapterPort));
                        builder.AddAttribute(115, "onchange", EventCallback.Factory.CreateBinder(this, (int value) => proxy.adapterPort = value, proxy.adapterPort));
                        builder.SetUpdatesAttributeName("value");
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddContent(116, proxy.adapterPort);
                    }
                    builder.CloseElement();
                    builder.AddMarkupContent(117, "\r\n                                                ");
                    builder.OpenElement(118, "td");
                    builder.AddContent(119, proxy.konIpAddress);
                    builder.CloseElement();
                    // The dot is green when either tunnel flag is set and red only when both are
                    // false.
                    if (proxy.tunnel || proxy.tunnel443)
                    {
                        builder.AddMarkupContent(120, "<td><div class=\"green-dot\"></div></td>");
                    }
                    else
                    {
                        builder.AddMarkupContent(121, "<td><div class=\"red-dot\"></div></td>");
                    }

                    //----> Aktivierungsschalter <----
                    builder.OpenElement(122, "td");
                    builder.OpenElement(123, "div");
                    builder.AddAttribute(124, "class", "form-switch");
                    // An entry without an adapter gets a disabled switch. An entry saved as "kein"
                    // in the dialog therefore cannot be activated from the table.
                    if (proxy.adapter != null)
                    {
                        builder.OpenElement(125, "input");
                        builder.AddAttribute(126, "type", "checkbox");
                        builder.AddAttribute(127, "class", "form-check-input switchService");
                        builder.AddAttribute(128, "checked", proxy.activated);
                        // The handler passes the device name and adapter IP instead of the entry,
                        // and changeActiveStatus looks the entry up again in ProxyUsbCtList. The
                        // checked state shown comes from proxy.activated at the next render.
                        builder.AddAttribute(129, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => changeActiveStatus(kt.Ct.deviceName, proxy.adapterIpAddress)));
                        // Stops the click from reaching the row, so toggling the switch does not
                        // change which terminal is marked.
                        builder.AddEventStopPropagationAttribute(130, "onclick", true);
                        builder.CloseElement();
                    }
                    else
                    {
                        builder.AddMarkupContent(131, "<input type=\"checkbox\" class=\"form-check-input switchService\" disabled>");
                    }
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        //----> Modalbox <----
        builder.OpenComponent<ModalDialog>(132);
        // The dialog component is part of every render, open or not. Its title and body are
        // evaluated again each time this page renders, so changes to Verbindungstitel and
        // netAdapter show after the next render.
        builder.AddComponentParameter(133, "Title", Verbindungstitel);
        builder.AddAttribute(134, "ChildContent", (RenderFragment)BuildConnectionDialog);
        // Stores the rendered instance in ModalDialog so that the handlers can call Open and Close
        // on it.
        builder.AddComponentReferenceCapture(135, value => ModalDialog = (ModalDialog)value);
        builder.CloseComponent();
    }

    //----> Inhalt der Modalbox für die Adapterzuordnung <----
    private void BuildConnectionDialog(RenderTreeBuilder builder)
    {
        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "row");
        // isaddress is recomputed on every dialog render. It starts true and drops to false as
        // soon as one entry holds a non-empty connector address that Tools.IsIpAddress rejects.
        // The submit button after the loop reads the result.
        isaddress = true;
        foreach (ProxyKon net in netAdapter)
        {
            builder.AddMarkupContent(138, "<div class=\"col-2\"></div>\r\n            ");
            builder.OpenElement(139, "div");
            builder.AddAttribute(140, "class", "col-8");
            builder.AddMarkupContent(141, "<label class=\"form-label\">\r\n                    Netzwerk-Adapter\r\n                </label>\r\n                ");
            builder.OpenElement(142, "div");
            builder.OpenElement(143, "select");
            builder.AddAttribute(144, "class", "form-select w-75 ms-4");
            builder.AddAttribute(145, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, ResetErrorOutput));
            // The select shows net.adapter and writes the chosen option back on change. Its
            // oninput handler only clears the error message.
            builder.AddAttribute(146, "value", BindConverter.FormatValue(net.adapter));
            builder.AddAttribute(147, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => net.adapter = value, net.adapter));
            builder.SetUpdatesAttributeName("value");
            builder.OpenElement(148, "option");
            // The "kein" option stands for no adapter. ConnectionSubmit turns an entry with this
            // value into an empty entry with a null adapter.
            builder.AddAttribute(149, "value", "kein");
            builder.AddContent(150, "Kein Adpapter");
            builder.CloseElement();
            // Only adapter names are offered. ConnectionSubmit later looks up the description and
            // IP for the chosen name in netAdapterList.
            foreach ((string Adapter, string Description, IPAddress IPAddress) entry in netAdapterList)
            {
                builder.OpenElement(151, "option");
                builder.AddAttribute(152, "value", entry.Adapter);
                builder.AddContent(153, entry.Adapter);
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(154, "\r\n                ");
            builder.AddMarkupContent(155, "<label class=\"form-label mt-3\">\r\n                    Konnektor/BRIRENEX-IP (optional)\r\n                </label>\r\n                ");
            builder.OpenElement(156, "div");
            builder.OpenElement(157, "input");
            builder.AddAttribute(158, "type", "search");
            builder.AddAttribute(159, "class", "form-control w-75 d-inline ms-4");
            builder.AddAttribute(160, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, ResetErrorOutput));
            builder.AddAttribute(161, "value", BindConverter.FormatValue(net.konIpAddress));
            // The connector address is bound on input, so each keystroke updates net.konIpAddress
            // and re-renders the dialog. This refreshes the status dot and the submit button while
            // the user types. The change handler only clears the error message.
            builder.AddAttribute(162, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => net.konIpAddress = value, net.konIpAddress));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(163, "\r\n                    ");
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "d-inline");
            // A valid address gets a green dot. An empty or null field also gets the red dot but
            // leaves isaddress true, because the connector address is optional.
            if (Tools.IsIpAddress(net.konIpAddress))
            {
                builder.AddMarkupContent(166, "<div class=\"green-dot\"></div>");
            }
            else
            {
                if (net.konIpAddress != string.Empty && net.konIpAddress != null)
                {
                    isaddress = false;
                }
                builder.AddMarkupContent(167, "<div class=\"red-dot\"></div>");
            }
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(168, "\r\n            ");
            builder.OpenElement(169, "div");
            builder.AddAttribute(170, "class", "col-2");
            // The add and remove buttons appear only beside the last entry. Remove appears only
            // when more than one entry exists, matching remConnection's lower limit of one.
            if (net == netAdapter.Last())
            {
                builder.OpenElement(171, "button");
                builder.AddAttribute(172, "type", "button");
                builder.AddAttribute(173, "class", "btn btn-sm btn-outline-dark w-100 mb-2");
                builder.AddAttribute(174, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, addConnection));
                builder.AddMarkupContent(175, "<b>+</b>");
                builder.CloseElement();
                if (netAdapter.Count > 1)
                {
                    builder.OpenElement(176, "button");
                    builder.AddAttribute(177, "type", "button");
                    builder.AddAttribute(178, "class", "btn btn-sm btn-outline-dark w-100");
                    builder.AddAttribute(179, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, remConnection));
                    builder.AddMarkupContent(180, "<b>-</b>");
                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            // A separator goes between entries but not after the last one.
            if (net != netAdapter.Last())
            {
                builder.AddMarkupContent(181, "<div class=\"col-12\"><hr></div>");
            }
        }
        // The duplicate-adapter message from ConnectionSubmit appears below all entries until an
        // input change clears it.
        if (errorOutput != null)
        {
            builder.AddMarkupContent(182, "<div class=\"col-2\"></div>\r\n            ");
            builder.OpenElement(183, "div");
            builder.AddAttribute(184, "class", "col-10 text-danger mt-3");
            builder.AddContent(185, errorOutput);
            builder.CloseElement();
            builder.AddMarkupContent(186, "\r\n            <div class=\"col-2\"></div>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(187, "\r\n    ");
        builder.OpenElement(188, "div");
        builder.AddAttribute(189, "class", "row mt-5");
        builder.AddMarkupContent(190, "<div class=\"col-6\"></div>\r\n        ");
        builder.OpenElement(191, "div");
        builder.AddAttribute(192, "class", "col-3");
        // If isaddress is false, the submit button is not rendered at all. ConnectionSubmit can
        // then run only when every filled-in connector address has passed Tools.IsIpAddress.
        if (isaddress)
        {
            builder.OpenElement(193, "button");
            builder.AddAttribute(194, "class", "btn btn-outline-danger w-100");
            builder.AddAttribute(195, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConnectionSubmit));
            builder.AddMarkupContent(196, "Übernehmen");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(197, "\r\n        ");
        builder.OpenElement(198, "div");
        builder.AddAttribute(199, "class", "col-3");
        builder.OpenElement(200, "button");
        builder.AddAttribute(201, "class", "btn btn-outline-dark w-100");
        // Closing discards the dialog's edits. netAdapter holds copies made by openConnection, and
        // nothing is written to ProxyUsbCtList before ConnectionSubmit.
        builder.AddAttribute(202, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ModalDialog.Close()));
        builder.AddMarkupContent(203, "Schließen");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    //------------------------------> Initialisierung <-------------------------------

    protected override async Task OnInitializedAsync()
    {
        // Runs the base initialisation before the list is loaded and the handlers are attached.
        await base.OnInitializedAsync();
        // The same reload runs on every change event from the state and both proxy managers.
        // Dispose unsubscribes all three.
        fkts = ProxyUsbCtList.Get();
        NcmState.OnChange += OnNCMChange;
        // Initial adapter list, fetched with both arguments null. openConnection replaces it with
        // a list built from an exclusion list of addresses.
        netAdapterList = global::UsbProxy.NetworkAdapter.GetActiveAdapters(null, null);
        tcpProxyManager.OnChange += OnNCMChange;
        udpProxyManager.OnChange += OnNCMChange;
    }

    public void Dispose()
    {
        NcmState.OnChange -= OnNCMChange;
        tcpProxyManager.OnChange -= OnNCMChange;
        udpProxyManager.OnChange -= OnNCMChange;
    }

    //----> Liste bei Änderungen neu laden <----
    private void OnNCMChange()
    {
        // The services raise the change events, possibly off the renderer's thread, so InvokeAsync
        // runs the reload and StateHasChanged on the component's dispatcher. The reload replaces
        // fkts with the list as ProxyUsbCtList returns it. A sort from SortTable is therefore not
        // reapplied, while activeSortColumn and its icon stay.
        InvokeAsync(() =>
        {
            fkts = ProxyUsbCtList.Get();
            StateHasChanged();
        });
    }

    //------------------------------> Sortierung <-------------------------------

    //----> Komparator der nach IP sortieren soll <----
    private class IPComparer : IComparer<string>
    {
        public int Compare(string? a, string? b)
        {
            return a!.Replace('/', '.').Split('.')
                .Zip(b!.Replace('/', '.').Split('.'), (x, y) => int.Parse(x).CompareTo(int.Parse(y)))
                .FirstOrDefault(i => i != 0);

        }
    }

    //-------------------------------------------------
    //----> Methode, um die Liste zu sortieren
    private void SortTable(string columnName)
    {
        // A column clicked for the first time, or after another column, is sorted ascending. A
        // repeat click on the same column sorts in the opposite direction. Every branch builds a
        // new list with ToList, so fkts is replaced instead of being sorted in place.
        if (columnName != activeSortColumn)
        {
            //----> Get.List ist nicht sortiert;
            if (columnName == "ipAddress")
            {
                // ipAddress is sorted through IPComparer so that addresses order by their numbers
                // rather than as text.
                fkts = fkts.OrderBy(x => x.Ct.ipAddress!, new IPComparer()).ToList(); 

            }
            else if (columnName == "deviceName")
            {
                fkts = fkts.OrderBy(x => x.Ct.deviceName).ToList();
            }
            else if (columnName == "macAddress")
            {
                fkts = fkts.OrderBy(x => x.Ct.macAddress).ToList();
            }
            isSortedAscending = true;
            activeSortColumn = columnName;
        }
        else
        {
            //------------------------------------
            if (isSortedAscending)
            {
                //----> Get.List absteigend
                if (columnName == "ipAddress")
                {
                    fkts = fkts.OrderByDescending(x => x.Ct.ipAddress!, new IPComparer()).ToList();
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
                //----> Get.List aufsteigend
                if (columnName == "ipAddress")
                {
                    fkts = fkts.OrderBy(x => x.Ct.ipAddress!, new IPComparer()).ToList();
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
            // Flips the direction after a repeat click. Clicking deviceName three times sorts
            // ascending, then descending, then ascending.
            isSortedAscending = !isSortedAscending;
        }
    }
    //-------->Setzt Symbol fürs sortieren <--------
    private string SetSortIcon(string columnName)
    {
        // Returns an empty string for every column except the active one. The active column gets
        // one of two HTML character references: the first for ascending, the second for
        // descending.
        if (activeSortColumn != columnName)
        {
            return "";
        }
        return isSortedAscending ? "&#9650;" : "&#9660;";
    }

    //------------> Markiert Tabelle <-------------
    /// <summary>
    /// markDataset(string) - markiert oder entfernt Datensätze in der Liste.
    /// </summary>
    /// <param name="mac">Entspricht der Mac, welche markiert/entmarkiert wdn soll.</param>
    private void markDataset(string mac, MouseEventArgs ev)
    {
        // Single selection with Ctrl as a guard. A plain click on the marked terminal unmarks it,
        // and a Ctrl+click on it leaves it marked. A click on any other terminal clears the list
        // before adding that MAC, so datasetMarked holds at most one entry. A Ctrl+click on a port
        // cell therefore keeps the terminal marked while opening the port editor.
        if (datasetMarked.Contains(mac))
        {
            if (!ev.CtrlKey)
            {
                datasetMarked.Remove(mac);
            }
        }
        else
        {
            datasetMarked.Clear();
            datasetMarked.Add(mac);
        }
    }

    //-----------> An- und Abschalten <-------------
    /// <summary>
    /// changeActiveStatus(string, string?) - schaltet den Adapter für den Zugriff auf den KT all oder ab.
    /// </summary>
    /// <param name="deviceName">Entspricht dem Gerätenamen, wo der zu schaltende Adapter antrifft.</param>
    /// <param name="adapterIp">Entspricht der IP-Adresse von dem zu schlatende Adapter.</param>
    private void changeActiveStatus(string? deviceName, string? adapterIp)
    {
        //----> Verzweige nach aktiv und nicht aktiv: Nicht aktiv -> an ansonsten aus <----
        ProxyUsbCt? fkt = ProxyUsbCtList.Get(deviceName);
        // fkt is read fresh from ProxyUsbCtList by device name rather than from fkts, so the
        // decision uses the list's current activation flag. A null result does nothing.
        if (fkt != null)
        {
            // The entry is matched by adapter IP. If no entry matches, proxy is null and the else
            // branch calls OnKtAdd.
            ProxyKon? proxy = fkt.Proxy.Where(p => p.adapterIpAddress == adapterIp).FirstOrDefault();
            if (proxy != null && proxy.activated)
            {
                NcmState.OnKtRemove(fkt.Ct.deviceName, adapterIp);
            }
            else
            {
                NcmState.OnKtAdd(fkt.Ct.deviceName, adapterIp);
            }
        }
    }

    //--------------> Backend Schalter <------------
    /// <summary>
    /// changeWorkerState() - schaltet den Der Dienst an und ab.
    /// </summary>
    private void changeWorkerState()
    {
        //---> Verzweige nach an und aus <----
        if (tcpProxyManager.IsRunning)
        {
            // Nicht an und ggf. weitere Verbindungen entfernen.
            tcpProxyManager.Stop();
            // Stopping also calls OnKtRemove with a null adapter IP for each terminal in fkts.
            // Starting does not call OnKtAdd here.
            udpProxyManager.Stop();
            foreach (ProxyUsbCt fkt in fkts)
            {
                NcmState.OnKtRemove(fkt.Ct.deviceName, null);
            }
        }
        else
        {
            //Ansonsten an
            tcpProxyManager.Start();
            udpProxyManager.Start();
        }
    }


    //-------------------------------------------------
    //----> imjektierung IJSRuntime

    [Inject]
    private IJSRuntime JS { get; set; }

    /// <summary>
    /// Both proxy managers are injected services. changeWorkerState starts and stops them together,
    /// and their OnChange events reload the list.
    /// </summary>
    [Inject]
    private UdpProxyManager udpProxyManager { get; set; }

    [Inject]
    private TcpProxyManager tcpProxyManager { get; set; }

    //------------> Änderungen übernehmen <-----------
    private List<ProxyUsbCt> fkts = new();

    /// <summary>
    /// MACs of marked terminals; markDataset keeps at most one. openConnection and ConnectionSubmit
    /// find the terminal through its first element.
    /// </summary>
    private List<string> datasetMarked = new();

    /// <summary>
    /// First port tried by getNextProxyPort for each adapter.
    /// </summary>
    private int standardPort = 4742;

    /// <summary>
    /// openConnection() - öffnet die Modalbox und die Möglichkeit zur Adapter
    /// </summary>
    private void openConnection()
    {
        //-----> In die Modalbox die Infos übergeben und hinzufügen der Auswahl <-----
        ProxyUsbCt? fktcurrent = fkts.Where(k => k.Ct.macAddress == datasetMarked.First()).FirstOrDefault();
        // fktcurrent is null when the marked MAC no longer appears in fkts, and the dialog then
        // stays closed.
        if (fktcurrent != null)
        {
            List<string> addresslist = new();
            // Adapter IPs of adapters whose names contain "BRIRENEX" and that are used by other
            // terminals are passed to GetActiveAdapters, which builds the list offered in the
            // dialog. Terminals without a proxy list use none.
            foreach (ProxyUsbCt fktadapter in fkts.Where(s => s != fktcurrent && s.Proxy != null))
            {
                foreach (ProxyKon netadapter in fktadapter.Proxy)
                {
                    if (netadapter.adapter != null && netadapter.adapter.Contains("BRIRENEX"))
                    {
                        addresslist.Add(netadapter.adapterIpAddress);
                    }
                }
            }
            // The rebuilt list also feeds the dialog's options and ConnectionSubmit's lookups, and
            // the check list below is taken from it.
            netAdapterList = global::UsbProxy.NetworkAdapter.GetActiveAdapters(null, addresslist);

            // Names of the adapters offered now. A stored adapter that is not among them is
            // replaced below.
            var netadapterchecklist = netAdapterList.Select(a => a.Adapter).ToList();
            // netAdapter receives new ProxyKon objects that copy adapter, description, IP,
            // connector address and activation. Port and tunnel flags keep their defaults. The
            // dialog edits only these copies.
            netAdapter = new();
            foreach (ProxyKon adapter in fktcurrent.Proxy)
            {
                // An entry stored without adapter keeps "kein", the dialog's "no adapter".
                if(adapter.adapter == null || netadapterchecklist.Contains(adapter.adapter))
                {
                    netAdapter.Add(new()
                    {
                        adapter = adapter.adapter ?? "kein",
                        adapterDescription = adapter.adapterDescription,
                        adapterIpAddress = adapter.adapterIpAddress,
                        konIpAddress = adapter.konIpAddress,
                        activated = adapter.activated
                    });
                } 
                else
                {
                    // An adapter that is not in the current list is replaced by the first listed
                    // adapter, keeping its connector address and activation. With no adapter
                    // listed, it becomes "kein".
                    netAdapter.Add(new()
                    {
                        adapter = netAdapterList.FirstOrDefault().Adapter ?? "kein",
                        adapterDescription = netAdapterList.FirstOrDefault().Description,
                        adapterIpAddress = netAdapterList.FirstOrDefault().IPAddress?.ToString(),
                        konIpAddress = adapter.konIpAddress,
                        activated = adapter.activated
                    });
                }   
            }

            Verbindungstitel = "Verbindung für " + fktcurrent.Ct.deviceName;
            // The title is set before opening, and the dialog shows it after the re-render that
            // follows this handler.
            ModalDialog.Open("modal-dialog-scrollable");
        }
    }


    /// <summary>
    /// Returns the next free port for a given adapter and virtual device.
    /// </summary>
    private int getNextProxyPort(string adapter, string devicename)
    {
        // Counts up from standardPort until no other terminal uses this adapter with that port.
        // Example: other terminals use 4742 and 4743 on the adapter, so the result is 4744. The
        // terminal's own entries and terminals without a proxy list are ignored.
        int nextport = standardPort;

        // For each other terminal, Select yields whether any of its entries uses this adapter with
        // nextport. The loop continues while any terminal yields true. Ports on other adapters do
        // not count, so two different adapters can both get standardPort.
        while (fkts
            .Where(d => d.Ct.deviceName != devicename && d.Proxy != null)
            .Select(p => p.Proxy.Where(a => a.adapter == adapter && a.adapterPort == nextport)
            .Any()).Where(p => p).Any())
        {
            nextport++;
        }

        return nextport;
    }


    /// <summary>
    /// ConnectionSubmit() - fügt einen verbundenen USB-Tunnel zur Liste hinzu.
    /// </summary>
    private async Task ConnectionSubmit()
    {
        // The marked terminal is looked up again because fkts may have been reloaded while the
        // dialog was open.
        ProxyUsbCt? fktcurrent = fkts.Where(k => k.Ct.macAddress == datasetMarked.First()).FirstOrDefault();
        if (fktcurrent != null)
        {
            //----> Liste nach Doppeltenträge durchsuchen und ggf. melden <----
            int dopTreffer = netAdapter.GroupBy(p => p.adapter).Count();
            // GroupBy counts distinct adapter names, "kein" included. Entries eth0, eth1, eth0
            // form 2 groups against 3 entries, so the error is shown and nothing is saved; two
            // "kein" entries are rejected the same way. Close is not called, so the dialog stays
            // open with the message.
            if (dopTreffer < netAdapter.Count)
            {
                errorOutput = "Mindestens zwei Adpatereinträge sind gleich. Bitte übernehmen Sie unterschiedliche Adaptereinträge.";
            }
            else
            {
                // From here on, the dialog closes and every entry is written back in order. Its
                // index in netAdapter gives its position in the terminal's proxy list.
                ModalDialog.Close();

                // Vorher aufhören den vorherigen Eintrag zu verarbeiten. 
                NcmState.OnKtRemove(fktcurrent.Ct.deviceName, null);

                //-----> Überprüfung ob kein Adapter ausgewählt wurde, dann wird die KT-Port Spalte entfernt. <-----

                foreach(ProxyKon proxy in netAdapter)
                {
                    // A "kein" entry is stored as an empty entry: adapter null, port 0, not
                    // activated, and without connector address or tunnel. The table then shows a
                    // disabled switch for it.
                    if(proxy.adapter == "kein")
                    {
                        proxy.adapter = null;
                        proxy.adapterDescription = "";
                        proxy.adapterIpAddress = "";
                        proxy.adapterPort = 0;
                        proxy.activated = false;
                        proxy.konIpAddress = null;
                        proxy.tunnel = false;
                        proxy.tunnel443 = false;
                        // ChangeAdapter returns the updated list, which replaces fkts so that the
                        // table shows the change.
                        fkts = ProxyUsbCtList.ChangeAdapter(fktcurrent.Ct.deviceName, netAdapter.IndexOf(proxy), proxy);
                    } 
                    else
                    {
                        // The activation chosen in the dialog is kept aside, because the entry is
                        // stored deactivated, with a newly computed port and cleared tunnel flags.
                        bool active = proxy.activated;
                        // If no listed adapter has this name, FirstOrDefault yields a default
                        // tuple, and the description and IP become null.
                        var listedAdapter = netAdapterList.Where(n => n.Adapter == proxy.adapter).FirstOrDefault();
                        proxy.adapterDescription = listedAdapter.Description;
                        proxy.adapterIpAddress = listedAdapter.IPAddress?.ToString();
                        // getNextProxyPort ignores this terminal's own entries, so the port
                        // depends only on other terminals using the same adapter.
                        proxy.adapterPort = getNextProxyPort(proxy.adapter, fktcurrent.Ct.deviceName);
                        proxy.activated = false;
                        proxy.tunnel = false;
                        proxy.tunnel443 = false;

                        fkts = ProxyUsbCtList.ChangeAdapter(fktcurrent.Ct.deviceName, netAdapter.IndexOf(proxy), proxy);

                        // Entries that were activated are switched on again through NcmState after
                        // a one-second pause, using the new adapter IP. The pauses run one after
                        // another, so two activated entries add about two seconds, and the page
                        // can render in between.
                        if (active)
                        {
                            await Task.Delay(1000);
                            NcmState.OnKtAdd(fktcurrent.Ct.deviceName, proxy.adapterIpAddress);
                        }
                    }
                }

                // Removes stored entries beyond the dialog's count, starting with the last. With
                // three entries in fktcurrent.Proxy and one in the dialog, i runs 3 then 2, so
                // RemoveLastAdapter is called twice. The start value comes from fktcurrent, the
                // object found before the writes.
                for (int i = fktcurrent.Proxy.Count; i > netAdapter.Count; i--) 
                {
                    ProxyUsbCtList.RemoveLastAdapter(fktcurrent.Ct.deviceName);
                } 
            }
        }
    }


    /// <summary>
    /// addConnection() - fügt ein neues Netzwerkadapter Input hinzu.
    /// </summary>
    private void addConnection()
    {
        // A new entry defaults to the first listed adapter, or "kein" if no adapter is listed.
        // Its connector address starts as null.
        netAdapter.Add(new()
            {   
                adapter = netAdapterList.Select(a => a.Adapter).FirstOrDefault() ?? "kein"
            });
    }


    /// <summary>
    /// remConnection() - entfernt ein an Netzwerkadapter Input.
    /// </summary>
    private void remConnection()
    {
        // Keeps at least one entry, so the dialog always has an input to show.
        if (netAdapter.Count > 1)
        {
            netAdapter.RemoveAt(netAdapter.Count - 1);
        }
    }


    /// <summary>
    /// ResetErrorOutput() - setzt die Fehlerausgabe zurück.
    /// </summary>
    private void ResetErrorOutput()
    {
        // Called from the select's and the address field's secondary events, so any edit hides the
        // duplicate-adapter message.
        errorOutput = null;
    }


    /// <summary>
    /// Mark a proxy to be edited.
    /// </summary>
    private string? porteditable;
    /// <summary>
    /// Ctrl+click opens the port editor for the cell named by the key; a plain click changes
    /// nothing. porteditable holds a single key, so only one cell can be edited at a time.
    /// </summary>
    private void portClickEvent(string name, MouseEventArgs ev)
    {
        if (ev.CtrlKey)
        {
            porteditable = name;
        }
    }

    private void portKeyEvent(KeyboardEventArgs ev)
    {
        // Enter ends editing and other keys are ignored. The port value itself is written by the
        // input's change binder.
        if (ev.Key == "Enter")
        {
            porteditable = null;
        }
    }


    /// <summary>
    /// copySite() - kopiert Daten in die Zwischenablage (copy to clipboard).
    /// </summary>
    private async Task copySite()
    {
        //--------> Daten holen <-------
        string? cpydata = "Gerätename;KT-IP;KT-Port;Adapter;Adapter-Beschreibung;Adapter-IP;Adapter-Port;Konnektor/BRIRENEX-IP;Tunnel;Aktivierungsstatus";
        // Header row with the table's columns, followed by one semicolon-separated line per proxy
        // entry.
        cpydata += Environment.NewLine;

        // Terminals without a proxy list have no rows, as in the table.
        foreach (ProxyUsbCt fkt in fkts.Where(f => f.Proxy != null))
        {
            foreach (ProxyKon proxy in fkt.Proxy)
            {
                // The Tunnel column reads only tunnel, whereas the table's dot also considers
                // tunnel443.
                cpydata += $"{fkt.Ct.deviceName};{fkt.Ct.ipAddress};{fkt.Ct.port};{proxy.adapter};{proxy.adapterDescription};{proxy.adapterIpAddress};{proxy.adapterPort};{proxy.konIpAddress};{(proxy.tunnel ? "Aktiv" : "Nicht aktiv")};{(proxy.activated ? "Aktiviert" : "Deaktiviert")}";
                // Omits the line break after the final row. The check compares references with the
                // last terminal that has a proxy list and its last proxy.
                if(fkt != fkts.Last(f => f.Proxy != null) || proxy != fkt.Proxy.Last())
                {
                    cpydata += Environment.NewLine;
                }
            }
        }

        //-------> Daten an Clipboard übergeben <--------
        await JS.InvokeVoidAsync("navigator.clipboard.writeText", cpydata);
    }

    //---------------------------------------------------------------------
    // Modalbox für die Zuordung der KTs und dessen Virtuellen USB-Ports
    //---------------------------------------------------------------------

    private List<ProxyKon> netAdapter = new();

    /// <summary>
    /// Title of the dialog. openConnection sets it to include the marked terminal's device name
    /// before opening.
    /// </summary>
    private string Verbindungstitel = "Verbindung";

    /// <summary>
    /// Written while BuildConnectionDialog renders and read later in the same render to decide
    /// whether the submit button appears.
    /// </summary>
    private bool isaddress = true;
}
