// Stand-in for the maker's library UTTBNEC, which cannot be had here: the binary record file,
// XML (de)serialization, BMP writing and ROI clipping, with only the members that src/ calls.
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using UTCommonDOTNET;
using UTStubs;

namespace UTTBNEC.IO
{
    /// <summary>
    /// Records of the recipe file: an int as four little-endian bytes, a string as the int
    /// count of its UTF-8 bytes followed by them.
    /// </summary>
    public static class MyFile
    {
        public static void WriteToFile(BinaryWriter bw, int value)
        {
            bw.Write(value);
        }

        public static void WriteToFile(BinaryWriter bw, string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
            bw.Write(bytes.Length);
            bw.Write(bytes);
        }

        public static int ReadIntValue(FileStream fs)
        {
            return BitConverter.ToInt32(ReadBytes(fs, 4), 0);
        }

        public static string ReadstringValue(FileStream fs)
        {
            return Encoding.UTF8.GetString(ReadBytes(fs, ReadIntValue(fs)));
        }

        static byte[] ReadBytes(FileStream fs, int n)
        {
            if (n < 0)
                throw new InvalidDataException("negative length in the record file");
            byte[] b = new byte[n];
            for (int got = 0; got < n; )
            {
                int k = fs.Read(b, got, n - got);
                if (k <= 0)
                    throw new EndOfStreamException();
                got += k;
            }
            return b;
        }
    }
}

namespace UTTBNEC
{
    public static class CommonFunc
    {
        public static string SerializeString<T>(ref T obj)
        {
            using (StringWriter sw = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(sw, obj);
                return sw.ToString();
            }
        }

        public static T DeSerializeString<T>(string xml)
        {
            using (StringReader sr = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(sr);
        }

        /// <summary>Reads an XML file; throws when it is missing or can't be read as a T.</summary>
        public static T DeSerializeXML<T>(string path)
        {
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read))
                return (T)new XmlSerializer(typeof(T)).Deserialize(fs);
        }

        /// <summary>
        /// Writes img (its ROI when bROI is set) as an 8- or 24-bit BMP file. src/ joins paths
        /// with '\', which is taken as this system's directory separator.
        /// </summary>
        public static unsafe void SaveImage(ImgInfo img, string path)
        {
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            ROIInfo r = Pixels.Region(img);
            int bytes = Pixels.Bpp(img);
            int pitch = (r.width * bytes + 3) & ~3;
            int palette = bytes == 1 ? 256 * 4 : 0;
            int offset = 14 + 40 + palette;
            using (BinaryWriter bw = new BinaryWriter(new FileStream(path, FileMode.Create)))
            {
                bw.Write((byte)'B');
                bw.Write((byte)'M');
                bw.Write(offset + pitch * r.height);
                bw.Write(0);
                bw.Write(offset);
                bw.Write(40);
                bw.Write(r.width);
                bw.Write(r.height);
                bw.Write((short)1);
                bw.Write((short)(bytes * 8));
                bw.Write(0);
                bw.Write(pitch * r.height);
                bw.Write(2835);
                bw.Write(2835);
                bw.Write(bytes == 1 ? 256 : 0);
                bw.Write(0);
                for (int i = 0; i < palette / 4; i++)
                    bw.Write(new byte[] { (byte)i, (byte)i, (byte)i, 0 });
                byte[] row = new byte[pitch];
                // Rows go bottom-up, as a BMP with a positive height keeps them.
                for (int y = r.height - 1; y >= 0; y--)
                {
                    byte* p = Pixels.At(img, r.orgx, r.orgy + y);
                    for (int x = 0; x < r.width * bytes; x++)
                        row[x] = p[x];
                    bw.Write(row);
                }
            }
        }

        public static bool ROICheck(ImgInfo img, ref ROIInfo roi)
        {
            return ROICheck(img.width, img.height, ref roi);
        }

        /// <summary>Clips roi to a w x h image; true when it had to be changed.</summary>
        public static bool ROICheck(int w, int h, ref ROIInfo roi)
        {
            int x0 = Math.Max(roi.orgx, 0), y0 = Math.Max(roi.orgy, 0);
            int x1 = Math.Min(roi.orgx + roi.width, w), y1 = Math.Min(roi.orgy + roi.height, h);
            ROIInfo clipped = new ROIInfo(x0, y0, Math.Max(x1 - x0, 0), Math.Max(y1 - y0, 0));
            bool changed = !clipped.Equals(roi);
            roi = clipped;
            return changed;
        }

        public static ROIInfo Rectangle2ROIInfo(Rectangle rect)
        {
            return new ROIInfo(rect.X, rect.Y, rect.Width, rect.Height);
        }
    }
}
