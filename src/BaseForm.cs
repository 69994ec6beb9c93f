using GraspCRM.Frame.Const;
using System.Windows.Forms;

namespace Install
{
    // 安装程序窗体的基类：跳转到下一个窗体时关闭不结束程序，其他关闭都结束程序
    public class BaseForm : Form
    {
        public FormCloseReason MyCloseReason { get; set; }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            if (MyCloseReason != FormCloseReason.FormJump)
            {
                Application.Exit();
            }
        }
    }
}
