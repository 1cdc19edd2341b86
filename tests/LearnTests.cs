/*
 * Checks automatic mark learning on one 800 x 800 scene that all tests share, learning it against
 * a blank second image or a drawn one. A shape counts as learned when its centre lies in any
 * rectangle of AutoROIs or CompareRanges. Settings start from Scene.Param, and each test changes
 * only the switches it examines.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

namespace UTAutoAlignmark.Tests
{
    public class LearnTests
    {
        /// <summary>
        /// Both lists are filled through the out arguments of the Marks call in the next
        /// initializer. distinct holds 15 shape centres and repeated holds the two cross centres.
        /// </summary>
        static List<Point> distinct, repeated;
        static readonly Scene Marks = Scene.Marks(out distinct, out repeated);

        static AutoAlignmark.AutoROIData Learn(AutoAlignmark.AutoRoIParam param)
        {
            return Scene.Learn(Marks.Image(), Scene.Blank(Marks.W, Marks.H, 8), param);
        }

        static void AssertEveryDistinctShapeLearned(AutoAlignmark.AutoROIData data)
        {
            // A centre may fall in either list; which list holds it is not checked.
            Assert.All(distinct, p => Assert.Contains(data.AutoROIs.Concat(data.CompareRanges), r => r.Contains(p)));
        }

        [Fact]
        public void DistinctShapesBecomeMarksAndARepeatedShapeDoesNot()
        {
            AutoAlignmark.AutoROIData data = Learn(Scene.Param());
            AssertEveryDistinctShapeLearned(data);
            // Empty rectangles fail too, so zero-size AutoROIs cannot pass by covering nothing.
            Assert.DoesNotContain(data.AutoROIs, r => r.IsEmpty || repeated.Any(p => r.Contains(p)));
            Assert.NotEmpty(data.CompareRanges);
        }

        [Theory]
        [InlineData(2, 4)]
        [InlineData(4, 2)]
        public void ANonSquareGridLearnsEveryMark(int splitRow, int splitCol)
        {
            AutoAlignmark.AutoRoIParam param = Scene.Param();
            param.SplitRow = splitRow;
            param.SplitCol = splitCol;
            AssertEveryDistinctShapeLearned(Learn(param));
        }

        [Fact]
        public void TheHarrisCornerModeFindsMarksAtCorneredShapes()
        {
            AutoAlignmark.AutoRoIParam param = Scene.Param();
            param.BSGroupROIParam.BSGroupROI = false;
            param.ConerROIParam.ConerMode = ConerRoIMode.HarrirConer;
            AssertEveryDistinctShapeLearned(Learn(param));
        }

        [Fact]
        public void TheBSSearchLearnsBlobsStrictlyWithinTheAreaBoundsAndClearOfTheBorder()
        {
            List<Point> distinct, repeated;
            Scene scene = Scene.Marks(out distinct, out repeated);
            // This T spans x 6..42 and y 300..336, with its centre at (24, 318). The rectangle
            // drawn at (2, 296) below covers it, at an area of 1936, and lies inside the 30 px
            // BorderIgnore.
            scene.T(6, 300, 36);
            Scene bs = new Scene(scene.W, scene.H);
            bs.Rect(52, 58, 70, 55, 255);
            bs.Rect(258, 268, 75, 58, 255);
            // This blob is 80 x 60, exactly the 4800 of BSAreaMax, and it covers distinct[9],
            // which is cell 10 centred at (490, 503). The 10 x 10 blob after it equals BSAreaMin
            // and covers distinct[14] at (693, 710). Neither bound counts as inside.
            bs.Rect(465, 475, 80, 60, 255);
            bs.Rect(675, 692, 10, 10, 255);
            bs.Rect(2, 296, 44, 44, 255);
            AutoAlignmark.AutoRoIParam param = Scene.Param();
            // With the corner search off, only the BS search can produce these rectangles.
            param.ConerROIParam.ConerROI = false;
            param.BSGroupROIParam.BSAreaMin = 100;
            param.BSGroupROIParam.BSAreaMax = 80 * 60;

            AutoAlignmark.AutoROIData data = Scene.Learn(scene.Image(), bs.Image(), param);

            List<Rectangle> learned = data.AutoROIs.Concat(data.CompareRanges).ToList();
            Assert.Contains(learned, r => r.Contains(distinct[0]));
            Assert.Contains(learned, r => r.Contains(distinct[5]));
            Assert.DoesNotContain(learned, r => r.Contains(distinct[9]) || r.Contains(distinct[14]) || r.Contains(new Point(24, 318)));
        }
    }
}
