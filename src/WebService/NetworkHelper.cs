using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SollaVo.WebService
{
    /// <summary>
    /// The address at which the asset web service answers the devices on the LAN.
    /// </summary>
    static class NetworkHelper
    {
        public const int Port = 8095;
        private const string AssetsPath = "assets";

        /// <summary>
        /// http://(this PC's LAN IPv4 address):(port)/assets, with no trailing slash. The address is
        /// the one of an active interface with a gateway, loopback where there is none.
        /// </summary>
        public static string GetAssetsApiAddress()
        {
            var address = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.GetIPProperties().GatewayAddresses.Any())
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? IPAddress.Loopback;
            return "http://" + address + ":" + Port + "/" + AssetsPath;
        }
    }
}
