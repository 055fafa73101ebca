using System;
using System.Text;
using System.IO;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Reflection;
using System.IO.Compression;

namespace Software_Updater
{
    /// <summary>
    /// Decodes a packed argument set, checks the update package's signature and the engine's
    /// assembly identity, then runs the engine and returns its exit code.
    /// </summary>
    sealed class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            //Create an updater argument set from the restoreArguments method.
            args = restoreArguments(args);

            //Baic checking of the arguments; verify that there are 9 arguments are present and that none of the strings are empty;
            if (args.Length != 9)
                throw new InvalidOperationException("Invalid parameters.");
            // Every slot must carry text; one null or empty value rejects the whole set.
            foreach (string arg in args)
                if (String.IsNullOrEmpty(arg))
                    throw new InvalidOperationException("Invalid parameters.");

            //Obtain the folder the Updater was launched from
            string TargetDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            
            //The filename of the external updater engine.
            string ExternalUpdater = args[0];

            //The targeted directory
            string LaunchDirectory = args[1];

            //The filename of the new release file
            string FileName = args[2];

            //The signature expected of the new release.
            string PackageSignature = args[3];

            //The arguments to relaunch the application with.
            string ManifestArguments = args[4];

            //The filename of the application to restart
            string ManifestFilename = args[5];

            //The prefix of the launcher authentication token
            string LauncherPrefix = args[6];

            //The suffix of the launchar authentication token
            string LauncherSuffix = args[7];

            //The random number of the launcher authentication token
            string LauncherRandom = args[8];

            //Combine the directory and updater name to verify the file exists.
            string ExternalUpdaterLocation = Path.Combine(TargetDirectory, ExternalUpdater);

            //Check to verify that the update engine exists.
            if (!File.Exists(ExternalUpdaterLocation))
                throw new InvalidOperationException("Missing launcher.");

            //Check to verify that the release file exists in the targeted directory.
            if (!File.Exists(FileName))
                throw new InvalidOperationException("Missing update package.");

            // Set by validateUpdateFile to the SHA-1 of the package and forwarded base64-encoded,
            // so the engine is given the digest of the bytes whose signature was checked here.
            byte[] Hash;
            
            //Check to verify that the update package is a valid package.
            if (!validateUpdateFile(FileName, PackageSignature,out Hash))
                throw new InvalidOperationException("Update package validation failed.");


            //Open the external update engine.
            using (FileStream UpdateEngine = File.Open(ExternalUpdaterLocation, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The whole engine file is read into memory, and its identity is inspected from
                // these bytes rather than by loading from the path.
                byte[] Buffer = new byte[UpdateEngine.Length];

                //Read the contents of the file.
                UpdateEngine.Read(Buffer, 0, Buffer.Length);

                //Load the external binary into the CLR to inspect the assembly's name and public key.  (This is a basic
                //sanity check to verify that we're launching the real update engine and not some hostile application.)

                //Load the assembly from the bytes read rather than from the file path.
                if (!validateUpdaterName(Assembly.Load(Buffer).GetName()))
                    throw new InvalidOperationException("Invalid updater specified.");


                //Prepare to launch the Update Engine.
                ProcessStartInfo psi = new ProcessStartInfo(ExternalUpdaterLocation);
                // The engine receives these ten values by position. Reordering, inserting or
                // removing one changes what every later position carries.
                psi.Arguments = processArguments(new string[] {
                        "UAC",  //A fixed marker for the first argument.
                        LaunchDirectory, //The second argument is the Bootstrap Folder for the application.
                        FileName, //The third argument is the filename of the update package.
                        Convert.ToBase64String(Hash), //The SHA1 hash of the package; the update engine will verify against this.
                        ManifestArguments, //We also need to translate the manifest arguments so that the Update Engine can relaunch the application with the correct parameters.
                        ManifestFilename, //And the name of the application to load.
                        LauncherPrefix, //And the launcher token prefix, suffix and random number.
                        LauncherSuffix,
                        LauncherRandom,
                        Path.GetFileName(Assembly.GetExecutingAssembly().Location) //The file name of this launcher.
                    });

                // Starts the file directly as a process instead of through the shell, which is
                // also required for reading its exit code reliably.
                psi.UseShellExecute = false;

                Process UpdateEngineProcess = Process.Start(psi);

                // Blocks until the engine finishes; its exit code becomes this program's exit
                // code.
                UpdateEngineProcess.WaitForExit();

                return UpdateEngineProcess.ExitCode;
            }




        }



