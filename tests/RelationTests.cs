using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace UTAutoAlignmark.Tests
{
    public class RelationTests
    {
        /// <summary>
        /// Both components are non-zero, one negative, so a swapped or mis-signed axis fails the
        /// test.
        /// </summary>
        static readonly Size Shift = new Size(23, -17);

        static AutoAlignmark.AutoROIData Learned(out Scene scene)
        {
            List<Point> distinct, repeated;
            scene = Scene.Marks(out distinct, out repeated);
            AutoAlignmark.AutoRoIParam param = Scene.Param();
            // Narrower than the shift: pass 2 finds the marks only around pass 1's shift.
            param.RegisterParam.MatchFindUniROI.ROISearch_extMin = 10;
            return Scene.Learn(scene.Image(), Scene.Blank(scene.W, scene.H, 8), param);
        }

        static void AssertPairsDifferByTheShift(AutoAlignmark.AutoROIData data, List<PointF> ptOrg, List<PointF> ptStandard, List<float> scores)
        {
            Assert.Equal(data.AutoROIs.Count, ptOrg.Count);
            // ptStandard holds each AutoROI's top-left corner, in the same order.
            Assert.Equal(data.AutoROIs.Select(r => (PointF)r.Location), ptStandard);
            for (int i = 0; i < ptOrg.Count; i++)
            {
                // Each found point must equal its standard point moved by the shift, for example
                // (x + 23, y - 17).
                Assert.Equal(ptStandard[i] + Shift, ptOrg[i]);
                Assert.True(scores[i] > 0.9f);
            }
        }

        [Fact]
        public void RegistersAShiftedCopyAndDrawsTheOverlay()
        {
            Scene scene;
            AutoAlignmark.AutoROIData data = Learned(out scene);
            UTCommonDOTNET.ImgInfo reference = scene.Image(), moved = scene.Image(Shift.Width, Shift.Height);
            UTCommonDOTNET.ImgInfo overlay = Scene.Blank(scene.W, scene.H, 24);
            List<PointF> ptOrg = new List<PointF>(), ptStandard = new List<PointF>();
            List<float> scores = new List<float>();

            Assert.True(AutoAlignmark.ImageRelation(moved, reference, null, null, data, ref ptOrg, ref ptStandard, ref scores, overlay));

            AssertPairsDifferByTheShift(data, ptOrg, ptStandard, scores);
            // Green holds the registered image, red each mark's pattern where it was found, and
            // each found mark is outlined in blue (65, 105, 225).
            Rectangle mark = data.AutoROIs[0];
            Point found = Point.Round(ptOrg[0]);
            // Channel 1 (green) matches the moved image at a point 30 px inside the found mark.
            Assert.Equal(Scene.Pixel(moved, found.X + 30, found.Y + 30), Scene.Pixel(overlay, found.X + 30, found.Y + 30, 1));
            Assert.Equal(Scene.Pixel(reference, mark.X + 30, mark.Y + 30), Scene.Pixel(overlay, found.X + 30, found.Y + 30, 2));
            // Bytes run blue, green, red, so (65, 105, 225) reads 225, 105, 65; the point is the
            // middle of the outline's top edge.
            Assert.Equal(new byte[] { 225, 105, 65 }, new[] { 0, 1, 2 }.Select(c => Scene.Pixel(overlay, found.X + mark.Width / 2, found.Y, c)));
        }

        [Fact]
        public void WithNoCompareRangeThePatternsAreSoughtInTheWideWindow()
        {
            Scene scene;
            AutoAlignmark.AutoROIData data = Learned(out scene);
            // With no compare ranges, the marks must still be found, now within the wider window.
            data.CompareRanges.Clear();
            List<PointF> ptOrg = new List<PointF>(), ptStandard = new List<PointF>();
            List<float> scores = new List<float>();

            AutoAlignmark.ImageRelation(scene.Image(Shift.Width, Shift.Height), scene.Image(), null, null, data, ref ptOrg, ref ptStandard, ref scores);

            AssertPairsDifferByTheShift(data, ptOrg, ptStandard, scores);
        }
    }
}
