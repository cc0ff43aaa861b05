/*
 * Forwards TCP connections that arrive on a specific local adapter IP and port to a target host,
 * with one listener per (adapter IP, port) route. Routes live in _routes and can be added or
 * removed at any time, but listeners exist only between Start and Stop; a route added while
 * running gets its listener at once. Each accept loop runs on a token linked to the proxy-wide
 * token from Start and the route's own token, so either Stop or RemoveRoute ends it. An accepted
 * connection is checked against the route's optional allowed client IP, connected onward and
 * copied both ways until one side ends, with ConnectKon reporting the tunnel up and down and
 * OnChange firing on each state change.
 */
using System;
using BRIRENEX.UsbProxy;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

public class TcpProxyManager
{
    // Speichert [AdapterIP:XX, TargetHost]. Wir trennen Key und Target strikt.    
    private readonly ConcurrentDictionary<RouteTcpKey, RouteTcpTarget> _routes = new();
        
    // Collection für die aktiven Listener
    private readonly ConcurrentDictionary<RouteTcpKey, TcpListener> _activeListeners = new();
    // Sperr-Lock für Routen und Listener
    private readonly object _lock = new object(); 
    /// <summary>
    /// Default listening port besides 443, and also the target port used for connections accepted
    /// on local port 443.
    /// </summary>
    private readonly int _standardKtPort = 4742;
    /// <summary>
    /// Proxy-wide token source, replaced on every Start; cancelling it in Stop ends all accept
    /// loops and open tunnels together.
    /// </summary>
    private CancellationTokenSource? _cts;
    private bool _isRunning = false;

    public bool IsRunning => _isRunning;
    public event Action? OnChange; // Löst UI-Updates in Blazor aus

    /// <summary>
    /// Opening listeners for every configured route under the lock keeps a concurrent AddRoute from
    /// starting a second listener for the same key.
    /// </summary>
    public void Start()
    {
        lock (_lock)
        {
            if (_isRunning) return;
            _isRunning = true;
            _cts = new CancellationTokenSource();

            foreach (var routeKey in _routes.Keys)
            {
                StartListenerForRoute(routeKey, _cts.Token);
            }
            Log.Info("TCP Proxy", "Proxy started. Listeners active for configured adapters.");
            NotifyStateChanged();
        }
    }

    /// <summary>
    /// Only listeners are torn down; _routes is kept, so a later Start reopens the same ports.
    /// </summary>
    public void Stop()
    {
        lock (_lock)
        {
            if (!_isRunning) return;
            _isRunning = false;
            _cts?.Cancel();

            foreach (var listener in _activeListeners.Values)
            {
                listener.Stop();
            }

            _activeListeners.Clear();
            Log.Info("TCP Proxy", "Proxy stopped temporarily (ports are free).");
            NotifyStateChanged();
        }
    }

    private void NotifyStateChanged()
    {
        OnChange?.Invoke();
    }

    public void AddRoute(string localAdapterIp, string targetHost, int[]? localPorts = null, string? allowedClientIp = null)
    {
        var adapterIp = IPAddress.Parse(localAdapterIp);
        var ports = localPorts != null && localPorts.Length > 0 ? localPorts : new[] { 443, _standardKtPort };
        IPAddress? allowedClient = string.IsNullOrEmpty(allowedClientIp) ? null : IPAddress.Parse(allowedClientIp);
            
        lock (_lock)
        {
            // All ports of this call share one target and therefore one token source, so removing
            // the route cancels every one of its listeners and tunnels at once.
            var sharedCts = new CancellationTokenSource();
            var target = new RouteTcpTarget(targetHost, sharedCts, allowedClient);

            foreach (var port in ports)
            {
                var routeKey = new RouteTcpKey(adapterIp, port);
                // An existing key is overwritten with the new target; HandleConnectionAsync reads
                // the target per connection, so new connections on that key use it.
                _routes[routeKey] = target;

                Log.Info("TCP Proxy", $"Route added: Adapter {adapterIp}:{port} -> {targetHost}:{port} (Allowed Client: {allowedClientIp ?? "Any"})");

                if (_isRunning && _cts != null)
                {
                    StartListenerForRoute(routeKey, _cts.Token);
                }
            }
        }
        NotifyStateChanged();
    }

