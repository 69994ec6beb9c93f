/*
 * Runs the install in two background stages started from this form. On load, downwork fetches the
 * prerequisite MSI packages, an optional driver and the application zip, and reports 0–100 on the
 * download bar. Its completion handler stores the zip path in InstallInfo, installs the
 * prerequisites and the driver on the UI thread, then starts b_work. b_work stops services,
 * extracts the zip into the install path and copies the dogcheck DLLs into the Windows system
 * folders. It then either runs the upgrade SQL script, or creates and restores a new database,
 * writes Setup.config and creates the IIS virtual directory, before restarting services. The
 * stages share state through the static InstallInfo, and Retry picks the stage to rerun by whether
 * the zip file is present.
 */
using GraspCRM.Frame.Common;
using GraspCRM.Frame.Const;
using GraspCRM.Frame.Config;
using GraspCRM.Frame.SqlHandle;
using GraspCRM.Tool.IntallLogic;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Web.Administration;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Security.AccessControl;
using System.Text;
using System.Windows.Forms;

namespace Install
{
    public partial class Form_ExecuteInstall : BaseForm
    {
        public Form_ExecuteInstall()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on the worker thread. Any exception thrown here, including the missing-package and
        /// copy errors, ends the worker and arrives as e.Error in b_work_RunWorkerCompleted, which
        /// enables Retry. The progress values reported here are chosen to match the cases in
        /// b_work_ProgressChanged.
        /// </summary>
        private void b_work_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker thisWork = (BackgroundWorker)sender;

            // PackZipFile is set by downwork_RunWorkerCompleted. On Retry it may point at a file
            // that has since gone, which btn_retry_Click checks before choosing this worker.
            if (!File.Exists(InstallInfo.PackZipFile))
            {
                throw new Exception(string.Format("无法找到“{0}”的程序包。", InstallInfo.App));
            }

            thisWork.ReportProgress(30); // 显示进度

            List<string> servicearr;
            // The names of the stopped services are kept in servicearr, so a fresh install can
            // restart the same set at the end.
            CRMServiceUtility.StopCrmServices(out servicearr);
            CRMToolUtility.StopAllCrmTool();

            thisWork.ReportProgress(40); // 显示进度
            // The entry count is read with a separate ZipFile, which is closed before the stream
            // below reopens the file. It is a float so that index / zipCount divides without
            // truncating.
            ZipFile zf = new ZipFile(InstallInfo.PackZipFile);
            float zipCount = zf.Count;
            zf.Close();

            string dbBakFile = Path.Combine(InstallInfo.Target.InstallPath, "DataBase", "grasp_crm.bak").ToLower();
            string setupConfig = Path.Combine(InstallInfo.Target.InstallPath, "webroot", "setup.config").ToLower();

            string srcDLLPath = Path.Combine(InstallInfo.Target.InstallPath, "webroot", "bin");
            string srcPluginsPath = Path.Combine(InstallInfo.Target.InstallPath, "webroot", "Plugins");
            string srcTempPluginsPath = Path.Combine(srcPluginsPath, "temp");

            var preAppFile = Path.Combine(InstallInfo.Target.InstallPath, "webroot", "PrecompiledApp.config");

            // On upgrade, a line with the current time is written into each of the bin, Plugins
            // and Plugins\temp folders that already exists.
            if (InstallInfo.isUpgrade)
            {
                if (Directory.Exists(srcDLLPath))
                {
                    using (TextWriter writer = new StreamWriter(Path.Combine(srcDLLPath, "installlog.txt")))
                    {
                        writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                        writer.Close();
                    }
                }

                if (Directory.Exists(srcPluginsPath))
                {
                    using (TextWriter writer = new StreamWriter(Path.Combine(srcPluginsPath, "pluginlog.txt")))
                    {
                        writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                        writer.Close();
                    }
                }

                if (Directory.Exists(srcTempPluginsPath))
                {
                    using (TextWriter writer = new StreamWriter(Path.Combine(srcTempPluginsPath, "pluginlog.txt")))
                    {
                        writer.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
                        writer.Close();
                    }
                }
            }

