/*
 * Keeps three shared lists of terminals (detected, not yet detected, and outside the roster) and
 * shows them in a window that hides instead of closing. InitUnDetectedDeviceInfo seeds a
 * MAC-to-device map from the roster and fills the undetected list. AddCheckDeviceInfo then moves a
 * reported terminal to the detected list when any of its MACs is in the map, or records it once as
 * unexpected. The lists and lookup state are static, so every window instance and every caller
 * shares them, and ClearCheckResult resets them together. Changes are made under one lock and
 * applied on the application's UI thread, and each list change refreshes the count label for the
 * selected tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using SoftwareInspect.Utils;

namespace SoftwareInspect
{
    public partial class Check : Window
    {
        /// <summary>
        /// Bound to the list views; every mutation in this class goes through Dispatcher.Invoke, so
        /// CollectionChanged is raised on the UI thread.
        /// </summary>
        private static readonly ObservableCollection<DeviceInfo> detectedDeviceInfo = new ObservableCollection<DeviceInfo>();
        private static readonly ObservableCollection<DeviceInfo> undetectedDeviceInfo = new ObservableCollection<DeviceInfo>();
        private static readonly ObservableCollection<DeviceInfo> unexpectedDeviceInfo = new ObservableCollection<DeviceInfo>();
        /// <summary>
        /// Roster lookup keyed by MAC string. The same DeviceInfo objects sit in the undetected and
        /// detected lists, which is why a device can be moved between them with Remove by
        /// reference.
        /// </summary>
        private static readonly Dictionary<string, DeviceInfo> macDevice = new Dictionary<string, DeviceInfo>();
        /// <summary>
        /// Canonical ids of terminals already added to the unexpected list, so repeated reports of
        /// the same outside terminal add one row only.
        /// </summary>
        private static HashSet<string> processedUnexpectedDeviceIds = new HashSet<string>(); 
        /// <summary>
        /// Serialises the static mutators against each other; it is held across the
        /// Dispatcher.Invoke calls so each check-then-add stays atomic.
        /// </summary>
        private static readonly object _lock = new object();

        public Check()
        {
            InitializeComponent();
            // Each window binds to the shared static lists rather than owning its own, and
            // subscribes its count refresh to all three.
            this.DetectedDevicesListView.DataContext = detectedDeviceInfo;
            this.UndetectedDevicesListView.DataContext = undetectedDeviceInfo;
            this.UnexpectedDevicesListView.DataContext = unexpectedDeviceInfo;
            detectedDeviceInfo.CollectionChanged += UpdateDataCount;
            undetectedDeviceInfo.CollectionChanged += UpdateDataCount;
            unexpectedDeviceInfo.CollectionChanged += UpdateDataCount;
            // 初始化
            UpdateDataCount(null, null);
            // The window starts hidden; OnClosing also only hides, so the user's close never
            // destroys it.
            Hide();
        }

        public static void ClearCheckResult()
        {
            lock (_lock)
            {
                // The lock keeps AddCheckDeviceInfo from interleaving with the reset; Invoke runs
                // the clears on the UI thread and blocks until they finish.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    detectedDeviceInfo.Clear();
                    undetectedDeviceInfo.Clear();
                    unexpectedDeviceInfo.Clear();
                    macDevice.Clear();
                    processedUnexpectedDeviceIds.Clear();
                }));
            }
        }

        public static void InitUnDetectedDeviceInfo(Dictionary<string, PersonalInfo> macPerson)
        {
            lock (_lock)
            {
                // The map is rebuilt from scratch. Keys come from a dictionary and are already
                // unique, so the ContainsKey guard only keeps Add from throwing. Only the
                // undetected list is replaced below; the detected and unexpected lists and the
                // processed ids are left as they are.
                macDevice.Clear();
                foreach (var entry in macPerson)
                {
                    if (!macDevice.ContainsKey(entry.Key))
                    {
                        macDevice.Add(entry.Key, new DeviceInfo(entry.Value));
                    }
                }

                // Every roster device starts out undetected, each as a fresh DeviceInfo built from
                // its PersonalInfo.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    undetectedDeviceInfo.Clear();
                    foreach (var item in macDevice.Values)
                    {
                        undetectedDeviceInfo.Add(item);
                    }
                }));
            }
        }

        public static void AddCheckDeviceInfo(string mac, string ip)
        {
            lock (_lock)
            {
                // A terminal may report several MACs joined by ';'. For example "AA;BB;" yields
                // ["AA","BB"] with empty pieces dropped, and input made only of separators returns
                // with no change.
                var macList = mac.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).ToList();

                if (!macList.Any()) return;

                // The first MAC in reported order that exists in the roster map decides the match,
                // and later ones are ignored. Lookup uses the dictionary's default case-sensitive
                // comparer, so the case must equal the roster key.
                string matchedMac = macList.FirstOrDefault(singleMac => macDevice.ContainsKey(singleMac));

                if (matchedMac != null)
                {
                    // A detected entry whose Mac equals the matched key blocks a second add, and
                    // in that case the IP is not updated.
                    if (!detectedDeviceInfo.Any(d => d.Mac == matchedMac))
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            // This is the same object held in undetectedDeviceInfo, so Remove
                            // finds it by reference; the new IP is written before the move.
                            var device = macDevice[matchedMac];
                            device.IP = ip;
                            undetectedDeviceInfo.Remove(device);
                            detectedDeviceInfo.Add(device);
                        }));
                    }
                }
                else
                {
                    // Sorting makes the id independent of report order: "bb;AA" and "AA;bb" both
                    // become "AA;bb". The sort ignores case, but the HashSet compares
                    // case-sensitively, so "aa;BB" still counts as a different terminal.
                    macList.Sort(StringComparer.OrdinalIgnoreCase);
                    string canonicalId = string.Join(";", macList);

                    if (!processedUnexpectedDeviceIds.Contains(canonicalId))
                    {
                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            // Id is a 1-based running number: the first unexpected terminal gets 1
                            // and the next gets 2, restarting only after the list is cleared.
                            var device = new DeviceInfo
                            {
                                Mac = canonicalId,
                                IP = ip,
                                Id = unexpectedDeviceInfo.Count + 1
                            };
                            unexpectedDeviceInfo.Add(device);
                        }));
                        // The id is marked after the UI add but inside the same lock, so a
                        // concurrent report for the same id waits and then finds it.
                        processedUnexpectedDeviceIds.Add(canonicalId);
                    }
                }
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Cancelling keeps the window object and its bindings alive; the close only hides it.
            e.Cancel = true;
            this.Hide();
        }
        
        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateDataCount(null, null);
        }

        private void UpdateDataCount(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Collection events fire on whatever thread changed the list, so the method re-enters
            // on the window's dispatcher before touching controls.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(new Action(() => UpdateDataCount(sender, e)));
                return;
            }

            // The label shows the count for the current tab only, chosen by matching the tab
            // header text. A header that matches none of the three leaves the text unchanged, so
            // renaming a tab header requires changing these strings too.
            if (MainTabControl.SelectedItem is TabItem selectedTabItem)
            {
                string header = selectedTabItem.Header.ToString();
                if (header == "已检测终端")
                {
                    DataCountTextBlock.Text = string.Format("共 {0} 条数据", detectedDeviceInfo.Count);
                }
                else if (header == "未检测终端")
                {
                    DataCountTextBlock.Text = string.Format("共 {0} 条数据", undetectedDeviceInfo.Count);
                }
                else if (header == "清单外终端")
                {
                    DataCountTextBlock.Text = string.Format("共 {0} 条数据", unexpectedDeviceInfo.Count);
                }
            }
        }

        private void CopyMacAddresses_Click(object sender, RoutedEventArgs e)
        {
            // Copying works on the unexpected list only. Each Mac there is the canonical
            // ';'-joined id, and the selected rows are placed one per line.
            var selectedDevices = UnexpectedDevicesListView.SelectedItems.Cast<DeviceInfo>();
            if (selectedDevices.Any())
            {
                string macsToCopy = string.Join(Environment.NewLine, selectedDevices.Select(item => item.Mac));
                try
                {
                    // Clipboard access can throw, so the failure is shown in a message box rather
                    // than propagated.
                    Clipboard.SetText(macsToCopy);
                    MessageBox.Show("Mac 地址已成功复制到剪贴板。", "操作成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("复制失败: " + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("请至少选择一项以复制 Mac 地址。", "提示", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void ExportButton_Click(object sender, RoutedEventArgs e)
        {
            // The default name ends in a 14-digit local timestamp, so repeated exports get
            // distinct names unless made within the same second.
            SaveFileDialog sfd = new SaveFileDialog
            {
                Filter = "Excel 97-2003 工作簿 (*.xls)|*.xls",
                Title = "请选择保存位置",
                FileName = string.Format("终端实时检测情况表_{0:yyyyMMddHHmmss}.xls", DateTime.Now),
            };
            if (sfd.ShowDialog() == true)
            {
                try
                {
                    // Passes the live static lists, not snapshots.
                    ExcelHelper.WriteCheckResult(sfd.FileName, detectedDeviceInfo, undetectedDeviceInfo, unexpectedDeviceInfo);
                    MessageBox.Show("文件已成功导出！", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
