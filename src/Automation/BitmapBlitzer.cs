using System;

namespace Automation{
    using System.Drawing;
    using System.Drawing.Imaging;

    public unsafe partial class BitmapBlitzer : IDisposable {
        public BitmapData Data;
        private Bitmap Bit;
        byte* ptr;
        int Width, Height, ABS, atByte, X, Y, bytesPerPixel;
        public static PixelFormat UseFormat = PixelFormat.Format32bppRgb; // Use Format24bppRgb for 24bpp color images, 32 avoids buffer over run if rounded to the nearest 4 bytes

        /// <summary>
        /// The bitmap stays locked until Dispose is called, and Dispose must be called exactly
        /// once.
        /// </summary>
        public BitmapBlitzer(Bitmap bit) {
            Width = bit.Width;
            Height = bit.Height;
            Data = bit.LockBits(new Rectangle(Point.Empty, bit.Size), ImageLockMode.ReadOnly, UseFormat);
            // For example, 32bpp at width 10 gives Stride 40 / 10 = 4 bytes per pixel. This holds
            // only when rows carry no padding.
            bytesPerPixel = Data.Stride / bit.Width;
            Bit = bit;
            Reset();
        }

        public BitmapBlitzer(Bitmap bit, Rectangle region) {
            Width = region.Width;
            Height = region.Height;
            Data = bit.LockBits(region, ImageLockMode.ReadOnly, UseFormat);
            // A sub-region always assumes 4 bytes per pixel, matching the default 32bpp format.
            bytesPerPixel = 4;
            Bit = bit;
            Reset();
        }

        public void Dispose() {
            Bit.UnlockBits(Data);
        }

        public void Reset() {
            ptr = (byte*)Data.Scan0.ToPointer();
            ABS = 0;
            atByte = 0;
            X = 0;
            Y = 0;
        }
        /// <summary>
        /// atByte tracks the byte offset within the current pixel; the whole pixels it then holds
        /// move X on, which wraps into Y at Width; row padding is not accounted for.
        /// </summary>
        public void Increment(int count) {
            ptr += count;
            ABS += count;
            atByte += count;
            X += (int)Math.Floor((decimal)atByte / (decimal)bytesPerPixel);
            atByte -= ((int)Math.Floor((decimal)atByte / (decimal)bytesPerPixel) * bytesPerPixel);
            while (X >= Width) { X -= Width; Y++; }
        }

        /// <summary>
        /// Advances one byte; at a pixel's end AtByte returns to 0 and X moves on, wrapping into Y.
        /// </summary>
        public void Increment() {
            ptr++;
            ABS++;
            if (++atByte == bytesPerPixel) { atByte = 0; if (++X == Width) { X = 0; Y++; } }
        }

        public byte Read() { byte ret = (*ptr); Increment(); return ret; }

        public byte Peek() { return (*ptr); }

        public byte Peek(int ahead) { return ptr[ahead]; }

        public Point Location {
            get {
                return new Point(X, Y);
            }
            set {
                Reset();
                // For example, point (2,1) with width 10 and 4 bytes per pixel gives an offset of 4 *
                // (2 + 10) = 48 bytes.
                Increment(bytesPerPixel * (value.X + (value.Y * Width)));
            }
        }

        public Size Size { get { return new Size(Width, Height); } }

        public int AtByte { get { return atByte; } }

        public int Abs {
            get { return ABS; }
            set {
                Reset();
                ABS = value;
                ptr += ABS;
                CorrectXY();
            }
        }

        public bool EndOfData { get { return (ABS >= (Width * Height * bytesPerPixel)); } }

        public bool StartOfData { get { return (ABS == 0); } }

        public byte[] ToBytes() {
            Reset();
            byte[] ret = new byte[Width * Height * bytesPerPixel];
            for (int i = 0; i < ret.Length; i++) ret[i] = Read();
            return ret;
        }

        public byte[] PeekColor() {
            byte[] ret = new byte[bytesPerPixel];
            // The read starts at the first byte of the current pixel, whatever byte within it the
            // pointer sits on.
            for (int i = 0; i < ret.Length; i++) ret[i] = *((ptr + i) - AtByte);
            return ret;
        }

        /// <summary>
        /// This first aligns to a pixel boundary, then compares whole pixels. On a miss it leaves
        /// the pointer at the end of data.
        /// </summary>
        public bool SkipToColor(byte[] color) {
            if (color.Length != bytesPerPixel) throw new ArgumentOutOfRangeException("Invalid number of bytes provided. The current color format expects " + bytesPerPixel);
            while (AtByte != 0) Increment();
            bool found = false;
            while (!found && !EndOfData) {
                // assume true at this point
                found = true;
                // loop through the bytes in the stream
                for (int i = 0; i < bytesPerPixel; i++) {
                    // if any of the bytes dont match, we're no match
                    if (ptr[i] != color[i]) { found = false; break; }
                }
                // we're not found and we're still inside the stream, so we've got to skip up a singular stride padding
                if (!found) { ptr += bytesPerPixel; ABS += bytesPerPixel; }
            }
            CorrectXY();
            return found;
        }

        public void Skip() {
            Increment(bytesPerPixel - atByte);
        }
        protected void CorrectXY() {
            // Rebuilds X, Y and atByte from ABS. For example, ABS 50, 4 bytes per pixel and width 10
            // give pixel 12, so Y = 1, X = 2 and atByte = 2.
            Y = (int)Math.Floor((decimal)(ABS / bytesPerPixel) / (decimal)Width);
            X = (ABS / bytesPerPixel) - (Y * Width);
            atByte = ABS - (X * bytesPerPixel) - (Y * Width * bytesPerPixel);
        }
    }
}
