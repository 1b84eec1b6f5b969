/*
 * Binds the company-name text box to the config object from CfgHelper and, on OK, saves the config
 * only if the name is not blank. Cancel is refused while the name was empty at startup or is blank
 * now, so this window cannot be dismissed without a name.
 */
using System.Windows;
using SoftwareInspect.Utils;

namespace SoftwareInspect.CompanyRegister
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private bool _init;

        public MainWindow()
        {
            InitializeComponent();
            
            tb_CompanyName.DataContext=CfgHelper.getConfig();
            // Set once here and never updated, so after a first-run start Cancel keeps warning
            // even once a name is typed; only OK closes then.
            _init= string.IsNullOrEmpty(CfgHelper.CompanyName());
        }


        private void btn_Ok_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(CfgHelper.CompanyName()))
            {
                MessageBox.Show("请输入单位名称！", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            CfgHelper.SaveConfig();
            this.Close();
        }

        private void btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (_init || string.IsNullOrWhiteSpace(CfgHelper.CompanyName()))
            {
                MessageBox.Show("请先输入单位名称，然后点击确定按钮", "系统提示", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            this.Close();
        }
    }
}
