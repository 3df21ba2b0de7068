using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace PrxCertificateLib
{
    public class CertificateUtils
    {
        /// <summary>
        /// The local machine stores that are searched, in this order: My and WebHosting, where IIS
        /// binds certificates from, then Root and CA.
        /// </summary>
        private static readonly string[] SearchStores = new string[] { "My", "WebHosting", "Root", "CA" };

        /// <summary>
        /// Returns the name of the first local machine store that holds a certificate with the
        /// thumbprint, or null. A store that can't be opened on this machine is skipped.
        /// </summary>
        public string FindCertificateStoreFromThumbprint(byte[] Thumbprint)
        {
            var thumbprintString = BitConverter.ToString(Thumbprint).Replace("-", String.Empty);
            foreach (var storeName in SearchStores)
            {
                var store = new X509Store(storeName, StoreLocation.LocalMachine);
                try
                {
                    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                    if (store.Certificates.Find(X509FindType.FindByThumbprint, thumbprintString, false).Count > 0)
                    {
                        return storeName;
                    }
                }
                catch (CryptographicException)
                {
                    // The store does not exist or can't be opened here: look in the next one.
                }
                finally
                {
                    store.Close();
                }
            }
            return null;
        }
    }
}
