// Stand-in for the maker's library UTImgProc, which cannot be had here: 8-bit pixel
// operations, colour planes, statistics, dilation and contour tracing, with only the members
// that src/ calls. Each works on an image's ROI when its bROI is set, else on the whole image.
using System;
using UTCommonDOTNET;
using UTStubs;

namespace UTImgProc
{
    public static class ImgOper8
    {
        public static void ImgCopy(ImgInfo src, ImgInfo dst)
        {
            Pixels.Apply(src, src, dst, (a, b) => a);
        }

        /// <summary>a - b, saturated at 0.</summary>
        public static void ImgSub(ImgInfo a, ImgInfo b, ImgInfo dst)
        {
            Pixels.Apply(a, b, dst, (p, q) => (byte)Math.Max(p - q, 0));
        }

        public static void ImgBitwiseAnd(ImgInfo a, ImgInfo b, ImgInfo dst)
        {
            Pixels.Apply(a, b, dst, (p, q) => (byte)(p & q));
        }
    }

    public static unsafe class Color
    {
        /// <summary>
        /// Writes the 8-bit src into byte c of each pixel of the 24-bit dst, in the byte order of
        /// a Windows bitmap: 0 blue, 1 green, 2 red.
        /// </summary>
        public static void ClrSetComponent(ImgInfo src8, ImgInfo dst24, int c)
        {
            ROIInfo rs = Pixels.Region(src8), rd = Pixels.Region(dst24);
            int w = Math.Min(rs.width, rd.width), h = Math.Min(rs.height, rd.height);
            for (int y = 0; y < h; y++)
            {
                byte* ps = Pixels.At(src8, rs.orgx, rs.orgy + y);
                byte* pd = Pixels.At(dst24, rd.orgx, rd.orgy + y);
                for (int x = 0; x < w; x++)
                    pd[3 * x + c] = ps[x];
            }
        }

        public static void ClrCompose(ImgInfo c0, ImgInfo c1, ImgInfo c2, ImgInfo dst24)
        {
            ClrSetComponent(c0, dst24, 0);
            ClrSetComponent(c1, dst24, 1);
            ClrSetComponent(c2, dst24, 2);
        }
    }

    public static unsafe class Statistic
    {
        public static void UTImgPixelCountEqual(ImgInfo img, byte value, ref int count)
        {
            ROIInfo r = Pixels.Region(img);
            count = 0;
            for (int y = 0; y < r.height; y++)
            {
                byte* p = Pixels.At(img, r.orgx, r.orgy + y);
                for (int x = 0; x < r.width; x++)
                    if (p[x] == value)
                        count++;
            }
        }

        /// <summary>Average of the non-zero pixels; 0 when there is none.</summary>
        public static void UTImgPixelAverageNoZero(ImgInfo img, ref float avg)
        {
            ROIInfo r = Pixels.Region(img);
            long sum = 0, n = 0;
            for (int y = 0; y < r.height; y++)
            {
                byte* p = Pixels.At(img, r.orgx, r.orgy + y);
                for (int x = 0; x < r.width; x++)
                    if (p[x] != 0)
                    {
                        sum += p[x];
                        n++;
                    }
            }
            avg = n == 0 ? 0 : (float)sum / n;
        }
    }

    public static unsafe class Morphology
    {
        /// <summary>
        /// Grey dilation: each dst pixel is the maximum of src over a disk of radius r. Only
        /// pixels inside src's region take part.
        /// </summary>
        public static void ImgDilateDisk(ImgInfo src, ImgInfo dst, int r)
        {
            byte[,] a = Pixels.Read(src);
            ROIInfo rd = Pixels.Region(dst);
            int h = Math.Min(a.GetLength(0), rd.height), w = Math.Min(a.GetLength(1), rd.width);
            for (int y = 0; y < h; y++)
            {
                byte* pd = Pixels.At(dst, rd.orgx, rd.orgy + y);
                for (int x = 0; x < w; x++)
                {
                    byte m = 0;
                    for (int dy = -r; dy <= r; dy++)
                        for (int dx = -r; dx <= r; dx++)
                        {
                            int yy = y + dy, xx = x + dx;
                            if (dx * dx + dy * dy <= r * r && yy >= 0 && xx >= 0 && yy < a.GetLength(0) && xx < a.GetLength(1) && a[yy, xx] > m)
                                m = a[yy, xx];
                        }
                    pd[x] = m;
                }
            }
        }
    }

    public static class Vector
    {
        // The eight neighbours in clockwise order (y grows downwards), starting east.
        static readonly int[] DX = { 1, 1, 0, -1, -1, -1, 0, 1 };
        static readonly int[] DY = { 0, 1, 1, 1, 0, -1, -1, -1 };

        /// <summary>
        /// Traces the border of the 8-connected region of pixels >= thr that holds (x, y) and
        /// appends its pixels, in order, to path (Moore-neighbour tracing). A start inside the
        /// region first moves left to the border. Only the modes src/ uses exist, so mode,
        /// thrMode and connexity choose nothing.
        /// </summary>
        public static void ImgContour(ImgInfo img, UT_CONTOUR_MODE mode, int x, int y, UT_CONTOUR_THRESHOLD thrMode,
                                      int thr, UT_CONNEXITY connexity, UTPathVector path)
        {
            ROIInfo r = Pixels.Region(img);
            byte[,] a = Pixels.Read(img);
            Func<int, int, bool> inside = (px, py) =>
                px >= r.orgx && py >= r.orgy && px < r.orgx + r.width && py < r.orgy + r.height && a[py - r.orgy, px - r.orgx] >= thr;

            if (!inside(x, y))
                return;
            while (inside(x - 1, y))
                x--;

            // The pixel to the west is outside the region: tracing starts looking from there.
            int sx = x, sy = y, bx = x - 1, by = y;
            int startBx = bx, startBy = by;
            long maxSteps = 4L * r.width * r.height + 8;
            for (long step = 0; step < maxSteps; step++)
            {
                path.addelement(new UTPath { m_nX = x, m_nY = y });
                int d = 0;
                while (DX[d] != bx - x || DY[d] != by - y)
                    d++;
                int k = 1;
                for (; k <= 8; k++)
                {
                    int nd = (d + k) % 8;
                    if (inside(x + DX[nd], y + DY[nd]))
                    {
                        int pd = (d + k - 1) % 8;
                        bx = x + DX[pd];
                        by = y + DY[pd];
                        x += DX[nd];
                        y += DY[nd];
                        break;
                    }
                }
                if (k > 8 || (x == sx && y == sy && bx == startBx && by == startBy))
                    return;
            }
        }
    }
}
