/*
 * Lists the site's script exit points: each .js file in JsExitPoints under the application folder,
 * sorted by path, becomes a name and a site-relative path. GetAll also stores those paths in
 * ScriptsPaths, which stays empty until it runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelraNia.Server.JsExitPoints
{
    public class JsExitPointsType
    {
        public string Name { get; set; }
        public string ScriptPath { get; set; }
    }

    public class JavaScriptExitPoints
    {
        public List<string> ScriptsPaths { get; private set; } = new List<string>();

        /// <summary>
        /// Each *.js file in the site's JsExitPoints folder is one exit point.
        /// </summary>
        public List<JsExitPointsType> GetAll()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JsExitPoints");
            // A missing folder gives an empty list, and JsExitPoints/report.js gives the Name
            // report.
            List<JsExitPointsType> exitPoints = !Directory.Exists(folder) ? new List<JsExitPointsType>() : Directory.GetFiles(folder, "*.js").OrderBy(f => f)
                .Select(f => new JsExitPointsType { Name = Path.GetFileNameWithoutExtension(f), ScriptPath = "JsExitPoints/" + Path.GetFileName(f) }).ToList();
            this.ScriptsPaths = exitPoints.Select(e => e.ScriptPath).ToList();
            return exitPoints;
        }
    }
}
