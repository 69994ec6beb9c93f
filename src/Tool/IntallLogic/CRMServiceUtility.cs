using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;

namespace GraspCRM.Tool.IntallLogic
{
    // 本程序的 Windows 服务（服务名以 CRM 开头）的停止与启动
    public static class CRMServiceUtility
    {
        private const string ServiceNamePrefix = "CRM";

        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

        // 停止本程序的服务，返回停止前正在运行的服务名
        public static void StopCrmServices(out List<string> runningServices)
        {
            runningServices = new List<string>();
            foreach (ServiceController service in CrmServices())
            {
                if (service.Status == ServiceControllerStatus.Running)
                {
                    runningServices.Add(service.ServiceName);
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
                }
            }
        }

        // 启动名单中的服务；名单为 null 时启动本程序的全部服务（服务按名称查找，与安装目录无关）
        public static void StartCrmServices(List<string> serviceNames, string installPath)
        {
            foreach (ServiceController service in CrmServices())
            {
                if ((serviceNames == null || serviceNames.Contains(service.ServiceName))
                    && service.Status == ServiceControllerStatus.Stopped)
                {
                    service.Start();
                }
            }
        }

        private static ServiceController[] CrmServices()
        {
            try
            {
                return ServiceController.GetServices()
                    .Where(s => s.ServiceName.StartsWith(ServiceNamePrefix, StringComparison.OrdinalIgnoreCase)).ToArray();
            }
            catch (NotImplementedException)
            {
                // 没有服务管理器的系统（Mono 下的 Linux）上没有要停止或启动的服务
                return new ServiceController[0];
            }
        }
    }
}
