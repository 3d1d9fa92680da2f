/*
 * Prints a list of pages, each holding rectangles that may carry a fill, an image, text and a
 * border. Print stores the pages and resets the page index before starting the PrintDocument; the
 * document then raises PrintPage once per page, and OnPrintPage draws the current page and
 * advances the index until none remain.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Net.Sockets;
using System.IO.Compression;
using System.Windows.Forms;
using System.Xml.Serialization;
using System.DirectoryServices;

namespace Automation
{
	public class Printer
	{
		/// <summary>
		/// Pages of the job in progress, set by Print and read page by page by OnPrintPage.
		/// </summary>
		private PrinterPage[] Printing;
		private int Index=0;
		private int SubIndex=0;
		private bool SubPages=false;
		
		System.Drawing.Printing.PrintDocument printdoc=new System.Drawing.Printing.PrintDocument();
		public Printer()
		{
			printdoc.BeginPrint+=new System.Drawing.Printing.PrintEventHandler(OnBeginPrint);
			printdoc.PrintPage+=new System.Drawing.Printing.PrintPageEventHandler(OnPrintPage);
		}
		public void Print(PrinterPage Page)
		{
			Print(new PrinterPage[]{Page});
		}
		public void Print(List<PrinterPage> Pages)
		{
			Print(Pages.ToArray());
		}
		public void Print(PrinterPage[] Pages)
		{
			// The array is kept as passed, so changes to it during printing affect what is drawn.
			Printing=Pages;
			Index=0;
			printdoc.OriginAtMargins=false;
			printdoc.Print();
		}
		void OnBeginPrint(Object sender, System.Drawing.Printing.PrintEventArgs e)
		{
		}
		
		/// <summary>
		/// Each element is drawn as fill, then image, then text, then border, so the border lies on
		/// top of the content.
		/// </summary>
		void OnPrintPage(Object sender, System.Drawing.Printing.PrintPageEventArgs e)
		{
			if(Index >= Printing.Length)
			{
				e.HasMorePages=false;
				return;
			}
			Graphics g=e.Graphics;
			foreach(PrinterElement elem in Printing[Index].Elements)
			{
				g.FillRectangle(new SolidBrush(elem.BackColor),elem.Bounds);
				// Content area is Bounds shrunk by Padding: Bounds (10,10,100,50) with padding 5
				// on every side gives (15,15,90,40).
				Rectangle inner=new Rectangle(elem.Bounds.X+elem.Padding.Left,elem.Bounds.Y+elem.Padding.Top,elem.Bounds.Width-elem.Padding.Left-elem.Padding.Right,elem.Bounds.Height-elem.Padding.Top-elem.Padding.Bottom);
				if(elem.Image!=null)
					g.DrawImage(elem.Image,elem.ImageResizeToFit?(RectangleF)inner:Draw.Align(inner,elem.Image.Size,elem.ImageAlignment));
				if(elem.Text!=null)
					g.DrawString(elem.Text,elem.Font??InBuilt.GetDefaultFont(),new SolidBrush(elem.ForeColor),inner,new StringFormat{Alignment=elem.TextAlignment});
				if(elem.BorderWidth>0)
					g.DrawRectangle(new Pen(elem.BorderColor,elem.BorderWidth),elem.Bounds);
			}
			Index++;
			// Tells the document to raise PrintPage again only while pages remain.
			e.HasMorePages=Index<Printing.Length;
		}
		
	}
	public class PrinterPage
	{
		public Size Size;
		public Margins Margins;
		public List<PrinterElement> Elements=new List<PrinterElement>();
		public bool OverflowVertically=true;
		public bool OverflowHorizontally=true;
		public PrinterPage(){}
	}
	public class PrinterElement
	{
		public Rectangle Bounds;
		public Margins Padding;
		
		public Image Image;
		public string Text;
		
		public Font Font;
		public Color BackColor=Color.Transparent;
		public Color ForeColor=Color.Black;
		public int BorderWidth;
		public Color BorderColor=Color.Black;
		
		public StringAlignment TextAlignment;
		public ContentAlignment ImageAlignment;
		public bool ImageResizeToFit;
		public PrinterElement(){}
	}
}
