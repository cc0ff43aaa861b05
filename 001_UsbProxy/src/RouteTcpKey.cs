using System.Net;

/// <summary>
/// Gemeinsamer Schlüssel für alle Pipelines dieselbe TCP-Route
/// </summary>
public record RouteTcpKey(IPAddress LocalAdapterIp, int LocalPort);
