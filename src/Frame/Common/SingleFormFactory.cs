using System.Windows.Forms;

namespace GraspCRM.Frame.Common
{
    // 每种窗体只保留一个实例，关闭（释放）后再取时重新创建
    public static class SingleFormFactory<T> where T : Form, new()
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null || instance.IsDisposed)
                {
                    instance = new T();
                }
                return instance;
            }
        }
    }
}
