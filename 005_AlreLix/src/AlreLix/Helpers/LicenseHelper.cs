using System;
using System.IO;
using log4net;
using Stimulsoft.Base;

namespace AlreLix.Helpers
{
    public static class LicenseHelper
    {
        private const string LicenseFile = "stimulsoft.license.key";
        private static readonly ILog _log = LogManager.GetLogger(typeof(LicenseHelper));

        /// <summary>
        /// Registers the owner's Stimulsoft licence key, kept in stimulsoft.license.key beside the program.
        /// Without a key (or with one Stimulsoft refuses) reports run unlicensed.
        /// </summary>
        public static void StimulsoftRegister()
        {
            // The key file is looked up beside the executable, not in the working directory.
            var path = Path.Combine(AppContext.BaseDirectory, LicenseFile);
            if (!File.Exists(path))
            {
                _log.Warn("No Stimulsoft licence key; reports run unlicensed.");
                return;
            }

            try
            {
                // Any load failure is only logged, so a bad licence never stops startup.
                StiLicense.LoadFromFile(path);
            }
            catch (Exception ex)
            {
                _log.Warn("The Stimulsoft licence key was refused; reports run unlicensed.", ex);
            }
        }
    }
}
