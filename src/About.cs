using System;
using System.Windows.Forms;

namespace AlreTor
{
    /// <summary>
    /// HELP > About: the program's name and version.
    /// </summary>
    public class About : Form
    {
        private Label info;
        private Button ok;

        public About()
        {
            InitializeComponent();
            this.info.Text = "AlreTor" + Environment.NewLine + "Version " + Application.ProductVersion;
        }

        private void ok_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void InitializeComponent()
        {
            this.info = new System.Windows.Forms.Label();
            this.ok = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // info
            // 
            this.info.Font = new System.Drawing.Font("Corbel", 12F);
            this.info.Location = new System.Drawing.Point(12, 12);
            this.info.Name = "info";
            this.info.Size = new System.Drawing.Size(216, 48);
            this.info.TabIndex = 0;
            // 
            // ok
            // 
            this.ok.Location = new System.Drawing.Point(83, 68);
            this.ok.Name = "ok";
            this.ok.Size = new System.Drawing.Size(75, 23);
            this.ok.TabIndex = 1;
            this.ok.Text = "OK";
            this.ok.UseVisualStyleBackColor = true;
            this.ok.Click += new System.EventHandler(this.ok_Click);
            // 
            // About
            // 
            this.AcceptButton = this.ok;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(240, 103);
            this.Controls.Add(this.info);
            this.Controls.Add(this.ok);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Name = "About";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "About AlreTor";
            this.ResumeLayout(false);
        }
    }
}
