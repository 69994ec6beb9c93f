using GraspCRM.Frame.Common;
using GraspCRM.Tool.IntallLogic;
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Windows.Forms;

namespace Install
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            LoadInstallInfo(ConfigurationManager.AppSettings);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            SingleFormFactory<Form_ExecuteInstall>.Instance.Show();
            Application.Run();
        }

        // 安装向导前几页的回答，从 appSettings 读取
        internal static void LoadInstallInfo(NameValueCollection settings)
        {
            InstallInfo.App.Name = settings["AppName"];
            InstallInfo.App.Type = settings["AppType"];
            InstallInfo.App.PackageUrl = settings["PackageUrl"];
            InstallInfo.App.DriveUrl = settings["DriveUrl"];
            InstallInfo.App.NeedLevelUpDog = bool.Parse(settings["NeedLevelUpDog"]);
            InstallInfo.Target.InstallPath = settings["InstallPath"];
            InstallInfo.Target.PhysicalPath = Path.Combine(InstallInfo.Target.InstallPath, "webroot");
            InstallInfo.Target.WebSiteName = settings["WebSiteName"];
            InstallInfo.DbConnection.Server = settings["DbServer"];
            InstallInfo.DbConnection.UserName = settings["DbUser"];
            InstallInfo.DbConnection.pwd = settings["DbPassword"];
            InstallInfo.DbConnection.DatabaseName = settings["DbName"];
            InstallInfo.isUpgrade = bool.Parse(settings["IsUpgrade"]);
        }
    }
}
