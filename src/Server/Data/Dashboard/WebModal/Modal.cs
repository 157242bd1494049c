/*
 * Builds a script line that fills Strings[lang] with every resource key and its text in the given
 * culture.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using SelraNia.Server.Common.Resources;

namespace SelraNia.Server.Data.Dashboard.WebModal
{
    public static class Modal
    {
        /// <summary>
        /// One script line that sets Strings[lang] to the string table in that language.
        /// </summary>
        public static string GetStrings(string lang)
        {
            CultureInfo culture = new CultureInfo(lang);
            Dictionary<string, string> strings = new Dictionary<string, string>();
            // Keys come from the invariant resource set, and GetString falls back to it where the
            // culture has no translation, so untranslated keys still get the neutral text.
            foreach (DictionaryEntry entry in Strings.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true))
            {
                strings[(string)entry.Key] = Strings.ResourceManager.GetString((string)entry.Key, culture);
            }
            return "Strings[\"" + lang + "\"] = " + new JavaScriptSerializer().Serialize(strings) + ";";
        }
    }
}
