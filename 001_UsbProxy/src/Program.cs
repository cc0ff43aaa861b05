/*
 * Entry point that runs either as a command-line tool or as the web host. With arguments, and only
 * in an elevated process, the first argument selects a service status, install, uninstall, start
 * or stop action. It can also import and activate WireGuard configurations and record their
 * adapters as default proxies. Without arguments it refuses to run while the service is already
 * running. Otherwise it builds an ASP.NET Core app hosted as a Windows service, registers the
 * proxy managers, shared control objects and background workers, and serves the Razor components.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;
using BRIRENEX.UsbProxy.Components;
using BRIRENEX.UsbProxy.Controls;
using BRIRENEX.UsbProxy.Services;
using UsbProxy;

public class Program
{
    static async Task Main(string[] args)
    {
        // Installed and running state are read once here, before any action below changes them, so
        // the messages describe the state at startup.
        bool isInstalled = ServiceInstaller.IsServiceInstalled();
        bool isRunning = ServiceInstaller.ServiceIsRunning();
        string ServiceName = ServiceInstaller.ServiceName();

        if (args.Length > 0)
        {
            // Every argument-driven action, including --status and the help text, requires an
            // elevated process; otherwise only a hint is printed.
            if (ServiceInstaller.IsRunningAsAdministrator())
            {
                if (args[0].Equals("--status", StringComparison.OrdinalIgnoreCase))
                {
                    if (isInstalled)
                    {
                        Console.WriteLine("Dienst " + ServiceName + " ist installiert.");
                        if (isRunning)
                            Console.WriteLine("Dienst " + ServiceName + " ist gestartet.");
                        else
                            Console.WriteLine("Dienst " + ServiceName + " ist nicht gestartet.");
                    }
                    else
                        Console.WriteLine("Dienst " + ServiceName + " ist nicht installiert.");

                }

                else if (args[0].Equals("--install", StringComparison.OrdinalIgnoreCase))
                {
                    // Installation only runs when the service is absent, so a repeated --install
                    // only prints a message.
                    if (isInstalled)
                        Console.WriteLine("Dienst " + ServiceName + " ist schon installiert.");
                    else
                    {
                        Console.WriteLine("Dienst " + ServiceName + " ist nicht installiert. Starte die Installation...");
                        ServiceInstaller.InstallAndStartSelf();
                    }
                }

                else if (args[0].Equals("--uninstall", StringComparison.OrdinalIgnoreCase))
                {
                    if (isInstalled)
                    {
                        Console.WriteLine("Dienst " + ServiceName + " ist installiert. Starte die Deinstallation");
                        ServiceInstaller.UninstallService();
                    }
                    else
                    {
                        Console.WriteLine("Dienst " + ServiceName + " ist nicht installiert.");
                    }
                }

                else if (args[0].Equals("--start", StringComparison.OrdinalIgnoreCase))
                {
                    if (isInstalled)
                    {
                        Console.WriteLine("Dienst " + ServiceName + " wird gestartet...");
                        ServiceInstaller.StartService();
                    }
                    else
                    {
                        Console.WriteLine("Dienst " + ServiceName + " ist nicht installiert.");
                    }
                }


                else if (args[0].Equals("--stop", StringComparison.OrdinalIgnoreCase))
                {
                    if (isInstalled)
                    {
                        Console.WriteLine("Dienst " + ServiceName + " wird gestoppt...");
                        ServiceInstaller.StopService();
                    }
                    else
                    {
                        Console.WriteLine("Dienst " + ServiceName + " ist nicht installiert.");
                    }
                }

                else if (args[0].Equals("--wgconfig", StringComparison.OrdinalIgnoreCase))
                {
                    // Every argument after --wgconfig is treated as a configuration file path. The
                    // check for more than one argument ensures at least one path was given.
                    if (args.Count() > 1)
                    {
                        List<string> adapternames = new List<string>();
                        for (int i = 1; i < args.Count(); i++)
                        {
                            string fileName = args[i];

                            if (File.Exists(fileName))
                            {
                                // The file name without its extension becomes the interface name
                                // used for import, activation and the later adapter lookup, so a
                                // path ending in site1.conf yields site1.
                                string importName = Path.GetFileNameWithoutExtension(fileName);
                                string configContent = await File.ReadAllTextAsync(fileName);
                                var Ack = WireGuardManager.Import(importName, configContent);
                                // Import and Activate return null on success and a message text
                                // otherwise. An import failure ends the whole command, so later
                                // files are not processed and no default proxies are written.
                                if (Ack != null)
                                {
                                    Console.WriteLine(Ack); //Fehlermeldung
                                    return;
                                }

                                Console.WriteLine("Die Schnittstelle " + importName + " wurde importiert.");
                                await Task.Delay(1000);

                                Ack = await WireGuardManager.Activate(importName);
                                // An activation failure is only printed. The name is still added
                                // to the list, so the adapter lookup below includes it.
                                Console.WriteLine(Ack ?? "Die Schnittstelle " + importName + " wurde aktiviert.");
                                Console.WriteLine();

                                adapternames.Add(importName);
                            }
                            else
                            {
                                // A missing file is reported and skipped, and the remaining paths
                                // are still processed.
                                Console.WriteLine("Die WireGuard-Konfiguration \"" + fileName + "\" wird nicht gefunden!\n");
                            }
                        }

                        if (adapternames.Count > 0)
                        {
                            await Task.Delay(1000);
                            var wireGuardAdapters = UsbProxy.NetworkAdapter.GetActiveAdapters(adapternames, null);
                            if (wireGuardAdapters.Count() > 0)
                            {
                                Console.WriteLine("Folgende WireGuard-Adapter werden gefunden:");
                                // The default proxy list is reset and refilled with one entry per
                                // found adapter, using its name, description and IP on port 4742.
                                // It is stored once after the loop.
                                ProxyUsbCtList.ResetDefaultProxy();
                                ProxyUsbCtList.Reset();
                                foreach (var item in wireGuardAdapters)
                                {
                                    Console.WriteLine($"Adapter={item.Adapter}, Beschreibung={item.Description}, IP={item.IPAddress}");

                                    ProxyKon defaultProxy = new ProxyKon() { adapter = item.Adapter, adapterDescription = item.Description, adapterIpAddress = item.IPAddress.ToString(), adapterPort = 4742 };
                                    ProxyUsbCtList.AddDefaultProxy(defaultProxy);
                                }
                                ProxyUsbCtList.StoreDefaultProxies();
                            }
                            else
                            {
                                // When no matching adapter is active, the reset calls are never
                                // reached and the existing default proxies stay as they were.
                                Console.WriteLine("Keine WireGuard-Adapter gefunden!");
                            }
                        }
                    }
                    else
                    {
                        Console.WriteLine("Geben Sie einen oder mehrere Dateipfade für die Konfigurationsdatei(en) an!");
                    }
                }

                else
                {
                    // Any unrecognised first argument prints this usage table. The -20 alignment
                    // pads each option name to 20 characters.
                    Console.WriteLine("Geben Sie eines der folgenden Argumente an:");
                    Console.WriteLine();
                    Console.WriteLine($"{"--status",-20}{"Frage den aktuellen Status ab"}");
                    Console.WriteLine($"{"--start",-20}{"Starte Dienst"}");
                    Console.WriteLine($"{"--stop",-20}{"Stoppe Dienst"}");
                    Console.WriteLine($"{"--install",-20}{"Installiere und starte Dienst"}");
                    Console.WriteLine($"{"--uninstall",-20}{"Stoppe und deinstalliere Dienst"}");
                    Console.WriteLine($"{"--wgconfig",-20}{"Installiere eine oder mehrere WireGuard-Konfigurationen"}");
                    Console.WriteLine();
                }


            }
            else
            {
                Console.WriteLine("Starten Sie die Diensteinstallation als Administrator.");
            }

        }
        else
        {
            // Without arguments, the web host is only built when the service is not already
            // running.
            if (ServiceInstaller.ServiceIsRunning())
                Console.WriteLine("Der Dienst läuft noch und kann nicht ein zweites Mal gestartet werden.");

            else
            {
                var builder = WebApplication.CreateBuilder(args);

                // UseWindowsService lets the same host run under the Windows service control
                // manager. When started from a console, it runs as a normal process.
                builder.Host.UseWindowsService();

                // Add services to the container.
                builder.Services.AddRazorComponents()
                    .AddInteractiveServerComponents();

                // Each control and manager is registered as a singleton, so every consumer
                // resolving it from the container gets one shared instance. For
                // NcmIpMonitorWorkerlControl that means one shared State, WorkerToken and OnChange
                // event.
                builder.Services.AddSingleton<NcmIpMonitorWorkerlControl>();
                // Hosted services start in registration order when the host starts and are stopped
                // with it.
                builder.Services.AddHostedService<NcmIpMonitorWorker>();

                builder.Services.AddSingleton<TcpProxyManager>();
                builder.Services.AddHostedService<TcpProxyWorker>();

                builder.Services.AddSingleton<UdpProxyManager>();
                builder.Services.AddHostedService<UdpProxyWorker>();

                builder.Services.AddSingleton<ProxyUsbCtList>();
                builder.Services.AddSingleton<WireGuardManager>();
                builder.Services.AddHostedService<WorkerControlWorker>();
                builder.Services.AddHostedService<AdapterMonitorWorker>();

                var app = builder.Build();

                if (app.Environment.IsProduction())
                {
                    builder.WebHost.UseUrls("http://localhost:1506");
                }

                // Configure the HTTP request pipeline.
                if (!app.Environment.IsDevelopment())
                {
                    // Outside Development, unhandled exceptions re-execute the /Error page in a
                    // new DI scope and HSTS headers are sent.
                    app.UseExceptionHandler("/Error", createScopeForErrors: true);
                    // The default HSTS value is 30 days. You may want to change this for production scenarios, see https://aka.ms/aspnetcore-hsts.
                    app.UseHsts();
                }

                // Error status codes without a body re-execute the pipeline at /not-found while
                // keeping the original status code.
                app.UseStatusCodePagesWithReExecute("/not-found");
                app.UseHttpsRedirection();

                // Antiforgery validation has to be in the pipeline before the endpoints mapped
                // below, so that forms posted to Razor components are checked.
                app.UseAntiforgery();

                app.MapStaticAssets();
                // Maps the App root component with interactive server rendering, which relies on
                // AddInteractiveServerComponents being registered above.
                app.MapRazorComponents<App>().AddInteractiveServerRenderMode();



                // Run blocks until the host shuts down, which under the service manager happens
                // when the service is stopped.
                app.Run();
            }
        }
    }
}
