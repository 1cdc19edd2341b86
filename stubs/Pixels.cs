// Part of the stand-in for the maker's image libraries: the pixel access that the stand-ins
// share. Not a library of the maker's; nothing in src/ calls it.
using UTCommonDOTNET;

namespace UTStubs
{
    internal static unsafe class Pixels
    {
        /// <summary>The part of the image an operation works on: its ROI when bROI is set.</summary>
        public static ROIInfo Region(ImgInfo img)
        {
            return img.bROI ? img.ROI : new ROIInfo(0, 0, img.width, img.height);
        }

        /// <summary>Bytes per pixel: 1 for 8-bit, 3 for 24-bit.</summary>
        public static int Bpp(ImgInfo img)
        {
            return img.bitPerPixel / 8;
        }

        /// <summary>Address of the first byte of pixel (x, y) in image coordinates.</summary>
        public static byte* At(ImgInfo img, int x, int y)
        {
            return (byte*)img.pImgMem + (long)y * img.rowpitch + x * Bpp(img);
        }

        /// <summary>The region's pixels of an 8-bit image, copied row by row.</summary>
        public static byte[,] Read(ImgInfo img)
        {
            ROIInfo r = Region(img);
            byte[,] a = new byte[r.height, r.width];
            for (int y = 0; y < r.height; y++)
            {
                byte* p = At(img, r.orgx, r.orgy + y);
                for (int x = 0; x < r.width; x++)
                    a[y, x] = p[x];
            }
            return a;
        }

        public delegate byte Op(byte a, byte b);

        /// <summary>
        /// dst = op(a, b) pixel by pixel on 8-bit images, over regions of equal size: the
        /// smaller of the regions' widths and heights.
        /// </summary>
        public static void Apply(ImgInfo a, ImgInfo b, ImgInfo dst, Op op)
        {
            ROIInfo ra = Region(a), rb = Region(b), rd = Region(dst);
            int w = System.Math.Min(ra.width, System.Math.Min(rb.width, rd.width));
            int h = System.Math.Min(ra.height, System.Math.Min(rb.height, rd.height));
            for (int y = 0; y < h; y++)
            {
                byte* pa = At(a, ra.orgx, ra.orgy + y);
                byte* pb = At(b, rb.orgx, rb.orgy + y);
                byte* pd = At(dst, rd.orgx, rd.orgy + y);
                for (int x = 0; x < w; x++)
                    pd[x] = op(pa[x], pb[x]);
            }
        }
    }
}
