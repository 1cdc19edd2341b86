// Stand-in for the maker's library UTMatchDOTNET, which cannot be had here: grey-level
// normalized-correlation pattern matching with a first pass on reduced images, with only the
// members that src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UTCommonDOTNET;
using UTStubs;

namespace UTMatchDOTNET
{
    /// <summary>One hit: the pattern's top-left relative to the searched ROI, and its score.</summary>
    public class MatchPosition
    {
        public int xLeft, yTop;
        public float fScore;
    }

    public class UTMatch : IDisposable
    {
        float minScore = 0.5f;
        int maxPositions = 1;
        // Not set: a hit within half the pattern's size of a better one is the same hit.
        int nearX = -1, nearY = -1;
        // Not set: the library settings' own default (ParamFindUniROI.MinReducedArea).
        int minReducedArea = 64;
        Plane pattern;
        List<MatchPosition> positions = new List<MatchPosition>();

        public void SetMinScore(float score) { this.minScore = score; }
        public void SetMaxPositions(int n) { this.maxPositions = n; }
        public void SetNearDistance(int dx, int dy) { this.nearX = dx; this.nearY = dy; }
        public void SetMinReducedArea(int n) { this.minReducedArea = n; }
        public int GetNumPositions() { return this.positions.Count; }
        public MatchPosition GetPosition(int i) { return this.positions[i]; }

        /// <summary>Learns the pixels of img's ROI as the pattern.</summary>
        public void LearnPattern(ImgInfo img)
        {
            this.pattern = Plane.Read(img, IntPtr.Zero, 0);
        }

        /// <summary>
        /// As LearnPattern, keeping the pattern's pixels in the caller's buffer; false, and
        /// nothing learned, when len is too small for them.
        /// </summary>
        public bool LearnPatternEx(ImgInfo img, IntPtr buf, long len)
        {
            ROIInfo r = Pixels.Region(img);
            if (len < (long)r.width * r.height)
                return false;
            this.pattern = Plane.Read(img, buf, len);
            return true;
        }

        /// <summary>Searches img's ROI for the learned pattern.</summary>
        public void Match(ImgInfo img)
        {
            this.Search(Plane.Read(img, IntPtr.Zero, 0));
        }

        /// <summary>As Match, with the window copied into the caller's buffer when it fits there.</summary>
        public void MatchEx(ImgInfo img, IntPtr buf, long len)
        {
            this.Search(Plane.Read(img, buf, len));
        }

        public void Dispose()
        {
            this.pattern = null;
            this.positions.Clear();
        }

        /// <summary>Grey levels row by row.</summary>
        sealed class Plane
        {
            public readonly float[] v;
            public readonly int w, h;

            public Plane(int w, int h)
            {
                this.w = w;
                this.h = h;
                this.v = new float[w * h];
            }

            /// <summary>
            /// The pixels of img's ROI; when buf holds len >= their count, they are copied there
            /// first and read back from it.
            /// </summary>
            public static unsafe Plane Read(ImgInfo img, IntPtr buf, long len)
            {
                ROIInfo r = Pixels.Region(img);
                Plane p = new Plane(r.width, r.height);
                bool viaBuffer = buf != IntPtr.Zero && len >= (long)r.width * r.height;
                for (int y = 0; y < r.height; y++)
                {
                    byte* src = Pixels.At(img, r.orgx, r.orgy + y);
                    if (viaBuffer)
                    {
                        byte* row = (byte*)buf + (long)y * r.width;
                        for (int x = 0; x < r.width; x++)
                            row[x] = src[x];
                        src = row;
                    }
                    for (int x = 0; x < r.width; x++)
                        p.v[y * r.width + x] = src[x];
                }
                return p;
            }

            /// <summary>Each pixel the mean of a 2 x 2 block; an odd last row or column is dropped.</summary>
            public Plane Reduce()
            {
                Plane r = new Plane(this.w / 2, this.h / 2);
                for (int y = 0; y < r.h; y++)
                    for (int x = 0; x < r.w; x++)
                    {
                        int i = 2 * y * this.w + 2 * x;
                        r.v[y * r.w + x] = (this.v[i] + this.v[i + 1] + this.v[i + this.w] + this.v[i + this.w + 1]) / 4;
                    }
                return r;
            }
        }

        /// <summary>An image and the pattern with its mean taken away, at one size.</summary>
        sealed class Level
        {
            readonly Plane img;
            readonly float[] pat;
            readonly int pw, ph;
            readonly double patNorm;
            public readonly int MaxX, MaxY;

