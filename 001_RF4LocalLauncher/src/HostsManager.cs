/*
 * Turns a server address typed by the user into a dotted IPv4 string. A literal IPv4 address is
 * used as it is. Any other text is looked up through DNS, and the first IPv4 answer is taken. When
 * no address can be found, the out parameter detail holds the reason.
 */
using System;
using System.Net;
using System.Net.Sockets;

namespace RF4LocalLauncher
{
    /// <summary>Разрешение адреса сервера в IPv4.</summary>
    public static class HostsManager
    {
        public static bool IsValidIPv4(string text, out string ip)
        {
            ip = string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();
            IPAddress addr;
            // IPAddress.TryParse also accepts short forms such as "127.1" or a bare integer.
            // Requiring exactly four dot-separated parts rejects those, and the family check
            // rejects IPv6.
            if (trimmed.Split('.').Length != 4 || !IPAddress.TryParse(trimmed, out addr) || addr.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            // ip gets the parser's own text form, so surrounding spaces are gone.
            ip = addr.ToString();
            return true;
        }

        public static bool ResolveHostToIPv4(string hostOrIp, out string ip, out string detail)
        {
            detail = string.Empty;
            if (IsValidIPv4(hostOrIp, out ip))
            {
                return true;
            }

            // Only reached when the text is not a valid IPv4 address; blank input gets a message
            // and no DNS call.
            if (string.IsNullOrWhiteSpace(hostOrIp))
            {
                detail = "адрес сервера не задан";
                return false;
            }

            try
            {
                IPAddress[] addrs = Dns.GetHostAddresses(hostOrIp.Trim());
                // IPv6 answers are skipped, and the first IPv4 address in DNS order is returned.
                for (int i = 0; i < addrs.Length; i++)
                {
                    if (addrs[i].AddressFamily == AddressFamily.InterNetwork)
                    {
                        ip = addrs[i].ToString();
                        return true;
                    }
                }

                detail = "нет IPv4-адреса для " + hostOrIp.Trim();
            }
            catch (Exception ex)
            {
                // DNS errors such as an unknown host become the detail text; ip stays empty, as
                // set by IsValidIPv4.
                detail = ex.Message;
            }

            return false;
        }
    }
}