            ZipEntry theEntry;
            string newFileName;
            string newFilePath;
            using (ZipInputStream s = new ZipInputStream(File.Open(InstallInfo.PackZipFile, FileMode.Open)))
            {
                #region 如果是升级则删除源来的文件
                // Old content is removed before extraction: the whole bin folder, only the
                // top-level DLLs of Plugins (subfolders such as temp stay), and
                // PrecompiledApp.config.
                if (InstallInfo.isUpgrade)
                {
                    if (Directory.Exists(srcDLLPath))
                    {
                        //删除源来的文件内容
                        DirectoryInfo dir = new DirectoryInfo(srcDLLPath);
                        // The XOR runs only when the read-only bit is set, so here it always
                        // clears that bit and never turns it on.
                        if ((dir.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            //说明只读属性被启用
                            //去掉只读属性 
                            dir.Attributes = dir.Attributes ^ FileAttributes.ReadOnly;
                        }

                        dir.Delete(true);
                    }

                    if (Directory.Exists(srcPluginsPath))
                    {
                        //删除源来的文件内容
                        DirectoryInfo dir = new DirectoryInfo(srcPluginsPath);
                        if ((dir.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                        {
                            //说明只读属性被启用
                            //去掉只读属性 
                            dir.Attributes = dir.Attributes ^ FileAttributes.ReadOnly;
                        }
                        foreach (FileInfo fi in dir.GetFiles("*.dll"))
                        {
                            if ((fi.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                            {
                                //说明只读属性被启用
                                //去掉只读属性 
                                fi.Attributes = fi.Attributes ^ FileAttributes.ReadOnly;
                            }
                            fi.Delete();
                        }
                    }

                    if (File.Exists(preAppFile))
                    {
                        File.Delete(preAppFile);
                    }
                }
                #endregion

                // index counts every entry, including skipped ones, so it reaches zipCount on the
                // last entry and the copy progress ends at 60.
                float index = 0;
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    index++;
                    if (string.IsNullOrWhiteSpace(theEntry.Name)) { continue; }
                    // Entries whose path would resolve outside the install folder, such as ../x,
                    // are skipped rather than written.
                    if (!IsUnderFolder(InstallInfo.Target.InstallPath, theEntry.Name)) { continue; }

                    newFileName = Path.Combine(InstallInfo.Target.InstallPath, theEntry.Name).Replace('/', Path.DirectorySeparatorChar);
                    // For a root-level entry, Path.GetDirectoryName returns an empty string, so
                    // newFilePath is the install folder itself.
                    newFilePath = Path.Combine(InstallInfo.Target.InstallPath, Path.GetDirectoryName(theEntry.Name));

                    #region 判断目录是否存在，并设置IIS_IUSRS（Web服务器的工作进程）拥有修改权限

                    // The Modify rule for IIS_IUSRS is added only to folders created here. Folders
                    // that already existed keep their current permissions.
                    if (!string.IsNullOrWhiteSpace(newFilePath) && !Directory.Exists(newFilePath))
                    {
                        DirectoryInfo dir = Directory.CreateDirectory(newFilePath);
                        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        {
                            DirectorySecurity directorySecurity = dir.GetAccessControl();
                            directorySecurity.AddAccessRule(new FileSystemAccessRule("IIS_IUSRS", FileSystemRights.Modify, AccessControlType.Allow));
                            dir.SetAccessControl(directorySecurity);
                        }
                    }

                    #endregion

                    // Directory entries stop here, having only created their folder above.
                    if (theEntry.IsFile)
                    {
                        // Maps the entry position onto 40–60. For example, entry 50 of 200 gives
                        // 40 + 20 × 0.25 = 45. The entry name goes in UserState for the label.
                        // Convert.ToInt32 rounds half to even, so entry 1 of 40 (0.5) still
                        // reports 40.
                        thisWork.ReportProgress(40 + Convert.ToInt32(20 * (index / zipCount)), theEntry.Name); // 显示进度

                        // On upgrade, the database backup and setup.config entries are never
                        // extracted, whatever exists on disk. The comparison ignores case.
                        if (InstallInfo.isUpgrade && (string.Equals(newFileName, dbBakFile, StringComparison.OrdinalIgnoreCase) || string.Equals(newFileName, setupConfig, StringComparison.OrdinalIgnoreCase)))
                        {//升级不覆盖存在的数据库及基本配置文件
                            continue;
                        }

                        try
                        {

                            // An existing file is deleted first, after clearing read-only on both
                            // its folder and the file itself, so the new file is created from
                            // scratch rather than partly overwritten.
                            if (File.Exists(newFileName))
                            {
                                DirectoryInfo info = new DirectoryInfo(Path.GetDirectoryName(newFileName));
                                if ((info.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                {
                                    //说明只读属性被启用
                                    info.Attributes = info.Attributes ^ FileAttributes.ReadOnly;
                                }

                                FileAttributes attr = File.GetAttributes(newFileName);
                                if ((attr & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                                {
                                    File.SetAttributes(newFileName, attr ^ FileAttributes.ReadOnly);
                                }
                                File.Delete(newFileName);
                            }
                            using (FileStream streamWriter = new FileStream(newFileName, FileMode.OpenOrCreate))
                            {
                                // ZipInputStream yields only the current entry's data, so CopyTo
                                // stops at the end of this entry.
                                s.CopyTo(streamWriter);
                                streamWriter.Close();
                            }
                        }
                        catch (Exception ex)
                        {
                            // Wraps any copy failure with a prompt to restart the web server and
                            // press Retry. The rethrow ends the worker.
                            throw new Exception(string.Format("{0}\r\n请重新启动Web服务器后点击重试按钮。", ex.Message));
                        }
                    }
                }

                s.Close();
            }

            //dogcheck的DLL
            string dogPath = Path.Combine(InstallInfo.Target.InstallPath, "dogcheck");
            // Each DLL in the dogcheck folder is copied into System32, and on a 64-bit OS also
            // into SysWOW64, overwriting any existing copies.
            if (Directory.Exists(dogPath))
            {
                string winPath = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
                DirectoryInfo dir = new DirectoryInfo(dogPath);
                bool inUse = false;
                foreach (var fi in dir.GetFiles("*.dll"))
                {//目标目录dll占用不拷贝
                    // A single same-named DLL in use in System32 is enough to trigger the service
                    // handling below.
                    if (ProcessUtility.FileInUse(Path.Combine(winPath, "System32", fi.Name)))
                    {
                        inUse = true;
                        break;
                    }
                }

                UWSServiceUtility uwsUtility = null;
                // When a target DLL is in use, iisreset runs if its executable exists. The UWS
                // service is then stopped, but only if CanStopService allows it.
                if (inUse)
                {
                    var iisresetPath = Path.Combine(winPath, "System32", "iisreset.exe");
                    if (File.Exists(iisresetPath))
                    {
                        ProcessUtility.WaitRun("iisreset.exe", "");
                    }

                    uwsUtility = new UWSServiceUtility();
                    // inUse is reused here to mean that the service was stopped by this code, so
                    // StartService at the end runs only after a StopService.
                    inUse = uwsUtility.CanStopService;
                    if (inUse)
                    {
                        uwsUtility.StopService();
                    }
                }

                foreach (var fi in dir.GetFiles("*.dll"))
                {
                    fi.CopyTo(Path.Combine(winPath, "System32", fi.Name), true);
                    if (Environment.Is64BitOperatingSystem)
                    {
                        fi.CopyTo(Path.Combine(winPath, "SysWOW64", fi.Name), true);
                    }
                }

                if (inUse && uwsUtility != null)
                {
                    uwsUtility.StartService();
                }
            }

            // 61 is just above the highest per-file value of 60, so the switch in
            // b_work_ProgressChanged shows the database label instead of a file name.
            thisWork.ReportProgress(61);

            #region 复制到服务器
            if (InstallInfo.isUpgrade)
            {//升级执行更新脚本
                string updateSql = Path.Combine(InstallInfo.Target.InstallPath, "DataBase", "UpdateSQL.sql");
                if (File.Exists(updateSql))
                {
                    try
                    {//执行升级数据库脚本
                        // Runs UpdateSQL.sql through osql against the configured database. Output
                        // that mentions an error, in Chinese or in English in any case, is treated
                        // as a failure.
                        string retStr = ProcessUtility.RunCmd(string.Format("osql -S {0} -U {1} -P {2} -d {3} -i \"{4}\"", InstallInfo.DbConnection.Server, InstallInfo.DbConnection.UserName, InstallInfo.DbConnection.pwd, InstallInfo.DbConnection.DatabaseName, updateSql));
                        if (!string.IsNullOrWhiteSpace(retStr))
                        {
                            if (retStr.Contains("错误") || retStr.ToLower().Contains("error"))
                            {
                                throw new Exception(string.Format("升级数据库{0}发生错误", InstallInfo.DbConnection.DatabaseName));
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure here, including the one thrown just above, only shows a
                        // warning with the script path, so the install continues.
                        InstallMsgBox.Warning(string.Format("升级数据库失败，但您可以执行“{0}”进行手动升级。", updateSql));
                    }
                }
            }
            else
            {
                #region 建库操作
                SMOHelper helper = new SMOHelper(
                    InstallInfo.DbConnection.Server, InstallInfo.DbConnection.UserName,
                    InstallInfo.DbConnection.pwd, false);
                helper.Connect();

                // Finds a free database name by appending 1, 2, … to the original name: if crm and
                // crm1 exist, crm2 is chosen. The suffix is always added to baseDatabaseName, so
                // the name never grows into crm12. The chosen name is written back into
                // InstallInfo and is used by the restore and the connection strings below.
                int nameIndex = 1;
                string baseDatabaseName = InstallInfo.DbConnection.DatabaseName;
                while (helper.CheckDatabaseExists(InstallInfo.DbConnection.DatabaseName))
                {
                    InstallInfo.DbConnection.DatabaseName = baseDatabaseName + nameIndex;
                    nameIndex++;
                }
                #endregion

                #region 临时建库解决环境兼容问题
                // Restore failures are swallowed here, and RestoreDataBase also catches its own
                // errors, so the install goes on even without a restored database.
                try
                {
                    string dbFile = Path.Combine(InstallInfo.Target.InstallPath, "DataBase", "grasp_crm.bak");
                    if (File.Exists(dbFile))
                    {
                        RestoreDataBase(dbFile);
                    }
                }
                catch (Exception)
                {
                }
                #endregion

                #region 数据库配置文件
                Setting newSetting = new Setting();

                newSetting.DBConfigInfo = new DbConfig();
                newSetting.DBConfigInfo.CurrDbType = SupportDBType.MSSQLLocal;
                var conStr = DbConfig.GetConnStr(InstallInfo.DbConnection.Server, InstallInfo.DbConnection.DatabaseName, InstallInfo.DbConnection.UserName, InstallInfo.DbConnection.pwd);
                var dbnullConStr = DbConfig.GetDbNullConnStr(InstallInfo.DbConnection.Server, InstallInfo.DbConnection.UserName, InstallInfo.DbConnection.pwd);
                // Each connection string is encrypted and stored only when it is non-empty.
                if (conStr != string.Empty)
                {
                    newSetting.DBConfigInfo.ConStr = DbConfig.Encrypt(conStr);
                }
                if (dbnullConStr != string.Empty)
                {
                    newSetting.DBConfigInfo.DbNullConStr = DbConfig.Encrypt(dbnullConStr);
                }

                newSetting.ServiceConfigFile = "~/CRMServiceConfig.config";

                #region 软件区域
                string execMessage;
                // For these application types, compared case-insensitively, the SoftwareStyle
                // parameter in the new database is set to the type in upper case.
                if (InstallInfo.App.Type.ToLower() == "ect" || InstallInfo.App.Type.ToLower() == "oa"
                        || InstallInfo.App.Type.ToLower() == "ecte" || InstallInfo.App.Type.ToLower() == "ectm" || InstallInfo.App.Type.ToLower() == "ectsaas"
                        || InstallInfo.App.Type.ToLower() == "ectuniversal")
                {
                    helper.ExecuteSql(InstallInfo.DbConnection.DatabaseName, string.Format("update CRM_SystemParameter set [Value]='{0}' where Parameter='SoftwareStyle'", InstallInfo.App.Type.ToUpper()), out execMessage);
                }
                #endregion

                string tSettingFile = Path.Combine(InstallInfo.Target.PhysicalPath, "Setup.config");

                // Any existing Setup.config under the physical path is replaced: it is deleted,
                // recreated empty, then filled by serializing newSetting.
                if (File.Exists(tSettingFile))
                {
                    File.Delete(tSettingFile);
                }
                File.WriteAllText(tSettingFile, "");
                XmlSerializerHelper<Setting>.SaveSettings(newSetting, tSettingFile);
                #endregion

                thisWork.ReportProgress(80); // 显示进度

                #region 调用API添加站点信息
                if (!InstallInfo.isUpgrade)
                {
                    // The site name and URL returned by CreateVirtualDirectory overwrite the
                    // requested values in InstallInfo.Target.
                    var crmSiteInfo = IISUtility.CreateVirtualDirectory(InstallInfo.Target.WebSiteName, InstallInfo.Target.PhysicalPath);

                    InstallInfo.Target.WebSiteName = crmSiteInfo.WebSiteName;
                    InstallInfo.Target.WebUrl = crmSiteInfo.WebUrl;
                }

                #endregion
            }
            #endregion

            thisWork.ReportProgress(100); // 显示进度

            // A fresh install restarts the services that were stopped at the start. An upgrade
            // passes null instead of that list.
            if (!InstallInfo.isUpgrade)
            {
                CRMServiceUtility.StartCrmServices(servicearr, InstallInfo.Target.InstallPath);
            }
            else
            {
                CRMServiceUtility.StartCrmServices(null, InstallInfo.Target.InstallPath);
            }

            CRMToolUtility.StartTray(Path.Combine(InstallInfo.Target.InstallPath, "UtilityTools", "acecrmtray.exe"));
        }

        /// <summary>
        /// Resolves both paths to full form and checks the prefix. The trailing separator keeps
        /// C:\App from matching C:\AppX\file. For example, base C:\App and entry ../x resolve to
        /// C:\x, so that entry is rejected. An empty base folder means the current directory.
        /// </summary>
        private static bool IsUnderFolder(string baseFolder, string entryName)
        {
            string basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(Path.Combine(basePath, entryName.Replace('/', Path.DirectorySeparatorChar)));
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Doubles single quotes for use inside a T-SQL string literal, so O'Neil becomes O''Neil.
        /// Null passes through unchanged.
        /// </summary>
        private static string EscapeSqlString(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Doubles closing brackets for use inside a bracketed T-SQL name, so a]b becomes a]]b.
        /// Null passes through unchanged.
        /// </summary>
        private static string EscapeSqlName(string value)
        {
            return value == null ? null : value.Replace("]", "]]");
        }

        /// <summary>
        /// Restores the backup as a new database named by InstallInfo.DbConnection.DatabaseName,
        /// connecting through master. It first lists the backup's logical files. It then moves each
        /// one into the DataBase folder under the install path, renamed to the database name plus
        /// the original extension. Errors are logged and shown, not rethrown.
        /// </summary>
        private void RestoreDataBase(string dbFile)
        {
            string restoreString = "";
            try
            {
                string conn = string.Format("data source={0};initial catalog={1};user id={2};password={3}", InstallInfo.DbConnection.Server, "master", InstallInfo.DbConnection.UserName, InstallInfo.DbConnection.pwd);
                // RESTORE FILELISTONLY returns one row per file in the backup, with its
                // LogicalName and PhysicalName.
                SqlDataAdapter sda = new SqlDataAdapter("restore filelistonly from disk='" + EscapeSqlString(dbFile) + "'", conn);
                DataTable dt = new DataTable();
                sda.Fill(dt);
                StringBuilder strsql = new StringBuilder();
                strsql.Append("RESTORE DATABASE [" + EscapeSqlName(InstallInfo.DbConnection.DatabaseName) + "] FROM DISK='" + EscapeSqlString(dbFile) + "' WITH FILE = 1, ");
                if (dt != null && dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        strsql.Append(" MOVE '" + EscapeSqlString(dr["LogicalName"].ToString()) + "' TO '");

                        var physicalName = dr["PhysicalName"].ToString();
                        // For example, PhysicalName D:\data\crm_log.ldf with database crm2 gives
                        // crm_log.ldf and then .ldf, so the file moves to
                        // <install>\DataBase\crm2.ldf. If the name has no dot, the whole file name
                        // is appended instead.
                        var restorefilename = physicalName.Substring(physicalName.LastIndexOf("\\") + 1);
                        if (restorefilename.IndexOf(".") >= 0)
                        {
                            strsql.Append(EscapeSqlString(Path.Combine(InstallInfo.Target.InstallPath, "DataBase", InstallInfo.DbConnection.DatabaseName + restorefilename.Substring(restorefilename.LastIndexOf(".")))) + "',");
                        }
                        else
                        {
                            strsql.Append(EscapeSqlString(Path.Combine(InstallInfo.Target.InstallPath, "DataBase", InstallInfo.DbConnection.DatabaseName + physicalName.Substring(physicalName.LastIndexOf("\\") + 1))) + "',");
                        }
                    }
                    // Drops the comma after the last MOVE clause.
                    strsql.Remove(strsql.Length - 1, 1);
                }

                restoreString = strsql.ToString();

                sda.Dispose();

                SqlConnection sqlConnection = new SqlConnection(conn);
                using (sqlConnection)
                {
                    sqlConnection.Open();
                    SqlCommand myCommand = new SqlCommand(restoreString, sqlConnection);
                    // Allows the restore up to 120 seconds instead of the default 30.
                    myCommand.CommandTimeout = 120;
                    myCommand.ExecuteNonQuery();
                    myCommand.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Appends the exception and the attempted statement to installlog.txt in the
                // application folder, then shows an error. The caller carries on afterwards.
                File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "installlog.txt", ex.ToString());
                File.AppendAllText(AppDomain.CurrentDomain.BaseDirectory + "installlog.txt", restoreString);

                InstallMsgBox.Error("还原数据库异常请检查，如有必要请手动还原。");
            }
        }

        /// <summary>
        /// Runs on the UI thread after b_work ends. On success it shows the single Form_Complete
        /// instance and sets MyCloseReason to FormJump before closing this form. On error it
        /// re-enables Cancel and Retry and shows the message.
        /// </summary>
        private void b_work_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                lb_tip.Text = "安装完成";
                SingleFormFactory<Form_Complete>.Instance.Show();
                MyCloseReason = FormCloseReason.FormJump;
                this.Close();
            }
            else
            {
                lb_tip.Text = "安装出错";
                this.btn_cancel.Enabled = true;
                this.btn_retry.Enabled = true;
                InstallMsgBox.Error(e.Error.Message);
            }
        }

        /// <summary>
        /// Maps fixed progress values to step labels. Values 10 and 20 come from
        /// downwork_RunWorkerCompleted, and 30, 61, 80 and 100 come from b_work_DoWork. Any other
        /// value is a file-copy step from 40 to 60. The value 40 itself carries no UserState, so it
        /// shows the start-of-copy label.
        /// </summary>
        private void b_work_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.progress.Value = e.ProgressPercentage;
            switch (e.ProgressPercentage)
            {
                case 10:
                    lb_tip.Text = "正在安装SQL 2008R2 Function Pack...";
                    break;
                case 20:
                    lb_tip.Text = "正在安装狗驱动程序...";
                    break;
                case 30:
                    lb_tip.Text = "正在停止服务...";
                    break;
                case 61:
                    lb_tip.Text = "正在安装数据库...";
                    break;
                case 80:
                    lb_tip.Text = "正在配置Web服务器...";
                    break;
                case 100:
                    lb_tip.Text = "正在启动服务...";
                    break;
                default:
                    if (e.UserState == null)
                    {
                        lb_tip.Text = "开始复制文件...";
                    }
                    else
                    {
                        lb_tip.Text = string.Format("正在复制，{0}", e.UserState.ToString());
                    }
                    break;
            }
        }

        /// <summary>
        /// Downloads run one after another, each mapped onto its own share of 0–100. The four
        /// prerequisite packages take 0–20, 20–40, 40–60 and 60–70, the driver 70–80, and the
        /// package 80–100. For example, half of the package reports 80 + 20 × ½ = 90. Skipped
        /// downloads leave gaps in the bar.
        /// </summary>
        private void downwork_DoWork(object sender, DoWorkEventArgs e)
        {
            BackgroundWorker work = (BackgroundWorker)sender;
            // Picks the x86 or x64 folder for the architecture-specific packages. msxml6 is always
            // the x86 file.
            string bits = "86";
            if (Environment.Is64BitOperatingSystem)
            {
                bits = "64";
            }
            //下载SQL 2008R2 Function Pack
            string xmlDownUrl = "dbserver/SQL2008R2FunctionPack/msxml6_x86.msi";
            string sqlncliDownUrl = string.Format("dbserver/SQL2008R2FunctionPack/x{0}/sqlncli_x{0}.msi", bits);
            string sqlSysClrTypesDownUrl = string.Format("dbserver/SQL2008R2FunctionPack/x{0}/SQLSysClrTypes_x{0}.msi", bits);
            string sqlSMODownUrl = string.Format("dbserver/SQL2008R2FunctionPack/x{0}/SharedManagementObjects_x{0}.msi", bits);

            // The four prerequisite packages are fetched only when SMOInstalled reports false.
            if (!SQL2008R2FuncUtility.SMOInstalled())
            {
                PackDownloader.DownloadAppPack(xmlDownUrl, (totallen, downlen) =>
                {
                    work.ReportProgress(Convert.ToInt32(downlen * 20 / totallen));
                });

                PackDownloader.DownloadAppPack(sqlncliDownUrl, (totallen, downlen) =>
                {
                    work.ReportProgress(20 + Convert.ToInt32(downlen * 20 / totallen));
                });

                PackDownloader.DownloadAppPack(sqlSysClrTypesDownUrl, (totallen, downlen) =>
                {
                    work.ReportProgress(40 + Convert.ToInt32(downlen * 20 / totallen));
                });

                PackDownloader.DownloadAppPack(sqlSMODownUrl, (totallen, downlen) =>
                {
                    work.ReportProgress(60 + Convert.ToInt32(downlen * 10 / totallen));
                });
            }

            // The driver is fetched on a fresh install, or on upgrade when NeedLevelUpDog is set,
            // and only if DriveUrl is given. Its local path goes into InstallInfo.DriveFile for
            // the completion handler.
            if (!InstallInfo.isUpgrade || InstallInfo.App.NeedLevelUpDog)
            {
                //下载Dog驱动
                if (!string.IsNullOrWhiteSpace(InstallInfo.App.DriveUrl))
                {
                    InstallInfo.DriveFile = PackDownloader.DownloadAppPack(InstallInfo.App.DriveUrl, (totallen, downlen) =>
                    {
                        work.ReportProgress(70 + Convert.ToInt32(downlen * 10 / totallen));
                    }).LocalFile;
                }
            }

            //下载服务以及站点压缩包
            DownloadResult result = PackDownloader.DownloadAppPack(InstallInfo.App.PackageUrl, (totallen, downlen) =>
            {
                work.ReportProgress(80 + Convert.ToInt32(downlen * 20 / totallen));
            });

            // The package's local path becomes the worker result, which
            // downwork_RunWorkerCompleted stores in InstallInfo.PackZipFile.
            e.Result = result.LocalFile;
        }

        private void downwork_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            this.down_progress.Value = e.ProgressPercentage;
            down_tip.Text = string.Format("{0}%", e.ProgressPercentage);
        }

        /// <summary>
        /// Runs on the UI thread, so the prerequisite and driver installers run there before b_work
        /// starts.
        /// </summary>
        private void downwork_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                InstallInfo.PackZipFile = e.Result.ToString();

                // b_work is not running yet. These calls drive its progress bar and label at steps
                // 10 and 20.
                b_work.ReportProgress(10);

                if (!SQL2008R2FuncUtility.InstallFuncPack())
                {
                    // If the prerequisite pack install fails, the whole process exits with code 0.
                    Environment.Exit(0);
                }
                b_work.ReportProgress(20);

                // Uses the same fresh-install-or-NeedLevelUpDog rule as the download, and also
                // needs a downloaded driver file. After the driver runs, two components are
                // registered silently with regsvr32 when they are found in System32.
                if ((!InstallInfo.isUpgrade || InstallInfo.App.NeedLevelUpDog) && !string.IsNullOrWhiteSpace(InstallInfo.DriveFile))
                {
                    //修改驱动程序
                    ProcessUtility.WaitRun(InstallInfo.DriveFile, string.Empty);

                    var umhPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "UMHControl.ocx");
                    if (File.Exists(umhPath))
                    {
                        ProcessUtility.WaitRun("Regsvr32.exe", "/s " + umhPath);
                    }

                    var haspPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "hasp_com_windows.dll");
                    if (File.Exists(haspPath))
                    {
                        ProcessUtility.WaitRun("Regsvr32.exe", "/s " + haspPath);
                    }
                }
                b_work.RunWorkerAsync();
            }
            else
            {
                down_tip.Text = string.Format("{0}%,下载出错", down_progress.Value);
                this.btn_cancel.Enabled = true;
                this.btn_retry.Enabled = true;
                InstallMsgBox.Error(e.Error.Message);
            }
        }

        /// <summary>
        /// Both buttons stay disabled while a worker runs, which also keeps RunWorkerAsync from
        /// being called on a busy worker.
        /// </summary>
        private void Form_ExecuteInstall_Load(object sender, EventArgs e)
        {
            this.btn_cancel.Enabled = false;
            this.btn_retry.Enabled = false;

            this.downwork.RunWorkerAsync();
        }

        private void btn_cancel_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Disables both buttons first so that a second click cannot start a busy worker. With no
        /// package path, or a missing file, the download restarts and its completion starts the
        /// install again. Otherwise only b_work reruns.
        /// </summary>
        private void btn_retry_Click(object sender, EventArgs e)
        {
            this.btn_cancel.Enabled = false;
            this.btn_retry.Enabled = false;

            if (string.IsNullOrWhiteSpace(InstallInfo.PackZipFile))
            {
                this.downwork.RunWorkerAsync();
            }
            else if (!File.Exists(InstallInfo.PackZipFile))
            {
                this.downwork.RunWorkerAsync();
            }
            else
            {
                this.b_work.RunWorkerAsync();
            }
        }


    }
}
