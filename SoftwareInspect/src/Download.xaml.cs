/*
 * Packages the inspection client for download. The server host entered by the user is validated,
 * and that host plus the inspect port go into the saved configuration. The bundled client files
 * are copied into a freshly recreated client folder. The user then picks a zip location, the host
 * and port are written to the client config file, and the client folder is zipped there. Host
 * validation accepts a four-part dotted IPv4 address, an IPv6 address with or without brackets, or
 * a DNS name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using Microsoft.Win32;
using System.Net;
using System.Net.Sockets;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using SoftwareInspect.Utils;

namespace SoftwareInspect
{
    /// <summary>
    /// Download.xaml 的交互逻辑
    /// </summary>
    public partial class Download : Window
    {
        /// <summary>
        /// This is the default file name offered in the save dialog.
        /// </summary>
        private const string _clientFileName = "正版软件检查工具网络版 客户端.zip";
        /// <summary>
        /// This relative path is resolved against the current working directory by
        /// `Path.GetFullPath` below.
        /// </summary>
        private const string _clientLocalPath = ".\\SoftwareInspect";
        public Download()
        {
            InitializeComponent();
        }

        private void bn_download_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input gets past this length check but fails validation after `Trim`.
            if (tb_server.Text.Length == 0)
            {
                MessageBox.Show("请输入服务器IP!", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string input = tb_server.Text.Trim();
            // The config is given the trimmed input before validation. `SaveConfig` runs only once
            // validation has passed.
            CfgHelper.getConfig().IP = input;
            if (!IsCorrectIP(input))
            {
                MessageBox.Show("服务器IP无效!", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            int port = CfgHelper.InspectPort();
            CfgHelper.getConfig().Port = port.ToString();
            CfgHelper.SaveConfig();

            string clientSource = Path.GetFullPath(_clientLocalPath);
            if (!Directory.Exists(clientSource))
            {
                MessageBox.Show("无法找到客户端文件，请检查安装完整性或重新安装软件!", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string clientPath = CfgHelper.ClientPath();
            try
            {
                // The target folder is deleted recursively and recreated, so files from an earlier
                // package cannot end up in the new zip.
                if (Directory.Exists(clientPath))
                {
                    System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(clientPath);
                    di.Delete(true);
                }
                Directory.CreateDirectory(clientPath);
            }
            catch (Exception exp)
            {
                MessageBox.Show(string.Format("指定的目录发生异常: {0}", exp.Message));
                return;
            }
            // 拷贝客户端文件
            string[] files = Directory.GetFiles(clientSource);
            foreach (string file in files)
            {
                string shortName = Path.GetFileName(file);
                string fileName = Path.Combine(clientPath, shortName);
                File.Copy(file, fileName, true);
            }

            SaveFileDialog dialog = new SaveFileDialog();
            dialog.RestoreDirectory = true;
            dialog.OverwritePrompt = true;
            dialog.ValidateNames = true;
            dialog.Title = "请选择保存的位置";
            dialog.Filter = "Zip File(*.zip)|*.zip";
            dialog.FileName = _clientFileName;

            // If the dialog is cancelled, the copied files stay in the client folder, but no
            // config is written and no zip is created.
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            string configPath = CfgHelper.ClientConfig();
            using (StreamWriter sw = new StreamWriter(configPath, false))
            {
                // The config file holds two lines: the host from `CfgHelper.IP()` and then the
                // port.
                sw.WriteLine(CfgHelper.IP());
                sw.WriteLine(port);
            }
            FastZip fastzip = new FastZip();
            // The arguments mean: recurse through subfolders, and an empty file filter, so
            // everything under the client folder is archived.
            fastzip.CreateZip(dialog.FileName, CfgHelper.ClientPath(), true, "");

            LogHelper.WriteLog(string.Format("下载客户端 IP: {0} Port {1}", CfgHelper.IP(), port));
            MessageBox.Show("下载成功!", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        private static bool IsCorrectIP(string ip)
        {
            return TryNormalizeHost(ip, out _);
        }

        private static bool TryNormalizeHost(string host, out string normalizedHost)
        {
            normalizedHost = string.Empty;
            string trimmedHost = (host ?? string.Empty).Trim();
            if (trimmedHost.Length == 0)
            {
                return false;
            }

            // Either bracket alone enters this branch, so the unbalanced forms "[x" and "x]" are
            // rejected by the check below.
            bool isBracketedIPv6 = trimmedHost.StartsWith("[") || trimmedHost.EndsWith("]");
            if (isBracketedIPv6)
            {
                if (!trimmedHost.StartsWith("[") || !trimmedHost.EndsWith("]") || trimmedHost.Length <= 2)
                {
                    return false;
                }
                trimmedHost = trimmedHost.Substring(1, trimmedHost.Length - 2);
            }

            // Strings made only of digits and dots are decided here and never reach
            // `IPAddress.TryParse`, which would also accept shorthand such as "10.1".
            if (LooksLikeIPv4(trimmedHost))
            {
                if (!isBracketedIPv6 && IsStrictIPv4(trimmedHost))
                {
                    normalizedHost = trimmedHost;
                    return true;
                }
                return false;
            }

            // An address that parses but is not IPv6 is rejected; for example "123" parses as
            // IPv4. It is not retried as a DNS name.
            if (IPAddress.TryParse(trimmedHost, out IPAddress address))
            {
                if (address.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    normalizedHost = isBracketedIPv6 ? host.Trim() : trimmedHost;
                    return true;
                }
                return false;
            }

            // Brackets are valid only around IPv6, so a bracketed string is never accepted as a
            // DNS name.
            if (!isBracketedIPv6 && Uri.CheckHostName(trimmedHost) == UriHostNameType.Dns)
            {
                normalizedHost = trimmedHost;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Requires at least one dot and nothing but digits and dots. For example, "1.2.3"
        /// qualifies here and then fails `IsStrictIPv4`.
        /// </summary>
        private static bool LooksLikeIPv4(string value)
        {
            if (value.IndexOf('.') < 0)
            {
                return false;
            }

            for (int i = 0; i < value.Length; i++)
            {
                if (!char.IsDigit(value[i]) && value[i] != '.')
                {
                    return false;
                }
            }

            return true;
        }

        private static bool IsStrictIPv4(string value)
        {
            string[] octets = value.Split('.');
            if (octets.Length != 4)
            {
                return false;
            }

            for (int i = 0; i < octets.Length; i++)
            {
                int octet;
                if (octets[i].Length == 0 || !int.TryParse(octets[i], out octet) || octet < 0 || octet > 255)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