    /// <summary>
    /// The host name is matched case-insensitively, and only keys on the given adapter IP are
    /// removed.
    /// </summary>
    public void RemoveRoute(string localAdapterIp, string targetHost)
    {
        IPAddress adapterIp = IPAddress.Parse(localAdapterIp);
        lock (_lock)
        {
            // Finde alle Keys (z.B. Port 443 und 4742) des Targets für diese spezifische Adapter-IP
            var keysToRemove = _routes
                .Where(r => r.Key.LocalAdapterIp.Equals(adapterIp) && r.Value.TargetHost.Equals(targetHost, StringComparison.OrdinalIgnoreCase))
                .Select(r => r.Key)
                .ToList();

            if (keysToRemove.Count > 0)
            {
                // Greife die gemeinsame CTS aus dem ersten gefundenen Target und breche ab
                if (_routes.TryGetValue(keysToRemove[0], out var target))
                {
                    // Cancelling the route token ends the accept loops and, through the linked
                    // tokens they pass on, the open tunnels of this route.
                    target.RouteCts.Cancel();
                }

                foreach (var key in keysToRemove)
                {
                    _routes.TryRemove(key, out _);
                    if (_activeListeners.TryRemove(key, out var listener))
                    {
                        listener.Stop();
                    }
                    Log.Info("TCP Proxy", $"Route removed: Adapter {key.LocalAdapterIp}:{key.LocalPort} -> {targetHost}");
                }
            }
        }
        NotifyStateChanged();
    }

    /// <summary>
    /// Hosts are gathered outside the lock and each is removed through the overload above, which
    /// takes the lock itself.
    /// </summary>
    public void RemoveRoute(string localAdapterIp)
    {
        IPAddress adapterIp = IPAddress.Parse(localAdapterIp);

        // ISOLIERTE ABFRAGE: Wähle nur Routen aus, die ausschließlich auf diese Adapter-IP zielen
        var uniqueTargetsForAdapter = _routes
            .Where(r => r.Key.LocalAdapterIp.Equals(adapterIp))
            .Select(r => r.Value.TargetHost)
            .Distinct()
            .ToList();

        foreach (var targetHost in uniqueTargetsForAdapter)
        {
            RemoveRoute(localAdapterIp, targetHost);
        }
    }

    public IEnumerable<(string TargetHost, int[] LocalPorts, string LocalIpAddress)> GetRoutes()
    {
        var groupedRoutes = _routes.GroupBy(r => new { r.Value.TargetHost, LocalIp = r.Key.LocalAdapterIp });

        foreach(var group in groupedRoutes)
        {
            var ports = group.Select(g => g.Key.LocalPort).ToArray();
            yield return (group.Key.TargetHost, ports, group.Key.LocalIp.ToString());
        }
    }

