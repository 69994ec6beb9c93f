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
            lb_url.Text = InstallInfo.Target.WebUrl;
        }

        private void btn_finish_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
