using Microsoft.Web.Administration;

namespace GraspCRM.Tool.IntallLogic
{
    // 站点在 IIS 中的名称与访问地址
    public class CrmSiteInfo
    {
        public string WebSiteName { get; set; }

        public string WebUrl { get; set; }
    }

    // IIS 站点配置
    public static class IISUtility
    {
        // 在默认站点下创建名为 webSiteName、指向 physicalPath 的虚拟目录（已有的同名虚拟目录被替换）
        public static CrmSiteInfo CreateVirtualDirectory(string webSiteName, string physicalPath)
        {
            using (ServerManager manager = new ServerManager())
            {
                Site site = manager.Sites[0];
                string appPath = "/" + webSiteName;
                Application application = site.Applications[appPath];
                if (application != null)
                {
                    site.Applications.Remove(application);
                }
                site.Applications.Add(appPath, physicalPath);
                manager.CommitChanges();

                Binding binding = site.Bindings[0];
                string host = string.IsNullOrEmpty(binding.Host) ? "localhost" : binding.Host;
                return new CrmSiteInfo
                {
                    WebSiteName = webSiteName,
                    WebUrl = string.Format("{0}://{1}:{2}{3}", binding.Protocol, host, binding.EndPoint.Port, appPath)
                };
            }
        }
    }
}
