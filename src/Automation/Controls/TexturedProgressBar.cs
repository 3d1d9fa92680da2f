/*
 * Draws a progress bar from five picture boxes laid side by side: an optional left brace, the
 * filled bar, an optional join, the blank remainder and an optional right brace. Texture setters,
 * color and size changes and Load call SetProperties, which lays the pieces out and then calls
 * Calculate. Value, MinimumValue and MaximumValue call Calculate alone, which sizes the bar to the
 * value's share of the blank width and centers the join on the bar's end. Both methods swallow any
 * exception.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Automation.Controls
{
	public partial class TexturedProgressBar : UserControl
	{
		#region Properties
		/// <summary>
		/// Kept within [_min, _max]: Calculate writes the clamped value back here, so Value can
		/// read back different from what was set.
		/// </summary>
		private decimal _value;
		private decimal _min;
		private decimal _max;

		private Image _texture = null;
		private Image _texturebackground = null;
		private Image _texturejoin = null;
		private Image _textureleftbrace = null;
		private Image _texturerightbrace = null;
		[
			Category("Textures"),
			Description("The primary texture which represents the bar of progress")
		]
		public Image Texture
		{
			get { return _texture; }
			set { _texture = value; SetProperties(); }
		}
		[
			Category("Textures"),
			Description("The secondary texture which represents the blank space awaiting progress")
		]
		public Image TextureBackground
		{
			get { return _texturebackground; }
			set { _texturebackground = value; SetProperties(); }
		}
		[
			Category("Textures"),
			Description("Optional joining texture, to be displayed inbetween the progress texture and background texture")
		]
		public Image TextureJoin
		{
			get { return _texturejoin; }
			set { _texturejoin = value; SetProperties(); }
		}
		[
			Category("Textures"),
			Description("Optional permanent image to be drawn at the start of the progress bar")
		]
		public Image TextureLeftBrace
		{
			get { return _textureleftbrace; }
			set { _textureleftbrace = value; SetProperties(); }
		}
		[
			Category("Textures"),
			Description("Optional permanent image to be drawn at the end of the progress bar")
		]
		public Image TextureRightBrace
		{
			get { return _texturerightbrace; }
			set { _texturerightbrace = value; SetProperties(); }
		}
		
		[
			Category("Textures"),
			Description("Resize and Stretch the Textrue and TextureBackground to fit within the control, rather than repeating it")
		]
		public bool ScaleTexture
		{
			// Only the bar and the blank take this layout; the braces and join keep theirs.
			get { return this.picBar.BackgroundImageLayout == ImageLayout.Stretch; }
			set 
			{
				if (value)
					this.picBar.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
				else
					this.picBar.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Tile;
				// The blank copies the bar's layout so both halves scale or tile alike.
				this.picBlank.BackgroundImageLayout = this.picBar.BackgroundImageLayout;
			}
		}
		public decimal Value
		{
			get { return _value;}
			set { _value = value; Calculate(); }
		}
		public decimal MinimumValue
		{
			get { return _min;}
			set { _min = value; Calculate(); }
		}
		public decimal MaximumValue
		{
			get { return _max;}
			set { _max = value; Calculate(); }
		}
		#endregion
		public TexturedProgressBar()
		{
			//
			// The InitializeComponent() call is required for Windows Forms designer support.
			//
			InitializeComponent();
			
			// Set through the properties so Calculate runs; _value starts at 0, giving an empty
			// bar.
			MinimumValue = 0;
			MaximumValue = 100;
			this.picLeft.Location = new Point(0,0);
		}
		private void SetProperties()
		{
			try
			{
				// Set BackColor
				picBar.BackColor = this.ForeColor;
				// ForeColor colors the bar and BackColor the blank, which is what shows where no
				// texture is set.
				picBlank.BackColor = this.BackColor;
				
				// Set Textures
				this.picBar.BackgroundImage = Texture;
				this.picBlank.BackgroundImage =  TextureBackground;
				this.picJoin.BackgroundImage = TextureJoin;
				this.picLeft.BackgroundImage = TextureLeftBrace;
				this.picRight.BackgroundImage = TextureRightBrace;
				// Each optional piece is shown only when it has an image. The layout below tests the
				// image, as Visible reads false while the bar or its parent is not shown.
				this.picLeft.Visible = (this.picLeft.BackgroundImage != null);
				this.picRight.Visible = (this.picRight.BackgroundImage != null);
				this.picJoin.Visible = (this.picJoin.BackgroundImage != null);
				
				// Displace progress
				int x = 0; // Where does the blank start
				int xEnd = this.Width; // Where does the blank end
				if (picLeft.BackgroundImage != null)
				{
					picLeft.Width = picLeft.BackgroundImage.Size.Width;
					x = picLeft.Right;
				}
				if (picRight.BackgroundImage != null)
				{
					picRight.Width = picRight.BackgroundImage.Size.Width;
					picRight.Left = this.Width - picRight.Width;
					xEnd = picRight.Left;
				}
				if (picJoin.BackgroundImage != null)
				{
					picJoin.Width = picJoin.BackgroundImage.Size.Width;
				}
				// Example: width 300 with a 20-wide left brace and a 30-wide right brace gives a
				// blank from 20 to 270, 250 wide. The bar starts at the same left edge and covers
				// the blank, since controls added first (join, then bar) are drawn on top.
				picBlank.Width = xEnd - x;
				picBlank.Location = new Point(x, 0);
				picBar.Location = new Point(x, 0);

				// Every piece takes the control's height, overriding the designer sizes.
				picLeft.Height = this.Height;
				picRight.Height = this.Height;
				picBar.Height = this.Height;
				picBlank.Height = this.Height;
				picJoin.Height = this.Height;

				// Calculate comes last because it reads the blank and join widths set above.
				Calculate();
				this.Refresh();
			}
			catch
			{}
		}
		private void Calculate()
		{
			try
			{
				if (_value < _min)
					_value = _min;
				if (_value > _max)
					_value = _max;
				// Fraction of the range reached: with min 0, max 100 and value 25 it is 0.25, and
				// a 250-wide blank gives a bar floor(62.5) = 62 wide.
				float per = (float)( ((float)_value - (float)_min) / (float)(_max - _min));
				int width = (int)Math.Floor(picBlank.Width*per);
				picBar.Width = width;
				if (this.picJoin.BackgroundImage != null)
				{
					// The join is centered on the bar's right edge, then kept inside the blank.
					// With a 21-wide join the offset is 10; at value 0, x = 20 - 10 = 10 is raised
					// to 20, and at 100, x = 260 is lowered to 270 - 21 = 249.
					int   jointOffset = picJoin.Width / 2;
					int x = picBar.Right - jointOffset;
					if (x < picBlank.Left)
						x = picBlank.Left;
					if ((x + picJoin.Width) > picBlank.Right)
						x = picBlank.Right - picJoin.Width;
					picJoin.Left = x;
				}
			}
			catch
			{}
		}
		/// <summary>
		/// Color, size and load changes all redo the full layout.
		/// </summary>
		void TexturedProgressBarBackColorChanged(object sender, EventArgs e)
		{
			SetProperties();
		}
		void TexturedProgressBarForeColorChanged(object sender, EventArgs e)
		{
			SetProperties();
		}
		void TexturedProgressBarSizeChanged(object sender, EventArgs e)
		{
			SetProperties();
		}
		void TexturedProgressBarLoad(object sender, EventArgs e)
		{
			SetProperties();
		}
	}
}
