/*
 * Builds a map from IPv4 address to MAC address for the machines this host knows about. It parses
 * the output of the system 'arp -a' command, then adds the host's own active interface. Entries go
 * through AddIpMacPair, which keeps the first MAC seen for an IP unless that MAC begins with '00'.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace SoftwareInspect.Utils
{
    public class NetworkHelper
    {
        public static Dictionary<string, string> GetAllMacAddressesAndIppairs()
        {
            Dictionary<String, String> RetMip = new Dictionary<String, String>();

            Process pProcess = new Process();
            pProcess.StartInfo.FileName = "arp";
            pProcess.StartInfo.Arguments = "-a ";
            pProcess.StartInfo.UseShellExecute = false;
            pProcess.StartInfo.RedirectStandardOutput = true;
            pProcess.StartInfo.CreateNoWindow = true;
            pProcess.Start();
            // Output is read to the end before WaitForExit, so the process cannot block on a full
            // output pipe.
            string strOutput = pProcess.StandardOutput.ReadToEnd();
            pProcess.WaitForExit();
            pProcess.Close();

            string pattern = @"(?<ip>([0-9]{1,3}\.?){4})\s*(?<mac>([a-f0-9]{2}-?){6})";

            foreach (Match m in Regex.Matches(strOutput, pattern, RegexOptions.IgnoreCase))
            {
                AddIpMacPair(m.Groups["ip"].Value, m.Groups["mac"].Value, RetMip);
            }

            string localMac, localIP;
            GetLocalActiveIpAndMac(out localMac, out localIP);
            AddIpMacPair(localIP, localMac, RetMip);
            AddIpMacPair("127.0.0.1", localMac, RetMip); //本机处于90%可能处于连接远程服务器的情况

            return RetMip;
        }

        /// <summary>
        /// Picks the first interface that is up, has unicast addresses, has a non-blank MAC not
        /// starting with '00', and has an IPv4 address; the last IPv4 address in its list wins. A
        /// 12-digit MAC is rewritten with hyphens, e.g. 'A1B2C3D4E5F6' becomes 'A1-B2-C3-D4-E5-F6'.
        /// If no interface qualifies, both outputs stay empty.
        /// </summary>
        private static void GetLocalActiveIpAndMac(out string mac, out string ipv4)
        {
            mac = ""; ipv4 = "";

            // 获取网络设备
            NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface interfac in interfaces)
            {
                // 获取设备ip属性集合
                var ipProperties = interfac.GetIPProperties();
                var unicastIPAddressInformationCollection = ipProperties.UnicastAddresses;
                if (unicastIPAddressInformationCollection.Count > 0)
                {
                    // 判断设备状态
                    if (interfac.OperationalStatus == OperationalStatus.Up)
                    {
                        // 获取mac地址
                        mac = interfac.GetPhysicalAddress().ToString();
                        // 获取ip地址
                        foreach (var uip in unicastIPAddressInformationCollection)
                        {
                            // 获取IPv4地址
                            if (uip.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                ipv4 = uip.Address.ToString();
                            }
                        }

                        // A rejected interface resets both values, so a partial result from it is
                        // never returned.
                        if (string.IsNullOrWhiteSpace(mac) || mac.StartsWith("00") || string.IsNullOrWhiteSpace(ipv4))
                        {
                            mac = "";
                            ipv4 = "";
                            continue;
                        }
                        else
                        {
                            if (mac.Length == 12) //地址应该长度为12
                            {
                                mac = string.Format("{0}-{1}-{2}-{3}-{4}-{5}", mac.Substring(0, 2), mac.Substring(2, 2), mac.Substring(4, 2), mac.Substring(6, 2), mac.Substring(8, 2), mac.Substring(10, 2));
                            }
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The first MAC for an IP wins; a later one replaces it only when the stored MAC starts
        /// with '00'.
        /// </summary>
        private static void AddIpMacPair(string ip, string mac, Dictionary<string, string> mip)
        {
            if (!mip.ContainsKey(ip))
            {
                mip.Add(ip, mac);
            }
            else if (mip[ip].StartsWith("00"))
            {
                mip[ip] = mac;
            }
        }
    }
}
