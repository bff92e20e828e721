/*
 * Persists the MSAL user token cache as one file per user, encrypted with Windows DPAPI.
 * SetupCache registers Read as the before-access callback and Write as the after-access callback,
 * so MSAL loads the file before each cache use and saves it after a change. Both methods take the
 * same static lock, so reads and writes within the process never overlap.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Microsoft.Identity.Client;

namespace MsGraphAuthenticator
{
    public class TokenCache
    {
        private static readonly object FileLock = new object();

        /// <summary>
        /// Path to the token cache
        /// </summary>
        private static string GetCachePath()
        {
            var cacheFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            // Resolves to a file under the roaming ApplicationData folder, in a subfolder named
            // with the major version, so each major version keeps its own cache.
            return Path.Combine(cacheFolder, "Welvitor", "Pro", WelvitorVersion.MAJOR_STRING, "ms_graph_token_cache.msal");
        }

        /// <summary>
        /// Loads and decrypts the token cache from file
        /// </summary>
        /// <param name="args"></param>
        public static void Read(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                var path = GetCachePath();
                if (File.Exists(path))
                {
                    var encryptedData = File.ReadAllBytes(path);
                    // CurrentUser scope means only the same Windows user can decrypt the file.
                    var tokenCache = ProtectedData.Unprotect(
                        encryptedData,
                        null,
                        DataProtectionScope.CurrentUser);
                    // Merges the file into the in-memory cache rather than replacing it.
                    args.TokenCache.DeserializeMsalV3(tokenCache, shouldClearExistingCache: false);
                }
            }
        }

        /// <summary>
        /// Encrypts and writes the token cache to file
        /// </summary>
        /// <param name="args"></param>
        public static void Write(TokenCacheNotificationArgs args)
        {
            // Skips the encrypt and write when MSAL reports no change, for example after a silent
            // read that only used cached tokens.
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    var path = GetCachePath();
                    var tokenCache = args.TokenCache.SerializeMsalV3();
                    var encryptedData = ProtectedData.Protect(
                        tokenCache,
                        null,
                        DataProtectionScope.CurrentUser
                    );
                    // Creates any missing folders on the first save, and does nothing when they
                    // already exist.
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllBytes(path, encryptedData);
                }
            }
        }
    }
}
