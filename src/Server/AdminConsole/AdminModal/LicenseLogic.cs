using System;
using System.ComponentModel;
using LicenseServer;
using SelraNia.Common.Logging;
using SelraNia.Server.Common.Resources;

namespace SelraNia.Server.AdminConsole.AdminModal
{
    public static class LicenseLogic
    {
        /// <summary>
        /// Asks the licence server for this installation's licence. Without one, or with an expired one,
        /// throws LicenseException; one that ends within 30 days is logged as a warning.
        /// </summary>
        public static void NotifyExpiringLicense()
        {
            DateTime? expiry = LicenseServerClient.GetLicenseExpiry();
            if (expiry == null || expiry.Value < DateTime.Now)
            {
                throw new LicenseException(typeof(LicenseLogic), null, Strings.LicenseNotValid);
            }

            if (expiry.Value < DateTime.Now.AddDays(30))
            {
                Log.ServerLog.Warn("The license expires on " + expiry.Value.ToShortDateString());
            }
        }
    }
}
