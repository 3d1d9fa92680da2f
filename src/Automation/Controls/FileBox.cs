/*
 * Pairs a filename text box with a browse button. The button opens a file dialog seeded with the
 * current text and writes the chosen path back only on OK.
 */
using System;
using System.Windows.Forms;

namespace Automation.Controls
{
	public partial class FileBox : UserControl
	{
		public FileBox()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}
		public string Filename
		{
			get { return txtFilename.Text; }
			set { txtFilename.Text = value; }
		}
		void BtnBrowseClick(object sender, EventArgs e)
		{
			using (OpenFileDialog dlg = new OpenFileDialog())
			{
				dlg.FileName = Filename;
				if (dlg.ShowDialog() == DialogResult.OK)
					Filename = dlg.FileName;
			}
		}
	}
}
