namespace GraspCRM.Tool.IntallLogic
{
    // 安装向导各页得到的安装信息
    public static class InstallInfo
    {
        public static string PackZipFile { get; set; }

        public static string DriveFile { get; set; }

        public static bool isUpgrade { get; set; }

        public static AppInfo App { get; } = new AppInfo();

        public static TargetInfo Target { get; } = new TargetInfo();

        public static DbConnectionInfo DbConnection { get; } = new DbConnectionInfo();
    }

    // 要安装的应用程序
    public class AppInfo
    {
        public string Name { get; set; }

        public string Type { get; set; }

        public string PackageUrl { get; set; }

        public string DriveUrl { get; set; }

        public bool NeedLevelUpDog { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    // 安装位置与站点
    public class TargetInfo
    {
        public string InstallPath { get; set; }

        // 站点目录（安装目录下的 webroot）
        public string PhysicalPath { get; set; }

        public string WebSiteName { get; set; }

        public string WebUrl { get; set; }
    }

    // 数据库连接信息
    public class DbConnectionInfo
    {
        public string Server { get; set; }

        public string UserName { get; set; }

        public string pwd { get; set; }

        public string DatabaseName { get; set; }
    }
}
