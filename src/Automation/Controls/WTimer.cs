/*
 * Counts down a set interval on screen and raises TimerTick each time it runs out. The inner
 * Windows Forms timer ticks all the time, but a tick only counts while the control itself is
 * Enabled, which Start and Stop toggle. msec holds the time left and is reset by Interval, Start
 * and each expiry. UpdateDisplay renders it into the label through DisplayPattern.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace Automation.Controls
{
	public partial class WTimer : UserControl
	{
		bool _hidden = false;
		
		/// <summary>
		/// Milliseconds left before the next TimerTick.
		/// </summary>
		double msec; // elapsed time
		
		public delegate void TimerTickDelegate(object sender, EventArgs e);
		public event TimerTickDelegate TimerTick {
			add {
				lock(this) {
					this.timerTickHandlers += value;
				}
			}
			remove {
				lock(this) {
					this.timerTickHandlers -= value;
				}
			}
		}
		private TimerTickDelegate timerTickHandlers;
		private TimeSpan _interval = new TimeSpan(0,0,0,1,0);
		
		#region Properties
		[
			Category("Timer"),
			Description("The way time is visually represented")
		]
		public string DisplayPattern { get; set;}
		[
			Category("Timer"),
			Description("The countime time / time between TimerTick events [hh:mm:ss]")
		]
		public TimeSpan Interval
		{
			get { return _interval;}
			// Setting Interval restarts the countdown from the full interval.
			set { _interval = value; msec = _interval.TotalMilliseconds; }
		}
		[
			Category("Timer"),
			Description("Whether or not the timer keeps repeating or just stops")
		]
		public bool Repeat {get;set;}
		[
			Category("Timer"),
			Description("Indicates that you don't want the user to see this timer on the form. It will still function and fire the TimerTick event")
		]
		public bool Hidden 
		{
			get { return _hidden;} 
			set 
			{
				_hidden = value;
				// Hiding only changes Visible; ticks still count and fire, since Timer1Tick checks
				// Enabled.
				this.Visible = !_hidden;
			}
		}
		#endregion
		
		public void Start()
		{
			this.Enabled = true;
			msec = this.Interval.TotalMilliseconds;
		}
		public void Stop()
		{
			this.Enabled = false;
			// Zeroed so a stopped timer shows no time left.
			msec = 0;
		}
		private void UpdateDisplay()
		{
			TimeSpan ts = System.TimeSpan.FromMilliseconds(msec);
			
			// Format
			string d = DisplayPattern.Replace("'","");
			bool Fractions = d.Contains("f");
			// Without fraction tokens the whole time is rounded to the second first, so 59.6 s
			// carries into the minutes.
			if (!Fractions) ts = System.TimeSpan.FromSeconds(Math.Round(ts.TotalSeconds));
			double secs = Fractions ? ts.Seconds : (ts.Seconds + (Math.Round(ts.Milliseconds / 1000d)));
			// Longer tokens are replaced before shorter ones. Otherwise "m" would consume part of
			// "mm" or "mmm".
			// Totals and days count whole units only, as the format would round them up.
			d = d.Replace("mmm",Math.Floor(ts.TotalMinutes).ToString("000")).Replace("sss",Math.Floor(ts.TotalSeconds).ToString("000"));
			d = d.Replace("dd",ts.Days.ToString("00")).Replace("hh",ts.Hours.ToString("00")).Replace("mm",ts.Minutes.ToString("00")).Replace("ss",secs.ToString("00"));
			d = d.Replace("d",ts.Days.ToString()).Replace("h",ts.Hours.ToString()).Replace("m",ts.Minutes.ToString()).Replace("s",secs.ToString());
			if (Fractions)
			{
				// With pattern "ss.ff" and 1234 ms left, "ss" becomes 01 and "ff" becomes
				// floor(234 / 10) = 23, giving "01.23".
				d = d.Replace("fff",ts.Milliseconds.ToString("000")).Replace("ff",Math.Floor(ts.Milliseconds/10d).ToString("00")).Replace("f",Math.Floor(ts.Milliseconds/100d).ToString());
			}
			this.label1.Text = d;
			this.Invalidate();
		}
		
		void Timer1Tick(object sender, EventArgs e)
		{
			if (this.Enabled == true) {
				// Example: 1000 ms interval and 100 ms ticks. After ten ticks msec is 0, not
				// below, so the eleventh tick takes it to -100, refills it to 900 and fires the
				// event.
				msec -= this.timer1.Interval;
				if (msec < 0)
				{
					msec += Interval.TotalMilliseconds;
					if (Repeat == false)
						Stop();
					if (timerTickHandlers != null)
						timerTickHandlers(this,new EventArgs());
				}
				UpdateDisplay();
			}
		}
		
		public WTimer()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
			DisplayPattern = "hh:mm:ss";
			Repeat = true;
		}
	}
}
