using GraspCRM.Frame.Common;
using GraspCRM.Frame.Config;
using GraspCRM.Tool.IntallLogic;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Install.Tests
{
    // 经由安装窗体本身，对着 stubs/start.sh 启动的替身运行安装程序的各项工作
    public class InstallTests
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "InstallTests", DateTime.Now.Ticks.ToString());
        private readonly List<string> messageBoxes = new List<string>();

        public InstallTests()
        {
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("IIS_APPHOST_CONFIG", Path.Combine(root, "applicationHost.config"));
            Configure("crm", "t" + DateTime.Now.Ticks);
        }

        // 示例设置（src/App.config），换上本次测试的安装目录和数据库名
        private void Configure(string folder, string dbName)
        {
            NameValueCollection settings = new NameValueCollection(ConfigurationManager.AppSettings);
            settings["InstallPath"] = Path.Combine(root, folder);
            settings["DbName"] = dbName;
            Program.LoadInstallInfo(settings);
            InstallInfo.PackZipFile = InstallInfo.DriveFile = null;
        }

        private string Installed(params string[] parts)
        {
            return Path.Combine(new[] { InstallInfo.Target.InstallPath }.Concat(parts).ToArray());
        }

        // 像 Program.Main 那样显示安装窗体、运行消息循环，直到程序结束（最多一分钟）。每 100 毫秒关闭弹出的
        // 提示框（记下标题），没有提示框时调用 step；到完成界面时点“完成”，返回它显示的站点地址。
        private string RunInstaller(Action<Form_ExecuteInstall> step = null)
        {
            string shownUrl = null;
            Form_ExecuteInstall form = SingleFormFactory<Form_ExecuteInstall>.Instance;
            DateTime deadline = DateTime.Now.AddMinutes(1);
            using (Timer timer = new Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    List<Form> boxes = Application.OpenForms.Cast<Form>().Where(f => !(f is BaseForm)).ToList();
                    boxes.ForEach(box => { messageBoxes.Add(box.Text); box.Close(); });
                    Form_Complete complete = Application.OpenForms.OfType<Form_Complete>().FirstOrDefault();
                    if (complete != null)
                    {
                        shownUrl = complete.Controls["lb_url"].Text;
                        ((Button)complete.Controls["btn_finish"]).PerformClick();
                    }
                    else if (DateTime.Now > deadline)
                    {
                        Application.Exit();
                    }
                    else if (step != null && boxes.Count == 0 && !form.IsDisposed)
                    {
                        step(form);
                    }
                };
                timer.Start();
                form.Show();
                Application.Run();
            }
            Assert.True(DateTime.Now < deadline, "the installer did not end");
            return shownUrl;
        }

        // 出错后“重试”和“取消”可用、提示含 tip 时点 button（只点一次）
        private static Action<Form_ExecuteInstall> OnError(string tipName, string tip, string button, Action before)
        {
            bool clicked = false;
            return form =>
            {
                if (!clicked && form.Controls[tipName].Text.Contains(tip) && form.Controls["btn_retry"].Enabled && form.Controls["btn_cancel"].Enabled)
                {
                    clicked = true;
                    before();
                    ((Button)form.Controls[button]).PerformClick();
                }
            };
        }

        private static string ReadParameter(string parameter)
        {
            DbConnectionInfo db = InstallInfo.DbConnection;
            using (SqlConnection connection = new SqlConnection(DbConfig.GetConnStr(db.Server, db.DatabaseName, db.UserName, db.pwd)))
            using (SqlCommand command = new SqlCommand("select [Value] from CRM_SystemParameter where Parameter=@parameter", connection))
            {
                command.Parameters.AddWithValue("@parameter", parameter);
                connection.Open();
                return (string)command.ExecuteScalar();
            }
        }

        private string SitePath()
        {
            return (string)XDocument.Load(Path.Combine(root, "applicationHost.config")).Descendants("application")
                .Single(a => (string)a.Attribute("path") == "/CRM").Element("virtualDirectory").Attribute("physicalPath");
        }

        [Fact]
        public void Download_BringsThePackageWithProgress()
        {
            long total = 0, done = 0;
            DownloadResult result = PackDownloader.DownloadAppPack(InstallInfo.App.PackageUrl, (totallen, downlen) =>
            {
                total = totallen;
                done = downlen;
            });

            Assert.True(total > 0);
            Assert.Equal(total, done);
            Assert.Equal(total, new FileInfo(result.LocalFile).Length);
        }

        [Fact]
        public void FreshInstall_RunsToTheCompletionScreen()
        {
            DbConnectionInfo db = InstallInfo.DbConnection;
            string dbName = db.DatabaseName;

            Assert.Equal("http://localhost:80/CRM", RunInstaller());

            Assert.Empty(messageBoxes);
            Assert.True(File.Exists(Installed("webroot", "bin", "Crm.Web.dll")));
            Assert.True(File.Exists(Installed("webroot", "Plugins", "Crm.Plugin.Report.dll")));
            Assert.False(File.Exists(Path.Combine(root, "outside.txt")));
            Assert.Equal(dbName, db.DatabaseName);
            Assert.True(File.Exists(Installed("DataBase", dbName + ".mdf")));
            Assert.Equal("ECT", ReadParameter("SoftwareStyle"));
            using (FileStream stream = File.OpenRead(Installed("webroot", "Setup.config")))
            {
                DbConfig config = ((Setting)new XmlSerializer(typeof(Setting)).Deserialize(stream)).DBConfigInfo;
                Assert.Equal(DbConfig.Encrypt(DbConfig.GetConnStr(db.Server, dbName, db.UserName, db.pwd)), config.ConStr);
                Assert.Equal(DbConfig.Encrypt(DbConfig.GetDbNullConnStr(db.Server, db.UserName, db.pwd)), config.DbNullConStr);
            }
            Assert.Equal(Installed("webroot"), SitePath());
        }

        [Fact]
        public void Reinstall_TakesTheNextDatabaseName_AndRepointsTheSite()
        {
            string dbName = InstallInfo.DbConnection.DatabaseName;
            RunInstaller();
            Configure("second", dbName);
            InstallInfo.App.DriveUrl = "";

            RunInstaller();

            Assert.Equal(dbName + "1", InstallInfo.DbConnection.DatabaseName);
            Assert.True(File.Exists(Installed("DataBase", dbName + "1.mdf")));
            Assert.Equal(Installed("webroot"), SitePath());
        }

        [Fact]
        public void Upgrade_KeepsSettingsAndBackup_ReplacesBinaries_AppliesTheUpdateScript()
        {
            RunInstaller();
            File.AppendAllText(Installed("webroot", "Setup.config"), "<!-- kept -->");
            File.AppendAllText(Installed("DataBase", "grasp_crm.bak"), "-- kept");
            File.WriteAllText(Installed("webroot", "bin", "Old.dll"), "");
            File.WriteAllText(Installed("webroot", "Plugins", "Old.Plugin.dll"), "");
            File.WriteAllText(Installed("webroot", "PrecompiledApp.config"), "");
            InstallInfo.isUpgrade = true;
            InstallInfo.PackZipFile = null;

            Assert.NotNull(RunInstaller());

            Assert.Empty(messageBoxes);
            Assert.EndsWith("<!-- kept -->", File.ReadAllText(Installed("webroot", "Setup.config")));
            Assert.EndsWith("-- kept", File.ReadAllText(Installed("DataBase", "grasp_crm.bak")));
            Assert.False(File.Exists(Installed("webroot", "bin", "Old.dll")));
            Assert.True(File.Exists(Installed("webroot", "bin", "Crm.Web.dll")));
            Assert.False(File.Exists(Installed("webroot", "Plugins", "Old.Plugin.dll")));
            Assert.True(File.Exists(Installed("webroot", "Plugins", "pluginlog.txt")));
            Assert.False(File.Exists(Installed("webroot", "PrecompiledApp.config")));
            Assert.Equal("2.0", ReadParameter("Version"));
        }

        [Fact]
        public void FailingUpdateScript_WarnsAndTheUpgradeGoesOn()
        {
            RunInstaller();
            InstallInfo.isUpgrade = true;
            InstallInfo.PackZipFile = null;
            InstallInfo.DbConnection.DatabaseName += "missing";

            Assert.NotNull(RunInstaller());
            Assert.Equal(new[] { "警告" }, messageBoxes);
        }

        [Fact]
        public void DownloadError_ShowsRetryAndCancel_AndRetryGoesOn()
        {
            string packageUrl = InstallInfo.App.PackageUrl;
            InstallInfo.App.PackageUrl = "crm/ect/missing.zip";

            Assert.NotNull(RunInstaller(OnError("down_tip", "下载出错", "btn_retry", () => InstallInfo.App.PackageUrl = packageUrl)));
            Assert.Equal(new[] { "错误" }, messageBoxes);
        }

        [Fact]
        public void InstallError_ShowsRetry_AndRetryRerunsTheInstall()
        {
            string server = InstallInfo.DbConnection.Server;
            InstallInfo.DbConnection.Server = "127.0.0.1,1";
            string packZipFile = null;

            Assert.NotNull(RunInstaller(OnError("lb_tip", "安装出错", "btn_retry", () =>
            {
                packZipFile = InstallInfo.PackZipFile;
                InstallInfo.DbConnection.Server = server;
            })));
            Assert.Equal(packZipFile, InstallInfo.PackZipFile);
        }

        [Fact]
        public void Cancel_EndsTheProgram()
        {
            InstallInfo.App.PackageUrl = "crm/ect/missing.zip";
            bool cancelled = false;

            Assert.Null(RunInstaller(OnError("down_tip", "下载出错", "btn_cancel", () => cancelled = true)));
            Assert.True(cancelled);
        }

        [Fact]
        public void FuncPack_FailsWhenAPackageCannotBeInstalled()
        {
            File.Delete(PackDownloader.LocalFile("dbserver/SQL2008R2FunctionPack/msxml6_x86.msi"));

            Assert.False(SQL2008R2FuncUtility.InstallFuncPack());
        }
    }
}
