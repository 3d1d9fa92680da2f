using System;
using System.Windows.Forms;

namespace Automation
{
	public partial class InputBox : Form
	{
		public InputBox()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}
		/// <summary>
		/// Returns the typed text, or "" when the box is cancelled or closed.
		/// </summary>
		public static string Show(string prompt, string title)
		{
			using (InputBox box = new InputBox())
			{
				box.Text = title;
				box.lblPrompt.Text = prompt;
				if (box.ShowDialog() == DialogResult.OK)
					return box.txtInput.Text;
				return "";
			}
		}
	}
}
