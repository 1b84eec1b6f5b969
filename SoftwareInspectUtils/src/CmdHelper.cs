using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.ServiceProcess;

namespace SoftwareInspect.Utils
{
    /// <summary>
    /// 辅助安装、使用windows服务的类
    /// </summary>
    public class CmdHelper
    {
        /// <summary>
        /// Builds the InstallUtil path from the drive root of the system directory plus a fixed
        /// framework folder, e.g. "C:\" + "WINDOWS\...\InstallUtil.exe".
        /// </summary>
        private static string _dotNetPath = Environment.SystemDirectory.Substring(0, 3) 
            + @"WINDOWS\Microsoft.NET\Framework\v4.0.30319\InstallUtil.exe";

        /// <summary>
        /// 安装win服务，如果服务已经安装过了，则只重启服务
        /// </summary>
        /// <param name="servicePath"></param>
        public static void InstallService(string servicePath)
        {
            // Quotes are stripped from the path before it is wrapped in quotes, so it always stays
            // one argument; a null path becomes an empty argument.
            string cmd = string.Format("{0}  \"{1}\"",_dotNetPath, (servicePath ?? "").Replace("\"", ""));
            // Uninstalls first so that installing an already registered service does not fail and
            // the install always starts from scratch.
            UninstallService(servicePath);
            try
            {
                // If InstallUtil is absent nothing is installed, but the start attempt below still
                // runs.
                if (File.Exists(_dotNetPath))
                {
                    string[] cmdstrs = { cmd };
                    // Cmd returns once its shell has exited, so no shell is left to close.
                    Cmd(cmdstrs);
                }
            }
            catch (Exception)
            {
            }
            // Waits for service registration to settle before querying its state.
            Thread.Sleep(1000);
            // The service name is taken to be the executable's file name without extension; an
            // error, such as an unknown service or missing rights, is thrown to the caller.
            using (ServiceController sc = new ServiceController(Path.GetFileNameWithoutExtension(servicePath)))
            {
                // Starts the service only from Stopped or StopPending; a service that is already
                // running is left alone.
                if (sc != null && (sc.Status.Equals(ServiceControllerStatus.Stopped) || sc.Status.Equals(ServiceControllerStatus.StopPending)))
                {
                    sc.Start();
                }
                sc.Refresh();
            }
        }

        /// <summary>
        /// 卸载window服务
        /// </summary>
        /// <param name="servicePath"></param>
        public static void UninstallService(string servicePath)
        {
            // -U makes InstallUtil uninstall; failures, including the service not being installed,
            // are ignored.
            string cmd = string.Format("{0} -U \"{1}\"", _dotNetPath, (servicePath ?? "").Replace("\"", ""));
            try
            {
                if(File.Exists(_dotNetPath))
                {
                    string[] cmdstrs = { cmd };
                    Cmd(cmdstrs);
                }
            }
            catch (Exception)
            {
            }
            // Gives the service manager time to finish removal before a following install.
            Thread.Sleep(500);
        }


        /// <summary>
        /// cmd执行命令的方法
        /// </summary>
        /// <param name="cmd"></param>
        /// <returns></returns>
        public static string Cmd(string[] cmd)
        {
            // Runs the commands through an interactive cmd via stdin, so each array element runs
            // as its own line.
            Process p = new Process();
            p.StartInfo.FileName = "cmd.exe";
            p.StartInfo.UseShellExecute = false;//是否使用OS的shell来启动
            p.StartInfo.RedirectStandardInput = true;//重定向输入
            p.StartInfo.RedirectStandardOutput = true;//重定向输出
            p.StartInfo.RedirectStandardError = true;//重定向输出
            p.StartInfo.CreateNoWindow = true;//不创建新窗口
            p.Start();//启动程序
            p.BeginErrorReadLine();// 在后台读空错误输出，以免子进程写满管道而阻塞
            p.StandardInput.AutoFlush = true;
            for (int i = 0; i < cmd.Length; i++)
            {
                p.StandardInput.WriteLine(cmd[i].ToString());
            }
            // Without "exit", cmd never ends and ReadToEnd below blocks forever.
            p.StandardInput.WriteLine("exit");
            //向cmd窗口写入命令
            string output = p.StandardOutput.ReadToEnd();
            //获取cmd窗口的输出信息
            p.WaitForExit();//等待程序执行完退出进程
            p.Close();
            return output;
        }

        /// <summary>
        /// 关闭指定进程
        /// </summary>
        /// <param name="ProcName"></param>
        /// <returns></returns>
        public static bool CloseProcess(string ProcName)
        {
            // Returns true when any matching process existed, whether or not it actually closed.
            bool result = false;
            Process[] ps = Process.GetProcessesByName(ProcName);
            if (ps != null && ps.Length > 0)
            {
                result = true;
                foreach (Process per in ps)
                {
                    // Asks politely first; processes with no window or that refuse are killed.
                    if (!per.CloseMainWindow())
                    {
                        per.Kill();
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// 运行指定exe
        /// </summary>
        /// <param name="ProcPath"></param>
        public static void StartProcess(string ProcPath)
        {
            Process.Start(ProcPath);
        }

  
     

    }
}
