using Microsoft.Win32;
using System;
using System.Diagnostics;

namespace GraspCRM.Tool.IntallLogic
{
    // SQL 2008R2 Function Pack（SMO 及其依赖）的检查与安装
    public static class SQL2008R2FuncUtility
    {
        private const string SMORegistryKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\SharedManagementObjects\CurrentVersion";

        public static bool SMOInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(SMORegistryKey))
            {
                return key != null && key.GetValue("Version") != null;
            }
        }

        // 按下载的顺序用 msiexec 安装 Function Pack，有一个安装失败就返回 false
        public static bool InstallFuncPack()
        {
            if (SMOInstalled())
            {
                return true;
            }
            string num = Environment.Is64BitOperatingSystem ? "64" : "86";
            string[] packs =
            {
                "dbserver/SQL2008R2FunctionPack/msxml6_x86.msi",
                string.Format("dbserver/SQL2008R2FunctionPack/x{0}/sqlncli_x{0}.msi", num),
                string.Format("dbserver/SQL2008R2FunctionPack/x{0}/SQLSysClrTypes_x{0}.msi", num),
                string.Format("dbserver/SQL2008R2FunctionPack/x{0}/SharedManagementObjects_x{0}.msi", num)
            };
            foreach (string pack in packs)
            {
                string arguments = string.Format("/i \"{0}\" /quiet /norestart", PackDownloader.LocalFile(pack));
                using (Process process = Process.Start(new ProcessStartInfo("msiexec", arguments) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                    // 3010：安装成功，需要重新启动
                    if (process.ExitCode != 0 && process.ExitCode != 3010)
                    {
                        return false;
                    }
                }
            }
            return true;
        }
    }
}
