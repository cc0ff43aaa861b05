using System.Net.Http.Json;
using CtApi;

namespace NcmRest.Controller;

public static class GetDeviceStatus
{
    /// <summary>
    /// Fetches the status JSON from http://&lt;ip&gt;/devicestatus. Any failure, the timeout
    /// included, gives a status whose error holds the message.
    /// </summary>
    public static async Task<CTAPIDeviceStatus> exec(string? ip, int timeoutMs)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromMilliseconds(timeoutMs) };
            return await client.GetFromJsonAsync<CTAPIDeviceStatus>($"http://{ip}/devicestatus")
                   ?? new CTAPIDeviceStatus { error = "Keine Statusdaten erhalten." };
        }
        catch (Exception ex)
        {
            return new CTAPIDeviceStatus { error = ex.Message };
        }
    }
}
