// Stand-in for the maker's library UTImg, which cannot be had here: an image that owns an
// unmanaged pixel buffer, with only the members that src/ calls.
using System;
using System.Runtime.InteropServices;
using UTCommonDOTNET;

namespace UTImg
{
    public class UTImage : IDisposable
    {
        int width, height, bitPerPixel, rowpitch;
        IntPtr pixels = IntPtr.Zero;

        public UTImage() { }

        public UTImage(int w, int h, int bpp)
        {
            this.SetSize(w, h, bpp);
        }

        /// <summary>
        /// Gives the image a new zeroed buffer. Rows are padded to four bytes, as in a Windows
        /// bitmap.
        /// </summary>
        public void SetSize(int w, int h, int bpp)
        {
            this.Dispose();
            this.width = w;
            this.height = h;
            this.bitPerPixel = bpp;
            this.rowpitch = (w * (bpp / 8) + 3) & ~3;
            long size = (long)this.rowpitch * h;
            this.pixels = Marshal.AllocHGlobal(new IntPtr(Math.Max(size, 1)));
            byte[] zero = new byte[this.rowpitch];
            for (int y = 0; y < h; y++)
                Marshal.Copy(zero, 0, this.pixels + y * this.rowpitch, this.rowpitch);
        }

        /// <summary>Fills the header with this image, ROI off.</summary>
        public void ToImgInfo(ImgInfo info)
        {
            info.width = this.width;
            info.height = this.height;
            info.bitPerPixel = this.bitPerPixel;
            info.rowpitch = this.rowpitch;
            info.pImgMem = this.pixels;
            info.bROI = false;
            info.ROI = new ROIInfo(0, 0, this.width, this.height);
        }

        /// <summary>Writes value into every byte of pixel (x, y); a pixel off the image is left alone.</summary>
        public void SetPixel(int value, int x, int y)
        {
            if (x < 0 || y < 0 || x >= this.width || y >= this.height)
                return;
            int bytes = this.bitPerPixel / 8;
            for (int c = 0; c < bytes; c++)
                Marshal.WriteByte(this.pixels, y * this.rowpitch + x * bytes + c, (byte)value);
        }

        public void Dispose()
        {
            if (this.pixels != IntPtr.Zero)
                Marshal.FreeHGlobal(this.pixels);
            this.pixels = IntPtr.Zero;
        }
    }
}
