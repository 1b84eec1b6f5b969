/*
 * Provides property-change notification for settings objects. It also holds the application's
 * network, database and inspection settings, plus the shared date and folder helpers used by the
 * logging and Excel code. Property setters store the value and then raise PropertyChanged with a
 * name taken from a lambda, so a renamed property stays in step with its notification.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Runtime.Serialization;
using SoftwareInspect.Utils;

namespace SoftwareInspect.Utils
{
    [DataContract]
    public class NotificationObject : INotifyPropertyChanged
    {
        protected void RaisePropertyChanged<T>(Expression<System.Func<T>> action)
        {
            var propertyName = GetPropertyName(action);
            RaisePropertyChanged(propertyName);
        }
        /// <summary>
        /// The lambda body must be a plain member access such as () =&gt; IP; any other expression
        /// fails the cast with InvalidCastException.
        /// </summary>
        private static string GetPropertyName<T>(Expression<System.Func<T>> action)
        {
            var expression = (MemberExpression)action.Body;
            var propertyName = expression.Member.Name;
            return propertyName;
        }
        private void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    public class SoftwareInspectConfig : NotificationObject
    {
        public SoftwareInspectConfig()
        {
            ClientPath = "SoftwareInspect";
            ClientConfig = "NetworkSetting.cfg";
            Port = "8007";
            DbPath = @"Data\SoftwareInspect.db";
        }

        public string Password
        {
            get { return _password; }
            set { _password = value; RaisePropertyChanged(() => Password); }
        }

        public string IP
        {
            get { return _ip; }
            set { _ip = value; RaisePropertyChanged(() => IP); }
        }

        public string CheckDate
        {
            get { return _checkDate; }
            // A parseable value is stored in FormatDate's form; anything else, including text that
            // is not a date, is stored unchanged.
            set {
                DateTime t = DateTime.Today;
                if (DateTime.TryParse(value, out t))
                    _checkDate = FormatDate(t);
                else
                    _checkDate = value;
                RaisePropertyChanged(() => CheckDate);
            }
        }

        public string CompanyName
        {
            get { return _companyName; }
            set { _companyName = value; RaisePropertyChanged(() => CompanyName); }
        }

        public string ClientPath { get; set; }

        public string ClientConfig { get; set; }

        public string Port { get; set; }

        public string DbPath { get; set; }

        internal static string GetBaseDir()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SoftwareInspect");
        }

        internal static string Today()
        {
            return FormatDate(System.DateTime.Today);
        }

        /// <summary>
        /// Joins year, month and day with 年, 月 and 日 and no zero padding, so month and day can be
        /// one or two digits; log file names and sheet dates use this form.
        /// </summary>
        public static string FormatDate(System.DateTime dt)
        {
            string ret = dt.Year.ToString() + "年";
            ret += dt.Month.ToString() + "月";
            ret += dt.Day.ToString() + "日";
            return ret;
        }
        private string _password = "888888";
        private string _ip = "";
        /// <summary>
        /// The check date defaults to the day the object is created.
        /// </summary>
        private string _checkDate = Today();
        private string _companyName = "";
    }
}
// namespace SoftwareInspect.Utils
