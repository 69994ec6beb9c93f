using System.IO;
using System.Xml.Serialization;

namespace GraspCRM.Frame.Common
{
    // 用 XmlSerializer 保存配置对象
    public static class XmlSerializerHelper<T>
    {
        public static void SaveSettings(T settings, string fileName)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Create))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, settings);
            }
        }
    }
}
