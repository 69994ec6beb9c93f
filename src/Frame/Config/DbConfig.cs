using GraspCRM.Frame.Const;
using System;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Text;

namespace GraspCRM.Frame.Config
{
    // 站点的数据库配置，连接字符串加密保存
    public class DbConfig
    {
        // 加密连接字符串的 AES 密钥与向量，站点用同样的值解密
        private static readonly byte[] CipherKey = Encoding.ASCII.GetBytes("CrmSetupConfig16");
        private static readonly byte[] CipherIV = Encoding.ASCII.GetBytes("CrmSetupVector16");

        public SupportDBType CurrDbType { get; set; }

        public string ConStr { get; set; }

        public string DbNullConStr { get; set; }

        // 连接到指定数据库的连接字符串
        public static string GetConnStr(string server, string database, string userName, string password)
        {
            return new SqlConnectionStringBuilder { DataSource = server, InitialCatalog = database, UserID = userName, Password = password }.ConnectionString;
        }

        // 不指定数据库的连接字符串
        public static string GetDbNullConnStr(string server, string userName, string password)
        {
            return new SqlConnectionStringBuilder { DataSource = server, UserID = userName, Password = password }.ConnectionString;
        }

        // AES 加密，结果为 Base64 字符串
        public static string Encrypt(string text)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(CipherKey, CipherIV))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
