/*
 * Checks that AutoAlignmark writes its debug bitmaps into the static camFileFolder: one test calls
 * Debug0015 directly and reads back pixel colours, and the other runs learning three times with
 * more flags set each time and checks which files appear. Each test first points camFileFolder at
 * a new empty temporary folder through Folder, so files left by an earlier run cannot satisfy a
 * later assertion. Because that folder is shared static state, the tests are kept in one class,
 * which makes them run one at a time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Xunit;

namespace UTAutoAlignmark.Tests
{
    /// <summary>One class, so that its tests, which set the static output folder, run one at a time.</summary>
    public class DebugImageTests
    {
        static string Folder()
        {
            // The "N" format gives the GUID's 32 hex digits with no hyphens, so every call gets a
            // folder name of its own.
            string folder = Path.Combine(Path.GetTempPath(), "utalign-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // This must be set before any call that writes images, because the writers read the
            // static field and not the returned path.
            AutoAlignmark.camFileFolder = folder;
            return folder;
        }

        [Fact]
        public void Debug0015WritesTheGridAndTheBoxes()
        {
            string folder = Folder();
            AutoAlignmark.AutoROIData data = new AutoAlignmark.AutoROIData();
            data.AutoROIs.Add(new Rectangle(100, 100, 80, 60));
            data.CompareRanges.Add(new Rectangle(500, 500, 90, 70));
            data.autoRoIParam.SplitRow = 2;
            data.autoRoIParam.SplitCol = 4;
            List<Point> distinct, repeated;
            UTCommonDOTNET.ImgInfo cam = Scene.Marks(out distinct, out repeated).Image();

            // Both blank images are 800×800 like the expected output, one 8-bit and one 24-bit.
            AutoAlignmark.Debug0015(cam, Scene.Blank(800, 800, 8), Scene.Blank(800, 800, 24), data, data.autoRoIParam);

            using (Bitmap bmp = new Bitmap(Path.Combine(folder, "Debug0015_AutoROIcam.bmp")))
            {
                Assert.Equal(new Size(800, 800), bmp.Size);
                // SplitCol 4 gives vertical lines 200 px apart; SplitRow 2 a horizontal line at 400.
                foreach (Point p in new[] { new Point(200, 30), new Point(600, 700), new Point(30, 400) })
                    Assert.Equal(Color.FromArgb(100, 100, 100).ToArgb(), bmp.GetPixel(p.X, p.Y).ToArgb());
                // (140, 100) lies on the top edge of the AutoROI box, which spans x 100 to 180 at
                // y 100.
                Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(140, 100).ToArgb());
                // (545, 570) lies on the bottom edge of the compare range: 500 + 70 = 570, and x
                // 545 falls within 500 to 590.
                Assert.Equal(Color.Lime.ToArgb(), bmp.GetPixel(545, 570).ToArgb());
                // The camera image shows in every channel (the BS image is empty): here the first L.
                Assert.Equal(Color.FromArgb(200, 200, 200).ToArgb(), bmp.GetPixel(62, 70).ToArgb());
            }
        }

        [Fact]
        public void LearningWritesItsDebugImagesOnlyWhenAsked()
        {
            List<Point> distinct, repeated;
            Scene scene = Scene.Marks(out distinct, out repeated);
            AutoAlignmark.AutoRoIParam param = Scene.Param();
            string quiet = Folder();
            Scene.Learn(scene.Image(), Scene.Blank(scene.W, scene.H, 8), param);
            // With every debug flag off, learning must leave the folder empty.
            Assert.Empty(Directory.GetFiles(quiet));

            // The per-step Debug flags show in the property grid while SaveDebugImg is hidden.
            string steps = Folder();
            param.BSGroupROIParam.Debug = true;
            param.ConerROIParam.Debug = true;
            Scene.Learn(scene.Image(), Scene.Blank(scene.W, scene.H, 8), param);
            // The step flags alone write only their own step images, and never the AutoROI one.
            Assert.False(File.Exists(Path.Combine(steps, "0015_AutoROI_cam.bmp")));
            foreach (string name in new[] { "0015_BSGroup_cam.bmp", "0015_ConerGroupcam.bmp" })
                using (Bitmap bmp = new Bitmap(Path.Combine(steps, name)))
                    Assert.Equal(new Size(scene.W, scene.H), bmp.Size);

            string folder = Folder();
            // The step flags are still true from the previous run, so this run adds the two
            // remaining files to the step images.
            param.SaveDebugImg = true;
            Scene.Learn(scene.Image(), Scene.Blank(scene.W, scene.H, 8), param);
            foreach (string name in new[] { "0015_BSGroup_cam.bmp", "0015_Conercam.bmp", "0015_ConerGroupcam.bmp", "0015_AutoROI_cam.bmp" })
                using (Bitmap bmp = new Bitmap(Path.Combine(folder, name)))
                    Assert.Equal(new Size(scene.W, scene.H), bmp.Size);
        }
    }
}
