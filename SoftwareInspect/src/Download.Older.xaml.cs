/*
 * Prepares a zipped client package. The user enters the server IP, which is validated and saved to
 * the configuration. The bundled client files are then copied into a freshly emptied client
 * folder, a config file with the server IP and port is written, and that folder is zipped to a
 * location the user picks. Empty input, an invalid IP, a missing bundle folder or a failed folder
 * reset ends the handler with a message box.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Web;
using Microsoft.Win32;
using SoftwareInspect.Utils;
using ICSharpCode.SharpZipLib.Zip;
using System.Net.NetworkInformation;

namespace SoftwareInspect
{
    public partial class Download : Window
    {
        private const string _clientFileName = "正版软件检查工具网络版 客户端.zip";
        /// <summary>
        /// Relative path; Path.GetFullPath resolves it against the process's current directory, not
        /// the executable's folder.
        /// </summary>
        private const string _clientLocalPath = @".\SoftwareInspect";
        public Download()
        {
			InitializeComponent();
        }

        private void bn_download_Click(object sender, RoutedEventArgs e)
        {
            if (tb_server.Text.Length == 0)
            {
                MessageBox.Show("请输入服务器IP!", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The trimmed text is stored in the shared config before validation. SaveConfig runs
            // only if the IP passes, so an invalid IP stays in memory but is not saved here.
            CfgHelper.getConfig().IP = tb_server.Text.Trim();
            if (IsCorrectIP(CfgHelper.IP()))
            {
                CfgHelper.SaveConfig();
                string fullPath = Path.GetFullPath(_clientLocalPath);
                if (!Directory.Exists(fullPath))
                {
                    MessageBox.Show("无法找到客户端文件，请检查安装完整性或重新安装软件!", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                string clientPath = CfgHelper.ClientPath();
                try
                {
                    // Deleting recursively and then recreating leaves the client folder empty, so
                    // files from an earlier package do not end up in the new zip.
                    if (Directory.Exists(clientPath))
                    {
                        DirectoryInfo dir = new DirectoryInfo(clientPath);
                        dir.Delete(true);
                    }
                    Directory.CreateDirectory(clientPath);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(string.Format("指定的目录发生异常: {0}", ex.Message));
                    return;
                }
                    
                // Only files directly in the bundle folder are copied, not subfolders, and
                // existing targets are overwritten.
                string[] files = Directory.GetFiles(fullPath);
                foreach (string raw in files)
                {
                    string fileName = Path.GetFileName(raw);
                    string destPath = Path.Combine(clientPath, fileName);

                    File.Copy(raw, destPath, true);
                }

                SaveFileDialog sfd = new SaveFileDialog();
                sfd.RestoreDirectory = true;
                sfd.OverwritePrompt = true;
                sfd.ValidateNames = true;
                sfd.Title = "请选择保存的位置";
                sfd.Filter = "Zip File(*.zip)|*.zip";
                sfd.FileName = _clientFileName;
                // Cancelling the save dialog leaves the copied files in place and writes no config
                // or zip.
                if (sfd.ShowDialog() != true) return;
                string clientConfig = CfgHelper.ClientConfig();
                // Overwrites the client config with two lines: the IP, then the port.
                using (StreamWriter sw = new StreamWriter(clientConfig, false))
                {
                    sw.WriteLine(CfgHelper.IP());
                    sw.WriteLine(CfgHelper.Port());
                }
                FastZip fastZip = new FastZip();
                // Zips the whole client folder with recursion into subfolders and an empty file
                // filter.
                fastZip.CreateZip(sfd.FileName, CfgHelper.ClientPath(), true, "");
                LogHelper.WriteLog(string.Format("下载客户端 IP: {0} Port {1}", CfgHelper.IP(), CfgHelper.Port()));
                MessageBox.Show("下载成功!", "系统提示", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("服务器IP无效!", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private static bool IsCorrectIP(string ip)
        {
            Regex regex = new Regex(@"^((2[0-4]\d|25[0-5]|[01]?\d\d?)\.){3}(2[0-4]\d|25[0-5]|[01]?\d\d?)$");
            return regex.IsMatch(ip);
        }
    }
}
