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
    }
}