        /// <summary>
        /// This takes in the single parameter BASE64 encoded data (optionally gzip compressed) for sending arguments to an
        /// external executable.  The first byte indicates whether the data is compressed or not, followed by the contents
        /// of the stream.  It then slices this into individual parameter strings.
        /// </summary>
        /// <param name="args">This should always be one parameter; the base64 data passed to this application.</param>
        /// <returns>The restored set of arguments.</returns>
        private static string[] restoreArguments(string[] args)
        {

            // Exactly one command-line argument, the packed blob, is accepted; anything else is
            // rejected before decoding.
            if (args.Length != 1)
                throw new InvalidOperationException("Invalid parameters.");

            // MS is reused, first to collect decompressed bytes and then to back the BinaryReader.
            MemoryStream MS;
            // args[0] must be valid base64, otherwise FormatException is thrown. A first byte of 1
            // selects the gzip path; any other value, including -1 from an empty stream, takes the
            // uncompressed path.
            using (MemoryStream BaseStream = new MemoryStream(Convert.FromBase64String(args[0])))
            {
                byte[] Buffer;

                //Obtain the first byte (which determine whether the data is compressed).
                if (BaseStream.ReadByte() == 1)
                {
                    using (MS = new MemoryStream())
                    {
                        // The decompressor starts reading at the stream's current position, just
                        // after the flag byte. Disposing it also disposes BaseStream.
                        using (GZipStream InflaterEngine = new GZipStream((Stream)BaseStream, CompressionMode.Decompress))
                        {
                            //Time to create a temporary fixed size chunk for the GZIP compressor/decompressor to use.
                            int Bytes = 0;

                            // Fixed 4096-byte chunk; the loop ends when Read returns 0 at the end
                            // of the compressed data.
                            Buffer = new byte[4096];

                            //Read the file until the end is reached.
                            while ((Bytes = InflaterEngine.Read(Buffer, 0, Buffer.Length)) != 0)
                            {
                                MS.Write(Buffer, 0, Bytes);
                            }
                        }
                        // Copied out while MS is still open. The reader below wraps a new stream
                        // over this array.
                        Buffer = MS.ToArray();
                    }
                }
                else
                {
                    // Length minus the one flag byte already consumed. With an empty stream this
                    // is -1 and the allocation throws.
                    Buffer = new byte[BaseStream.Length - 1];
                    BaseStream.Read(Buffer, 0, Buffer.Length);
                }
                using (MS = new MemoryStream(Buffer))
                using (BinaryReader BR = new BinaryReader(MS))
                {

                    // Layout after the flag byte is a 32-bit little-endian count followed by that
                    // many strings, each in the length-prefixed form BinaryReader.ReadString
                    // expects. A negative count throws at allocation, and a count larger than the
                    // data throws EndOfStreamException. Main then insists the count is 9.
                    string[] InflatedArgs = new string[BR.ReadInt32()];
                    for (int i = 0; i < InflatedArgs.Length; i++)
                    {
                        InflatedArgs[i] = BR.ReadString();
                    }
                    return InflatedArgs;
                }
            }

        }


        /// <summary>
        /// Basic escaping for arguments with characters that need escaping in the Win32 CommandLine
        /// </summary>
        /// <param name="args">The set of arguments to process into once string</param>
        /// <returns>A string delimited by a single space</returns>
        private static string processArguments(string[] args)
        {
            // Null or empty input yields an empty command line.
            if (args != null && args.Length > 0)
            {
                StringBuilder sb = new StringBuilder();

                for (int I = 0; I < args.Length; I++)
                {
                    // A single space separates arguments, with none before the first.
                    if (I > 0)
                        sb.Append(" ");

                    // An argument is wrapped in quotes only if it is longer than one character,
                    // contains a space or tab, and neither starts nor ends with a double quote.
                    // For example, a b becomes "a b", while "a b is passed through unchanged.
                    if (args[I].Length > 1 && args[I].IndexOfAny(new char[] { ' ', '\x9' }) >= 0 && args[I][0] != '"' && args[I][args[I].Length - 1] != '"')
                    {
                        sb.Append('"');//Escape with quotes.
                        // Inside the wrapped form each embedded quote is doubled, so x "y" z
                        // becomes "x ""y"" z".
                        sb.Append(args[I].Replace("\"", "\"\""));//Escape quotes with quotes.
                        sb.Append('"');//And add a terminating quote.
                        continue;
                    }

                    // Arguments that need no wrapping, or that already start or end with a quote,
                    // are appended unchanged.
                    sb.Append(args[I]);
                }

                return sb.ToString();
            }

            return String.Empty;
        }


