/*
 * Lets the user change the client password and the server port: the window opens with the stored
 * password filled in, and on save the password must have at least 6 characters and the port must
 * pass CfgHelper.TryParsePort. Both values are then written to the shared config object and saved
 * together. The window closes after the confirmation box is dismissed with OK.
 */
using SoftwareInspect.Utils;
using System.Windows;
using System.Windows.Controls;

namespace SoftwareInspect
{
    public partial class Setting : Window
    {
        public Setting()
        {
            InitializeComponent();
            pwb_psw.Password = CfgHelper.Password();
        }

        private void bn_save_Click(object sender, RoutedEventArgs e)
        {
            string password = pwb_psw.Password;
            string port = tb_port.Text;

            if (password.Length == 0)
            {
                MessageBox.Show("请输入客户端密码！", "系统提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            if (password.Length < 6)
            {
                MessageBox.Show("客户端密码长度不可少于6个字符！", "系统提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            int portValue;
            // The message states the accepted range as 1 to 65535; parsing itself is left to
            // CfgHelper.
            if (!CfgHelper.TryParsePort(port, out portValue))
            {
                MessageBox.Show("服务端监听端口必须为1-65535之间的数字！", "系统提示", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                return;
            }

            // Both fields are assigned before SaveConfig, so a rejected input leaves the stored
            // config untouched.
            CfgHelper.getConfig().Password = password;
            CfgHelper.getConfig().Port = portValue.ToString();
            CfgHelper.SaveConfig();

            if (MessageBox.Show("系统设置保存成功！", "系统提示", MessageBoxButton.OK, MessageBoxImage.Exclamation) == MessageBoxResult.OK)
            {
                this.Close();
            }
        }

    }
}
