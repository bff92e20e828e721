/*
 * Checks that the warning for a sign-in with another account shows both addresses, and that the
 * alert dialog title is not empty.
 */
using Properties;
using Xunit;

namespace MsGraphAuthenticator.Tests
{
    public class ResourcesTests
    {
        [Fact]
        public void WarningForAnotherAccountNamesBothAccounts()
        {
            // formatted as MainWindow.Authenticate does with --dont-change-identity
            string message = string.Format(MSGraphAuthenticator.ConfimWithRequestedUser, "requested@example.com", "other@example.com");

            // Only presence is checked, not the order in which the two addresses appear.
            Assert.Contains("requested@example.com", message);
            Assert.Contains("other@example.com", message);
            Assert.False(string.IsNullOrEmpty(MSGraphAuthenticator.AlertDialogTitle));
        }
    }
}
