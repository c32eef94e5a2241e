using DalriMex.Shared.Logging;
using log4net;
using log4net.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DalriMex.Plugin.TwoFactorAuth
{
    public class RegistryUtils
    {
        static ILog m_logger = LogManager.GetLogger("TwoFactorAuthenticator");
        public static String GetHashingKeySalt()
        {
            String strHashingKeySalt = String.Empty;
            try
            {
                strHashingKeySalt = Settings.Store.GetEncryptedSetting("Gen_HostSpecificSalt");
            }
            catch (Exception ex)
            {
                // A setting that is absent or cannot be decrypted is replaced with a new salt,
                // which changes every key derived from the old one; any other failure is rethrown.
                if (ex is KeyNotFoundException || ex is CryptographicException)
                {
                    m_logger.Debug("No Hashing Key Salt found - generating one!");
                    //Create a new random salt and Save it
                    RandomNumberGenerator salt = RandomNumberGenerator.Create();
                    // Four random bytes give an 8-character Base64 string.
                    byte[] rawHashingKeySalt = new byte[4];
                    salt.GetBytes(rawHashingKeySalt);
                    String hashingKeySalt = Convert.ToBase64String(rawHashingKeySalt);
                    Settings.Store.SetEncryptedSetting("Gen_HostSpecificSalt", hashingKeySalt);
                    //Now just return
                    strHashingKeySalt = Settings.Store.GetEncryptedSetting("Gen_HostSpecificSalt");
                }
                else
                {
                    throw;
                }
            }
            return strHashingKeySalt;
        }

        public static Byte[] GetHashingKey()
        {
            //Get the ASCII bytes for the shared secret.
            //We're using 32 bytes/256 bits to be compatable with the generic jenkins hash
            //From the net core implimentation (https://github.com/aspnet/AspNetCore/blob/master/src/Security/KeyDerivation/src/KeyDerivation.cs):
            //      // Perform the Pbkdf2 algorithm manually since the .NET Framework doesn't support PRF
            //      // implementations other than the built-in SHA-1 KeyedHashAlgorithm subclasses (which
            //      // it also uses for shorthand .NET Core 2.0 style algorithms).
            // Effectively they just use 32 bytes of the output featured on:
            // https://asecuritysite.com/encryption/csharp_pd
            string rawSharedSecret =
            Settings.Store.GetEncryptedSetting("Auth_OfflineSharedSecret");
            // ASCII turns each non-ASCII character into '?', so secrets differing only in such
            // characters yield the same key.
            byte[] asciiBytes = Encoding.ASCII.GetBytes(rawSharedSecret);
            byte[] rawHashingKeySalt = Convert.FromBase64String(GetHashingKeySalt());
            SHA256 mySHA256 = new SHA256Managed();
            //Apply our salt to the shared secret - as per recommended practice
            //in the netcore 2 implimentation detailed above.
            //Use a system-level unique key ("salt") in addition to the shared secret
            rawHashingKeySalt = rawHashingKeySalt.Concat(asciiBytes).ToArray();
            // SHA-256 output is always 32 bytes, giving the 256-bit key.
            Byte[] hashValue = mySHA256.ComputeHash(rawHashingKeySalt);
            // The copy keeps all 32 bytes.
            Byte[] trimmedHashValue = new byte[hashValue.Length];
            hashValue.CopyTo(trimmedHashValue, 0);
            return trimmedHashValue;
        }
    }
}
