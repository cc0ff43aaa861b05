using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace BRIRENEX.UsbProxy.Installer
{
    /// <summary>
    /// These are the response shapes of the BRIRENEX API; the property names are what the JSON
    /// deserializer matches.
    /// </summary>
    public class Error
    {
        public string Errormessage { get; set; }
        public Int32 Errorcode { get; set; }
    }

    public class GetAuthTokenResponse
    {
        public string? Token { get; set; }
        public Error Error { get; set; }
    }

    public class WireGuardSubnet
    {
        public string Subnet { get; set; }
        /// <summary>
        /// GetConfigFiles only requests configs from subnets where this is above zero.
        /// </summary>
        public Int32 CountFreeConfigs { get; set; }
    }

    public class WireGuardInterface
    {
        public string Name { get; set; }
        public string ServerAddress { get; set; }
        public string Subnet { get; set; }
        public Int32 CountFreeConfigs { get; set; }
    }
    public class WireGuardConfig
    {
        public string Name { get; set; }
        public string ServerAddress { get; set; }
        public string Subnet { get; set; }
        /// <summary>
        /// A config with a null File is skipped, and no file is written for it.
        /// </summary>
        public string? File { get; set; }
    }

    public class WireGuardResult
    {
        public List<WireGuardSubnet>? Subnets { get; set; }
        public List<WireGuardInterface>? Interfaces { get; set; }
        public List<WireGuardConfig>? Config { get; set; }
    }

    public class WireGuardResponse
    {
        public Error Error { get; set; }
        /// <summary>
        /// Defaults to an empty result, so a response without a WireGuard field does not leave this
        /// property null.
        /// </summary>
        public WireGuardResult WireGuard { get; set; } = new WireGuardResult();
    }

}
