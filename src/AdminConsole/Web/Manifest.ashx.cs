/*
 * Builds and serves an application cache manifest that lists static files under the application's
 * base directory. The text is kept in a static string and shared by every request. It is built on
 * the first request, and rebuilt whenever a FileSystemWatcher reports a write in an included
 * folder. A build reads the default page markup, gathers files by type, and keeps those under the
 * include folders that are actually referenced. Scripts and styles must appear in the page markup;
 * other assets must be named inside the collected script and style text. The newest write time
 * seen becomes the version marker, used for the ETag and the conditional-request check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.IO;
using System.Text;
using SelraNia.Common.Logging;
using SelraNia.Server.Utilities;

namespace SelraNia.AdminConsole.Web
{
    public class Manifest : IHttpHandler
    {

        /// <summary>
        /// GetPath strips this exact prefix from discovered file paths, so manifest entries come
        /// out relative to it.
        /// </summary>
        private static string PhysicalApplicationPath = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Null means the manifest must be rebuilt. It is only read, cleared or rebuilt while
        /// holding ManifestLock.
        /// </summary>
        private static string ManifestTxt = null;
        private static readonly object ManifestLock = new object();

        /// <summary>
        /// Filled during a build and searched by IsInExclude within the same build.
        /// </summary>
        private string PagesHtml = "";
        private string CssAndJS = "";

        /// <summary>
        /// One watcher per directory, keyed by folder path. The dictionary is static, so watchers
        /// outlive handler instances and are never removed.
        /// </summary>
        static Dictionary<string, FileSystemWatcher> watcherDic = new Dictionary<string, FileSystemWatcher>();

        private const string FileTypes = "*.aspx;*.js;*.css;*.gif;*.png;*.jp*g;*.ico;*.tif;*.map;*.woff2";
        /// <summary>
        /// Only ever grows, to the newest last-write time seen for the base directory and every
        /// listed file.
        /// </summary>
        private static DateTime LastDateChange = DateTime.MinValue;
        private HashSet<string> Pages = new HashSet<string>(new string[] { "default.aspx" });
        private HashSet<string> includeFolders = new HashSet<string>(new string[] { "Css", "css", "Scripts", "scripts", "Images", "images" });
        /// <summary>
        /// Matched as substrings of the relative forward-slash path. For example,
        /// "Scripts/lib/demo/x.js" contains "demo" and is dropped.
        /// </summary>
        private HashSet<string> excludeList = new HashSet<string>(new string[] { "demo", "-1.4.0" , "build", "src", "example", "test", "debug", "old", "docs", "/Stashy/less", "jQueryMobile/images/icons-png/"});

        public void ProcessRequest(HttpContext context)
        {
            var request = context.Request;
            var response = context.Response;

            string manifestTxt;
            // Building and reading happen under the same lock, so a request never sees a
            // half-built manifest. The local copy lets the write happen outside the lock.
            lock (ManifestLock)
            {
                if (ManifestTxt == null)
                {
                    CreateManifestTxt();
                }
                manifestTxt = ManifestTxt;
            }

            // Returns 304 only when the client's If-Modified-Since date is strictly later than the
            // newest write time.
            if (IsClientCached(LastDateChange))
            {
                response.StatusCode = 304;
                response.SuppressContent = true;
                return;
            }

            response.Cache.SetETag("\"" + LastDateChange.ToString() + "\"");
            response.ContentType = "text/cache-manifest";
            response.Write(manifestTxt);
        }

        private bool IsClientCached(DateTime contentModified)
        {
            string ifModifiedSince = HttpContextUtils.GetParameterFromContextParams<string>("If-Modified-Since", "");

            DateTime ifModifiedSinceDate;

            // An equal date does not count as cached. A missing or unparsable header also sends
            // the full manifest.
            return ifModifiedSince != null && DateTime.TryParse(ifModifiedSince, out ifModifiedSinceDate) && ifModifiedSinceDate > contentModified;
        }

        private void SetPagesHtml()
        {
            // Reset so a rebuild does not append the markup a second time.
            PagesHtml = "";
            foreach (string page in Pages)
            {
                string pagePath = PhysicalApplicationPath + page;
                PagesHtml += File.ReadAllText(pagePath);
            }
        }

        private void CreateManifestTxt()
        {
            // Registers the base directory's watcher and seeds LastDateChange with the directory's
            // write time.
            AddWatcher(PhysicalApplicationPath);
            // Must run before the file loop, because IsInExclude tests scripts and styles against
            // PagesHtml.
            SetPagesHtml();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("CACHE MANIFEST");
            sb.AppendLine();
            sb.AppendLine("CACHE:");
            sb.AppendLine("# Site Content");
            string[] fileTypes = FileTypes.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
            List<string> files = new List<string>();

            foreach (string fileType in fileTypes)
            {
                files.AddRange(Directory.GetFiles(PhysicalApplicationPath, fileType, SearchOption.AllDirectories));
            }

            // Cleared before the loop and refilled as included scripts and styles are read.
            CssAndJS = "";

            // Files arrive grouped by pattern in FileTypes order, so all .js and .css files are
            // read into CssAndJS before any image is tested against it.
            foreach (string file in files)
            {
                // Skips anything under an obj folder.
                if (!file.Contains(@"\obj\"))
                {
                    string path = GetPath(file);
                    var pathSplit = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    string extension = Path.GetExtension(path).ToLower();
                    // The first path segment must exactly equal an include folder. For example,
                    // "Scripts/app.js" gives "Scripts"; a root-level file never qualifies.
                    if (pathSplit.Length >= 1 && includeFolders.Contains(pathSplit[0]) && !IsInExclude(path, extension))
                    {
                        AddWatcher(file);
                        sb.AppendLine(path);
                        if (extension == ".js" || extension == ".css")
                        {
                            CssAndJS += File.ReadAllText(file);
                        }
                    }
                }
            }

            sb.AppendLine();
            sb.AppendLine("NETWORK:");
            sb.AppendLine("*");
            // Writing the newest write time into the body makes the manifest text itself change
            // whenever LastDateChange advances.
            sb.AppendLine("# Last Date " + LastDateChange.ToString());

            ManifestTxt =  sb.ToString();
        }

        private bool IsInExclude(string str)
        {
            string extension = Path.GetExtension(str);
            return IsInExclude(str, extension);
        }

        private bool IsInExclude(string str, string ext)
        {
            bool result = excludeList.Any(str.Contains);
            if (!result)
            {
                if (ext == ".js" || ext == ".css")
                {
                    // Scripts and styles are kept only if their relative path, such as
                    // "Scripts/app.js", appears in the page markup.
                    result = !PagesHtml.Contains(str);
                }
                else
                {
                    string fileName = Path.GetFileName(str);
                    // Other assets are kept only if their bare file name appears in the collected
                    // script and style text.
                    result = !CssAndJS.Contains(fileName);
                }
            }
            return result;
        }

        private void AddWatcher(string path)
        {
            // Also called with the base directory itself, in which case the directory's own write
            // time is used.
            DateTime fileModified = File.GetLastWriteTime(path);

            if (fileModified > LastDateChange)
            {
                LastDateChange = fileModified;
            }

            string folder = Path.GetDirectoryName(path);
            if (!watcherDic.ContainsKey(folder))
            {
                FileSystemWatcher watcher = new FileSystemWatcher(folder);
                watcher.Filter = "*.*";
                watcher.Changed += new FileSystemEventHandler(watcher_Changed);
                watcher.EnableRaisingEvents = true;
                watcher.IncludeSubdirectories = false;
                // Only LastWrite changes raise Changed, and only for files directly in this
                // folder.
                watcher.NotifyFilter = NotifyFilters.LastWrite;

                if (!watcherDic.ContainsKey(folder))
                {
                    watcherDic.Add(folder, watcher);
                }
            }
        }

        private void watcher_Changed(object sender, FileSystemEventArgs e)
        {
            FileSystemWatcher watcher = sender as FileSystemWatcher;
            string folder = Path.GetDirectoryName(e.FullPath);
            // Runs on a watcher thread. Only folders whose path contains an include-folder name
            // trigger a rebuild.
            if (watcher != null && IsInFolderList(folder))
            {
                // Stops this watcher raising events while the rebuild reads files; the finally
                // block turns it back on.
                watcher.EnableRaisingEvents = false;
                try
                {
                    lock (ManifestLock)
                    {
                        // If the build throws, ManifestTxt stays null, so the next request tries
                        // to build again.
                        ManifestTxt = null;
                        CreateManifestTxt();
                    }
                }
                catch (IOException ex)
                {
                    // Only IOException is caught here; other exceptions leave this handler.
                    Log.ServerLog.Error(ex);
                }
                finally
                {
                    watcher.EnableRaisingEvents = true;
                }
            }
        }

        private bool IsInFolderList(string folder)
        {
            foreach (string item in includeFolders)
            {
                // Substring test on the full path, so any folder path containing "css" or "images"
                // anywhere matches.
                if (folder.Contains(item))
                {
                    return true;
                }
            }
            return false;
        }

        string GetPath(string orgPath)
        {
            // For example, with base "C:\site\" the file "C:\site\Scripts\a.js" becomes
            // "Scripts/a.js".
            return orgPath.Replace(PhysicalApplicationPath, "").Replace("\\", "/");
        }

        public bool IsReusable
        {
            get
            {
                return true;
            }
        }
    }
}
