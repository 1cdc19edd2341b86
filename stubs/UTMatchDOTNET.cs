// Stand-in for the maker's library UTMatchDOTNET, which cannot be had here: grey-level
// normalized-correlation pattern matching with a first pass on reduced images, with only the
// members that src/ calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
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
        float[,] pattern;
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
            this.pattern = ToFloat(Pixels.Read(img));
        }

        /// <summary>
        /// As LearnPattern, keeping the pattern's pixels in the caller's buffer; false, and
        /// nothing learned, when len is too small for them.
        /// </summary>
        public bool LearnPatternEx(ImgInfo img, IntPtr buf, long len)
        {
            byte[,] a = Pixels.Read(img);
            if (len < a.Length)
                return false;
            this.pattern = ToFloat(ThroughBuffer(a, buf));
            return true;
        }

        /// <summary>Searches img's ROI for the learned pattern.</summary>
        public void Match(ImgInfo img)
        {
            this.Search(ToFloat(Pixels.Read(img)));
        }

        /// <summary>As Match, with the window copied into the caller's buffer when it fits there.</summary>
        public void MatchEx(ImgInfo img, IntPtr buf, long len)
        {
            byte[,] a = Pixels.Read(img);
            this.Search(ToFloat(len >= a.Length ? ThroughBuffer(a, buf) : a));
        }

        public void Dispose()
        {
            this.pattern = null;
            this.positions.Clear();
        }

        static byte[,] ThroughBuffer(byte[,] a, IntPtr buf)
        {
            int h = a.GetLength(0), w = a.GetLength(1);
            byte[] row = new byte[w];
            byte[,] back = new byte[h, w];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                    row[x] = a[y, x];
                Marshal.Copy(row, 0, buf + y * w, w);
                Marshal.Copy(buf + y * w, row, 0, w);
                for (int x = 0; x < w; x++)
                    back[y, x] = row[x];
            }
            return back;
        }

        static float[,] ToFloat(byte[,] a)
        {
            float[,] f = new float[a.GetLength(0), a.GetLength(1)];
            for (int y = 0; y < a.GetLength(0); y++)
                for (int x = 0; x < a.GetLength(1); x++)
                    f[y, x] = a[y, x];
            return f;
        }

        /// <summary>Each pixel the mean of a 2 x 2 block; an odd last row or column is dropped.</summary>
        static float[,] Reduce(float[,] a)
        {
            int h = a.GetLength(0) / 2, w = a.GetLength(1) / 2;
            float[,] r = new float[h, w];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    r[y, x] = (a[2 * y, 2 * x] + a[2 * y, 2 * x + 1] + a[2 * y + 1, 2 * x] + a[2 * y + 1, 2 * x + 1]) / 4;
            return r;
        }

        /// <summary>A pattern with its mean taken away, and the image's integral sums, at one size.</summary>
        class Level
        {
            public float[,] img, pat;
            public double patNorm;
            public double[,] sum, sumSq;

            public Level(float[,] img, float[,] pat)
            {
                this.img = img;
                int ph = pat.GetLength(0), pw = pat.GetLength(1);
                double mean = 0;
                foreach (float v in pat)
                    mean += v;
                mean /= pat.Length;
                this.pat = new float[ph, pw];
                for (int y = 0; y < ph; y++)
                    for (int x = 0; x < pw; x++)
                    {
                        this.pat[y, x] = (float)(pat[y, x] - mean);
                        this.patNorm += this.pat[y, x] * (double)this.pat[y, x];
                    }
                int h = img.GetLength(0), w = img.GetLength(1);
                this.sum = new double[h + 1, w + 1];
                this.sumSq = new double[h + 1, w + 1];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        double v = img[y, x];
                        this.sum[y + 1, x + 1] = v + this.sum[y, x + 1] + this.sum[y + 1, x] - this.sum[y, x];
                        this.sumSq[y + 1, x + 1] = v * v + this.sumSq[y, x + 1] + this.sumSq[y + 1, x] - this.sumSq[y, x];
                    }
            }

            public int MaxX { get { return this.img.GetLength(1) - this.pat.GetLength(1); } }
            public int MaxY { get { return this.img.GetLength(0) - this.pat.GetLength(0); } }

            /// <summary>Normalized correlation of the pattern with the image at (x, y), below 0 taken as 0.</summary>
            public float Score(int x, int y)
            {
                int ph = this.pat.GetLength(0), pw = this.pat.GetLength(1);
                double n = ph * pw;
                double s = this.sum[y + ph, x + pw] - this.sum[y, x + pw] - this.sum[y + ph, x] + this.sum[y, x];
                double s2 = this.sumSq[y + ph, x + pw] - this.sumSq[y, x + pw] - this.sumSq[y + ph, x] + this.sumSq[y, x];
                double var = s2 - s * s / n;
                if (var <= 1e-6 || this.patNorm <= 1e-6)
                    return 0;
                double cross = 0;
                for (int j = 0; j < ph; j++)
                    for (int i = 0; i < pw; i++)
                        cross += this.img[y + j, x + i] * this.pat[j, i];
                return (float)Math.Max(0, Math.Min(1, cross / Math.Sqrt(var * this.patNorm)));
            }
        }

        /// <summary>
        /// Scores every position on the smallest reduction whose pattern keeps at least
        /// minReducedArea pixels, takes its local maxima, and refines each one size up at a time
        /// within 2 px. Hits under the minimum score, or near a better hit, are dropped.
        /// </summary>
        void Search(float[,] window)
        {
            this.positions = new List<MatchPosition>();
            if (this.pattern == null || this.pattern.Length == 0 || window.Length == 0 ||
                this.pattern.GetLength(0) > window.GetLength(0) || this.pattern.GetLength(1) > window.GetLength(1))
                return;

            List<Level> levels = new List<Level>();
            float[,] img = window, pat = this.pattern;
            levels.Add(new Level(img, pat));
            while ((pat.GetLength(0) / 2) * (pat.GetLength(1) / 2) >= Math.Max(this.minReducedArea, 1))
            {
                img = Reduce(img);
                pat = Reduce(pat);
                levels.Add(new Level(img, pat));
            }

            // All positions on the smallest size; a local maximum there is a candidate. Scores at
            // a reduced size run lower than at full size, hence the lower bar.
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
            candidates = candidates.OrderByDescending(c => c.fScore).Take(32 + 8 * this.maxPositions).ToList();

            foreach (MatchPosition c in candidates)
            {
                for (int l = levels.Count - 2; l >= 0; l--)
                {
                    Level lv = levels[l];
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
            }

            int nx = this.nearX >= 0 ? this.nearX : this.pattern.GetLength(1) / 2;
            int ny = this.nearY >= 0 ? this.nearY : this.pattern.GetLength(0) / 2;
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