        /// <summary>
        /// Accepts the updater only when its simple name matches and its public key equals the
        /// 160-byte table below, byte for byte. A differing byte, any other length, or no key
        /// fails.
        /// </summary>
        private static bool validateUpdaterName(AssemblyName updaterName)
        {
            //Test the name of the assembly.

            if(updaterName.Name != "Kjs.AppLife.Update.Engine.UI")
                return false;
            
            //This attribute is responsible for testing for the public key of the updater.
            byte[] PK = updaterName.GetPublicKey();

            // An assembly without a public key is rejected here, before any indexing.
            if (PK == null)
                return false;
            
            //There should be a total of 160 bytes of public key data.  This tests this.
            if (PK.Length != 160)
                return false;

            //This next part says that this stream of 160 bytes of data should be exactly this
            //binary signature.
            
            if (PK[0] != 0)
                return false;

            if (PK[1] != 36)
                return false;

            if (PK[2] != 0)
                return false;

            if (PK[3] != 0)
                return false;

            if (PK[4] != 4)
                return false;

            if (PK[5] != 128)
                return false;

            if (PK[6] != 0)
                return false;

            if (PK[7] != 0)
                return false;

            if (PK[8] != 148)
                return false;

            if (PK[9] != 0)
                return false;

            if (PK[10] != 0)
                return false;

            if (PK[11] != 0)
                return false;

            if (PK[12] != 6)
                return false;

            if (PK[13] != 2)
                return false;

            if (PK[14] != 0)
                return false;

            if (PK[15] != 0)
                return false;

            if (PK[16] != 0)
                return false;

            if (PK[17] != 36)
                return false;

            if (PK[18] != 0)
                return false;

            if (PK[19] != 0)
                return false;

            if (PK[20] != 82)
                return false;

            if (PK[21] != 83)
                return false;

            if (PK[22] != 65)
                return false;

            if (PK[23] != 49)
                return false;

            if (PK[24] != 0)
                return false;

            if (PK[25] != 4)
                return false;

            if (PK[26] != 0)
                return false;

            if (PK[27] != 0)
                return false;

            if (PK[28] != 1)
                return false;

            if (PK[29] != 0)
                return false;

            if (PK[30] != 1)
                return false;

            if (PK[31] != 0)
                return false;

            if (PK[32] != 147)
                return false;

            if (PK[33] != 103)
                return false;

            if (PK[34] != 150)
                return false;

            if (PK[35] != 145)
                return false;

            if (PK[36] != 164)
                return false;

            if (PK[37] != 216)
                return false;

            if (PK[38] != 223)
                return false;

            if (PK[39] != 235)
                return false;

            if (PK[40] != 212)
                return false;

            if (PK[41] != 121)
                return false;

            if (PK[42] != 118)
                return false;

            if (PK[43] != 255)
                return false;

            if (PK[44] != 80)
                return false;

            if (PK[45] != 156)
                return false;

            if (PK[46] != 161)
                return false;

            if (PK[47] != 141)
                return false;

            if (PK[48] != 224)
                return false;

            if (PK[49] != 155)
                return false;

            if (PK[50] != 34)
                return false;

            if (PK[51] != 96)
                return false;

            if (PK[52] != 192)
                return false;

            if (PK[53] != 44)
                return false;

            if (PK[54] != 60)
                return false;

            if (PK[55] != 53)
                return false;

            if (PK[56] != 119)
                return false;

            if (PK[57] != 62)
                return false;

            if (PK[58] != 164)
                return false;

            if (PK[59] != 141)
                return false;

            if (PK[60] != 196)
                return false;

            if (PK[61] != 137)
                return false;

            if (PK[62] != 246)
                return false;

            if (PK[63] != 111)
                return false;

            if (PK[64] != 243)
                return false;

            if (PK[65] != 255)
                return false;

            if (PK[66] != 194)
                return false;

            if (PK[67] != 103)
                return false;

            if (PK[68] != 146)
                return false;

            if (PK[69] != 84)
                return false;

            if (PK[70] != 151)
                return false;

            if (PK[71] != 140)
                return false;

            if (PK[72] != 236)
                return false;

            if (PK[73] != 195)
                return false;

            if (PK[74] != 120)
                return false;

            if (PK[75] != 227)
                return false;

            if (PK[76] != 167)
                return false;

            if (PK[77] != 157)
                return false;

            if (PK[78] != 62)
                return false;

            if (PK[79] != 170)
                return false;

            if (PK[80] != 11)
                return false;

            if (PK[81] != 162)
                return false;

            if (PK[82] != 68)
                return false;

            if (PK[83] != 24)
                return false;

            if (PK[84] != 171)
                return false;

            if (PK[85] != 91)
                return false;

            if (PK[86] != 24)
                return false;

            if (PK[87] != 207)
                return false;

            if (PK[88] != 12)
                return false;

            if (PK[89] != 37)
                return false;

            if (PK[90] != 98)
                return false;

            if (PK[91] != 40)
                return false;

            if (PK[92] != 117)
                return false;

            if (PK[93] != 71)
                return false;

            if (PK[94] != 63)
                return false;

            if (PK[95] != 25)
                return false;

            if (PK[96] != 123)
                return false;

            if (PK[97] != 100)
                return false;

            if (PK[98] != 3)
                return false;

            if (PK[99] != 68)
                return false;

            if (PK[100] != 138)
                return false;

            if (PK[101] != 55)
                return false;

            if (PK[102] != 28)
                return false;

            if (PK[103] != 40)
                return false;

            if (PK[104] != 196)
                return false;

            if (PK[105] != 170)
                return false;

            if (PK[106] != 106)
                return false;

            if (PK[107] != 82)
                return false;

            if (PK[108] != 71)
                return false;

            if (PK[109] != 181)
                return false;

            if (PK[110] != 144)
                return false;

            if (PK[111] != 146)
                return false;

            if (PK[112] != 31)
                return false;

            if (PK[113] != 178)
                return false;

            if (PK[114] != 121)
                return false;

            if (PK[115] != 254)
                return false;

            if (PK[116] != 120)
                return false;

            if (PK[117] != 66)
                return false;

            if (PK[118] != 50)
                return false;

            if (PK[119] != 174)
                return false;

            if (PK[120] != 38)
                return false;

            if (PK[121] != 180)
                return false;

            if (PK[122] != 188)
                return false;

            if (PK[123] != 232)
                return false;

            if (PK[124] != 100)
                return false;

            if (PK[125] != 65)
                return false;

            if (PK[126] != 153)
                return false;

            if (PK[127] != 248)
                return false;

            if (PK[128] != 218)
                return false;

            if (PK[129] != 19)
                return false;

            if (PK[130] != 254)
                return false;

            if (PK[131] != 10)
                return false;

            if (PK[132] != 106)
                return false;

            if (PK[133] != 202)
                return false;

            if (PK[134] != 202)
                return false;

            if (PK[135] != 220)
                return false;

            if (PK[136] != 156)
                return false;

            if (PK[137] != 193)
                return false;

            if (PK[138] != 62)
                return false;

            if (PK[139] != 131)
                return false;

            if (PK[140] != 248)
                return false;

            if (PK[141] != 6)
                return false;

            if (PK[142] != 120)
                return false;

            if (PK[143] != 192)
                return false;

            if (PK[144] != 176)
                return false;

            if (PK[145] != 142)
                return false;

            if (PK[146] != 31)
                return false;

            if (PK[147] != 198)
                return false;

            if (PK[148] != 0)
                return false;

            if (PK[149] != 177)
                return false;

            if (PK[150] != 133)
                return false;

            if (PK[151] != 139)
                return false;

            if (PK[152] != 109)
                return false;

            if (PK[153] != 231)
                return false;

            if (PK[154] != 233)
                return false;

            if (PK[155] != 70)
                return false;

            if (PK[156] != 245)
                return false;

            if (PK[157] != 17)
                return false;

            if (PK[158] != 212)
                return false;

            if (PK[159] != 188)
                return false;
            // Reached only when all 160 bytes matched.
            return true;
        }


