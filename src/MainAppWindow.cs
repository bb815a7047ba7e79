using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices.AccountManagement;
using System.Security.Principal;
using System.IO;
using System.Drawing;
using NetFwTypeLib;
using System.Runtime.InteropServices;

namespace AlreTor
{
    public class MainAppWindow : Form
    {
        private System.ComponentModel.IContainer components;

        private PictureBox pictureBox1;
        private Button login;
        private LinkLabel guestLabel;
        private TextBox password;
        private TextBox placeholder;
        private TextBox uname;
        private MenuStrip HeaderMenuStrip;
        private ToolStripMenuItem HelpToolStripMenuItem;
        private ToolStripMenuItem activeDirectoryToolStripMenuItem;
        private ToolStripMenuItem checkForUpdatesToolStripMenuItem;
        private ToolStripMenuItem aboutToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;

        public MainAppWindow()
        {
            InitializeComponent();

            String autol = Properties.Settings.Default.autologin;
            String ad_domain = Properties.Settings.Default.ad_domain;
            String startatlaunch = Properties.Settings.Default.launchatstart;
            String discoverycache = Properties.Settings.Default.hivediscoverycache;
            String auto_update = Properties.Settings.Default.autoupdate;
            Properties.Settings.Default.autologin = autol;
            Properties.Settings.Default.ad_domain = ad_domain;
            Properties.Settings.Default.launchatstart = startatlaunch;
            Properties.Settings.Default.hivediscoverycache = discoverycache;
            Properties.Settings.Default.autoupdate = auto_update;
            Properties.Settings.Default.Save();

            Properties.Settings.Default.Reload();
            Properties.Settings.Default.Upgrade();

            if (auto_update != "1")
            {
                checkForUpdatesToolStripMenuItem.Enabled = false;
            }
            else
            {
                WinSparkle.win_sparkle_set_appcast_url("https://downloads.example/latest/Windows+MSI/updates/newapp_update.xml");
                WinSparkle.win_sparkle_set_app_details("Go Pelredex Inc.", "AlreTor", "1.3.8");
                WinSparkle.win_sparkle_init();
            }

            try
            {
                domain = Domain.GetComputerDomain().Name;
                curUser = getUserName();
            }
            catch (Exception)
            {
                domain = "";
                curUser = "";
            }
        }

        private FirewallPermission firewall = new FirewallPermission();
        private string domain = "";
        private string curUser = "";

