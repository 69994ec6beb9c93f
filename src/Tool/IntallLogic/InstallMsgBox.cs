using System.Windows.Forms;

namespace GraspCRM.Tool.IntallLogic
{
    // 安装程序的提示框
    public static class InstallMsgBox
    {
        public static void Warning(string text)
        {
            MessageBox.Show(text, "警告", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void Error(string text)
        {
            MessageBox.Show(text, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
