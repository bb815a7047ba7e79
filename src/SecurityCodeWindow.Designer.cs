namespace AlreTor
{
    partial class SecurityCodeWindow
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
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SecurityCodeWindow));
            this.sec_help = new System.Windows.Forms.ToolTip(this.components);
            this.sec_code = new System.Windows.Forms.TextBox();
            this.submit = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // sec_help
            // 
            this.sec_help.StripAmpersands = true;
            // 
            // sec_code
            // 
            this.sec_code.Font = new System.Drawing.Font("Microsoft Sans Serif", 13F);
            this.sec_code.Location = new System.Drawing.Point(42, 17);
            this.sec_code.MaxLength = 10;
            this.sec_code.Name = "sec_code";
            this.sec_code.Size = new System.Drawing.Size(100, 27);
            this.sec_code.TabIndex = 2;
            this.sec_help.SetToolTip(this.sec_code, "Enter the 4-digit security code appearing on the display device");
            this.sec_code.KeyDown += new System.Windows.Forms.KeyEventHandler(this.sec_code_KeyDown);
            this.sec_code.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.sec_textbox_KeyPress);
            // 
            // submit
            // 
            this.submit.Location = new System.Drawing.Point(53, 48);
            this.submit.Name = "submit";
            this.submit.Size = new System.Drawing.Size(75, 23);
            this.submit.TabIndex = 0;
            this.submit.Text = "Submit";
            this.submit.UseVisualStyleBackColor = true;
            this.submit.Click += new System.EventHandler(this.submit_Click);
            // 
            // SecurityCodeWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(183, 82);
            this.Controls.Add(this.sec_code);
            this.Controls.Add(this.submit);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "SecurityCodeWindow";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Enter the pass code";
            this.sec_help.SetToolTip(this, "Enter the 4-digit security code appearing on the display device");
            this.Activated += new System.EventHandler(this.SecurityCodeWindow_Load);
            this.Load += new System.EventHandler(this.SecurityCodeWindow_Load);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ToolTip sec_help;
        private System.Windows.Forms.Button submit;
        private System.Windows.Forms.TextBox sec_code;
    }
}
