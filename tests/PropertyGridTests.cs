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
    }
}
