using System.Net;

/// <summary>
/// Ziel und Steuerung der gemeinsamen TCP-Route.
/// </summary>
public record RouteTcpTarget(string TargetHost, CancellationTokenSource RouteCts, IPAddress? AllowedClientIp = null);
