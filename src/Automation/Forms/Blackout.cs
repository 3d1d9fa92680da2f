using System;
using System.Windows.Forms;

namespace Automation.Forms
{
	public partial class Blackout : Form
	{
		public Form SlaveTo { get; set; }
		public Blackout()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}
		void BlackoutActivated(object sender, EventArgs e)
		{
			// Whenever the dimmed overlay is activated, focus goes back to the window it serves,
			// unless that window has been disposed.
			if ((SlaveTo != null) && (SlaveTo.IsDisposed == false))
				SlaveTo.Focus();
		}
	}
}
