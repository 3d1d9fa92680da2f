using System;
using System.Windows.Forms;

namespace Automation.Forms
{
	/// <summary>
	/// A fixed dialog without minimize or maximize boxes, centred on its parent.
	/// </summary>
	public class CustomDialog : Form
	{
		public CustomDialog()
		{
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterParent;
		}
	}
}
