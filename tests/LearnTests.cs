using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

namespace UTAutoAlignmark.Tests
{
    public class LearnTests
    {
        readonly ITestOutputHelper output;
        public LearnTests(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void DistinctShapesBecomeMarksAndARepeatedShapeDoesNot()
        {
            List<Point> distinct, repeated;
            Scene scene = Scene.Marks(out distinct, out repeated);
            AutoAlignmark.AutoROIData data = Scene.Learn(scene.Image(), Scene.Blank(scene.W, scene.H, 8), Scene.Param());
            foreach (var r in data.AutoROIs) output.WriteLine("mark " + r);
            foreach (var r in data.CompareRanges) output.WriteLine("cmp " + r);
            Assert.All(distinct, p => Assert.Contains(data.AutoROIs.Concat(data.CompareRanges), r => r.Contains(p)));
            Assert.DoesNotContain(data.AutoROIs, r => r.IsEmpty || repeated.Any(p => r.Contains(p)));
            Assert.NotEmpty(data.CompareRanges);
        }

        [Theory]
        [InlineData(2, 4)]
        [InlineData(4, 2)]
        public void ANonSquareGridLearnsEveryMark(int splitRow, int splitCol)
        {
            List<Point> distinct, repeated;
            Scene scene = Scene.Marks(out distinct, out repeated);
            AutoAlignmark.AutoRoIParam param = Scene.Param();
            param.SplitRow = splitRow;
            param.SplitCol = splitCol;
            AutoAlignmark.AutoROIData data = Scene.Learn(scene.Image(), Scene.Blank(scene.W, scene.H, 8), param);
            Assert.All(distinct, p => Assert.Contains(data.AutoROIs.Concat(data.CompareRanges), r => r.Contains(p)));
        }

        [Fact]
        public void TheHarrisCornerModeFindsMarksAtCorneredShapes()
        {
            List<Point> distinct, repeated;
            Scene scene = Scene.Marks(out distinct, out repeated);
            AutoAlignmark.AutoRoIParam param = Scene.Param();
            param.BSGroupROIParam.BSGroupROI = false;
            param.ConerROIParam.ConerMode = ConerRoIMode.HarrirConer;
            AutoAlignmark.AutoROIData data = Scene.Learn(scene.Image(), Scene.Blank(scene.W, scene.H, 8), param);
            Assert.All(distinct, p => Assert.Contains(data.AutoROIs.Concat(data.CompareRanges), r => r.Contains(p)));
        }

        [Fact]
        public void TheBSSearchLearnsBlobsStrictlyWithinTheAreaBoundsAndClearOfTheBorder()
        {
            List<Point> distinct, repeated;
            Scene scene = Scene.Marks(out distinct, out repeated);
            scene.T(6, 300, 36);
            Scene bs = new Scene(scene.W, scene.H);
            bs.Rect(52, 58, 70, 55, 255);
            bs.Rect(258, 268, 75, 58, 255);
            bs.Rect(465, 475, 80, 60, 255);
            bs.Rect(675, 692, 10, 10, 255);
            bs.Rect(2, 296, 44, 44, 255);
            AutoAlignmark.AutoRoIParam param = Scene.Param();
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
