/*
 * One process-wide switch, IsDashboard, that any code may read or set.
 */
namespace SelraNia.Common.Config
{
    public static class GlobalSettings
    {
        public static bool IsDashboard { get; set; }
    }
}
