/*
 * Wraps the BRIRENEX HTTP API for the installer, using one HttpClient whose base address is the
 * configured URL. getAuthTokenAsync must succeed first: it logs in with Basic credentials and
 * keeps the returned token, which both WireGuard calls then send as a Bearer header. No call
 * throws to its caller. Failure comes back as text holding the API's error code and message, the
 * HTTP status plus body, or an exception message.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace BRIRENEX.UsbProxy.Installer
{
    public class BrirenexApi
    {
        /// <summary>
        /// Each call sets Authorization on DefaultRequestHeaders, so the header it sets stays in
        /// force for every later request on this client until the next call replaces it.
        /// </summary>
        private HttpClient _client;

        /// <summary>
        /// Stays null until getAuthTokenAsync succeeds; the WireGuard calls send whatever value is
        /// here.
        /// </summary>
        private string? _authToken;

        public BrirenexApi(string tmsurl)
        {
            var handler = new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual
            };

            _client = new HttpClient(handler);
            // Relative paths such as GetAuthToken resolve against this base, so the base needs a
            // trailing slash, or its last segment is replaced instead of extended.
            // Installer.GetConfigFiles appends the slash before calling.
            _client.BaseAddress = new Uri(tmsurl);
        }

        public async Task<string?> getAuthTokenAsync(string benutzer, string passwort)
        {
            string? errorMessage = null;
            GetAuthTokenResponse? response = null;
            // The Basic value is base64 of the UTF-8 text user:password; user Admin with password
            // x encodes Admin:x.
            var authValue = $"{benutzer}:{passwort}";
            var encodedValue = Convert.ToBase64String(Encoding.UTF8.GetBytes(authValue));
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", encodedValue);
            try
            {
                var httpResponse = await _client.GetAsync("GetAuthToken");
                if (httpResponse.IsSuccessStatusCode)
                {
                    response = await httpResponse.Content.ReadFromJsonAsync<GetAuthTokenResponse>();
                    if (response.Error != null)
                    {
                        errorMessage = $"Fehler => {response.Error.Errorcode}: {response.Error.Errormessage}";
                    }
                    else
                    {
                        // The token is kept only when the body carries no Error object, and the
                        // method then returns null.
                        _authToken = response.Token;
                    }
                }
                else
                {
                    // The status name and the body are joined with no separator, e.g. Unauthorized
                    // followed directly by the body text.
                    errorMessage = httpResponse.StatusCode.ToString() + httpResponse.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
            }
            return errorMessage;
        }

        public async Task<(string? errorMessage, List<WireGuardSubnet>? wireGuardSubnets)> getWireGuardSubnets()
        {
            string? errorMessage = null;
            WireGuardResponse? response = null;
            List<WireGuardSubnet>? wireGuardSubnets = null;
            // Replaces the Basic header from the login with the stored token.
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
            try
            {
                var httpResponse = await _client.GetAsync("WireGuardSubnets");
                if (httpResponse.IsSuccessStatusCode)
                {
                    response = await httpResponse.Content.ReadFromJsonAsync<WireGuardResponse>();
                    // If the body has neither Error nor WireGuard, both tuple items stay null, and
                    // the caller gets neither an error nor data.
                    if (response.Error != null)
                    {
                        errorMessage = $"Fehler => {response.Error.Errorcode}: {response.Error.Errormessage}";
                    }
                    else if (response.WireGuard != null)
                    {
                        wireGuardSubnets = response.WireGuard.Subnets;
                    }
                }
                else
                {
                    errorMessage = httpResponse.StatusCode.ToString() + httpResponse.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
            }
            return (errorMessage, wireGuardSubnets);
        }

        public async Task<(string? errorMessage, List<WireGuardConfig>? wireGuardConfigs)> getWireGuardConfigs(string subnet, int count)
        {
            string? errorMessage = null;
            WireGuardResponse? response = null;
            List<WireGuardConfig>? wireGuardConfigs = null;
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _authToken);
            var parameterBuilder = new StringBuilder();
            parameterBuilder.Append("?Subnet=").Append(Uri.EscapeDataString(subnet));
            parameterBuilder.Append("&Count=").Append(count);
            var url = $"WireGuardConfig{parameterBuilder}";
            try
            {
                var httpResponse = await _client.GetAsync(url);
                if (httpResponse.IsSuccessStatusCode)
                {
                    response = await httpResponse.Content.ReadFromJsonAsync<WireGuardResponse>();
                    if (response.Error != null)
                    {
                        errorMessage = $"Fehler => {response.Error.Errorcode}: {response.Error.Errormessage}";
                    }
                    else if (response.WireGuard != null)
                    {
                        // Installer.GetConfigFiles asks for Count=1 and uses only the first entry
                        // of this list.
                        wireGuardConfigs = response.WireGuard.Config;
                    }
                }
                else
                {
                    errorMessage = httpResponse.StatusCode.ToString() + httpResponse.Content.ReadAsStringAsync().Result;
                }
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
            }
            return (errorMessage, wireGuardConfigs);
        }
    }
}
