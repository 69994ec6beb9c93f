namespace GraspCRM.Frame.Config
{
    // 站点的配置（Setup.config）
    public class Setting
    {
        public DbConfig DBConfigInfo { get; set; }

        public string ServiceConfigFile { get; set; }
    }
}
