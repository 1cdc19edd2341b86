// Stand-in for the maker's library UTCollection, which cannot be had here: image header copies,
// colour planes, ROI helpers and drawing into 24-bit images, with only the members that src/ calls.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using UTCommonDOTNET;
using UTStubs;

namespace UTCollection.FunctionCollect
{
    public static class ImgBasicFunc
    {
        /// <summary>
        /// A new header on the same pixels. With copyROI the ROI and bROI come along; without, the
        /// copy covers the whole image.
        /// </summary>
        public static ImgInfo CopyImgInfo(ImgInfo img, bool copyROI)
        {
            ImgInfo copy = new ImgInfo();
            copy.CopyImgInfo(img);
            if (!copyROI)
            {
                copy.bROI = false;
                copy.ROI = new ROIInfo(0, 0, img.width, img.height);
            }
            return copy;
        }
    }

    public static class ImgColorFunc
    {
        /// <summary>Each 8-bit plane that is not null goes into its channel of dst24.</summary>
        public static void SetComponent(ImgInfo c0, ImgInfo c1, ImgInfo c2, ImgInfo dst24)
        {
            ImgInfo[] planes = { c0, c1, c2 };
            for (int c = 0; c < 3; c++)
                if (planes[c] != null)
                    UTImgProc.Color.ClrSetComponent(planes[c], dst24, c);
        }
    }

    public static class ImgROIFunc
    {
        public static bool ROICheck(int w, int h, ref ROIInfo roi)
        {
            return UTTBNEC.CommonFunc.ROICheck(w, h, ref roi);
        }

        /// <summary>True when the two ROIs share a pixel.</summary>
        public static bool ROIIntersect(ROIInfo a, ROIInfo b)
        {
            return a.orgx < b.orgx + b.width && b.orgx < a.orgx + a.width &&
                   a.orgy < b.orgy + b.height && b.orgy < a.orgy + a.height &&
                   a.width > 0 && a.height > 0 && b.width > 0 && b.height > 0;
        }

        public static ROIInfo Rectangle2ROIInfo(Rectangle rect)
        {
            return UTTBNEC.CommonFunc.Rectangle2ROIInfo(rect);
        }
    }

    public static unsafe class GraphicFunc
    {
        /// <summary>
        /// Draws roi's outline into the 24-bit image, thickness px wide and centred on its edge,
        /// clipped to the image.
        /// </summary>
        public static void DrawROI(ImgInfo img24, ROIInfo roi, int thickness, byte R, byte G, byte B)
        {
            int grow = thickness / 2, shrink = thickness - grow;
            int ox0 = roi.orgx - grow, oy0 = roi.orgy - grow;
            int ox1 = roi.orgx + roi.width + grow, oy1 = roi.orgy + roi.height + grow;
            int ix0 = roi.orgx + shrink, iy0 = roi.orgy + shrink;
            int ix1 = roi.orgx + roi.width - shrink, iy1 = roi.orgy + roi.height - shrink;
            for (int y = Math.Max(oy0, 0); y < Math.Min(oy1, img24.height); y++)
                for (int x = Math.Max(ox0, 0); x < Math.Min(ox1, img24.width); x++)
                {
                    if (x >= ix0 && x < ix1 && y >= iy0 && y < iy1)
                        continue;
                    byte* p = Pixels.At(img24, x, y);
                    p[0] = B;
                    p[1] = G;
                    p[2] = R;
                }
        }

        /// <summary>
        /// Draws text into the 24-bit image with its top-left at (x, y); size is the font's height
        /// in pixels. The text is drawn on a bitmap holding a copy of the pixels under it, which is
        /// copied back.
        /// </summary>
        public static void DrawString(ImgInfo img24, string text, int size, Brush brush, int x, int y)
        {
            using (Font font = new Font(FontFamily.GenericSansSerif, size, GraphicsUnit.Pixel))
            {
                Size extent;
                using (Bitmap probe = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(probe))
                    extent = Size.Ceiling(g.MeasureString(text, font));
                int x0 = Math.Max(x, 0), y0 = Math.Max(y, 0);
                int w = Math.Min(x + extent.Width, img24.width) - x0, h = Math.Min(y + extent.Height, img24.height) - y0;
                if (w <= 0 || h <= 0)
                    return;
                using (Bitmap bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb))
                {
                    Copy(img24, bmp, x0, y0, true);
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.DrawString(text, font, brush, x - x0, y - y0);
                    Copy(img24, bmp, x0, y0, false);
                }
            }
        }

        /// <summary>Copies the bitmap's pixels from the image at (x0, y0), or back to it.</summary>
        static void Copy(ImgInfo img24, Bitmap bmp, int x0, int y0, bool fromImage)
        {
            BitmapData bits = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);
            for (int y = 0; y < bmp.Height; y++)
            {
                byte* p = Pixels.At(img24, x0, y0 + y);
                byte* q = (byte*)bits.Scan0 + y * bits.Stride;
                for (int i = 0; i < bmp.Width * 3; i++)
                    if (fromImage)
                        q[i] = p[i];
                    else
                        p[i] = q[i];
            }
            bmp.UnlockBits(bits);
        }
    }
}
