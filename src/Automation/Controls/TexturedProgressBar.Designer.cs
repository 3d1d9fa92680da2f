namespace Automation.Controls
{
	partial class TexturedProgressBar
	{
		/// <summary>
		/// Designer variable used to keep track of non-visual components.
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		
		/// <summary>
		/// Disposes resources used by the control.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null)) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		
		/// <summary>
		/// This method is required for Windows Forms designer support.
		/// Do not change the method contents inside the source code editor. The Forms designer might
		/// not be able to load this method if it was changed manually.
		/// </summary>
		private void InitializeComponent()
		{
			this.picLeft = new System.Windows.Forms.PictureBox();
			this.picBar = new System.Windows.Forms.PictureBox();
			this.picJoin = new System.Windows.Forms.PictureBox();
			this.picBlank = new System.Windows.Forms.PictureBox();
			this.picRight = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.picLeft)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.picBar)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.picJoin)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.picBlank)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.picRight)).BeginInit();
			this.SuspendLayout();
			// 
			// picLeft
			// 
			this.picLeft.Location = new System.Drawing.Point(0, 0);
			this.picLeft.Name = "picLeft";
			this.picLeft.Size = new System.Drawing.Size(33, 50);
			this.picLeft.TabIndex = 0;
			this.picLeft.TabStop = false;
			// 
			// picBar
			// 
			this.picBar.BackColor = System.Drawing.Color.Blue;
			this.picBar.Location = new System.Drawing.Point(39, -1);
			this.picBar.Name = "picBar";
			this.picBar.Size = new System.Drawing.Size(46, 50);
			this.picBar.TabIndex = 1;
			this.picBar.TabStop = false;
			// 
			// picJoin
			// 
			this.picJoin.Location = new System.Drawing.Point(91, -1);
			this.picJoin.Name = "picJoin";
			this.picJoin.Size = new System.Drawing.Size(21, 50);
			this.picJoin.TabIndex = 2;
			this.picJoin.TabStop = false;
			// 
			// picBlank
			// 
			this.picBlank.BackColor = System.Drawing.Color.White;
			this.picBlank.Location = new System.Drawing.Point(118, 0);
			this.picBlank.Name = "picBlank";
			this.picBlank.Size = new System.Drawing.Size(46, 50);
			this.picBlank.TabIndex = 3;
			this.picBlank.TabStop = false;
			// 
			// picRight
			// 
			this.picRight.Location = new System.Drawing.Point(170, 0);
			this.picRight.Name = "picRight";
			this.picRight.Size = new System.Drawing.Size(38, 50);
			this.picRight.TabIndex = 4;
			this.picRight.TabStop = false;
			// 
			// TexturedProgressBar
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.picJoin);
			this.Controls.Add(this.picBar);
			this.Controls.Add(this.picRight);
			this.Controls.Add(this.picLeft);
			this.Controls.Add(this.picBlank);
			this.ForeColor = System.Drawing.Color.Blue;
			this.Name = "TexturedProgressBar";
			this.Size = new System.Drawing.Size(295, 35);
			this.Load += new System.EventHandler(this.TexturedProgressBarLoad);
			this.BackColorChanged += new System.EventHandler(this.TexturedProgressBarBackColorChanged);
			this.ForeColorChanged += new System.EventHandler(this.TexturedProgressBarForeColorChanged);
			this.SizeChanged += new System.EventHandler(this.TexturedProgressBarSizeChanged);
			((System.ComponentModel.ISupportInitialize)(this.picLeft)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.picBar)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.picJoin)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.picBlank)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.picRight)).EndInit();
			this.ResumeLayout(false);
		}
		private System.Windows.Forms.PictureBox picRight;
		private System.Windows.Forms.PictureBox picBlank;
		private System.Windows.Forms.PictureBox picJoin;
		private System.Windows.Forms.PictureBox picBar;
		private System.Windows.Forms.PictureBox picLeft;
	}
}
