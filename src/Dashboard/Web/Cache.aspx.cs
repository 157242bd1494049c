/*
 * Code-behind for a Web Forms page whose Page_Load handler is empty.
 */
using System;
using System.Web;
using SelraNia.Server.Utilities;

namespace SelraNia.Dashboard.Web
{
    public class Cache : System.Web.UI.Page
    {
        protected void Page_Load(object sender, EventArgs e)
        {
        }
    }
}
