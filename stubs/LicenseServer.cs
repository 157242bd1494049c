// Stand-in for the licence server, which can't be reached here: it issues no licence to this installation,
// so every request is refused.
using System;

namespace LicenseServer
{
    public static class LicenseServerClient
    {
        /// <summary>
        /// The expiry of this installation's licence; null: no licence is issued.
        /// </summary>
        public static DateTime? GetLicenseExpiry()
        {
            return null;
        }
    }
}
