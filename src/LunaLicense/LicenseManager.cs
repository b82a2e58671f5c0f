using System;
using LicenseAccess;
using Messaging;

namespace LunaLicense
{
    /// <summary>
    /// The program's bridge to the license runtime: without a valid license the program ends
    /// before any window opens.
    /// </summary>
    public class LicenseManager
    {
        public LicenseManager()
        {
            if (LicenseAccessor.GetStatus() != LicenseStatus.LicenseStatus.Licensed)
            {
                ReflectiveMessenger.ReportFailure();
                Environment.Exit(1);
            }
        }
    }
}
