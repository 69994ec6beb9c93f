using System;
using System.Data.SqlClient;

namespace GraspCRM.Frame.SqlHandle
{
    // 数据库服务器上的操作
    public class SMOHelper
    {
        private readonly SqlConnection connection;

        public SMOHelper(string server, string userName, string password, bool integratedSecurity)
        {
            SqlConnectionStringBuilder builder = new SqlConnectionStringBuilder { DataSource = server, IntegratedSecurity = integratedSecurity };
            if (!integratedSecurity)
            {
                builder.UserID = userName;
                builder.Password = password;
            }
            connection = new SqlConnection(builder.ConnectionString);
        }

        // 连接服务器，连接不上时抛出异常
        public void Connect()
        {
            connection.Open();
        }

        public bool CheckDatabaseExists(string databaseName)
        {
            using (SqlCommand command = new SqlCommand("select count(*) from sys.databases where name=@name", connection))
            {
                command.Parameters.AddWithValue("@name", databaseName);
                return Convert.ToInt32(command.ExecuteScalar()) > 0;
            }
        }

        // 在指定数据库中执行语句，失败时返回 false 并给出错误信息
        public bool ExecuteSql(string databaseName, string sql, out string message)
        {
            message = string.Empty;
            try
            {
                connection.ChangeDatabase(databaseName);
                using (SqlCommand command = new SqlCommand(sql, connection))
                {
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (SqlException ex)
            {
                message = ex.Message;
                return false;
            }
        }
    }
}
