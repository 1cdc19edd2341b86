/*
 * Tests ImageRelation, which matches marks learned from a reference image in a moved image.
 * Learned builds a scene of marks and learns its ROIs, and the moved image is the same scene
 * offset by Shift. Every found point must therefore be its learned ROI location plus (23, -17),
 * with a score above 0.9. A separate test repeats a call with two candidate matches and checks
 * that the working set stays flat. The collection turns off parallel runs so that other tests do
 * not disturb that memory reading.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Xunit;

namespace UTAutoAlignmark.Tests
{
    /// <summary>Runs alone, after the other tests, as one of its tests reads the process's memory.</summary>
    [CollectionDefinition(nameof(RelationTests), DisableParallelization = true)]
    public class RelationCollection { }

    [Collection(nameof(RelationTests))]
    public class RelationTests
    {
        /// <summary>
        /// An ROI learned at (100, 100) is expected at (123, 83) in the moved image.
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
            // ptStandard must list the learned ROI top-left corners exactly, in the same order as
            // AutoROIs.
            Assert.Equal(data.AutoROIs.Select(r => (PointF)r.Location), ptStandard);
            for (int i = 0; i < ptOrg.Count; i++)
            {
                // This is exact float equality, so any subpixel error in the match fails the test.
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

            // The last argument is an optional 24-bit image for the overlay; ImageRelation fills
            // the ref lists and returns true on success.
            Assert.True(AutoAlignmark.ImageRelation(moved, reference, null, null, data, ref ptOrg, ref ptStandard, ref scores, overlay));

            AssertPairsDifferByTheShift(data, ptOrg, ptStandard, scores);
            // Green holds the registered image, red each mark's pattern where it was found, and
            // each found mark is outlined in blue (65, 105, 225).
            Rectangle mark = data.AutoROIs[0];
            // Found points are PointF, so they are rounded before being used as pixel coordinates;
            // the +30 offset below lands inside the mark.
            Point found = Point.Round(ptOrg[0]);
            Assert.Equal(Scene.Pixel(moved, found.X + 30, found.Y + 30), Scene.Pixel(overlay, found.X + 30, found.Y + 30, 1));
            Assert.Equal(Scene.Pixel(reference, mark.X + 30, mark.Y + 30), Scene.Pixel(overlay, found.X + 30, found.Y + 30, 2));
            // The channels are stored blue, green, red, so channels 0, 1 and 2 read 225, 105, 65.
            // The point sampled is the middle of the outline's top edge.
            Assert.Equal(new byte[] { 225, 105, 65 }, new[] { 0, 1, 2 }.Select(c => Scene.Pixel(overlay, found.X + mark.Width / 2, found.Y, c)));
        }

        [Fact]
        public void WithNoCompareRangeThePatternsAreSoughtInTheWideWindow()
        {
            Scene scene;
            AutoAlignmark.AutoROIData data = Learned(out scene);
            data.CompareRanges.Clear();
            List<PointF> ptOrg = new List<PointF>(), ptStandard = new List<PointF>();
            List<float> scores = new List<float>();

            // No overlay image is passed here.
            AutoAlignmark.ImageRelation(scene.Image(Shift.Width, Shift.Height), scene.Image(), null, null, data, ref ptOrg, ref ptStandard, ref scores);

            AssertPairsDifferByTheShift(data, ptOrg, ptStandard, scores);
        }

        [Fact]
        public void AmbiguousCandidatesLeaveNoImageBehind()
        {
            // The registered image holds the compare range's cross twice, so pass 1 weighs two
            // candidates, each with a compare image of the reference's size.
            Scene reference = new Scene(2000, 2000), moved = new Scene(2000, 2000);
            reference.Cross(1000, 1000, 36);
            // Moved holds two crosses 100 px apart, both within the ROISearch_ext of 150 around
            // the compare range at (990, 990).
            moved.Cross(1010, 995, 36);
            moved.Cross(1110, 995, 36);
            AutoAlignmark.AutoROIData data = new AutoAlignmark.AutoROIData();
            data.CompareRanges.Add(new Rectangle(990, 990, 56, 56));
            data.autoRoIParam.RegisterParam.MatchFindUniROI.ROISearch_ext = 150;
            UTCommonDOTNET.ImgInfo infoStandard = reference.Image(), infoOrg = moved.Image();
            List<PointF> ptOrg = new List<PointF>(), ptStandard = new List<PointF>();
            List<float> scores = new List<float>();
            // Collecting and waiting for finalizers first keeps garbage that has not yet been
            // collected out of the reading.
            Func<long> memory = () =>
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                return Process.GetCurrentProcess().WorkingSet64;
            };

            // This first call comes before the baseline, so one-time allocations are not counted
            // as growth.
            AutoAlignmark.ImageRelation(infoOrg, infoStandard, null, null, data, ref ptOrg, ref ptStandard, ref scores);
            long before = memory();
            for (int i = 0; i < 5; i++)
                AutoAlignmark.ImageRelation(infoOrg, infoStandard, null, null, data, ref ptOrg, ref ptStandard, ref scores);

            // Two images of 4 MB a call would add 40 MB.
            Assert.True(memory() - before < 10 << 20);
        }
    }
}
