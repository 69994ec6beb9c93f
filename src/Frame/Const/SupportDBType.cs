namespace GraspCRM.Frame.Const
{
    // 支持的数据库类型
    public enum SupportDBType
    {
        // 本地 SQL Server
        MSSQLLocal
    }
}
