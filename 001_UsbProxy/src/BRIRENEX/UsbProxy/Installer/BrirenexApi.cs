/*
 * Client for an HTTP API below an "api/" base path that first trades Basic credentials for a token
 * and then fetches WireGuard subnets and configs with that token as Bearer. Call getAuthTokenAsync
 * first; without a stored token the later calls send a Bearer header with no token value. All
 * three calls write the Authorization header of the one shared HttpClient, so each request carries
 * whatever header the last call set. Failures come back as a message string instead of an
 * exception, and a null message means success.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;

namespace BRIRENEX.UsbProxy.Installer
{
	public class Error
	{
		public string Errormessage { get; set; }
		public int Errorcode { get; set; }
	}

	public class GetAuthTokenResponse
	{
		public string Token { get; set; }
		public Error Error { get; set; }
	}

	public class WireGuardSubnet
	{
		public string subnet { get; set; }
		public int countFreeConfigs { get; set; }
		public int count { get; set; }
	}

	public class WireGuardInterface
	{
		public string Name { get; set; }
		public string ServerAddress { get; set; }
		public string Subnet { get; set; }
		public int CountFreeConfigs { get; set; }
	}

	public class WireGuardConfig
	{
		public string Name { get; set; }
		public string ServerAddress { get; set; }
		public string Subnet { get; set; }
		public string File { get; set; }
	}

	public class WireGuardResult
	{
		public List<WireGuardSubnet> Subnets { get; set; }
		public List<WireGuardInterface> Interfaces { get; set; }
		public List<WireGuardConfig> Config { get; set; }
	}

	public class WireGuardResponse
	{
		public WireGuardResult WireGuard { get; set; } = new WireGuardResult();
		public Error Error { get; set; }
	}

	/// <summary>
	/// One instance owns one HttpClient and keeps the token from getAuthTokenAsync for the later
	/// requests.
	/// </summary>
	public class BrirenexApi
	{
		HttpClient? _client = null;
		private string? _authToken = null;

		public BrirenexApi(string tmsurl)
		{
			var httpClientHandler = new HttpClientHandler
			{
				ClientCertificateOptions = ClientCertificateOption.Manual
			};
			_client = new HttpClient(httpClientHandler);

			if (!tmsurl.EndsWith("/"))
			{
				tmsurl += "/";
			}
			if (!tmsurl.EndsWith("/api/"))
			{
				tmsurl += "api/";
			}
			try
			{
				_client.BaseAddress = new Uri(tmsurl);
			}
			catch (Exception ex)
			{
				throw;
			}
		}

		public async Task<string?> getAuthTokenAsync(string benutzer, string passwort)
		{
			string? errorMessage = null;
			GetAuthTokenResponse? response = null;
			string authInfo = benutzer + ":" + passwort;
			// Basic credentials are "user:password" in Base64 of its UTF-8 bytes, so umlauts pass
			// unchanged.
			authInfo = Convert.ToBase64String(Encoding.UTF8.GetBytes(authInfo));

			this._client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", authInfo);
			try
			{
				var httpResponse = await this._client.GetAsync("GetAuthToken");
				if (httpResponse.IsSuccessStatusCode)
				{
					response = await httpResponse.Content.ReadFromJsonAsync<GetAuthTokenResponse>();
					if (response.Error != null)
					{
						// Server errors are flattened to "code: message"; the token is then not
						// stored.
						errorMessage = response.Error.Errorcode + ": " + response.Error.Errormessage;
						return errorMessage;
					}
					this._authToken = response.Token;
				}
				else
				{
					errorMessage = httpResponse.StatusCode.ToString();
				}
			}
			catch (Exception ex)
			{
				errorMessage = ex.Message;
			}
			// Stays null when the token was stored, so callers treat null as success.
			return errorMessage;
		}

		public async Task<(String, List<WireGuardSubnet>?)> getWireGuardSubnets()
		{
			string? errorMessage = null;
			WireGuardResponse? response = null;
			List<WireGuardSubnet>? wireGuardSubnets = null;

			this._client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this._authToken);
			try
			{
				var httpResponse = await this._client.GetAsync("WireGuardSubnets");
				if (httpResponse.IsSuccessStatusCode)
				{
					response = await httpResponse.Content.ReadFromJsonAsync<WireGuardResponse>();
					if (response.Error != null)
					{
						errorMessage = response.Error.Errorcode + ": " + response.Error.Errormessage;
						return (errorMessage, wireGuardSubnets);
					}
					// WireGuard is checked because the JSON can set it to null; Subnets itself can
					// still be null, and then the tuple is (null, null).
					if (response.WireGuard != null)
					{
						wireGuardSubnets = response.WireGuard.Subnets;
					}
				}
				else
				{
					errorMessage = httpResponse.StatusCode.ToString() + httpResponse.Content.ReadAsStringAsync().Result;
					return (errorMessage, wireGuardSubnets);
				}
			}
			catch (Exception ex)
			{
				errorMessage = ex.Message;
			}
			return (errorMessage, wireGuardSubnets);
		}

		public async Task<(String, List<WireGuardConfig>?)> getWireGuardConfigs(List<WireGuardSubnet> subnets)
		{
			// An empty list returns at once, so no request is sent.
			if (subnets.Count == 0)
			{
				return ("Kein Subnet angegeben!",null);
			}

			string? errorMessage = null;
			WireGuardResponse? response = null;
			List<WireGuardConfig>? wireGuardConfigs = null;

			this._client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this._authToken);
			foreach (var subnet in subnets)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append($"?Subnet={Uri.EscapeDataString(subnet.subnet)}");
				sb.Append($"&Count={subnet.count}");
				var url = "WireGuardConfig" + sb;

				try
				{
					var httpResponse = await this._client.GetAsync(url);
					if (httpResponse.IsSuccessStatusCode)
					{
						response = await httpResponse.Content.ReadFromJsonAsync<WireGuardResponse>();
						if (response.Error != null)
						{
							errorMessage = response.Error.Errorcode + ": " + response.Error.Errormessage;
							// A failing subnet does not stop the loop; the message is overwritten,
							// so only the last failure is returned, possibly next to configs
							// collected from other subnets.
							continue;
						}
						if (response.WireGuard != null)
						{
							// The list is created on first success, so it stays null when no
							// subnet returned configs.
							wireGuardConfigs ??= new List<WireGuardConfig>();
							wireGuardConfigs.AddRange(response.WireGuard.Config);
						}
					}
					else
					{
						errorMessage = httpResponse.StatusCode.ToString() + httpResponse.Content.ReadAsStringAsync().Result;
						continue;
					}
				}
				catch (Exception ex)
				{
					errorMessage = ex.Message;
				}
			}
			return (errorMessage, wireGuardConfigs);
		}
	}
}
