/*
 * Draws grey-level pictures on a byte grid, with a background of 0 and shapes at 200 unless
 * another level is given. Image turns the drawing into an 8-bit ImgInfo, optionally shifted. Marks
 * lays out the standard scene, Param gives settings sized for it, and Learn runs
 * AutoAlignmark.LearnAutoAlignMark on an image pair and returns the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using UTAutoAlignmark;
using UTCommonDOTNET;

namespace UTAutoAlignmark.Tests
{
    /// <summary>Draws grey-level test images and holds settings scaled to them.</summary>
    internal sealed class Scene
    {
        public readonly int W, H;
        /// <summary>
        /// Indexed as [row, column], so drawing outside W x H throws IndexOutOfRangeException.
        /// </summary>
        readonly byte[,] px;

        public Scene(int w, int h)
        {
            this.W = w;
            this.H = h;
            this.px = new byte[h, w];
        }

        /// <summary>
        /// No clipping is done: x + w must stay within W, and y + h within H.
        /// </summary>
        public void Rect(int x, int y, int w, int h, byte v = 200)
        {
            for (int j = y; j < y + h; j++)
                for (int i = x; i < x + w; i++)
                    this.px[j, i] = v;
        }

        public void Dot(int cx, int cy, int r)
        {
            // Fills every pixel within distance r of the centre; for r 5 that is 81 pixels. The
            // centre must lie at least r from each edge.
            for (int j = -r; j <= r; j++)
                for (int i = -r; i <= r; i++)
                    if (i * i + j * j <= r * r)
                        this.px[cy + j, cx + i] = 200;
        }

        public void Triangle(int x, int y, int s)
        {
            // Row j gets j + 1 pixels, which puts the right angle at the bottom left. For s 3 the
            // rows hold 1, 2 and 3 pixels.
            for (int j = 0; j < s; j++)
                this.Rect(x, y + j, j + 1, 1);
        }

        /// <summary>
        /// Bars are s / 3 thick using integer division. For s 40 they are 13 px, and the foot of
        /// the L starts 26 px down.
        /// </summary>
        public void L(int x, int y, int s) { this.Rect(x, y, s / 3, s); this.Rect(x, y + 2 * s / 3, s, s / 3); }
        public void T(int x, int y, int s) { this.Rect(x, y, s, s / 3); this.Rect(x + s / 3, y, s / 3, s); }
        public void Cross(int x, int y, int s) { this.Rect(x + s / 3, y, s / 3, s); this.Rect(x, y + s / 3, s, s / 3); }

        /// <summary>A new 8-bit image of the drawing, moved by (dx, dy).</summary>
        public ImgInfo Image(int dx = 0, int dy = 0)
        {
            UTImg.UTImage img = new UTImg.UTImage(this.W, this.H, 8);
            ImgInfo info = Blank(img);
            for (int y = 0; y < this.H; y++)
                for (int x = 0; x < this.W; x++)
                    if (x - dx >= 0 && y - dy >= 0 && x - dx < this.W && y - dy < this.H)
                        img.SetPixel(this.px[y - dy, x - dx], x, y);
            return info;
        }

        public static ImgInfo Blank(int w, int h, int bpp)
        {
            return Blank(new UTImg.UTImage(w, h, bpp));
        }

        static ImgInfo Blank(UTImg.UTImage img)
        {
            ImgInfo info = new ImgInfo();
            img.ToImgInfo(info);
            return info;
        }

        public static byte Pixel(ImgInfo img, int x, int y, int channel = 0)
        {
            // The byte offset is y times the row pitch plus x times bytes per pixel. Channel
            // selects a byte within the pixel, so bitPerPixel must be a multiple of 8.
            return System.Runtime.InteropServices.Marshal.ReadByte(img.pImgMem, y * img.rowpitch + x * img.bitPerPixel / 8 + channel);
        }

        /// <summary>Distinct marks, one per cell of a 4 x 4 grid of 200 px cells, but for cell 9, which holds two equal crosses 100 px apart.</summary>
        public static Scene Marks(out List<Point> distinct, out List<Point> repeated)
        {
            Scene s = new Scene(800, 800);
            distinct = new List<Point>();
            for (int i = 0; i < 16; i++)
            {
                if (i == 9)
                    continue;
                // For i 6 this gives column 2 and row 1, with x = 400 + 60 + 5 = 465, y = 200 + 65
                // + 18 = 283 and size 36, drawn as an L. The row and column terms stagger where
                // each mark sits in its cell.
                int x = 200 * (i % 4) + 60 + 5 * (i / 4), y = 200 * (i / 4) + 65 + 9 * (i % 4), size = 36 + 4 * (i % 3);
                switch (i % 3)
                {
                    case 0: s.L(x, y, size); break;
                    case 1: s.T(x, y, size); break;
                    default: s.Triangle(x, y, size); break;
                }
                s.Dot(x + size + 10, y + 8 + i % 4, 5);
                // The recorded point is the centre of the shape's bounding square, not of the dot.
                distinct.Add(new Point(x + size / 2, y + size / 2));
            }
            // Both crosses are identical and lie in the skipped cell, column 1 and row 2. Their
            // centres are 230 + 18 and 330 + 18 across, and 470 + 18 down.
            s.Cross(230, 470, 36);
            s.Cross(330, 470, 36);
            repeated = new List<Point> { new Point(248, 488), new Point(348, 488) };
            return s;
        }

        /// <summary>The defaults scaled down to images of a few hundred pixels.</summary>
        public static AutoAlignmark.AutoRoIParam Param()
        {
            AutoAlignmark.AutoRoIParam p = new AutoAlignmark.AutoRoIParam();
            // The BS, corner and match searches all get the same reduced search and border sizes.
            foreach (AutoAlignmark.ParamFindUniROI f in new[] { p.BSGroupROIParam.BSFindUniROI, p.ConerROIParam.ConerFindUniROI, p.RegisterParam.MatchFindUniROI })
            {
                f.ROISearch_ext = 140;
                f.ROISearch_extMin = 120;
                f.BorderIgnore = 30;
                f.LoopExtRange = 10;
            }
            p.BSGroupROIParam.BSGroupRange = 60;
            p.BSGroupROIParam.BSAreaMax = 20000;
            p.ConerROIParam.ConerGroupRange = 60;
            p.ConerROIParam.InitWH = 40;
            return p;
        }

        public static AutoAlignmark.AutoROIData Learn(ImgInfo cam, ImgInfo bs, AutoAlignmark.AutoRoIParam param)
        {
            AutoAlignmark.AutoROIData data = new AutoAlignmark.AutoROIData();
            // The result keeps its own copy of param, while the call receives param itself. The
            // two extra blank images match the camera image's size.
            data.autoRoIParam.Copy(param);
            AutoAlignmark.LearnAutoAlignMark(cam, bs, Blank(cam.width, cam.height, 8), Blank(cam.width, cam.height, 8), param, ref data);
            return data;
        }
    }
}
