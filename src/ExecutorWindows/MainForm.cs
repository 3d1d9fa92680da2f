/*
 * Runs a packaged script at startup and then closes. The constructor builds a VirtualExecutable
 * from the command-line arguments and runs it to completion before the form is shown, turning any
 * exception into an error dialog. The form has zero opacity, and its Load handler starts a 10 ms
 * timer whose first tick exits the application.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;

namespace ExecutorWindows
{
    /// <summary>
    /// Summary description for MainForm.
    /// </summary>
    public class MainForm : System.Windows.Forms.Form
    {
        private Label label1;
        private System.Windows.Forms.Timer timer1;
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        public MainForm(string[] args)
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();


            Automation_Internals.VirtualExecutable executor = new Automation_Internals.VirtualExecutable(args);
            try { 
                // Runs synchronously on the UI thread, so the form does not load until main has
                // returned.
                executor.Execute();
            }catch(Exception err){
                Automation.InBuilt.DisplayError("(" + err.GetType().Name + "): " + err.Message);
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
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
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.label1 = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Interval = 10;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // label1
            // 
            this.label1.Location = new System.Drawing.Point(2, 0);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(100, 23);
            this.label1.TabIndex = 0;
            this.label1.Text = "Loading...";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(116, 16);
            this.Controls.Add(this.label1);
            this.Name = "MainForm";
            this.Opacity = 0D;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "WeeScript Virtual Executable";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.ResumeLayout(false);

        }
        #endregion

        private void timer1_Tick(object sender, EventArgs e)
        {
            // Disabled first so the exit happens on the first tick only.
            timer1.Enabled = false;
            Application.Exit();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            timer1.Enabled = true;
        }
    }
}
