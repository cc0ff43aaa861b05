/*
 * Static hub that relays adapter and terminal events to subscribers and keeps a registry of
 * adapters that could not be used. Every On* method raises OnChange first and then its specific
 * event, so an OnChange subscriber hears about every kind of change. Events with no subscribers
 * are skipped through the null-conditional invoke. The registry is a concurrent dictionary keyed
 * by adapter name and can be changed from several threads.
 */
using System.Collections.Concurrent;

namespace BRIRENEX.UsbProxy.Services;

public class NotFoundAdapterInfo
{
	public string? AdapterName { get; set; }
	public string? IpAddress { get; set; }
	public string? BroadcastingIpAddress { get; set; }
	public string? Description { get; set; }
	public string? LastFailureReason { get; set; }
	public DateTime Timestamp { get; set; }
}

public static class NcmState
{
	public static event Action? OnChange;
	public static event Action<string>? OnConnected;
	public static event Action<string, string>? OnAdd;
	public static event Action<string, string>? OnRemove;
	public static event Action<(string?, System.Net.IPAddress?, System.Net.IPAddress?, string?)?>? OnDisconnected;
	public static event Action<(string, string?, System.Net.IPAddress?)>? OnAdapterAdd;
	public static event Action<string>? OnAdapterRemove;

	private static readonly ConcurrentDictionary<string, NotFoundAdapterInfo> _notFoundAdapters = new();

	public static void AddNotFoundAdapter(string? adapterName, string? ipAddress, string? broadcastingIpAddress, string? description, string? reason)
	{
		// Keyed by name, so reporting the same adapter again replaces its entry and keeps only the
		// newest reason and UTC timestamp.
		_notFoundAdapters[adapterName] = new NotFoundAdapterInfo
		{
			AdapterName = adapterName,
			IpAddress = ipAddress,
			BroadcastingIpAddress = broadcastingIpAddress,
			Description = description,
			LastFailureReason = reason,
			Timestamp = DateTime.UtcNow
		};
	}

	public static void RemoveNotFoundAdapter(string? adapterName)
	{
		_notFoundAdapters.TryRemove(adapterName, out _);
	}

	public static void ClearNotFoundAdapters()
	{
		_notFoundAdapters.Clear();
	}

	public static IEnumerable<NotFoundAdapterInfo> GetNotFoundAdapters()
	{
		// ToList returns a copy, so later adds or removes do not change a list a caller already
		// holds.
		return _notFoundAdapters.Values.ToList();
	}

	/// <summary>
	/// Raises the same events as OnKtConnected, so subscribers cannot tell a found device from a
	/// connected one.
	/// </summary>
	public static void OnKtFound(string? deviceName)
	{
		OnChange?.Invoke();
		OnConnected?.Invoke(deviceName);
	}

	public static void OnKtConnected(string? deviceName)
	{
		OnChange?.Invoke();
		OnConnected?.Invoke(deviceName);
	}

	/// <summary>
	/// The terminal tuple is optional; subscribers may receive null.
	/// </summary>
	public static void OnKtDisconnected((string? devIp, System.Net.IPAddress? ktIp, System.Net.IPAddress? hostIp, string? mac)? terminal = null)
	{
		OnChange?.Invoke();
		OnDisconnected?.Invoke(terminal);
	}

	public static void OnKtAdd(string deviceName, string adapterip)
	{
		OnChange?.Invoke();
		OnAdd?.Invoke(deviceName, adapterip);
	}

	public static void OnKtRemove(string? deviceName = null, string? adapterip=null)
	{
		OnChange?.Invoke();
		OnRemove?.Invoke(deviceName, adapterip);
	}

	public static void OnNetworkAdapterAdd((string adapter, string? adapterDescription, System.Net.IPAddress ip) networkAdapter)
	{
		OnChange?.Invoke();
		OnAdapterAdd?.Invoke(networkAdapter);
	}

	public static void OnNetworkAdapterRemove(string adapter)
	{
		OnChange?.Invoke();
		OnAdapterRemove?.Invoke(adapter);
	}
}
