// Stand-in for the Stimulsoft licence (Stimulsoft.Base.StiLicense, Stimulsoft.Base.Licenses).
// A real key is signed by Stimulsoft, and its check can't be had here: every key is refused and the
// engine runs unlicensed, as Stimulsoft does without a key (rendered reports carry the trial notice).
using System;
using System.IO;
using Stimulsoft.Base.Licenses;

namespace Stimulsoft.Base
{
    public static class StiLicense
    {
        public static StiLicenseKey LicenseKey { get; private set; }

        public static void LoadFromString(string key)
        {
            LicenseKey = null;
            if (!string.IsNullOrWhiteSpace(key))
            {
                throw new StiLicenseException("The Stimulsoft licence key could not be validated; running unlicensed.");
            }
        }

        public static void LoadFromFile(string path) => LoadFromString(File.ReadAllText(path));
    }
}

namespace Stimulsoft.Base.Licenses
{
    public class StiLicenseKey
    {
    }

    public class StiLicenseException : Exception
    {
        public StiLicenseException(string message) : base(message)
        {
        }
    }
}