            public Level(Plane img, Plane pat)
            {
                this.img = img;
                this.pw = pat.w;
                this.ph = pat.h;
                this.MaxX = img.w - pat.w;
                this.MaxY = img.h - pat.h;
                double mean = pat.v.Average();
                this.pat = new float[pat.v.Length];
                for (int i = 0; i < this.pat.Length; i++)
                {
                    this.pat[i] = (float)(pat.v[i] - mean);
                    this.patNorm += this.pat[i] * (double)this.pat[i];
                }
            }

            /// <summary>Normalized correlation of the pattern with the image at (x, y), below 0 taken as 0.</summary>
            public float Score(int x, int y)
            {
                double s = 0, s2 = 0, cross = 0;
                float[] v = this.img.v;
                for (int j = 0; j < this.ph; j++)
                {
                    int row = (y + j) * this.img.w + x, prow = j * this.pw;
                    for (int i = 0; i < this.pw; i++)
                    {
                        float p = v[row + i];
                        s += p;
                        s2 += p * p;
                        cross += p * this.pat[prow + i];
                    }
                }
                double var = s2 - s * s / this.pat.Length;
                if (var <= 1e-6 || this.patNorm <= 1e-6)
                    return 0;
                return (float)Math.Max(0, Math.Min(1, cross / Math.Sqrt(var * this.patNorm)));
            }
        }

        /// <summary>
        /// Scores every position on the smallest reduction whose pattern keeps at least
        /// minReducedArea pixels and takes its best local maxima. Each is refined one size up at
        /// a time within 2 px, and dropped when it falls under half the minimum score. Hits under
        /// the minimum score, or near a better hit, are dropped.
        /// </summary>
        void Search(Plane window)
        {
            this.positions = new List<MatchPosition>();
            if (this.pattern == null || this.pattern.v.Length == 0 || this.pattern.h > window.h || this.pattern.w > window.w)
                return;

            List<Level> levels = new List<Level>();
            Plane img = window, pat = this.pattern;
            levels.Add(new Level(img, pat));
            while ((pat.w / 2) * (pat.h / 2) >= Math.Max(this.minReducedArea, 1))
            {
                img = img.Reduce();
                pat = pat.Reduce();
                levels.Add(new Level(img, pat));
            }

            // Scores at a reduced size run lower than at full size, hence the lower bar there.
            Level top = levels[levels.Count - 1];
            float bar = levels.Count > 1 ? this.minScore / 2 : this.minScore;
            float[,] map = new float[top.MaxY + 1, top.MaxX + 1];
            for (int y = 0; y <= top.MaxY; y++)
                for (int x = 0; x <= top.MaxX; x++)
                    map[y, x] = top.Score(x, y);
            List<MatchPosition> candidates = new List<MatchPosition>();
            for (int y = 0; y <= top.MaxY; y++)
                for (int x = 0; x <= top.MaxX; x++)
                {
                    float v = map[y, x];
                    bool peak = v >= bar;
                    for (int dy = -1; dy <= 1 && peak; dy++)
                        for (int dx = -1; dx <= 1 && peak; dx++)
                            if (y + dy >= 0 && x + dx >= 0 && y + dy <= top.MaxY && x + dx <= top.MaxX && map[y + dy, x + dx] > v)
                                peak = false;
                    if (peak)
                        candidates.Add(new MatchPosition { xLeft = x, yTop = y, fScore = v });
                }
            candidates = candidates.OrderByDescending(c => c.fScore).Take(8 + 4 * this.maxPositions).ToList();

            for (int l = levels.Count - 2; l >= 0; l--)
            {
                Level lv = levels[l];
                foreach (MatchPosition c in candidates)
                {
                    int bx = c.xLeft * 2, by = c.yTop * 2;
                    c.fScore = -1;
                    for (int y = Math.Max(0, by - 2); y <= Math.Min(lv.MaxY, by + 3); y++)
                        for (int x = Math.Max(0, bx - 2); x <= Math.Min(lv.MaxX, bx + 3); x++)
                        {
                            float v = lv.Score(x, y);
                            if (v > c.fScore)
                            {
                                c.fScore = v;
                                c.xLeft = x;
                                c.yTop = y;
                            }
                        }
                }
                candidates = candidates.Where(c => c.fScore >= bar).ToList();
            }

            int nx = this.nearX >= 0 ? this.nearX : this.pattern.w / 2;
            int ny = this.nearY >= 0 ? this.nearY : this.pattern.h / 2;
            foreach (MatchPosition c in candidates.Where(c => c.fScore >= this.minScore).OrderByDescending(c => c.fScore))
            {
                if (this.positions.Count >= this.maxPositions)
                    break;
                if (!this.positions.Any(p => Math.Abs(p.xLeft - c.xLeft) <= nx && Math.Abs(p.yTop - c.yTop) <= ny))
                    this.positions.Add(c);
            }
        }
    }
}
