/*
 * Checks the built UpdateSplash.exe from outside, loading it once by reflection into a shared
 * static field. One test opens its embedded resources and checks the images start with JPEG and
 * PNG signatures. Another parses the embedded splash markup and checks that each looked-up x:Name
 * has the expected element type. A third calls the public static LogTo against a temporary folder
 * and reads back what it wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace AlviTo.UpdateSplash.Tests
{
    public class SplashTests
    {
        // The built net48 program; only its resources and members that touch no WPF type can run here.
        private static readonly Assembly Exe =
            Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "UpdateSplash.exe"));

        [Fact]
        public void ExeCarriesItsResourcesUnderThePlainNamesTheCodeAsksFor()
        {
            // GetManifestResourceStream gives null for an unknown name, so a resource embedded
            // under another name fails the null checks.
            using (Stream hero = Exe.GetManifestResourceStream("hero.jpg"))
            using (Stream logo = Exe.GetManifestResourceStream("logo.png"))
            using (Stream xaml = Exe.GetManifestResourceStream("splash.xaml"))
            {
                Assert.NotNull(xaml);
                // JPEG data starts with FF D8 and PNG data with 0x89 then "PNG", so this proves
                // each image is the right kind, not merely present.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, ReadStart(hero, 2));
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, ReadStart(logo, 4));
            }
        }

        [Fact]
        public void SplashXamlNamesEveryElementTheCodeLooksUpWithItsType()
        {
            XDocument doc;
            using (Stream s = Exe.GetManifestResourceStream("splash.xaml")) doc = XDocument.Load(s);
            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            // ToDictionary throws on a repeated key, so a duplicate x:Name also fails this test.
            Dictionary<string, XElement> named = doc.Descendants()
                .Where(e => e.Attribute(x + "Name") != null)
                .ToDictionary(e => (string)e.Attribute(x + "Name"));

            Assert.Equal("Window", doc.Root.Name.LocalName);
            var expected = new Dictionary<string, string>
            {
                ["DragBar"] = "Grid", ["MinBtn"] = "Button", ["CloseBtn"] = "Button", ["Hero"] = "Image",
                ["Title"] = "TextBlock", ["VerChip"] = "Border", ["VerText"] = "TextBlock",
                ["ProgressArea"] = "StackPanel", ["Phase"] = "TextBlock", ["Track"] = "Border",
                ["Fill"] = "Border", ["Spectrum"] = "Rectangle", ["ShineX"] = "TranslateTransform",
                ["Percent"] = "TextBlock", ["Hint"] = "TextBlock", ["Actions"] = "StackPanel",
                ["RelaunchBtn"] = "Button", ["DownloadBtn"] = "Button",
            };
            foreach (var pair in expected)
            {
                Assert.True(named.ContainsKey(pair.Key), pair.Key + " is missing");
                Assert.Equal(pair.Value, named[pair.Key].Name.LocalName);
            }
            // The attribute is read as markup text, so a value set only by a style would not pass.
            Assert.Equal("Collapsed", (string)named["Actions"].Attribute("Visibility"));
            Assert.Equal("Collapsed", (string)named["CloseBtn"].Attribute("Visibility"));
        }

        [Fact]
        public void LogToAppendsATimestampedLineToSplashLogBesideTheConfig()
        {
            // A fresh GUID-named folder keeps runs from sharing a splash.log, and the finally
            // removes it even after a failed assertion.
            string dir = Path.Combine(Path.GetTempPath(), "splash-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try
            {
                MethodInfo logTo = Exe.GetType("AlviTo.UpdateSplash.Splash", true)
                    .GetMethod("LogTo", BindingFlags.Public | BindingFlags.Static);
                // update.json is never created; only its folder matters, since the log is expected
                // beside it.
                string config = Path.Combine(dir, "update.json");

                logTo.Invoke(null, new object[] { config, "first" });
                logTo.Invoke(null, new object[] { config, "second" });

                string[] lines = File.ReadAllLines(Path.Combine(dir, "splash.log"));
                // Two calls giving exactly two lines shows LogTo appends rather than overwrites.
                Assert.Equal(2, lines.Length);
                Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3} first$", lines[0]);
                Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3} second$", lines[1]);
            }
            finally { Directory.Delete(dir, true); }
        }

        private static byte[] ReadStart(Stream s, int count)
        {
            Assert.NotNull(s);
            var buffer = new byte[count];
            // One Read may return fewer bytes than asked, so a short stream fails here instead of
            // leaving zeros in the buffer.
            Assert.Equal(count, s.Read(buffer, 0, count));
            return buffer;
        }
    }
}
