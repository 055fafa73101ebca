/*
 * Checks an RSA signature over a byte array using the public key of the first certificate in a
 * file under the application base directory. The constructor stores the file name, and verify
 * reloads that file on each call, hashes the data with SHA-1 and wraps cryptographic failures in a
 * general Exception.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PcPosClassLibrary
{
    class Crypto
    {
        string pkFileName;
        
        public Crypto(string fname)
        {
            pkFileName = fname;
        }

        /// <summary>
        /// Verifies the signed transaction using public key.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="signature">The signature.</param>
        public bool verify(byte[] data, byte[] signature)
        {           
            bool result;
            try
            {
                // The stored name is appended after a backslash, so it is read relative to the
                // application's base directory.
                String resPath1 = AppDomain.CurrentDomain.BaseDirectory + "\\" + pkFileName;               

                X509Certificate2Collection xx = new X509Certificate2Collection();
                xx.Import(resPath1, "", X509KeyStorageFlags.PersistKeySet);

                X509Certificate2 objCert = xx[0];
                
                RSACryptoServiceProvider tbRSA = objCert.PublicKey.Key as RSACryptoServiceProvider;
                SHA1Managed sha1 = new SHA1Managed();
                byte[] hash = sha1.ComputeHash(data);

                // A mismatched signature returns false rather than throwing.
                result = tbRSA.VerifyHash(hash, CryptoConfig.MapNameToOID("SHA1"), signature);
               
            }
            catch (CryptographicException e)
            {
                throw new Exception("Cryto operation error : + " + e.Message);
            }
            return result;
        }
    }
}
