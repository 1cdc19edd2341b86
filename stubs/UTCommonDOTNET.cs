// Stand-in for the maker's library UTCommonDOTNET, which cannot be had here: the image
// header, ROI, contour path and blob run types, with only the members that src/ calls.
using System;

namespace UTCommonDOTNET
{
    /// <summary>A rectangle of interest: origin and size in pixels.</summary>
    public struct ROIInfo
    {
        public int orgx, orgy, width, height;

        public ROIInfo(int x, int y, int w, int h)
        {
            this.orgx = x;
            this.orgy = y;
            this.width = w;
            this.height = h;
        }
    }

    /// <summary>
    /// Header of an unmanaged pixel buffer. Operations work on ROI when bROI is true, else on
    /// the whole image.
    /// </summary>
    public class ImgInfo
    {
        public int width, height, bitPerPixel, rowpitch;
        public IntPtr pImgMem;
        public bool bROI;
        public ROIInfo ROI;

        public int GetWidth() { return this.width; }
        public int GetHeight() { return this.height; }

        /// <summary>Copies the whole header of other, ROI and bROI included; the pixels are shared.</summary>
        public void CopyImgInfo(ImgInfo other)
        {
            this.width = other.width;
            this.height = other.height;
            this.bitPerPixel = other.bitPerPixel;
            this.rowpitch = other.rowpitch;
            this.pImgMem = other.pImgMem;
            this.bROI = other.bROI;
            this.ROI = other.ROI;
        }
    }

    public class UTPath
    {
        public int m_nX, m_nY;
    }

    public class UTPathVector
    {
        readonly System.Collections.Generic.List<UTPath> elements = new System.Collections.Generic.List<UTPath>();

        public void addelement(UTPath p) { this.elements.Add(p); }
        public int GetNumElements() { return this.elements.Count; }
        public UTPath GetElement(int i) { return this.elements[i]; }
    }

    /// <summary>One horizontal run of a blob: n32Len pixels from (n32OrgX, n32OrgY).</summary>
    public class UTRunData
    {
        public int n32OrgX, n32OrgY, n32Len;
    }

    public enum UT_OBJECT_FEATURES { UT_N_FEATURE_AREA }
    public enum UT_SORT_OPTIONS { UT_DESCEND }
    public enum UT_CONTOUR_MODE { UT_CONTOUR_MODE_BORDER }
    public enum UT_CONTOUR_THRESHOLD { UT_CONTOUR_THRESHOLD_INCREASING }
    public enum UT_CONNEXITY { UT_C8_CONNEXITY }
}
