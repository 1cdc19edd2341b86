/*
 * Checks what a property grid sees through TypeDescriptor. ShowDebugParam decides whether
 * SaveDebugImg is browsable, and each section's converter gives the short text shown on its
 * collapsed row.
 */
using System.ComponentModel;
using Xunit;

namespace UTAutoAlignmark.Tests
{
    public class PropertyGridTests
    {
        [Fact]
        public void ShowDebugParamSwitchesWhetherSaveDebugImgIsShown()
        {
            AutoAlignmark.AutoRoIParam param = new AutoAlignmark.AutoRoIParam();
            param.ShowDebugParam(true);
            Assert.True(TypeDescriptor.GetProperties(param)["SaveDebugImg"].IsBrowsable);
            param.ShowDebugParam(false);
            Assert.False(TypeDescriptor.GetProperties(param)["SaveDebugImg"].IsBrowsable);
        }

        static string Summary(object value)
        {
            // Returns the text a grid shows beside a collapsed object.
            return TypeDescriptor.GetConverter(value).ConvertToString(value);
        }

        [Fact]
        public void CollapsedRowsShowWhetherTheBSAndCornerSearchesAreOn()
        {
            AutoAlignmark.AutoRoIParam param = new AutoAlignmark.AutoRoIParam();
            // A new parameter set has both searches on, shown as V. Off shows as X, and the
            // remaining sections show an empty string.
            Assert.Equal("V", Summary(param.BSGroupROIParam));
            Assert.Equal("V", Summary(param.ConerROIParam));
            param.BSGroupROIParam.BSGroupROI = false;
            param.ConerROIParam.ConerROI = false;
            Assert.Equal("X", Summary(param.BSGroupROIParam));
            Assert.Equal("X", Summary(param.ConerROIParam));
            Assert.Equal("", Summary(param));
            Assert.Equal("", Summary(param.RegisterParam));
            Assert.Equal("", Summary(param.RegisterParam.MatchFindUniROI));
        }
    }
}
