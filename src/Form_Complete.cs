using GraspCRM.Tool.IntallLogic;
using System;

namespace Install
{
    public partial class Form_Complete : BaseForm
    {
        public Form_Complete()
        {
            InitializeComponent();
        }

        private void Form_Complete_Load(object sender, EventArgs e)
        {
            // 升级时没有新建站点，不显示站点地址
            lb_url.Text = InstallInfo.Target.WebUrl;
            label1.Visible = lb_url.Visible = !string.IsNullOrEmpty(InstallInfo.Target.WebUrl);
        }

        private void btn_finish_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