        /// <summary>
        /// Returns true only when the RSA signature over the package's SHA-1 digest verifies with
        /// the embedded key. hash holds the digest whether or not verification succeeds, and is
        /// null only on FileLoadException. Other exceptions, such as a malformed base64 signature
        /// or an I/O error, propagate to Main.
        /// </summary>
        private static bool validateUpdateFile(string packagePath, string expectedSignature, out byte[] hash)
        {
            try
            {
                using (RSACryptoServiceProvider RSACS = new RSACryptoServiceProvider())
                {
                    // The key holds only a modulus and exponent, so this provider can verify
                    // signatures but not create them.
                    RSACS.FromXmlString("<RSAKeyValue><Modulus>2bvCd3fp3drXawXeyW5dfybMCiuHAEj7X3ATPLa13T4itMl4bd29xjiDI+cWIkAz+l92L9I1BuqSZcsVmor5qxuchBo14fgaYyk9f7pkrqq4uQR+rvUEj6n4Sa1kBnDHJAzrLJafIo6dD2oyvfNmF0/dLpI3hbccEhz2DKwhiXE=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>");
                    // The signature arrives base64-encoded in the argument set.
                    byte[] Signature = Convert.FromBase64String(expectedSignature);

                    //Open the downloaded package to create the comparison hash.
                    using (Stream ProcessThis = File.Open(packagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        using (SHA1CryptoServiceProvider ShaProvider = new SHA1CryptoServiceProvider())
                        {
                            // The digest covers the entire file, read from its start.
                            hash = ShaProvider.ComputeHash(ProcessThis);
                        }
                    }

                    // The OID must name the same algorithm that produced hash; a mismatch makes
                    // even a correct signature fail.
                    return RSACS.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA1"), Signature);
                }
            }
            catch (FileLoadException)
            {
                // The out parameter must be assigned on every return path.
                hash = null;
                return false;
            }
        }






    }
}
