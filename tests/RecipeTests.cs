/*
 * Checks that a recipe, meaning its rectangles plus its parameter set, survives Save, Load and
 * Clone, and that AutoRoIParam reads its XML file. Recipe builds one set of non-default values,
 * and AssertSameRecipe compares them. Each test writes to its own temporary file.
 */
using System.Drawing;
using System.IO;
using Xunit;

namespace UTAutoAlignmark.Tests
{
    public class RecipeTests
    {
        static AutoAlignmark.AutoROIData Recipe()
        {
            AutoAlignmark.AutoROIData data = new AutoAlignmark.AutoROIData();
            data.AutoROIs.Add(new Rectangle(40, 45, 91, 75));
            data.AutoROIs.Add(new Rectangle(240, 54, 95, 79));
            data.CompareRanges.Add(new Rectangle(245, 254, 99, 83));
            data.autoRoIParam.SplitRow = 3;
            data.autoRoIParam.ConerROIParam.ConerMode = ConerRoIMode.HarrirConer;
            data.autoRoIParam.BSGroupROIParam.BSGroupROI = false;
            data.autoRoIParam.RegisterParam.MatchFindUniROI.MatchScore = 0.7f;
            return data;
        }

        static void AssertSameRecipe(AutoAlignmark.AutoROIData expected, AutoAlignmark.AutoROIData actual)
        {
            // List equality compares element by element, so both order and count matter.
            Assert.Equal(expected.AutoROIs, actual.AutoROIs);
            Assert.Equal(expected.CompareRanges, actual.CompareRanges);
            // These four checks use literals rather than values from expected, so this helper only
            // fits data built by Recipe.
            Assert.Equal(3, actual.autoRoIParam.SplitRow);
            Assert.Equal(ConerRoIMode.HarrirConer, actual.autoRoIParam.ConerROIParam.ConerMode);
            Assert.False(actual.autoRoIParam.BSGroupROIParam.BSGroupROI);
            Assert.Equal(0.7f, actual.autoRoIParam.RegisterParam.MatchFindUniROI.MatchScore);
        }

        [Fact]
        public void SaveLoadAndCloneKeepTheRecipe()
        {
            AutoAlignmark.AutoROIData data = Recipe();
            data.iDataVer = 7;
            data.sDllVer = "0.0.0.1";
            string path = Path.GetTempFileName();
            data.Save(path);

            AutoAlignmark.AutoROIData loaded = new AutoAlignmark.AutoROIData();
            // A stale rectangle is placed before Load. The equality check then shows that Load
            // replaces the list rather than appending to it.
            loaded.AutoROIs.Add(new Rectangle(1, 2, 3, 4));
            Assert.True(loaded.Load(path));
            AssertSameRecipe(data, loaded);
            // A saved file carries the current format and assembly versions.
            Assert.Equal(1001, loaded.iDataVer);
            Assert.Equal(typeof(AutoAlignmark).Assembly.GetName().Version.ToString(), loaded.sDllVer);

            // The clone is then changed in its list, in a top-level field and in a nested section.
            // Because loaded still matches data afterwards, none of these is shared with the
            // clone.
            AutoAlignmark.AutoROIData clone = loaded.Clone();
            AssertSameRecipe(loaded, clone);
            clone.AutoROIs.Clear();
            clone.autoRoIParam.SplitRow = 5;
            clone.autoRoIParam.RegisterParam.MatchFindUniROI.MatchScore = 0.9f;
            AssertSameRecipe(data, loaded);
        }

        [Fact]
        public void SaveWritesTheDebugFlagOffAndLeavesTheLiveOneOn()
        {
            AutoAlignmark.AutoROIData data = Recipe();
            data.autoRoIParam.SaveDebugImg = true;
            string path = Path.GetTempFileName();
            data.Save(path);

            AutoAlignmark.AutoROIData loaded = new AutoAlignmark.AutoROIData();
            loaded.Load(path);
            Assert.False(loaded.autoRoIParam.SaveDebugImg);
            // Both sides are checked: the file reads false, while data still holds true after
            // Save.
            Assert.True(data.autoRoIParam.SaveDebugImg);
        }

        [Fact]
        public void LoadingAMissingRecipeReturnsFalse()
        {
            // A missing file yields false rather than an exception.
            Assert.False(new AutoAlignmark.AutoROIData().Load(Path.Combine(Path.GetTempPath(), "no-such-recipe.dat")));
        }

        [Fact]
        public void ParamLoadReadsAnXmlFileAndRefusesAMissingOne()
        {
            string path = Path.GetTempFileName();
            // The XML sets SplitRow, CompareCt and three corner settings, with ConerROI given as
            // an attribute. SplitCol is absent, so the 4 checked below comes from the value a new
            // AutoRoIParam holds.
            File.WriteAllText(path, "<AutoRoIParam><SplitRow>3</SplitRow><CompareCt>4</CompareCt>" +
                                    "<ConerROIParam ConerROI=\"false\"><ConerMode>HarrirConer</ConerMode><InitWH>64</InitWH></ConerROIParam></AutoRoIParam>");
            AutoAlignmark.AutoRoIParam param = new AutoAlignmark.AutoRoIParam();
            Assert.True(param.Load(path));
            Assert.Equal(3, param.SplitRow);
            Assert.Equal(4, param.SplitCol);
            Assert.Equal(4, param.CompareCt);
            Assert.False(param.ConerROIParam.ConerROI);
            Assert.Equal(ConerRoIMode.HarrirConer, param.ConerROIParam.ConerMode);
            Assert.Equal(64, param.ConerROIParam.InitWH);

            // A failed Load keeps the values read before it, so SplitRow is still 3.
            Assert.False(param.Load(path + ".missing"));
            Assert.Equal(3, param.SplitRow);
        }
    }
}
