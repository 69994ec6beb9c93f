namespace Install
{
    partial class Form_Complete
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.btn_finish = new System.Windows.Forms.Button();
            this.lb_tip = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.lb_url = new System.Windows.Forms.Label();
            this.uiControl1 = new UIControl();
            this.SuspendLayout();
            // 
            // btn_finish
            // 
            this.btn_finish.Location = new System.Drawing.Point(450, 345);
            this.btn_finish.Name = "btn_finish";
            this.btn_finish.Size = new System.Drawing.Size(87, 23);
            this.btn_finish.TabIndex = 0;
            this.btn_finish.Text = "完成(&F)";
            this.btn_finish.UseVisualStyleBackColor = false;
            this.btn_finish.Click += new System.EventHandler(this.btn_finish_Click);
            // 
            // lb_tip
            // 
            this.lb_tip.AutoSize = true;
            this.lb_tip.BackColor = System.Drawing.Color.Transparent;
            this.lb_tip.ForeColor = System.Drawing.Color.Green;
            this.lb_tip.Location = new System.Drawing.Point(12, 118);
            this.lb_tip.Name = "lb_tip";
            this.lb_tip.Size = new System.Drawing.Size(125, 12);
            this.lb_tip.TabIndex = 1;
            this.lb_tip.Text = "安装完成，站点已经可以访问。";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 155);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(59, 12);
            this.label1.TabIndex = 2;
            this.label1.Text = "站点地址:";
            // 
            // lb_url
            // 
            this.lb_url.AutoSize = true;
            this.lb_url.Location = new System.Drawing.Point(77, 155);
            this.lb_url.Name = "lb_url";
            this.lb_url.Size = new System.Drawing.Size(0, 12);
            this.lb_url.TabIndex = 3;
            // 
            // uiControl1
            // 
            this.uiControl1.BackColor = System.Drawing.Color.FromArgb(236, 233, 216);
            this.uiControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.uiControl1.Location = new System.Drawing.Point(0, 0);
            this.uiControl1.Name = "uiControl1";
            this.uiControl1.Size = new System.Drawing.Size(541, 368);
            this.uiControl1.TabIndex = 4;
            // 
            // Form_Complete
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(236, 233, 216);
            this.ClientSize = new System.Drawing.Size(541, 368);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.lb_url);
            this.Controls.Add(this.lb_tip);
            this.Controls.Add(this.btn_finish);
            this.Controls.Add(this.uiControl1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Name = "Form_Complete";
            this.Text = "CRM安装程序-安装完成";
            this.Load += new System.EventHandler(this.Form_Complete_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Button btn_finish;
        private System.Windows.Forms.Label lb_tip;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label lb_url;
        private UIControl uiControl1;
    }
}
