// Drives UTAutoAlignmark on image files: learns the marks of a CAM image, keeps them in a
// recipe file, writes the debug images and registers a third image against the CAM image.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using UTAutoAlignmark;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.WriteLine("usage: Example.exe CAM_IMAGE BS_REGION_IMAGE IMAGE_TO_REGISTER [PARAM.xml] [OUT_FOLDER]");
            Console.WriteLine("  grey-level BMP or PNG files; the BS region image is 255 where the BS region is.");
            Console.WriteLine("  PARAM.xml \"\" keeps the default settings; OUT_FOLDER defaults to this folder.");
            return 1;
        }
        AutoAlignmark.AutoRoIParam param = new AutoAlignmark.AutoRoIParam();
        // An empty fourth argument skips Load, so the defaults stay in place. Load returning false
        // ends the run with exit code 1.
        if (args.Length > 3 && args[3] != "" && !param.Load(args[3]))
        {
            Console.WriteLine("cannot read the parameters " + args[3]);
            return 1;
        }
        string outFolder = args.Length > 4 ? args[4] : ".";
        Directory.CreateDirectory(outFolder);
        // The library is pointed at outFolder, the same folder the program names at the end as
        // holding the debug images.
        AutoAlignmark.camFileFolder = outFolder;

        UTImg.UTImage cam = LoadGrey(args[0]), bs = LoadGrey(args[1]), img = LoadGrey(args[2]);
        UTCommonDOTNET.ImgInfo infoCAM = Info(cam), infoBS = Info(bs), infoImg = Info(img);
        // These are two zeroed 8-bit scratch images the size of the CAM image, passed to the
        // learning step. infoTmp1 is reused afterwards to hold the BS copy.
        UTCommonDOTNET.ImgInfo infoTmp1 = Info(new UTImg.UTImage(infoCAM.width, infoCAM.height, 8));
        UTCommonDOTNET.ImgInfo infoTmp2 = Info(new UTImg.UTImage(infoCAM.width, infoCAM.height, 8));

        AutoAlignmark.AutoROIData data = new AutoAlignmark.AutoROIData();
        // Debug0015 reads its parameters from loaded.autoRoIParam, so they go into data before
        // data is saved.
        data.autoRoIParam.Copy(param);
        AutoAlignmark.LearnAutoAlignMark(infoCAM, infoBS, infoTmp1, infoTmp2, param, ref data);
        foreach (Rectangle r in data.AutoROIs)
            Console.WriteLine("mark " + r);
        foreach (Rectangle r in data.CompareRanges)
            Console.WriteLine("compare range " + r);

        string recipe = Path.Combine(outFolder, "recipe.dat");
        data.Save(recipe);
        AutoAlignmark.AutoROIData loaded = new AutoAlignmark.AutoROIData();
        // Everything after this works on the reloaded recipe, not on data. That way the saved file
        // is what gets used.
        loaded.Load(recipe);
        Console.WriteLine("recipe " + recipe + ": " + loaded.AutoROIs.Count + " marks, " + loaded.CompareRanges.Count + " compare ranges");

        // Debug0015 overwrites the BS region image it is given, so it gets a copy.
        UTImgProc.ImgOper8.ImgCopy(infoBS, infoTmp1);
        UTCommonDOTNET.ImgInfo infoDebug = Info(new UTImg.UTImage(infoCAM.width, infoCAM.height, 24));
        AutoAlignmark.Debug0015(infoCAM, infoTmp1, infoDebug, loaded, loaded.autoRoIParam);

        List<PointF> ptImg = new List<PointF>(), ptCAM = new List<PointF>();
        List<float> scores = new List<float>();
        UTCommonDOTNET.ImgInfo infoOverlay = Info(new UTImg.UTImage(infoImg.width, infoImg.height, 24));
        // ptImg, ptCAM and scores come back as parallel lists. The loop below reads all three at
        // the same index i.
        AutoAlignmark.ImageRelation(infoImg, infoCAM, null, null, loaded, ref ptImg, ref ptCAM, ref scores, infoOverlay);
        UTTBNEC.CommonFunc.SaveImage(infoOverlay, Path.Combine(outFolder, "ImageRelation_" + AutoAlignmark.camFileName + ".bmp"));
        for (int i = 0; i < ptImg.Count; i++)
            Console.WriteLine("pair CAM " + ptCAM[i] + " -> image " + ptImg[i] + " score " + scores[i].ToString("0.000"));
        Console.WriteLine("debug images in " + Path.GetFullPath(outFolder));
        return 0;
    }

    /// <summary>
    /// The header shares the image's buffer and has ROI off. The image must stay alive while the
    /// header is used.
    /// </summary>
    static UTCommonDOTNET.ImgInfo Info(UTImg.UTImage image)
    {
        UTCommonDOTNET.ImgInfo info = new UTCommonDOTNET.ImgInfo();
        image.ToImgInfo(info);
        return info;
    }

    /// <summary>Reads an image file into an 8-bit image, each pixel the mean of its red, green and blue.</summary>
    static UTImg.UTImage LoadGrey(string path)
    {
        // Cloning to 24-bit RGB turns any file format into 3-byte pixels stored blue, green, red.
        // The grey value is their mean, truncated: for example (30, 60, 91) gives 181 / 3 = 60.
        using (Bitmap file = new Bitmap(path))
        using (Bitmap rgb = file.Clone(new Rectangle(0, 0, file.Width, file.Height), PixelFormat.Format24bppRgb))
        {
            BitmapData bits = rgb.LockBits(new Rectangle(0, 0, rgb.Width, rgb.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            UTImg.UTImage image = new UTImg.UTImage(rgb.Width, rgb.Height, 8);
            UTCommonDOTNET.ImgInfo info = Info(image);
            byte[] row = new byte[bits.Stride], grey = new byte[rgb.Width];
            for (int y = 0; y < rgb.Height; y++)
            {
                // A whole stride is read, padding included, but only the first 3 * width bytes are
                // used. Only width bytes are written into each destination row, which is rowpitch
                // bytes apart.
                Marshal.Copy(bits.Scan0 + y * bits.Stride, row, 0, bits.Stride);
                for (int x = 0; x < rgb.Width; x++)
                    grey[x] = (byte)((row[3 * x] + row[3 * x + 1] + row[3 * x + 2]) / 3);
                Marshal.Copy(grey, 0, info.pImgMem + y * info.rowpitch, rgb.Width);
            }
            // The bits are unlocked before the using blocks dispose both bitmaps. The returned
            // image owns its own copy of the pixels.
            rgb.UnlockBits(bits);
            return image;
        }
    }
}
