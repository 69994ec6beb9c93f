using System.Windows.Forms;

namespace Install
{
    // 窗体的背景控件
    public class UIControl : UserControl
    {
    }
}
