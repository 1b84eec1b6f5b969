/*
 * Settings window that loads the configured client exit password into a password box and, on save,
 * checks it and writes it back through CfgHelper.
 */
using SoftwareInspect.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;

namespace SoftwareInspect
{
    public partial class Setting : Window
    {
        public Setting()
        {
            InitializeComponent();

            //显示客户端密码
            pwb_psw.Password = CfgHelper.Password();
        }

        /// <summary>
        /// 保存软件设置
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bn_save_Click(object sender, RoutedEventArgs e)
        {
            // Empty and too-short passwords get separate messages; for example, "abc12" is refused
            // and "abc123" is accepted.
            if (pwb_psw.Password.Length == 0)
            {
                MessageBox.Show("请输入客户端密码！", "系统提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }
            else if (pwb_psw.Password.Length < 6)
            {
                MessageBox.Show("客户端密码长度不可少于6个字符！", "系统提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // The shared config object is updated first and then persisted. The window closes once
            // the user confirms the success box.
            CfgHelper.getConfig().Password = pwb_psw.Password;

            CfgHelper.SaveConfig();

            if (MessageBox.Show("系统设置保存成功！", "系统提示", MessageBoxButton.OK, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
            {
                Close();
            }
        }
    }
}
