/*
 * Tests UserManagement members that need no database or directory: image URLs with encrypted query
 * values, image conversion and resizing with System.Drawing, and the log file with its collected
 * error mail body. Each test instance gets its own temporary directory, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using UMS.Common;
using Xunit;
using UM = UserManagement.UserManagement;

namespace UMS.Tests.Offline
{
    public class OfflineFileTests : IDisposable
    {
        readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName + "/";
        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Splits a URL's query into ordered key/value pairs after checking its path and that no
        /// raw '+' remains. Only the first '=' is split on, because a value may itself contain '='.
        /// </summary>
        static Dictionary<string, string> Query(string url, string path)
        {
            Assert.StartsWith(path + "?", url);
            Assert.DoesNotContain("+", url);
            return url.Substring(path.Length + 1).Split('&').Select(p => p.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
        }

        [Fact]
        public void GetImage_BuildsEncryptedQuery()
        {
            var um = new UM { sPicHash = "PicHash" };
            const string auth = "/webservices/getImage.ashx", anon = "/WebServicesAnonymous/getImage.ashx";
            // Without an explicit flag, returndefault is True.
            var q = Query(um.GetImage("jens", PictureTypes.UserImage, "1"), auth);
            Assert.Equal(new[] { "id", "type", "username", "returndefault" }, q.Keys);
            Assert.Equal("True", q["returndefault"]);
            // The anonymous variant produces the same query under a different path.
            Assert.Equal(q, Query(um.GetImageAnonymous("jens", PictureTypes.UserImage, "1"), anon));

            var q2 = Query(um.GetImage(PictureTypes.UserImage, "1", false), auth);
            // Without a user name, the query has only id, type and returndefault.
            Assert.Equal(new[] { q["id"], q["type"], "False" }, q2.Values);
            // PictureSize.T64x84 is 1, so its part equals that of pictureID "1".
            var q3 = Query(um.GetImage(PictureTypes.UserImage, "1", PictureSize.T64x84), auth);
            Assert.Equal(new[] { q["id"], q["type"], q["id"], "True" }, q3.Values);
            var a = Query(um.GetImageAnonymous("jens", PictureTypes.UserImage, "2", PictureSize.T64x84), anon);
            Assert.Equal(new[] { "id", "type", "username", "picturesize", "returndefault" }, a.Keys);
            Assert.Equal(q["id"], a["picturesize"]);
            Assert.Equal(q["username"], a["username"]);

            // Tries picture ids 0 to 99 until one encrypts to a value with an escaped plus
            // ("%2b"), then Query confirms no raw '+' is left.
            var plus = Enumerable.Range(0, 100).Select(i => um.GetImage(PictureTypes.UserImage, i.ToString())).First(u => u.Contains("%2b"));
            Query(plus, auth);
        }

        [Fact]
        public void Images_ConvertAndResize()
        {
            var um = new UM();
            var file = dir + "in.png";
            using (var bmp = new Bitmap(4, 3))
            {
                using (var g = Graphics.FromImage(bmp))
                    g.Clear(Color.Red);
                bmp.Save(file, ImageFormat.Png);
            }
            var b64 = um.ImageToBase64(file);
            // ImageToBase64 must equal the base64 of ImageToByteArray for the same file.
            Assert.Equal(Convert.ToBase64String(um.ImageToByteArray(file)), b64);
            using (var img = (Bitmap)um.Base64ToImage(b64))
            {
                Assert.Equal(new Size(4, 3), img.Size);
                // The bottom-right pixel stays red, so the pixel data survives the round trip.
                Assert.Equal(Color.Red.ToArgb(), img.GetPixel(3, 2).ToArgb());
                // The decoded image is re-encoded as PNG, and its leading bytes are compared with
                // a fixed sequence.
                Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47 }, Convert.FromBase64String(um.ImageToBase64(img, ImageFormat.Png)).Take(4));
            }
            // The 4x3 PNG is resized to 8x6 and saved as JPEG, and both the size and the format
            // are checked.
            um.ResizeImageFromFileToFile(file, dir + "out.jpg", ImageFormat.Jpeg, 8, 6);
            using (var img = Image.FromFile(dir + "out.jpg"))
            {
                Assert.Equal(new Size(8, 6), img.Size);
                Assert.Equal(ImageFormat.Jpeg, img.RawFormat);
            }
        }

        [Fact]
        public void LogFile_WritesEntriesAndCollectsErrors()
        {
            var um = new UM { Path = dir, ScriptName = "Job", UseLogFile = true };
            um.CreateLogFile();
            um.Write2LogFile("Start", "", true);
            um.Write2LogFile("Step", "ok", false);
            // The null character is expected to be stripped, leaving "failed".
            um.Write2LogFile("Step", "fa\0iled", true);
            um.CloseLogFile();
            // After CloseLogFile writes its closing line, further entries no longer reach the
            // file.
            um.Write2LogFile("After", "close", true);
            var lines = File.ReadAllLines(dir + "Job.Log");
            // Each line is cut at " - " so its prefix is ignored; an empty second argument leaves
            // out the tab part.
            Assert.Equal(new[] { " - Start", " - Step\t\t\tok", " - Step\t\t\tfailed", " - Program Finished Running" }, lines.Select(l => l.Substring(l.IndexOf(" - "))));
            // Only the failed step is collected into GlobalProgramErrorMailBody.
            Assert.Equal("Step\t\t\tfailed" + Environment.NewLine, um.GlobalProgramErrorMailBody);

            var off = new UM { Path = dir, ScriptName = "Off" };
            off.CreateLogFile();
            off.Write2LogFile("Step", "failed", true);
            off.Write2LogFile("Step", "ok", false);
            // With UseLogFile off, no file is created, yet the failed step is still collected.
            Assert.False(File.Exists(dir + "Off.Log"));
            Assert.Equal("Step\t\t\tfailed" + Environment.NewLine, off.GlobalProgramErrorMailBody);
        }
    }
}
