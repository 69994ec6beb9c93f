using System;
using System.ServiceProcess;

namespace GraspCRM.Tool.IntallLogic
{
    // UWS Web 服务器的服务：占用狗检测 DLL 时先停止，复制后再启动
    public class UWSServiceUtility
    {
        private static readonly TimeSpan ServiceTimeout = TimeSpan.FromSeconds(30);

        private readonly ServiceController service = new ServiceController("UWS HiPriv Services");

        // 服务已安装、正在运行并且可以停止
        public bool CanStopService
        {
            get
            {
                try
                {
                    return service.Status == ServiceControllerStatus.Running && service.CanStop;
                }
                catch (InvalidOperationException)
                {
                    // 服务没有安装
                    return false;
                }
            }
        }

        public void StopService()
        {
            service.Stop();
            service.WaitForStatus(ServiceControllerStatus.Stopped, ServiceTimeout);
        }

        public void StartService()
        {
            service.Start();
            service.WaitForStatus(ServiceControllerStatus.Running, ServiceTimeout);
        }
    }
}
