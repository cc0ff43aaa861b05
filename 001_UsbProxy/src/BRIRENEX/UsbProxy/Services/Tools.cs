/*
 * String extension that rejects null, empty and any text without exactly three dots before
 * IPAddress.TryParse, so "1.2.3" fails even though TryParse alone accepts it.
 */
using System.Linq;
using System.Net;

namespace BRIRENEX.UsbProxy.Services;

public static class Tools
{
	public static bool IsIpAddress(this string ipAddress)
	{
		if (ipAddress != null)
		{
			if (string.IsNullOrEmpty(ipAddress))
			{
				return false;
			}

			if (ipAddress.Count(c => c == '.') != 3)
			{
				return false;
			}

			return IPAddress.TryParse(ipAddress, out _);
		}

		return false;
	}
}