    /// <summary>
    /// Does nothing when the key has no route. If a listener for the key is already active, TryAdd
    /// fails, the new listener is never started and the running one stays in place.
    /// </summary>
    private void StartListenerForRoute(RouteTcpKey key, CancellationToken globalCt)
    {
        // Wir suchen den Target anhand des Keys
        if (_routes.TryGetValue(key, out var target))
        {
            try
            {
                // Bindet Socket explizit NUR an diese spezifische Adapter-IP
                var listener = new TcpListener(key.LocalAdapterIp, key.LocalPort);
                // ReuseAddress has to be set before Start binds the socket, so a port freed by
                // Stop can be bound again straight away.
                listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

                if (_activeListeners.TryAdd(key, listener))
                {
                    listener.Start();
                    // Kombiniere globalen Token (Proxy-Stop) und individuellen Target-Token
                    var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(globalCt, target.RouteCts.Token);
                    // The loop is not awaited; it owns linkedCts and disposes it when it ends.
                    _ = RunListenerAsync(listener, key, linkedCts);
                }
            }
            catch (Exception ex)
            {
                Log.Error("TCP Proxy", $"Failed to start listener on {key.LocalAdapterIp}:{key.LocalPort}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Each accepted client is handled on its own task, so a slow connection does not block further
    /// accepts.
    /// </summary>
    private async Task RunListenerAsync(TcpListener listener, RouteTcpKey key, CancellationTokenSource linkedCts)    {
        try
        {
            while (!linkedCts.Token.IsCancellationRequested)
            {
                var client = await listener.AcceptTcpClientAsync(linkedCts.Token);
                _ = HandleConnectionAsync(client, key, linkedCts.Token);
            }
        }
        catch (OperationCanceledException) { /* Route/Proxy gestoppt */ }
        catch (Exception ex)
        {
            Log.Error("TCP Proxy", $"Accept loop crashed on {key.LocalAdapterIp}:{key.LocalPort}: {ex.Message}");
        }
        finally
        {
            // Releases the registrations on the proxy's and the route's token sources.
            linkedCts.Dispose();
        }
    }

    /// <summary>
    /// The route is looked up again per connection, because it may have been removed or replaced
    /// since the listener started.
    /// </summary>
    private async Task HandleConnectionAsync(TcpClient incomingClient, RouteTcpKey key, CancellationToken ct)
    {
        using (incomingClient)
        {
            var remoteEndPoint = incomingClient.Client.RemoteEndPoint as IPEndPoint;

            // WHITELIST-PRÜFUNG: Ist die Verbindung von der autorisierten Client-IP?
            if (!_routes.TryGetValue(key, out var target) || target == null)
            {
                Log.Info("TCP Proxy", $"Rejected: No route for adapter {key.LocalAdapterIp}:{key.LocalPort}");
                return;
            }

            // With no allowed client set, any remote address is accepted; with one set, a missing
            // remote endpoint is rejected as well.
            if (target.AllowedClientIp != null)
            {
                if (remoteEndPoint == null || !remoteEndPoint.Address.Equals(target.AllowedClientIp))
                {
                    Log.Info("TCP Proxy", $"Rejected connection from unauthorized client {remoteEndPoint?.Address} on Adapter {key.LocalAdapterIp}:{key.LocalPort}. Expected: {target.AllowedClientIp}");
                    return;
                }
            }

            using var outgoingClient = new TcpClient();
            // Tunnel-local token source: cancelling it stops both copy directions without touching
            // the route or proxy tokens.
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct);

            try
            {
                // Example: a client on local port 443 is forwarded to target port 4742, while a
                // client on 4742 is forwarded to 4742.
                int dynamicTargetPort = (key.LocalPort == 443) ? _standardKtPort : key.LocalPort;

                // The connect attempt gives up after 10 seconds or when the route or proxy is
                // cancelled, whichever comes first.
                using var connTimeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct, connTimeoutCts.Token);

                await outgoingClient.ConnectAsync(target.TargetHost, dynamicTargetPort, connectCts.Token);

                Log.Info("TCP Proxy", $"TCP Tunnel established: Client {remoteEndPoint} -> Adapter {key.LocalAdapterIp}:{key.LocalPort} -> Target {target.TargetHost}:{dynamicTargetPort}");
                // Port 443 reports through tunnel443 and other ports through tunnel. The
                // matching call after the tunnel ends passes false.
                if(key.LocalPort == 443)
                {
                    ProxyUsbCtList.ConnectKon(target.TargetHost, remoteEndPoint.Address.ToString(), key.LocalAdapterIp.ToString(), tunnel443: true);
                }
                else
                {
                    ProxyUsbCtList.ConnectKon(target.TargetHost, remoteEndPoint.Address.ToString(), key.LocalAdapterIp.ToString(), tunnel: true);
                }
                NotifyStateChanged();

                using var incomingStream = incomingClient.GetStream();
                using var outgoingStream = outgoingClient.GetStream();

                // Both directions start at once and run until one of them finishes.
                var clientToServer = incomingStream.CopyToAsync(outgoingStream, linkedCts.Token);
                var serverToClient = outgoingStream.CopyToAsync(incomingStream, linkedCts.Token);

                Exception? tunnelException = null;
                try 
                {
                    await Task.WhenAny(clientToServer, serverToClient);
                }
                catch (Exception ex)
                {
                    // Nur fangen, um zu wissen, warum es gestorben ist, falls es kein Cancel war
                    tunnelException = ex;
                }

                // Einer der Tunnel-Richtungen ist gestorben (z.B. Service beendet oder Client getrennt)
                // Töte die andere Richtung sofort ab, damit CopyToAsync aufhört
                linkedCts.Cancel();

                // Warte sauber bis BEIDE Task-Instanzen aufgeräumt und in den Canceled-State gewechselt sind
                try 
                { 
                    // Both copy tasks are complete after this, and their exceptions are discarded
                    // here.
                    await Task.WhenAll(clientToServer, serverToClient); 
                } 
                catch { /* Harmless, Tasks wurden gecancelt */ }

                // Falls beim Kopieren ein unerwarteter Fehler aufgetreten ist, jetzt sicher behandeln
                if (tunnelException != null && tunnelException is not OperationCanceledException) 
                {
                    // Rethrows the copy error with its original stack trace so the outer catch
                    // logs it.
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tunnelException).Throw();
                }
                
                // Both tasks have already finished, so this await returns at once or rethrows an
                // exception that is then ignored.
                try 
                { 
                    await Task.WhenAll(clientToServer, serverToClient); 
                } 
                catch (OperationCanceledException) 
                {
                    /* Erwarteter Abbruch durch CopyToAsync, beide Tasks sind sauber im Canceled-State beendet */
                }
                catch (Exception) 
                { 
                }
                Log.Info("TCP Proxy", $"TCP Tunnel detached for Adapter {key.LocalAdapterIp}:{key.LocalPort} -> Target {target.TargetHost}:{dynamicTargetPort}");
                // Reports the tunnel as closed through the same flag that opened it, matching the
                // call made after connecting.
                if(key.LocalPort == 443)
                {
                    ProxyUsbCtList.ConnectKon(target.TargetHost, remoteEndPoint.Address.ToString(), key.LocalAdapterIp.ToString(), tunnel443: false);
                }
                else
                {
                    ProxyUsbCtList.ConnectKon(target.TargetHost, remoteEndPoint.Address.ToString(), key.LocalAdapterIp.ToString(), tunnel: false);
                }
                NotifyStateChanged();
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                Log.Error("TCP Proxy", $"Error forwarding (Adapter {key.LocalAdapterIp}, Port {key.LocalPort}): {ex.Message}");
            }
        }
    }
}
