using System;
using System.Web;

namespace SelraNia.Server.Utilities
{
    public static class HttpContextUtils
    {
        [ThreadStatic]
        private static HttpContext threadContext;

        /// <summary>
        /// Keeps the context (the current one when null) for this thread.
        /// </summary>
        public static void SetHttpContextDataToCurrentThread(HttpContext context)
        {
            threadContext = context ?? HttpContext.Current;
        }

        /// <summary>
        /// The query string, form or request header value of that name, converted to T; defaultValue when absent.
        /// </summary>
        public static T GetParameterFromContextParams<T>(string name, T defaultValue)
        {
            HttpContext context = threadContext ?? HttpContext.Current;
            if (context == null)
            {
                return defaultValue;
            }

            HttpRequest request = context.Request;
            string value = request.QueryString[name] ?? request.Form[name] ?? request.Headers[name];
            return value == null ? defaultValue : (T)Convert.ChangeType(value, typeof(T));
        }
    }
}
