/*
 * Data object for the state of one WireGuard tunnel: install and run flags, handshake time, rx/tx
 * counters, interface and peer settings, and an error text in fehler.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Security.Principal;

namespace BRIRENEX.UsbProxy.Services
{
	public class WireGuardStatus
	{
		public bool installed { get; set; }
		public bool running { get; set; }
		public long handshake { get; set; }
		public long rx { get; set; }
		public long tx { get; set; }
		public string? address { get; set; }
		public string? endpoint { get; set; }
		public string? allowedIPs { get; set; }
		public string? interfacePublicKey { get; set; }
		public int? listenPort { get; set; }
		public string? publicKey { get; set; }
		/// <summary>
		/// A bool, so it only tells whether a preshared key exists and never holds the key itself.
		/// </summary>
		public bool presharedKey { get; set; }
		public int? keepalive { get; set; }
		public int? mtu { get; set; }
		public string? fehler { get; set; }
	}
}
