using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;

namespace Automation {
	public static class Draw 
	{
		public static void RoundedRectangle(Graphics g, Rectangle r, float diameter, Pen pen)
		{
			using (GraphicsPath path = getRoundedRect(r,diameter)) g.DrawPath(pen, path);
		}
		public static void RoundedRectangle(Graphics g, Rectangle r, float diameter, Brush brush)
		{
			using (GraphicsPath path = getRoundedRect(r,diameter)) g.FillPath(brush, path);
		}
	
		/// <summary>
		/// Builds the outline clockwise from the top-left corner, with each corner a 90° arc inside
		/// a diameter-sized square. A diameter larger than the rectangle makes the arcs overlap.
		/// </summary>
		private static GraphicsPath getRoundedRect(Rectangle baseRect, float diameter)
		{
			GraphicsPath path = new GraphicsPath();
			SizeF sizeF = new SizeF(diameter, diameter);
			RectangleF arc = new RectangleF(baseRect.Location, sizeF);
			path.AddArc(arc, 180, 90);
			arc.X = baseRect.Right - diameter;
			path.AddArc(arc, 270, 90);
			arc.Y = baseRect.Bottom - diameter;
			path.AddArc(arc, 0, 90);
			arc.X = baseRect.Left;
			path.AddArc(arc, 90, 90);
			path.CloseFigure();
			return path;
		}
		
		/// <summary>
		/// Make the requested Color seem brighter.  This is often used to make objects appear to 'shine'
		/// </summary>
		/// <param name="c">The color to get brighter</param>
		/// <param name="percent">The percent increase in Red, Green, and Blue levels</param>
		/// <returns></returns>
		public static Color Brighten(Color c, double percent)
		{
			// percent is a multiplier, not an added amount. 1.2 turns 200 into 240, and 250 into
			// 300, which is capped at 255. Alpha is kept as it is.
			int[] rgba = new int[] { c.A, (int)Math.Round(c.R * percent), (int)Math.Round(c.G * percent), (int)Math.Round(c.B * percent)};
			return Color.FromArgb(rgba[0], (rgba[1] > 255 ? 255 : rgba[1]), (rgba[2] > 255 ? 255 : rgba[2]), (rgba[3] > 255 ? 255: rgba[3]));
		}
		public static void Text(Graphics g, string text, Font font, Brush brush, RectangleF bounds, ContentAlignment alignment)
		{
			SizeF size = g.MeasureString(text,font,bounds.Size);
			RectangleF textBox = Align(bounds,size,alignment);
			g.DrawString(text,font,brush,textBox);
		}
		/// <summary>
		/// Aligns a content rectangle within a container rectangle, given a ContentAlignment value.
		/// </summary>
		/// <param name="container">Region to align content into</param>
		/// <param name="content">Size of content to align</param>
		/// <param name="alignment">Where to align it</param>
		/// <returns></returns>
		public static RectangleF Align(RectangleF container, SizeF content, ContentAlignment alignment)
		{
			// Left and top are the defaults, so Left and Top alignments need no branch.
			float x = container.X, y = container.Y;
			// X-Alignment
			if (alignment == ContentAlignment.BottomRight || alignment == ContentAlignment.MiddleRight || alignment == ContentAlignment.TopRight)
				x = container.Right - content.Width;
			else if (alignment == ContentAlignment.BottomCenter || alignment == ContentAlignment.MiddleCenter || alignment == ContentAlignment.TopCenter)
				x = container.X + (container.Width / 2f) - (content.Width / 2f);
			// Y-Alignment
			if (alignment == ContentAlignment.BottomCenter || alignment == ContentAlignment.BottomLeft || alignment == ContentAlignment.BottomRight)
				y = container.Bottom - content.Height;
			else if (alignment == ContentAlignment.MiddleCenter || alignment == ContentAlignment.MiddleLeft || alignment == ContentAlignment.MiddleRight)
				y = container.Y + (container.Height / 2f) - (content.Height / 2f);
			return new RectangleF(x,y,content.Width,content.Height);
		}
		/// <summary>
		/// Resizes an image.
		/// </summary>
		/// <param name="img"></param>
		/// <param name="sz"></param>
		/// <returns></returns>
		public static Image Resize(Image img, Size sz)
		{
  			// The new bitmap belongs to the caller, who must dispose it.
  			Bitmap b = new Bitmap(sz.Width, sz.Height);
			using (Graphics g = Graphics.FromImage(b)) g.DrawImage(img, 0, 0, b.Width, b.Height);
			return b;
  		}
		/// <summary>
		/// Changes certain shades of one color into the first shade of another color
		/// </summary>
		/// <param name="image"></param>
		/// <param name="oldColor"></param>
		/// <param name="newColor"></param>
		/// <returns></returns>
		public static Image ReplaceColor(Image image, Color oldColor, Color newColor)
		{
    		ImageAttributes attr;
    		attr = new ImageAttributes();

			int width = image.Width;
			int height = image.Height;

	   		// Only pixels that exactly equal oldColor are remapped. Other shades are copied
	   		// unchanged.
	   		ColorMap colorMap = new ColorMap();
			colorMap.OldColor = oldColor;
			colorMap.NewColor = newColor;

			ColorMap[] remapTable = {colorMap};

    		attr.SetRemapTable(remapTable, ColorAdjustType.Bitmap);

    		Bitmap newImage = new Bitmap(width, height);
			// Drawing through the remap attributes is what performs the colour substitution.
			using (attr)
			using (Graphics g = Graphics.FromImage(newImage))
				g.DrawImage(image, new Rectangle(0, 0, width, height), 0, 0, width, height, GraphicsUnit.Pixel, attr);
			return newImage;
		}
	}

}
