// Stand-in for the maker's library UTBlob64, which cannot be had here: labelling of
// 8-connected objects into runs, with their area, bounding box and a border pixel, and only
// the members that src/ calls. src/ names UTObjectData with no namespace, so it stands in the
// global one.
using System;
using System.Collections.Generic;
using System.Linq;
using UTCommonDOTNET;
using UTStubs;

/// <summary>Features of one object: area, bounding box centre and size, a pixel on its border.</summary>
public class UTObjectData
{
    public int n_Area;
    public float f_Limit_Center_X, f_Limit_Center_Y, f_Limit_Width, f_Limit_Height;
    public int n_Contour_X, n_Contour_Y;
    internal List<UTRunData> runs = new List<UTRunData>();
}

namespace UTBlob64
{
    public class UTBlob
    {
        int threshold = 128;
        List<UTObjectData> objects = new List<UTObjectData>();

        public void SetThreshold(int t) { this.threshold = t; }

        /// <summary>
        /// Labels the 8-connected objects of pixels >= the threshold. The flag chooses nothing
        /// here: src/ reads the same objects whichever it passes.
        /// </summary>
        public void BuildObjects(ImgInfo img, bool flag)
        {
            this.Build(img, true);
        }

        /// <summary>Labels the 8-connected objects of pixels below the threshold.</summary>
        public void BuildBlackObjects(ImgInfo img, bool flag)
        {
            this.Build(img, false);
        }

        void Build(ImgInfo img, bool bright)
        {
            ROIInfo r = Pixels.Region(img);
            byte[,] a = Pixels.Read(img);
            List<UTRunData> runs = new List<UTRunData>();
            List<int> parent = new List<int>();
            Func<int, int> find = i =>
            {
                while (parent[i] != i)
                    i = parent[i] = parent[parent[i]];
                return i;
            };

            int prevStart = 0, prevEnd = 0;
            for (int y = 0; y < r.height; y++)
            {
                int rowStart = runs.Count;
                for (int x = 0; x < r.width; x++)
                {
                    if ((a[y, x] >= this.threshold) != bright)
                        continue;
                    int x0 = x;
                    while (x + 1 < r.width && (a[y, x + 1] >= this.threshold) == bright)
                        x++;
                    int id = runs.Count;
                    runs.Add(new UTRunData { n32OrgX = x0 + r.orgx, n32OrgY = y + r.orgy, n32Len = x - x0 + 1 });
                    parent.Add(id);
                    // 8-connected: a run above touches this one when they overlap or meet at a corner.
                    for (int p = prevStart; p < prevEnd; p++)
                    {
                        UTRunData q = runs[p];
                        if (q.n32OrgX <= x + r.orgx + 1 && q.n32OrgX + q.n32Len - 1 >= x0 + r.orgx - 1)
                            parent[find(id)] = find(p);
                    }
                }
                prevStart = rowStart;
                prevEnd = runs.Count;
            }

            // Objects in the order their first run is met, scanning rows top-down.
            Dictionary<int, UTObjectData> byRoot = new Dictionary<int, UTObjectData>();
            this.objects = new List<UTObjectData>();
            for (int i = 0; i < runs.Count; i++)
            {
                int root = find(i);
                UTObjectData od;
                if (!byRoot.TryGetValue(root, out od))
                {
                    od = new UTObjectData();
                    byRoot[root] = od;
                    this.objects.Add(od);
                }
                od.runs.Add(runs[i]);
            }
        }

        /// <summary>Computes the features of every object; all of them, whatever the mask asks for.</summary>
        public void AnalysisFeature(int mask)
        {
            foreach (UTObjectData od in this.objects)
            {
                int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
                od.n_Area = 0;
                foreach (UTRunData rd in od.runs)
                {
                    od.n_Area += rd.n32Len;
                    minX = Math.Min(minX, rd.n32OrgX);
                    maxX = Math.Max(maxX, rd.n32OrgX + rd.n32Len - 1);
                    minY = Math.Min(minY, rd.n32OrgY);
                    maxY = Math.Max(maxY, rd.n32OrgY);
                }
                od.f_Limit_Width = maxX - minX + 1;
                od.f_Limit_Height = maxY - minY + 1;
                od.f_Limit_Center_X = minX + od.f_Limit_Width / 2;
                od.f_Limit_Center_Y = minY + od.f_Limit_Height / 2;
                // The first pixel of the top run lies on the border.
                od.n_Contour_X = od.runs[0].n32OrgX;
                od.n_Contour_Y = od.runs[0].n32OrgY;
            }
        }

        /// <summary>Sorts the objects by area, largest first; src/ asks for no other order.</summary>
        public void SortObjectsUsingFeature(UT_OBJECT_FEATURES feature, UT_SORT_OPTIONS order)
        {
            this.objects = this.objects.OrderByDescending(o => o.n_Area).ToList();
        }

        public int GetNumObjects() { return this.objects.Count; }
        public UTObjectData GetObjectData(int i) { return this.objects[i]; }
        public UTObjectData GetObjectDataEx(int i) { return this.objects[i]; }
        public int GetObjectNumRuns(UTObjectData od) { return od.runs.Count; }
        public UTRunData GetObjectRunEx(int i, int j) { return this.objects[i].runs[j]; }
    }
}
