using System;
using System.Windows.Forms;

namespace Automation.Forms
{
	public partial class ProgressForm : Form
	{
		public ProgressForm()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}
		public string Message
		{
			get { return lblMessage.Text; }
			set { lblMessage.Text = value; }
		}
		/// <summary>
		/// The bar's value, from 0 to 100.
		/// </summary>
		public decimal Value
		{
			get { return progressBar.Value; }
			set { progressBar.Value = value; }
		}
	}
}
