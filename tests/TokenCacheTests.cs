/*
 * Tests that TokenCache.Write saves MSAL cache state to a file and that TokenCache.Read loads it
 * back. The constructor points XDG_CONFIG_HOME at a fresh temporary folder, so each test starts
 * with no cache file. Dispose restores the variable and deletes that folder. A small serializer
 * stands in for MSAL's cache and simply holds the bytes.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.Identity.Client;
using Xunit;

namespace MsGraphAuthenticator.Tests
{
    public class TokenCacheTests : IDisposable
    {
        private readonly string profile = Path.Combine(Path.GetTempPath(), "MsGraphAuthenticator.Tests." + Guid.NewGuid());
        /// <summary>
        /// Field initializers run before the constructor body, so this captures the value before it
        /// is overwritten. It may be null, and restoring null removes the variable again.
        /// </summary>
        private readonly string previousConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public TokenCacheTests()
        {
            // under Mono the application-data folder follows XDG_CONFIG_HOME: a new, empty profile
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", profile);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", previousConfigHome);
            if (Directory.Exists(profile))
            {
                Directory.Delete(profile, true);
            }
        }

        /// <summary>
        /// The location under the temporary profile where the tests expect TokenCache to put its
        /// file.
        /// </summary>
        private string CachePath => Path.Combine(profile, "Welvitor", "Pro", "13", "ms_graph_token_cache.msal");

        // stands for MSAL's cache in the notifications that MSAL sends to TokenCache
        private class Serializer : ITokenCacheSerializer
        {
            public byte[] State;

            public byte[] SerializeMsalV3() => State;
            public void DeserializeMsalV3(byte[] msalV3State, bool shouldClearExistingCache) => State = msalV3State;
            public byte[] SerializeAdalV3() => throw new NotSupportedException();
            public void DeserializeAdalV3(byte[] adalV3State) => throw new NotSupportedException();
            public byte[] SerializeMsalV2() => throw new NotSupportedException();
            public void DeserializeMsalV2(byte[] msalV2State) => throw new NotSupportedException();
        }

        /// <summary>
        /// Only the cache object and hasStateChanged vary between calls, and the tests rely on
        /// hasStateChanged to decide whether Write stores anything.
        /// </summary>
        private static TokenCacheNotificationArgs Args(Serializer cache, bool hasStateChanged) =>
            new TokenCacheNotificationArgs(cache, "client-id", null, hasStateChanged, false, null, true, null, CancellationToken.None);

        [Fact]
        public void WriteOnANewProfileStoresEncryptedStateThatReadHandsBack()
        {
            byte[] state = Encoding.UTF8.GetBytes("{\"AccessToken\":{\"secret-token\":{}}}");

            MsGraphAuthenticator.TokenCache.Write(Args(new Serializer { State = state }, true));

            byte[] onDisk = File.ReadAllBytes(CachePath);
            // The token text must not be readable in the stored bytes.
            Assert.DoesNotContain("secret-token", Encoding.UTF8.GetString(onDisk));

            var loaded = new Serializer();
            MsGraphAuthenticator.TokenCache.Read(Args(loaded, false));
            // The round trip through disk must give back exactly the original bytes.
            Assert.Equal(state, loaded.State);
        }

        [Fact]
        public void WriteWithoutAChangeOfStateWritesNothing()
        {
            MsGraphAuthenticator.TokenCache.Write(Args(new Serializer { State = new byte[] { 1, 2, 3 } }, false));

            // With hasStateChanged false, Write must not create the file.
            Assert.False(File.Exists(CachePath));
        }
    }
}
