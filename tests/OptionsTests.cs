/*
 * Tests check that the command-line parser fills AuthOptions from an azure_auth line and turns
 * down such a line without --authority. Both tests call the shared Parse helper, then cast the
 * result to Parsed or NotParsed and inspect it.
 */
using System.Linq;
using CommandLine;
using MsGraphAuthenticator;
using Xunit;

namespace MsGraphAuthenticator.Tests
{
    public class OptionsTests
    {
        // the same parser call that App.App_Startup makes
        private static ParserResult<object> Parse(params string[] args) =>
            Parser.Default.ParseArguments<AuthOptions, SharepointOptions, RemoveOptions>(args);

        [Fact]
        public void AzureAuthLineGivesItsOptionsAndALowerCaseIdentity()
        {
            var result = Parse("azure_auth", "--authority", "https://login.microsoftonline.com/contoso",
                "--scope", "User.Read", "Mail.Send", "--identity", "John.Doe@Example.COM", "--dont-change-identity");

            // The cast throws if parsing failed, and IsType fails if another verb's options type
            // was chosen.
            var options = Assert.IsType<AuthOptions>(((Parsed<object>)result).Value);
            Assert.Equal("https://login.microsoftonline.com/contoso", options.Authority);
            // One --scope flag takes several values that follow it.
            Assert.Equal(new[] { "User.Read", "Mail.Send" }, options.Scope.ToArray());
            Assert.True(options.DontChangeIdentity);
            // The identity was given in mixed case and must come back lower-cased.
            Assert.Equal("john.doe@example.com", options.Identity);
        }

        [Fact]
        public void AzureAuthWithoutAuthorityIsRefused()
        {
            var result = Parse("azure_auth", "--scope", "User.Read");

            // This cast throws if the line was accepted, so the refusal itself is asserted here.
            var errors = ((NotParsed<object>)result).Errors;
            Assert.Contains(errors, error => error is MissingRequiredOptionError);
        }
    }
}
