/*
 * Tests the Manifest handler, which answers with a cache manifest for the admin console site. The
 * static constructor points the handler's private PhysicalApplicationPath at a fake site written
 * under AdminConsoleSite in the test folder. The one test checks which files get listed, the 304
 * reply to a recent If-Modified-Since, and that a later change to a referenced CSS file shows up
 * in the next manifest.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web;
using SelraNia.AdminConsole.Web;
using Xunit;

namespace SelraNia.Tests
{
    public class ManifestTests
    {
        private static readonly string SiteDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AdminConsoleSite") + Path.DirectorySeparatorChar;

        static ManifestTests()
        {
            // The handler reads the site from the application's folder, which ASP.NET gives with a closing separator.
            typeof(Manifest).GetField("PhysicalApplicationPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, SiteDir);
        }

        /// <summary>
        /// The path is relative to SiteDir and may use forward slashes; the file's folders are
        /// created first.
        /// </summary>
        private static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(SiteDir, path)));
            File.WriteAllText(Path.Combine(SiteDir, path), text);
        }

        [Fact]
        public void Manifest_ListsTheFilesThatThePageAndItsFilesName_AndAnswers304WhenNotModified()
        {
            // The page names site.css, app.js and debug.js, and site.css in turn names logo.png;
            // nothing refers to unused.css or other.png.
            Write("default.aspx", "<link href=\"Css/site.css\" /><script src=\"Scripts/app.js\"></script><script src=\"Scripts/test/debug.js\"></script>");
            Write("Css/site.css", "body { background: url(../Images/logo.png); }");
            Write("Css/unused.css", "");
            Write("Scripts/app.js", "");
            Write("Scripts/test/debug.js", "");
            Write("Images/logo.png", "");
            Write("Images/other.png", "");

            HttpContext context = LogicTests.NewContext();
            new Manifest().ProcessRequest(context);

            string manifest = context.Response.Output.ToString();
            Assert.StartsWith("CACHE MANIFEST", manifest);
            Assert.Equal("text/cache-manifest", context.Response.ContentType);
            // Keeps the sorted lines that hold a slash and are not # comments, which are the file
            // entries. The expected list has logo.png, reached through url(../Images/logo.png)
            // resolved from Css/. It leaves out debug.js under Scripts/test, although the page
            // names it.
            string[] listed = manifest.Split('\n').Select(l => l.Trim()).Where(l => !l.StartsWith("#") && l.Contains("/")).OrderBy(l => l).ToArray();
            Assert.Equal(new[] { "Css/site.css", "Images/logo.png", "Scripts/app.js" }, listed);

            context = LogicTests.NewContext();
            // A date one day ahead, in RFC 1123 form, is later than any file's write time, so the
            // handler must answer 304 with an empty body.
            LogicTests.SetValue(context.Request.Headers, "If-Modified-Since", DateTime.Now.AddDays(1).ToUniversalTime().ToString("R"));
            new Manifest().ProcessRequest(context);
            Assert.Equal(304, context.Response.StatusCode);
            Assert.Equal("", context.Response.Output.ToString());

            // Overwrites the first byte of site.css with a space under an exclusive handle and
            // holds it for two seconds, so the write time changes.
            using (FileStream locked = new FileStream(Path.Combine(SiteDir, "Css/site.css"), FileMode.Open, FileAccess.Write, FileShare.None))
            {
                locked.WriteByte(32);
                locked.Flush();
                Thread.Sleep(2000);
            }
            // Builds the manifest once after the first change, so the last request has to pick up
            // a second change as well.
            new Manifest().ProcessRequest(LogicTests.NewContext());
            // site.css now refers to other.png. The pause keeps the write times of the changes
            // apart, and the manifest built afterwards must list the new image.
            Write("Css/site.css", "body { background: url(../Images/other.png); }");
            Thread.Sleep(2000);
            context = LogicTests.NewContext();
            new Manifest().ProcessRequest(context);
            Assert.Contains("Images/other.png", context.Response.Output.ToString());
        }
    }
}