        private string getUserName()
        {
            //Try getting user name from Active Directory
            string uname = "";
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    uname = UserPrincipal.Current.DisplayName.ToString();
                }
                catch (Exception)
                {
                    uname = Environment.UserName;
                }
            });
            thread.Start();
            if (!thread.Join(TimeSpan.FromSeconds(5))) // Give the thread 5 seconds to finish
            {
                thread.Abort();
                uname = Environment.UserName;
            }

            return uname;
        }

        private static bool IsAdministratorNoCache(string username)
        {
            PrincipalContext ctx;
            try
            {
                Domain.GetComputerDomain();
                try
                {
                    ctx = new PrincipalContext(ContextType.Domain);
                }
                catch (PrincipalServerDownException)
                {
                    ctx = new PrincipalContext(ContextType.Machine);
                }
            }
            catch (ActiveDirectoryObjectNotFoundException)
            {
                ctx = new PrincipalContext(ContextType.Machine);
            }

            var authenticablePrincipal = UserPrincipal.FindByIdentity(ctx, username);

            if (authenticablePrincipal != null)
            {
                var baseGroups = authenticablePrincipal.GetAuthorizationGroups();
                return baseGroups.Any(principal =>
                    principal.Sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) ||
                    principal.Sid.IsWellKnown(WellKnownSidType.AccountDomainAdminsSid) ||
                    principal.Sid.IsWellKnown(WellKnownSidType.AccountAdministratorSid) ||
                    principal.Sid.IsWellKnown(WellKnownSidType.AccountEnterpriseAdminsSid));
            }
            return false;
        }

        private void Login_Click(object sender, EventArgs e)
        {
            String AppName = "AlreTor Info";
            String tmpPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            string domain_confPath = "", domain = "";
            if (System.IO.Directory.Exists(tmpPath + "\\" + AppName + "\\") && File.Exists(tmpPath + "\\" + AppName + "\\ADinfo.config"))
            {
                domain_confPath = tmpPath + "\\" + AppName + "\\ADinfo.config";
                domain = File.ReadAllText(domain_confPath);
            }
            Console.WriteLine(domain + " Domain");

            bool isCredCorrect = false;
            try
            {
                isCredCorrect = Authenticate(this.uname.Text, this.password.Text, domain);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
            }

            if (isCredCorrect)
            {
                Hide();
                try
                {
                    new SysTrayApp(domain, uname.Text);
                }
                catch (Exception ex)
                {
                    throw ex;
                }
            }
            else
            {
                password.Text = "";
                MessageBox.Show(
                    "Incorrect username or password, please check your network connection (corporate access required) and try again",
                    "Access Denied",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private bool Authenticate(string userName, string password, string domain)
        {
            bool isAuthenticated = false;

            try
            {
                DirectoryEntry entry = new DirectoryEntry("LDAP://" + domain, userName, password);
                object nativeObject = entry.NativeObject;
                isAuthenticated = true;
            }
            catch (DirectoryServicesCOMException)
            {
            }
            return isAuthenticated;
        }

        private void credential_TextChanged(object sender, EventArgs e)
        {

            if (this.uname.Text != "" && this.password.Text != "")
            {
                this.login.Enabled = true;
            }
            if (this.uname.Text == "" || this.password.Text == "")
            {
                this.login.Enabled = false;
            }
            if (this.uname.Text == "   Username" || this.password.Text == "   Password")
            {
                this.login.Enabled = false;
            }
        }

        private void MainAppWindow_Load(object sender, EventArgs e)
        {
            this.login.Enabled = false;
            System.Threading.Thread check = new System.Threading.Thread(checkforupdates);
            check.Start();
        }

        bool checked_already = false;
        private void checkforupdates()
        {
            try
            {
                if (!checked_already && IsAdministratorNoCache(Environment.UserName))
                {
                    checked_already = true;
                    if (Properties.Settings.Default.autoupdate == "1")
                    {
                        //check for updates without UI in backgroud
                        WinSparkle.win_sparkle_check_update_without_ui();
                    }
                }
            }
            catch (Exception)
            {
                //you'll get here if you happen to be a restricted user.
            }
        }

        private bool userhasLogged = false;
        private object userLock = new object();

        private void MainAppWindow_userCheck(object sender, EventArgs e)
        {
            lock (userLock)
            {
                if (!userhasLogged)
                {
                    try
                    {
                        String domain = Properties.Settings.Default.ad_domain;
                        String autol = Properties.Settings.Default.autologin;
                        if (autol.Trim() == "1")
                        {
                            try
                            {
                                curUser = Environment.UserName;
                            }
                            catch (Exception)
                            {
                                curUser = "Guest";
                            }
                        }
                        if (domain.Trim() == "")
                        {
                            try
                            {
                                domain = Domain.GetComputerDomain().Name;
                                curUser = getUserName();
                            }
                            catch (Exception)
                            {
                                domain = "";
                                curUser = "";
                            }
                            Properties.Settings.Default.ad_domain = domain;
                            Properties.Settings.Default.Save();
                        }
                        if (domain.Trim() != "" && curUser != "")
                        {
                            Hide();
                            try
                            {
                                new SysTrayApp(domain, curUser);
                            }
                            catch (Exception ex)
                            {
                                throw ex;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.ToString());
                    }
                    userhasLogged = true;
                }
            }
        }


        private void guest_Click(object sender, LinkLabelLinkClickedEventArgs e)
        {
            Hide();
            try
            {
                new SysTrayApp("", "");
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void password_MouseClick(object sender, MouseEventArgs e)
        {
            if (!this.password.UseSystemPasswordChar)
            {
                this.password.Text = "";
                this.password.UseSystemPasswordChar = true;
                this.password.ForeColor = System.Drawing.Color.FromArgb(56, 154, 254);
            }
        }

        private void uname_MouseClick(object sender, MouseEventArgs e)
        {
            string AppName = "AlreTor Info";
            string tmpPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            string domain = "";
            if (System.IO.Directory.Exists(tmpPath + "\\" + AppName + "\\") && File.Exists(tmpPath + "\\" + AppName + "\\ADinfo.config"))
            {
                domain = File.ReadAllText(tmpPath + "\\" + AppName + "\\ADinfo.config");
            }
            if (domain.Trim() == "")
            {
                ActiveDirWindow actW = new ActiveDirWindow();
                MessageBox.Show(
                    "Your Active Directory Domain field is empty, please enter your domain information to continue",
                    "No AD Domain available",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                actW.ShowDialog();
            }
            else
            {
                if (this.uname.Text == "   Username")
                {
                    this.uname.Text = "";
                    this.uname.ForeColor = System.Drawing.Color.FromArgb(56, 154, 254);
                }
            }
        }

        private void password_Enter(object sender, EventArgs e)
        {
            if (this.password.Text == "   Password")
            {
                this.password.Text = "";
            }
            this.password.UseSystemPasswordChar = true;
            this.password.ForeColor = System.Drawing.Color.FromArgb(56, 154, 254);
        }

        private void password_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == Convert.ToChar(Keys.Return) && (this.password.Text != "   Password" && this.password.Text != "" && this.uname.Text != "   Username" && this.uname.Text != ""))
            {
                Login_Click(sender, null);
            }
        }

        private void checkForUpdatesToolStripMenuItem_Click(object sender, EventArgs e)
        {
            WinSparkle.win_sparkle_check_update_with_ui();
        }

        #region HeaderMenuStrip
        private void aboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            About aboutwindow = new About();
            aboutwindow.ShowDialog();
        }

        private void activeDirectoryToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ActiveDirWindow actWindow = new ActiveDirWindow();
            actWindow.ShowDialog();
        }
        #endregion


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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainAppWindow));
            this.login = new System.Windows.Forms.Button();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.guestLabel = new System.Windows.Forms.LinkLabel();
            this.password = new System.Windows.Forms.TextBox();
            this.placeholder = new System.Windows.Forms.TextBox();
            this.uname = new System.Windows.Forms.TextBox();
            this.HeaderMenuStrip = new System.Windows.Forms.MenuStrip();
            this.HelpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.activeDirectoryToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.checkForUpdatesToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.toolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.aboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.HeaderMenuStrip.SuspendLayout();
            this.SuspendLayout();
            // 
            // login
            // 
            this.login.AutoSize = true;
            this.login.BackColor = System.Drawing.Color.FromArgb(56,154,254);
            this.login.Cursor = System.Windows.Forms.Cursors.Hand;
            this.login.DialogResult = System.Windows.Forms.DialogResult.No;
            this.login.FlatAppearance.BorderSize = 0;
            this.login.FlatStyle = System.Windows.Forms.FlatStyle.Popup;
            this.login.Font = new System.Drawing.Font("Corbel", 14.25F);
            this.login.ForeColor = System.Drawing.Color.White;
            this.login.Location = new System.Drawing.Point(75, 273);
            this.login.Name = "login";
            this.login.Size = new System.Drawing.Size(175, 39);
            this.login.TabIndex = 1;
            this.login.Text = "Sign In";
            this.login.UseVisualStyleBackColor = false;
            this.login.Click += new System.EventHandler(this.Login_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::AlreTor.Properties.Resources.connected;
            this.pictureBox1.Location = new System.Drawing.Point(98, 38);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(128, 128);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 4;
            this.pictureBox1.TabStop = false;
            // 
            // guestLabel
            // 
            this.guestLabel.AutoSize = true;
            this.guestLabel.Font = new System.Drawing.Font("Corbel", 12F);
            this.guestLabel.ForeColor = System.Drawing.SystemColors.ControlLight;
            this.guestLabel.LinkColor = System.Drawing.Color.FromArgb(56,154,254);
            this.guestLabel.Location = new System.Drawing.Point(72, 312);
            this.guestLabel.Name = "guestLabel";
            this.guestLabel.Size = new System.Drawing.Size(55, 19);
            this.guestLabel.TabIndex = 11;
            this.guestLabel.TabStop = true;
            this.guestLabel.Text = "Guest?";
            this.guestLabel.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.guest_Click);
            // 
            // password
            // 
            this.password.BackColor = System.Drawing.Color.FromArgb(232, 232, 232);
            this.password.Font = new System.Drawing.Font("Corbel", 12F);
            this.password.ForeColor = System.Drawing.Color.FromArgb(158, 158, 158);
            this.password.Location = new System.Drawing.Point(75, 229);
            this.password.Name = "password";
            this.password.Size = new System.Drawing.Size(175, 27);
            this.password.TabIndex = 7;
            this.password.Text = "   Password";
            this.password.MouseClick += new System.Windows.Forms.MouseEventHandler(this.password_MouseClick);
            this.password.TextChanged += new System.EventHandler(this.credential_TextChanged);
            this.password.Enter += new System.EventHandler(this.password_Enter);
            this.password.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.password_KeyPress);
            // 
            // placeholder
            // 
            this.placeholder.Location = new System.Drawing.Point(75, 192);
            this.placeholder.Name = "placeholder";
            this.placeholder.Size = new System.Drawing.Size(10, 20);
            this.placeholder.TabIndex = 2;
            // 
            // uname
            // 
            this.uname.BackColor = System.Drawing.Color.FromArgb(232, 232, 232);
            this.uname.Font = new System.Drawing.Font("Corbel", 12F);
            this.uname.ForeColor = System.Drawing.Color.FromArgb(158, 158, 158);
            this.uname.Location = new System.Drawing.Point(75, 186);
            this.uname.Name = "uname";
            this.uname.Size = new System.Drawing.Size(175, 27);
            this.uname.TabIndex = 5;
            this.uname.Text = "   Username";
            this.uname.MouseClick += new System.Windows.Forms.MouseEventHandler(this.uname_MouseClick);
            this.uname.TextChanged += new System.EventHandler(this.credential_TextChanged);
            // 
            // HeaderMenuStrip
            // 
            this.HeaderMenuStrip.BackColor = System.Drawing.Color.Transparent;
            this.HeaderMenuStrip.Font = new System.Drawing.Font("Tahoma", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.HeaderMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.HelpToolStripMenuItem});
            this.HeaderMenuStrip.LayoutStyle = System.Windows.Forms.ToolStripLayoutStyle.HorizontalStackWithOverflow;
            this.HeaderMenuStrip.Location = new System.Drawing.Point(0, 0);
            this.HeaderMenuStrip.Name = "HeaderMenuStrip";
            this.HeaderMenuStrip.RenderMode = System.Windows.Forms.ToolStripRenderMode.Professional;
            this.HeaderMenuStrip.Size = new System.Drawing.Size(324, 27);
            this.HeaderMenuStrip.TabIndex = 12;
            this.HeaderMenuStrip.Text = "HeaderMenuStrip";
            // 
            // HelpToolStripMenuItem
            // 
            this.HelpToolStripMenuItem.BackColor = System.Drawing.Color.Transparent;
            this.HelpToolStripMenuItem.BackgroundImageLayout = System.Windows.Forms.ImageLayout.None;
            this.HelpToolStripMenuItem.CheckOnClick = true;
            this.HelpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.activeDirectoryToolStripMenuItem,
            this.checkForUpdatesToolStripMenuItem,
            this.toolStripSeparator1,
            this.aboutToolStripMenuItem});
            this.HelpToolStripMenuItem.Font = new System.Drawing.Font("Calibri", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.HelpToolStripMenuItem.ForeColor = System.Drawing.Color.FromArgb(56, 154, 156);
            this.HelpToolStripMenuItem.ImageTransparentColor = System.Drawing.Color.Transparent;
            this.HelpToolStripMenuItem.Name = "HelpToolStripMenuItem";
            this.HelpToolStripMenuItem.Size = new System.Drawing.Size(54, 23);
            this.HelpToolStripMenuItem.Text = "HELP";
            this.HelpToolStripMenuItem.TextImageRelation = System.Windows.Forms.TextImageRelation.Overlay;
            // 
            // activeDirectoryToolStripMenuItem
            // 
            this.activeDirectoryToolStripMenuItem.ForeColor = System.Drawing.Color.FromArgb(56, 154, 156);
            this.activeDirectoryToolStripMenuItem.Name = "activeDirectoryToolStripMenuItem";
            this.activeDirectoryToolStripMenuItem.Size = new System.Drawing.Size(235, 24);
            this.activeDirectoryToolStripMenuItem.Text = "Active Directory Domain";
            this.activeDirectoryToolStripMenuItem.Click += new System.EventHandler(this.activeDirectoryToolStripMenuItem_Click);
            // 
            // checkForUpdatesToolStripMenuItem
            // 
            this.checkForUpdatesToolStripMenuItem.ForeColor = System.Drawing.Color.FromArgb(56, 154, 156);
            this.checkForUpdatesToolStripMenuItem.Name = "checkForUpdatesToolStripMenuItem";
            this.checkForUpdatesToolStripMenuItem.Size = new System.Drawing.Size(235, 24);
            this.checkForUpdatesToolStripMenuItem.Text = "Check for Updates...";
            this.checkForUpdatesToolStripMenuItem.Click += new System.EventHandler(this.checkForUpdatesToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(232, 6);
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.ForeColor = System.Drawing.Color.FromArgb(56, 154, 156);
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new System.Drawing.Size(235, 24);
            this.aboutToolStripMenuItem.Text = "About ";
            this.aboutToolStripMenuItem.Click += new System.EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // MainAppWindow
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.BackColor = System.Drawing.Color.FromArgb(248, 248, 248);
            this.ClientSize = new System.Drawing.Size(324, 355);
            this.Controls.Add(this.guestLabel);
            this.Controls.Add(this.password);
            this.Controls.Add(this.uname);
            this.Controls.Add(this.pictureBox1);
            this.Controls.Add(this.login);
            this.Controls.Add(this.placeholder);
            this.Controls.Add(this.HeaderMenuStrip);
            this.ForeColor = System.Drawing.SystemColors.ControlDark;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.HeaderMenuStrip;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "MainAppWindow";
            this.Text = "Pelredex";
            this.TransparencyKey = System.Drawing.Color.Black;
            this.Activated += new System.EventHandler(this.MainAppWindow_userCheck);
            this.Load += new System.EventHandler(this.MainAppWindow_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.HeaderMenuStrip.ResumeLayout(false);
            this.HeaderMenuStrip.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
