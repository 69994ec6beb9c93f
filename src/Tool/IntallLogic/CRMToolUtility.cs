using System.Diagnostics;
using System.IO;

namespace GraspCRM.Tool.IntallLogic
{
    // 本程序的工具（安装目录 UtilityTools 下的程序，包括托盘程序）
    public static class CRMToolUtility
    {
        // 结束正在运行的工具
        public static void StopAllCrmTool()
        {
            string toolPath = Path.Combine(InstallInfo.Target.InstallPath, "UtilityTools");
            if (!Directory.Exists(toolPath))
            {
                return;
            }
            foreach (string tool in Directory.GetFiles(toolPath, "*.exe"))
            {
                foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(tool)))
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }

        // 启动托盘程序；安装包中没有托盘程序时不启动
        public static void StartTray(string trayFile)
        {
            if (File.Exists(trayFile))
            {
                Process.Start(trayFile);
            }
        }
    }
}
