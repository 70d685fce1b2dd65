/*
 * Stand-in for the control system's Crestron.SimplSharp library (a device, so only a plain
 * stand-in): the console prints to standard output, the control-system command answers "version"
 * with one line in the processor's form, and the Ethernet helper reads this machine's MAC address.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Answers "version" like a processor does; any other command is not understood.
        /// </summary>
        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            if ((command ?? string.Empty).Trim() != "version") { reply = string.Empty; return false; }
            reply = "CP4 Cntrl Eng [v2.8000.00020 (Jan 10 2024), #00000000]";
            return true;
        }
    }

    public static class CrestronEthernetHelper
    {
        public enum ETHERNET_PARAMETER_TO_GET { GET_MAC_ADDRESS }

        /// <summary>
        /// The MAC of this machine's first network adapter that is not loopback, as six pairs of
        /// hex digits joined by ':'; empty when there is none.
        /// </summary>
        public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
        {
            NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length == 6);
            if (nic == null) return string.Empty;
            return string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
        }
    }
}
