using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace GraspCRM.Frame.Common
{
    // 进程与文件占用相关的方法
    public static class ProcessUtility
    {
        // 文件是否被其他进程占用（不存在的文件不算占用）
        public static bool FileInUse(string fileName)
        {
            if (!File.Exists(fileName))
            {
                return false;
            }
            try
            {
                using (new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }

        // 运行程序并等待它结束；程序无法启动时直接返回
        public static void WaitRun(string fileName, string arguments)
        {
            try
            {
                using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
                {
                    process.WaitForExit();
                }
            }
            catch (Win32Exception)
            {
            }
        }

        // 在命令行中执行命令，返回它输出的内容（包括错误输出）
        public static string RunCmd(string command)
        {
            ProcessStartInfo info = Environment.OSVersion.Platform == PlatformID.Win32NT
                ? new ProcessStartInfo("cmd.exe", "/c " + command)
                : new ProcessStartInfo("/bin/sh", "-c \"" + command.Replace("\"", "\\\"") + "\"");
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                Task<string> error = process.StandardError.ReadToEndAsync();
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output + error.Result;
            }
        }
    }
}
