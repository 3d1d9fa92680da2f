using System;
using System.Globalization;
using System.Windows.Forms;

namespace Automation.Controls
{
	public partial class TimeSpanBox : UserControl
	{
		public TimeSpanBox()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
		}
		public TimeSpan Value {
			get
			{
				try
				{
					// An unrecognised unit text falls back to milliseconds.
					long mult = TimeSpan.TicksPerMillisecond; // default milliseconds
					switch (cmbUnit.Text) {
						case "Milliseconds":
							mult = TimeSpan.TicksPerMillisecond;
							break;
						case "Seconds":
							mult = TimeSpan.TicksPerSecond;
							break;
						case "Minutes":
							mult = TimeSpan.TicksPerMinute;
							break;
						case "Hours":
							mult = TimeSpan.TicksPerHour;
							break;
						case "Days":
							mult = TimeSpan.TicksPerDay;
							break;
					}
					// Ticks are computed as the unit multiplier times the entered number. For
					// example, 1.5 Minutes gives 1.5 × 600,000,000 = 900,000,000 ticks.
					return new TimeSpan((long)Math.Round((mult * (double)numericUpDown1.Value)));
				} catch {
					return new TimeSpan(TimeSpan.TicksPerSecond);
				}
			}
			set
			{
				try {
					// Picks the largest unit that shows the value with at most one decimal,
					// matching the box's single decimal place. For 90 minutes, TotalDays is 0.0625
					// (four decimals) but TotalHours is 1.5, so it shows 1.5 Hours. If no unit
					// fits, the box is left unchanged.
					if (getDecimals(value.TotalDays) <= 1) // precise to a tenth of a day - 2.4hours
					{
						numericUpDown1.Value = (decimal)value.TotalDays;
						this.cmbUnit.Text = "Days";
					}
					else if (getDecimals(value.TotalHours) <= 1) // precise to a tenth of a hour - 6 minutes
					{
						numericUpDown1.Value = (decimal)value.TotalHours;
						this.cmbUnit.Text = "Hours";
					}
					else if (getDecimals(value.TotalMinutes) <= 1) // precise to a tenth of a minute - 6 seconds
					{
						numericUpDown1.Value = (decimal)value.TotalMinutes;
						this.cmbUnit.Text = "Minutes";
					}
					else if (getDecimals(value.TotalSeconds) <= 1) // precise to a tenth of a second - 100 milliseconds
					{
						numericUpDown1.Value = (decimal)value.TotalSeconds;
						this.cmbUnit.Text = "Seconds";
					}
					else if (getDecimals(value.TotalMilliseconds) <= 1) // precise to a tenth of a millisecond
					{
						numericUpDown1.Value = (decimal)value.TotalMilliseconds;
						this.cmbUnit.Text = "Milliseconds";
					}
				} catch {
					numericUpDown1.Maximum = decimal.MaxValue;
					this.numericUpDown1.Value = (decimal)(Math.Round(value.TotalSeconds * 10d) / 10d);
					this.cmbUnit.Text = "Seconds";
				}
			}
		}
		/// <summary>
		/// Counts the digits after the '.' in invariant formatting, so the result does not depend
		/// on the current culture.
		/// </summary>
		int getDecimals(double val)
		{
			string[] s = val.ToString(CultureInfo.InvariantCulture).Split('.');
			if (s.Length > 1)
				return s[1].Length;
			return 0;
		}
	}
}
