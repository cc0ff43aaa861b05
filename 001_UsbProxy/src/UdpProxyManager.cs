/*
 * Relays UDP datagrams between clients and targets, using routes keyed by a local receive
 * endpoint. A datagram arriving on a route's receive socket is parsed and checked against its
 * sender address. It is then remembered as the route's last client, passed through
 * ServicePackager.ChangeService and sent to the target from a socket bound to the route's send
 * adapter. Replies caught by a listener on the send adapter and target port are matched back to
 * routes and forwarded to each route's last or default client from a socket bound to the receive
 * adapter. Routes may be added before or after Start, while Stop disposes every socket and empties
 * every table, routes included.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using BRIRENEX.UsbProxy;

public class UdpProxyManager
{
    /// <summary>
    /// Record with value equality: two configs compare equal when every address, port and endpoint
    /// matches, which AddRoute relies on to tell a repeated route from a changed one.
    /// </summary>
    private record RouteConfig(
        IPAddress LocalReceiveAdapterIp, 
        int LocalReceivePort,
        IPEndPoint TargetEndPoint, 
        IPAddress LocalSendAdapterIp,
        IPEndPoint? DefaultClientEndPoint);

    /// <summary>
    /// Key of the outgoing socket shared by all routes with the same send adapter and the same
    /// target address and port.
    /// </summary>
    private record SendClientKey(IPAddress LocalSendAdapterIp, IPEndPoint TargetEndPoint);
    
    /// <summary>
    /// Key of the reply listener; routes that share a send adapter and a target port share it even
    /// if their target addresses differ.
    /// </summary>
    private record TargetListenKey(IPAddress LocalSendAdapterIp, int TargetPort);
    
    /// <summary>
    /// Key of the socket that sends replies back to clients, one per receive adapter address
    /// whatever the receive port.
    /// </summary>
    private record ClientSendKey(IPAddress LocalReceiveAdapterIp);

    /// <summary>
    /// Client port used when AddRoute gets a client host without a port.
    /// </summary>
    private readonly int _defaultListenPort = 4742;
    /// <summary>
    /// One bound socket per route receive endpoint, removed together with its route.
    /// </summary>
    private readonly ConcurrentDictionary<IPEndPoint, UdpClient> _receiveListeners = new();
    /// <summary>
    /// Outgoing sockets bound to port 0, so the target sees an OS-chosen source port rather than
    /// the route's receive port.
    /// </summary>
    private readonly ConcurrentDictionary<SendClientKey, UdpClient> _sendClients = new();
    /// <summary>
    /// Reply listeners bound with ReuseAddress on a send adapter and a target port.
    /// </summary>
    private readonly ConcurrentDictionary<TargetListenKey, UdpClient> _targetListeners = new();
    private readonly ConcurrentDictionary<ClientSendKey, UdpClient> _clientSendClients = new();
    
    // Routing table mapping (client listen endpoint) -> route config
    private readonly ConcurrentDictionary<IPEndPoint, RouteConfig> _routes = new();
    
    // Reverse lookup mapping (target endpoint) -> list of route configs
    private readonly ConcurrentDictionary<IPEndPoint, List<RouteConfig>> _routesByTarget = new();
    
    // Keeps track of the last client endpoint for each receive endpoint for dynamic replies
    private readonly ConcurrentDictionary<IPEndPoint, IPEndPoint> _lastClientByReceiveEndpoint = new();
    
    /// <summary>
    /// Null until the first Start; a cancelled source means stopped, a live one means running, and
    /// AddRoute reads it to decide whether to open sockets at once.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Guards route tables and socket creation; Monitor locks are reentrant, so AddRoute may call
    /// RemoveRoute while holding it.
    /// </summary>
    private readonly object _lock = new();

    /// <summary>
    /// Raised after each reply delivered to a client, on whatever thread runs the target response
    /// loop.
    /// </summary>
    public event Action? OnChange;
    private void NotifyStateChanged() => OnChange?.Invoke();

    /// <summary>
    /// IPAddress.Parse throws FormatException on a bad address before any state changes. A second,
    /// different route on the same receive endpoint replaces the first, which is removed with its
    /// sockets.
    /// </summary>
    public void AddRoute(string receiveAdapterIp, int receiveAdapterPort, string sendAdapterIp, string targetHost, int targetPort, string? clientHost = null, int? clientPort = null)
    {
        var receiveIp = IPAddress.Parse(receiveAdapterIp);
        var receiveEndPoint = new IPEndPoint(receiveIp, receiveAdapterPort);
        var sendIp = IPAddress.Parse(sendAdapterIp);
        var targetEndPoint = new IPEndPoint(IPAddress.Parse(targetHost), targetPort);
        
        IPEndPoint? clientEndPoint = null;
        if (!string.IsNullOrEmpty(clientHost))
        {
            // A client host with clientPort left null gives a default client endpoint on port
            // 4742; with no client host the route relies only on addresses learned from incoming
            // payloads.
            int effectiveClientPort = clientPort ?? _defaultListenPort;
            clientEndPoint = new IPEndPoint(IPAddress.Parse(clientHost), effectiveClientPort);
        }

        var route = new RouteConfig(receiveIp, receiveAdapterPort, targetEndPoint, sendIp, clientEndPoint);

        lock (_lock)
        {
            // Re-adding an identical route skips removal; a changed one is first torn down through
            // RemoveRoute, which disposes its receive socket and any shared sockets no other route
            // uses, so the new route rebinds from scratch.
            if (_routes.TryGetValue(receiveEndPoint, out var oldRoute) && oldRoute != route)
                RemoveRoute(receiveAdapterIp, receiveAdapterPort);
            _routes[receiveEndPoint] = route;
            
            // Add to reverse lookup
            var targetList = _routesByTarget.GetOrAdd(targetEndPoint, _ => new List<RouteConfig>());
            // The list is a plain List guarded by the lock; the check keeps the reverse index free
            // of duplicates when the same route is added twice.
            if (!targetList.Contains(route))
            {
                targetList.Add(route);
            }

            string logClient = clientEndPoint != null ? clientEndPoint.ToString() : "none (pure dynamic from message payload)";
            Log.Info("UDP Proxy", $"Route added: Listen {receiveEndPoint} -> Send via {sendIp} to Target {targetEndPoint} (Default Client: {logClient})");
            
            // When stopped, sockets are opened later by Start, which walks the whole route table.
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                // If proxy is already running, start the new listeners immediately
                StartListenersForRoute(route, receiveEndPoint, _cts.Token);
            }
        }
    }

    /// <summary>
    /// An unknown endpoint is ignored, but IPAddress.Parse still throws on a malformed address.
    /// </summary>
    public void RemoveRoute(string receiveAdapterIp, int receiveAdapterPort)
    {
        var receiveEndPoint = new IPEndPoint(IPAddress.Parse(receiveAdapterIp), receiveAdapterPort);
        lock (_lock)
        {
            // The route leaves the table before the usage checks below, so those checks count only
            // the routes that remain.
            if (_routes.TryRemove(receiveEndPoint, out var route))
            {
                // Remove from reverse lookup
                if (_routesByTarget.TryGetValue(route.TargetEndPoint, out var targetList))
                {
                    targetList.Remove(route);
                    if (targetList.Count == 0)
                    {
                        _routesByTarget.TryRemove(route.TargetEndPoint, out _);
                    }
                }

                // Cleanup sender client dedicated to this IP if no other routes use it
                var sendKey = new SendClientKey(route.LocalSendAdapterIp, route.TargetEndPoint);
                // Shared sockets are reference-counted by scanning the remaining routes: another
                // route with the same send adapter and target keeps this sender alive.
                bool stillUsed = _routes.Values.Any(r => r.LocalSendAdapterIp.Equals(route.LocalSendAdapterIp) && r.TargetEndPoint.Equals(route.TargetEndPoint));
                if (!stillUsed && _sendClients.TryRemove(sendKey, out var client))
                {
                    client.Dispose();
                }
                
                // Cleanup target receiver dedicated to this port
                var targetKey = new TargetListenKey(route.LocalSendAdapterIp, route.TargetEndPoint.Port);
                // Matches on send adapter and target port only, mirroring how the listener key is
                // built.
                bool targetListenerStillUsed = _routes.Values.Any(r => r.LocalSendAdapterIp.Equals(route.LocalSendAdapterIp) && r.TargetEndPoint.Port == route.TargetEndPoint.Port);
                if (!targetListenerStillUsed && _targetListeners.TryRemove(targetKey, out var targetClient))
                {
                    targetClient.Dispose();
                }

                // Cleanup client sender dedicated to LocalReceiveAdapterIp
                var clientSendKey = new ClientSendKey(route.LocalReceiveAdapterIp);
                // Any remaining route on the same receive adapter address, on any port, keeps the
                // client reply socket.
                bool clientListenerStillUsed = _routes.Values.Any(r => r.LocalReceiveAdapterIp.Equals(route.LocalReceiveAdapterIp));
                if (!clientListenerStillUsed && _clientSendClients.TryRemove(clientSendKey, out var clientSendClient))
                {
                    clientSendClient.Dispose();
                }
                
                // Cleanup receive listener
                if (_receiveListeners.TryRemove(receiveEndPoint, out var listener))
                {
                    listener.Dispose();
                }
                
                // Remove from client tracking
                _lastClientByReceiveEndpoint.TryRemove(receiveEndPoint, out _);
                
                Log.Info("UDP Proxy", $"Route and listeners removed for adapter endpoint {receiveEndPoint}");
            }
        }
    }

    public void Start()
    {
        lock (_lock)
        {
            // Calling Start while running does nothing; after Stop a fresh token source is
            // created.
            if (_cts != null && !_cts.IsCancellationRequested)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            Log.Info("UDP Proxy", "Starting UDP Proxy manager...");

            // Shared sockets already created for an earlier route in this loop are skipped by the
            // key checks in StartListenersForRoute.
            foreach (var kvp in _routes)
            {
                StartListenersForRoute(kvp.Value, kvp.Key, _cts.Token);
            }
        }
    }

    public void Stop()
    {
        lock (_lock)
        {
            // A second Stop returns early; Stop before any Start still runs the cleanup because
            // _cts is null.
            if (_cts?.IsCancellationRequested ?? false)
            {
                return;
            }

            // Cancelling first lets the loops treat the disposal errors that follow as a normal
            // exit.
            _cts?.Cancel();
            foreach (var listener in _receiveListeners.Values)
            {
                listener.Dispose();
            }
            foreach (var sender in _sendClients.Values)
            {
                sender.Dispose();
            }
            foreach (var targetListener in _targetListeners.Values)
            {
                targetListener.Dispose();
            }
            foreach (var clientSender in _clientSendClients.Values)
            {
                clientSender.Dispose();
            }
            _receiveListeners.Clear();
            _sendClients.Clear();
            _targetListeners.Clear();
            _clientSendClients.Clear();
            // Routes are cleared too, so a later Start has nothing to open until routes are added
            // again.
            _routes.Clear();
            _routesByTarget.Clear();
            _lastClientByReceiveEndpoint.Clear();

            Log.Info("UDP Proxy", "All UDP Proxy listeners and senders stopped.");
        }
    }

    /// <summary>
    /// Opens up to four sockets for a route, each only if its key is not yet present. A bind
    /// failure is logged and the remaining sockets are still tried, so a route can stay in the
    /// table with some sockets missing. Both callers hold _lock while calling it.
    /// </summary>
    private void StartListenersForRoute(RouteConfig route, IPEndPoint receiveEndPoint, CancellationToken ct)
    {
        // Start receive listener for this endpoint if not already started
        if (!_receiveListeners.ContainsKey(receiveEndPoint))
        {
            try
            {
                var udpReceiveClient = new UdpClient(receiveEndPoint);
                // Losing TryAdd means another socket already holds the key; the new one is
                // disposed rather than kept.
                if (_receiveListeners.TryAdd(receiveEndPoint, udpReceiveClient))
                {
                    Log.Info("UDP Proxy", $"Client receiver active on {receiveEndPoint}");
                    // The loop is started and not awaited, so this method returns as soon as the
                    // socket is bound.
                    RunReceiveLoopAsync(udpReceiveClient, receiveEndPoint, ct);
                }
                else
                {
                    udpReceiveClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error("UDP Proxy", $"Failed to start client receiver on {receiveEndPoint}: {ex.Message}");
            }
        }
        
        // Start sender client for this target endpoint and specific local adapter if not already started
        var sendKey = new SendClientKey(route.LocalSendAdapterIp, route.TargetEndPoint);
        if (!_sendClients.ContainsKey(sendKey))
        {
            try
            {
                // Bind to the configured local adapter with port 0 (ephemeral)
                var localSendEndPoint = new IPEndPoint(route.LocalSendAdapterIp, 0);
                var udpSendClient = new UdpClient(localSendEndPoint);
                
                if (_sendClients.TryAdd(sendKey, udpSendClient))
                {
                    // After binding to port 0, the OS-assigned port is known only from
                    // LocalEndPoint.
                    var actualPort = ((IPEndPoint)udpSendClient.Client.LocalEndPoint!).Port;
                    Log.Info("UDP Proxy", $"Sender socket bound to adapter {route.LocalSendAdapterIp} on ephemeral port {actualPort} for target {route.TargetEndPoint}");
                }
                else
                {
                    udpSendClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error("UDP Proxy", $"Failed to bind sender socket to adapter {route.LocalSendAdapterIp}: {ex.Message}");
            }
        }
        
        // Start target response listener for this target port and specific local adapter if not already started
        var targetKey = new TargetListenKey(route.LocalSendAdapterIp, route.TargetEndPoint.Port);
        if (!_targetListeners.ContainsKey(targetKey))
        {
            UdpClient? udpTargetClient = null;
            try
            {
                // Bind socket to specific local adapter AND target port, restricting receive ONLY from this adapter
                var targetListenEndPoint = new IPEndPoint(route.LocalSendAdapterIp, route.TargetEndPoint.Port);
                // Bound by hand so ReuseAddress is set before Bind; the constructor taking an
                // endpoint would bind at once.
                udpTargetClient = new UdpClient();
                udpTargetClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udpTargetClient.Client.Bind(targetListenEndPoint);
                
                if (_targetListeners.TryAdd(targetKey, udpTargetClient))
                {
                    Log.Info("UDP Proxy", $"Target receiver listener active on {targetListenEndPoint}");
                    // The loop gets the target port so replies can be matched against routes by
                    // address and port.
                    RunTargetResponseLoopAsync(udpTargetClient, route.TargetEndPoint.Port, ct);
                }
                else
                {
                    udpTargetClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                udpTargetClient?.Dispose();
                Log.Error("UDP Proxy", $"Failed to bind target receiver listener to {route.LocalSendAdapterIp}:{route.TargetEndPoint.Port}: {ex.Message}");
            }
        }

        // Start client sender client for this local adapter if not already started
        var clientSendKey = new ClientSendKey(route.LocalReceiveAdapterIp);
        if (!_clientSendClients.ContainsKey(clientSendKey))
        {
            try
            {
                // Bind to the configured local adapter with port 0 (ephemeral) for client communication
                var localClientSendEndPoint = new IPEndPoint(route.LocalReceiveAdapterIp, 0);
                var udpClientSendClient = new UdpClient(localClientSendEndPoint);
                
                if (_clientSendClients.TryAdd(clientSendKey, udpClientSendClient))
                {
                    var actualClientSendPort = ((IPEndPoint)udpClientSendClient.Client.LocalEndPoint!).Port;
                    Log.Info("UDP Proxy", $"Client sender socket bound to adapter {route.LocalReceiveAdapterIp} on ephemeral port {actualClientSendPort}");
                }
                else
                {
                    udpClientSendClient.Dispose();
                }
            }
            catch (Exception ex)
            {
                Log.Error("UDP Proxy", $"Failed to bind client sender socket to adapter {route.LocalReceiveAdapterIp}: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Exits quietly on cancellation, disposal or socket errors; since ProcessClientPacketAsync
    /// catches its own exceptions, only a failing receive ends the loop.
    /// </summary>
    private async Task RunReceiveLoopAsync(UdpClient rxClient, IPEndPoint receiveEndPoint, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var result = await rxClient.ReceiveAsync(ct);
                await ProcessClientPacketAsync(result, receiveEndPoint, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SocketException)
        {
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Error("UDP Proxy", $"Error on receive loop for endpoint {receiveEndPoint}: {ex.Message}");
        }
    }

    /// <summary>
    /// Same shape as the client loop; one loop serves every route sharing this send adapter and
    /// target port.
    /// </summary>
    private async Task RunTargetResponseLoopAsync(UdpClient targetRxClient, int targetPort, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                var result = await targetRxClient.ReceiveAsync(ct);
                await ProcessTargetResponseAsync(result, targetPort, ct);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
        catch (SocketException)
        {
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Error("UDP Proxy", $"Error on target response loop for port {targetPort}: {ex.Message}");
        }
    }

    /// <summary>
    /// Packets whose payload cannot be parsed, whose announced address differs from the sender, or
    /// whose receive endpoint has no route are dropped, and only the first two cases are logged.
    /// </summary>
    private async Task ProcessClientPacketAsync(UdpReceiveResult result, IPEndPoint receiveEndPoint, CancellationToken ct)
    {
        try
        {
            // Parse the payload message to capture the client parameters
            CardterminalServiceResponse messageResult = ServicePackager.AnalyzeServicePackage(result.Buffer);
            // The client endpoint takes its port from the payload, not from the datagram's source
            // port.
            var clientEndPoint = new IPEndPoint(IPAddress.Parse(messageResult.ipAddress), messageResult.localPort);

            // The address announced in the payload must be the address the datagram actually came from
            if (!NormalizeAddress(clientEndPoint.Address).Equals(NormalizeAddress(result.RemoteEndPoint.Address)))
            {
                Log.Warning("UDP Proxy", $"Dropped client packet on {receiveEndPoint}: payload address {clientEndPoint.Address} does not match sender {result.RemoteEndPoint.Address}");
                return;
            }

            // A route removed while the datagram was in flight simply drops it here.
            if (_routes.TryGetValue(receiveEndPoint, out var route))
            {
                // Save/log client endpoint for dynamic reply routing
                _lastClientByReceiveEndpoint[receiveEndPoint] = clientEndPoint;

                var sendKey = new SendClientKey(route.LocalSendAdapterIp, route.TargetEndPoint);
                if (_sendClients.TryGetValue(sendKey, out var sendClient))
                {
                    // Capture and log the actual source randomization port
                    var actualSendPort = ((IPEndPoint)sendClient.Client.LocalEndPoint!).Port;

                    // The rewrite is given the send adapter address and the route's receive port;
                    // the cast to ushort keeps the value because ports lie within 0 to 65535.
                    byte[] updatedBuffer = ServicePackager.ChangeService(result.Buffer, route.LocalSendAdapterIp, (ushort)receiveEndPoint.Port);
                    await sendClient.SendAsync(updatedBuffer, updatedBuffer.Length, route.TargetEndPoint);
                    
                    Log.Info("UDP Proxy", $"Client request from parsed payload {clientEndPoint} sent to target {route.TargetEndPoint} via {route.LocalSendAdapterIp}:{actualSendPort} (Ephemeral)");
                }
                else
                {
                    Log.Error("UDP Proxy", $"No send client found for key [{route.LocalSendAdapterIp} -> {route.TargetEndPoint}]");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("UDP Proxy", $"Error processing client packet: " + ex.Message);
        }
    }

    /// <summary>
    /// Turns an IPv4-mapped IPv6 address back into plain IPv4, so a sender reported in mapped form
    /// compares equal to an IPv4 address in the payload.
    /// </summary>
    private static IPAddress NormalizeAddress(IPAddress address)
    {
        return address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address;
    }

    /// <summary>
    /// Every matching route gets its own copy of the reply, so one target datagram can reach
    /// several clients.
    /// </summary>
    private async Task ProcessTargetResponseAsync(UdpReceiveResult result, int targetPort, CancellationToken ct)
    {
        try
        {
            // Find all route configurations that match the target endpoint
            List<RouteConfig>? matchingRoutes = null;
            
            // The list is copied under the lock because AddRoute and RemoveRoute change it, while
            // the sends below run outside the lock.
            lock (_lock)
            {
                if (_routesByTarget.TryGetValue(result.RemoteEndPoint, out var strictRoutes))
                {
                    matchingRoutes = new List<RouteConfig>(strictRoutes);
                }
                else
                {
                    // Fallback when the reply's source port differs from the configured target
                    // port: a target configured on port 5000 that replies from port 6000 into the
                    // port 5000 listener misses the exact lookup but matches here by address and
                    // listener port.
                    matchingRoutes = _routes.Values
                        .Where(r => r.TargetEndPoint.Port == targetPort && r.TargetEndPoint.Address.Equals(result.RemoteEndPoint.Address))
                        .ToList();
                }
            }

            if (matchingRoutes != null && matchingRoutes.Count > 0)
            {
                foreach (var route in matchingRoutes)
                {
                    var receiveEndPoint = new IPEndPoint(route.LocalReceiveAdapterIp, route.LocalReceivePort);
                    
                    IPEndPoint? targetClient = null;
                    
                    // First, check if we have a dynamic client endpoint remembered for this receive endpoint
                    if (_lastClientByReceiveEndpoint.TryGetValue(receiveEndPoint, out var dynamicClient))
                    {
                        targetClient = dynamicClient;
                    }
                    // Fallback to static route configuration
                    else if (route.DefaultClientEndPoint != null)
                    {
                        targetClient = route.DefaultClientEndPoint;
                    }

                    if (targetClient != null)
                    {
                        var clientSendKey = new ClientSendKey(route.LocalReceiveAdapterIp);
                        // A missing reply socket, for example one that failed to bind, skips the
                        // route without a log entry.
                        if (_clientSendClients.TryGetValue(clientSendKey, out var clientSendClient))
                        {
                            var actualClientSendPort = ((IPEndPoint)clientSendClient.Client.LocalEndPoint!).Port;

                            // The reply is rewritten with the receive adapter address and port
                            // that the client originally sent to.
                            byte[] updatedBuffer = ServicePackager.ChangeService(result.Buffer, route.LocalReceiveAdapterIp, (ushort)route.LocalReceivePort);
                            
                            // Only socket errors are caught here, so one unreachable client does
                            // not stop delivery to the other routes; any other exception goes to
                            // the outer handler and ends the loop over routes.
                            try
                            {
                                await clientSendClient.SendAsync(updatedBuffer, updatedBuffer.Length, targetClient);
                                Log.Info("UDP Proxy", $"Packet from target {result.RemoteEndPoint} sent to client {targetClient} via adapter {route.LocalReceiveAdapterIp}:{actualClientSendPort} (Ephemeral)");
                                // Raised once per delivered copy, so a reply fanned out to three
                                // routes fires it three times.
                                NotifyStateChanged();
                            }
                            catch (SocketException ex)
                            {
                                Log.Error("UDP Proxy", $"Socket error sending to client {targetClient}: {ex.SocketErrorCode} - {ex.Message}");
                            }
                        }
                    }
                    else
                    {
                        // Reached when neither a learned nor a default client exists for this
                        // route.
                        Log.Warning("UDP Proxy", $"Received packet from target {result.RemoteEndPoint} for route {receiveEndPoint}, but no client configuration found.");
                    }
                }
            }
            else
            {
                Log.Warning("UDP Proxy", $"Received packet from target {result.RemoteEndPoint}, but no matching route found for port {targetPort}.");
            }
        }
        catch (Exception ex)
        {
            Log.Error("UDP Proxy", $"Error processing target response: " + ex.Message);
        }
    }
}
