// Stand-in for the Kjs AppLife Update controller (Kjs.AppLife.Update.Controller). The update location serves
// Director.Xml in a plain form of this stand-in's own:
//   <Director><Version>1.2.0.0</Version><Package>Update.exe</Package><Signature>Base64 RSA/SHA1 of the package</Signature></Director>
// Check compares Version with the running one; download fetches the package; apply checks its signature against
// PublicKeyToken (no valid signature, no update) and starts it.
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Kjs.AppLife.Update.Controller
{
    public enum UpdateElevationType
    {
        NoElevation,
        RequireAdministratorPrivilege
    }

    public class CheckForUpdateCompletedEventArgs : AsyncCompletedEventArgs
    {
        public CheckForUpdateCompletedEventArgs(bool result, Exception error) : base(error, false, null)
        {
            Result = result;
        }

        /// <summary>True when a newer version is available.</summary>
        public bool Result { get; }
    }

    public class UpdateController
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        private XElement _director;
        private string _packagePath;

        public event EventHandler<CheckForUpdateCompletedEventArgs> CheckForUpdateCompleted;

        public Guid ApplicationId { get; set; }

        public string PublicKeyToken { get; set; }

        public string UpdateLocation { get; set; }

        public bool UseHostAssemblyVersion { get; set; }

        public Version Version { get; set; }

        public UpdateElevationType ElevationType { get; set; }

        public void CheckForUpdateAsync()
        {
            var context = SynchronizationContext.Current ?? new SynchronizationContext();
            Task.Run(async () =>
            {
                try
                {
                    _director = XElement.Parse(await Http.GetStringAsync(new Uri(new Uri(UpdateLocation), "Director.Xml")));
                    return new CheckForUpdateCompletedEventArgs(new Version((string)_director.Element("Version")) > Version, null);
                }
                catch (Exception ex)
                {
                    return new CheckForUpdateCompletedEventArgs(false, ex);
                }
            }).ContinueWith(t => context.Post(_ => CheckForUpdateCompleted?.Invoke(this, t.Result), null));
        }

        public DialogResult ShowCheckForUpdateDialog()
        {
            return MessageBox.Show($"Version {(string)_director.Element("Version")} is available. Download it?", "Update",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
        }

        public DialogResult ShowDownloadUpdateDialog()
        {
            try
            {
                var package = (string)_director.Element("Package");
                _packagePath = Path.Combine(Path.GetTempPath(), ApplicationId.ToString("N"), Path.GetFileName(package));
                Directory.CreateDirectory(Path.GetDirectoryName(_packagePath));
                var bytes = Http.GetByteArrayAsync(new Uri(new Uri(UpdateLocation), package)).GetAwaiter().GetResult();
                File.WriteAllBytes(_packagePath, bytes);
                return DialogResult.OK;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Update", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return DialogResult.Cancel;
            }
        }

        public void ApplyUpdate()
        {
            using var rsa = RSA.Create();
            rsa.FromXmlString(PublicKeyToken);
            var signature = Convert.FromBase64String((string)_director.Element("Signature") ?? string.Empty);
            if (!rsa.VerifyData(File.ReadAllBytes(_packagePath), signature, HashAlgorithmName.SHA1, RSASignaturePadding.Pkcs1))
            {
                throw new CryptographicException("The update package signature is not valid.");
            }

            Process.Start(new ProcessStartInfo(_packagePath)
            {
                UseShellExecute = true,
                Verb = ElevationType == UpdateElevationType.RequireAdministratorPrivilege ? "runas" : string.Empty
            });
        }
    }
}
