namespace AlreTor
{
    partial class WifiWindow
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.hiveList = new System.Windows.Forms.ListBox();
            this.connect = new System.Windows.Forms.Button();
            this.status = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // hiveList
            // 
            this.hiveList.Font = new System.Drawing.Font("Corbel", 12F);
            this.hiveList.Location = new System.Drawing.Point(12, 12);
            this.hiveList.Name = "hiveList";
            this.hiveList.Size = new System.Drawing.Size(236, 160);
            this.hiveList.TabIndex = 0;
            // 
            // connect
            // 
            this.connect.BackColor = System.Drawing.Color.FromArgb(56, 154, 254);
            this.connect.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.connect.ForeColor = System.Drawing.Color.White;
            this.connect.Location = new System.Drawing.Point(12, 180);
            this.connect.Name = "connect";
            this.connect.Size = new System.Drawing.Size(236, 30);
            this.connect.TabIndex = 1;
            this.connect.Text = "Connect";
            this.connect.UseVisualStyleBackColor = false;
            this.connect.Click += new System.EventHandler(this.connect_Click);
            // 
            // status
            // 
            this.status.Location = new System.Drawing.Point(12, 216);
            this.status.Name = "status";
            this.status.Size = new System.Drawing.Size(236, 20);
            this.status.TabIndex = 2;
            this.status.Text = "Not streaming";
            // 
            // WifiWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(248, 248, 248);
            this.ClientSize = new System.Drawing.Size(260, 244);
            this.Controls.Add(this.hiveList);
            this.Controls.Add(this.connect);
            this.Controls.Add(this.status);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "WifiWindow";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.Text = "Nearby Hives";
            this.TopMost = true;
            this.Deactivate += new System.EventHandler(this.WifiWindow_Deactivate);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WifiWindow_FormClosing);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.ListBox hiveList;
        private System.Windows.Forms.Button connect;
        private System.Windows.Forms.Label status;
    }
}
