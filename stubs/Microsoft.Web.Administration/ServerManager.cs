// 替身（stand-in）：本机没有 IIS，也没有 Microsoft.Web.Administration。
// 这里只实现 IISUtility 调用的成员。站点保存在一个仿 applicationHost.config 的 XML 文件里，
// 路径取环境变量 IIS_APPHOST_CONFIG，未设置时为程序目录下的 applicationHost.config；
// 文件不存在时从一个带 http 绑定（*:80:）的默认站点开始。
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public sealed class ServerManager : IDisposable
    {
        private readonly string configFile;
        private readonly XDocument config;

        public ServerManager()
        {
            configFile = Environment.GetEnvironmentVariable("IIS_APPHOST_CONFIG")
                ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "applicationHost.config");
            config = File.Exists(configFile) ? XDocument.Load(configFile) : new XDocument(
                new XElement("configuration", new XElement("system.applicationHost", new XElement("sites",
                    new XElement("site", new XAttribute("name", "Default Web Site"), new XAttribute("id", 1),
                        NewApplication("/", @"%SystemDrive%\inetpub\wwwroot"),
                        new XElement("bindings", new XElement("binding",
                            new XAttribute("protocol", "http"), new XAttribute("bindingInformation", "*:80:"))))))));
            Sites = new SiteCollection(config.Root.Element("system.applicationHost").Element("sites"));
        }

        public SiteCollection Sites { get; private set; }

        public void CommitChanges()
        {
            config.Save(configFile);
        }

        public void Dispose()
        {
        }

        internal static XElement NewApplication(string path, string physicalPath)
        {
            return new XElement("application", new XAttribute("path", path),
                new XElement("virtualDirectory", new XAttribute("path", "/"), new XAttribute("physicalPath", physicalPath)));
        }
    }

    public sealed class SiteCollection
    {
        private readonly XElement sites;

        internal SiteCollection(XElement sites)
        {
            this.sites = sites;
        }

        public Site this[int index]
        {
            get { return new Site(sites.Elements("site").ElementAt(index)); }
        }
    }

    public sealed class Site
    {
        internal Site(XElement site)
        {
            Applications = new ApplicationCollection(site);
            Bindings = new BindingCollection(site.Element("bindings"));
        }

        public ApplicationCollection Applications { get; private set; }

        public BindingCollection Bindings { get; private set; }
    }

    public sealed class ApplicationCollection
    {
        private readonly XElement site;

        internal ApplicationCollection(XElement site)
        {
            this.site = site;
        }

        public Application this[string path]
        {
            get
            {
                XElement application = site.Elements("application").FirstOrDefault(a => (string)a.Attribute("path") == path);
                return application == null ? null : new Application(application);
            }
        }

        public Application Add(string path, string physicalPath)
        {
            XElement application = ServerManager.NewApplication(path, physicalPath);
            site.Elements("application").Last().AddAfterSelf(application);
            return new Application(application);
        }

        public void Remove(Application application)
        {
            application.Element.Remove();
        }
    }

    public sealed class Application
    {
        internal Application(XElement application)
        {
            Element = application;
        }

        internal XElement Element { get; private set; }
    }

    public sealed class BindingCollection
    {
        private readonly XElement bindings;

        internal BindingCollection(XElement bindings)
        {
            this.bindings = bindings;
        }

        public Binding this[int index]
        {
            get { return new Binding(bindings.Elements("binding").ElementAt(index)); }
        }
    }

    public sealed class Binding
    {
        internal Binding(XElement binding)
        {
            // bindingInformation 的格式为 “IP:端口:主机名”
            string[] parts = ((string)binding.Attribute("bindingInformation")).Split(':');
            Protocol = (string)binding.Attribute("protocol");
            Host = parts[2];
            EndPoint = new IPEndPoint(parts[0] == "*" ? IPAddress.Any : IPAddress.Parse(parts[0]), int.Parse(parts[1]));
        }

        public string Protocol { get; private set; }

        public string Host { get; private set; }

        public IPEndPoint EndPoint { get; private set; }
    }
}
