using System;
using System.Windows.Forms;

namespace Automation.Forms
{
	/// <summary>
	/// A plain form that scripts build their windows from.
	/// </summary>
	public class CustomForm : Form
	{
	}
}
