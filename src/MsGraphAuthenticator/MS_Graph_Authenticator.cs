/*
 * Reads a verb and options from the command line, builds an MSAL public client for the matching
 * request, attaches a file-backed token cache, and creates the MainWindow that performs the
 * request. Before parsing, the UI culture is taken from the registry. The static App properties
 * are the shared state: startup sets RequestToExecute and Client before the window is built. The
 * window then writes ResultData. App_Exit reads it back, prints the user and token as JSON on
 * success, and turns the outcome into the process exit code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Identity.Client;
using System.Linq;
using System.Net.Http;
using System.Windows;
using Properties;
using CommandLine;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MsGraphAuthenticator
{
    /// <summary>
    /// An unset Request holds InvalidRequest, its first member, so App_Exit falls into its default
    /// branch and reports GenericErrorCode when no verb handler ran.
    /// </summary>
    public enum Request
    {
        InvalidRequest,
        AcquireToken,
        DeleteAccount,
    }

    /// <summary>
    /// The string constructor always records SuccessCode. The int constructor leaves username and
    /// token null, so an AcquireToken result built from it never passes App_Exit's output check.
    /// </summary>
    public class MsGraphResultData
    {
        string username;
        string token;
        int resultCode;

        public MsGraphResultData(string username, string token)
        {
            this.username = username;
            this.token = token;
            this.resultCode = WelvitorMsGraph.SuccessCode;
        }

        public MsGraphResultData(int resultCode)
        {
            this.resultCode = resultCode;
        }

        public string Token { get => token; }
        public string Username { get => username; }
        public int ResultCode { get => resultCode; }
    }

    public class BaseOptions
    {
        string identity;

        [Option("identity", HelpText = "Identifier of the user.")]
        public string Identity
        {
            get => identity;
            // Lowercasing here lets Authenticate compare the identity against lowercased cached
            // usernames, whatever case was typed on the command line.
            set => identity = value.ToLower();
        }
    }

    [Verb("azure_auth", HelpText = "Request token for Azure IP.")]
    public class AuthOptions : BaseOptions
    {
        [Option("dont-change-identity", HelpText = "User cannot change identifier once request starts.")]
        public bool DontChangeIdentity { get; set; }

        /// <summary>
        /// Passed to WithAuthority with validation turned off, so any URL given here is used as is.
        /// </summary>
        [Option("authority", Required = true, HelpText = "The authority is a URL that indicates a directory that MSAL can request tokens from.")]
        public string Authority { get; set; }

        [Option("scope", Required = true, HelpText = "Scopes requested to access a protected API.")]
        public IEnumerable<string> Scope { get; set; }
    }

    /// <summary>
    /// Same as AuthOptions except that there is no authority option; RunSharepointRequest always
    /// uses the common authority.
    /// </summary>
    [Verb("sharepoint365_auth", HelpText = "Request token for SharePoint365.")]
    public class SharepointOptions : BaseOptions
    {
        [Option("dont-change-identity", HelpText = "User cannot change identifier once request starts.")]
        public bool DontChangeIdentity { get; set; }

        [Option("scope", Required = true, HelpText = "Scopes requested to access a protected API.")]
        public IEnumerable<string> Scope { get; set; }
    }

    [Verb("remove", HelpText = "Removes all tokens in the cache for the specified account.")]
    public class RemoveOptions : BaseOptions
    {

    }

    public partial class App : Application
    {
        /// <summary>
        /// RequestToExecute and Client are set by a verb handler during startup and read later by
        /// MainWindow and App_Exit; ResultData stays null until MainWindow stores a result.
        /// </summary>
        public static Request RequestToExecute { get; set; }
        public static bool CanChangeMail { get; set; }
        public static IPublicClientApplication Client { get; private set; }
        public static MsGraphResultData ResultData { get; set; }

        public void App_Startup(object sender, StartupEventArgs e)
        {
            // we will change the current thread culture in order to align it
            // to the application configuration
            GetLanguageFromRegistry();

            // Each handler returns SuccessCode, so the only non-success value here is -1, from the
            // fallback lambda that handles parse errors and help or version output.
            var error = Parser.Default.ParseArguments<AuthOptions, SharepointOptions, RemoveOptions>(e.Args).MapResult(
              (AuthOptions options) => RunAuthRequest(options),
              (SharepointOptions options) => RunSharepointRequest(options),
              (RemoveOptions options) => RunRemoveRequest(options),
              _ => -1);

            // With an error there is no MainWindow, so the process is ended right away with the
            // parse error code.
            if (error != WelvitorMsGraph.SuccessCode)
            {
                Environment.Exit(error);
            }
        }

        private int RunAuthRequest(AuthOptions options)
        {
            RequestToExecute = Request.AcquireToken;

            Client = PublicClientApplicationBuilder.Create(WelvitorMsGraph.ClientId)
                // https://docs.microsoft.com/en-us/azure/active-directory/develop/msal-client-application-configuration
                .WithAuthority(options.Authority, false)
                .WithClientVersion(WelvitorVersion.STRING)
                .Build();

            SetupCache(Client);

            // canChangeMail is the inverse of the dont-change-identity flag. Building the window
            // starts the request from its constructor, so Client and the cache must already be set
            // up.
            MainWindow = new MainWindow(Request.AcquireToken, options.Identity, options.Scope, !options.DontChangeIdentity);
            return WelvitorMsGraph.SuccessCode;
        }

        private int RunSharepointRequest(SharepointOptions options)
        {
            // SharePoint uses the same AcquireToken request as Azure, so App_Exit prints and
            // reports both the same way.
            RequestToExecute = Request.AcquireToken;

            Client = PublicClientApplicationBuilder.Create(WelvitorMsGraph.ClientId)
                // https://docs.microsoft.com/en-us/azure/active-directory/develop/msal-client-application-configuration
                .WithAuthority("https://login.microsoftonline.com/common")
                .WithClientVersion(WelvitorVersion.STRING)
                .Build();

            SetupCache(Client);

            MainWindow = new MainWindow(RequestToExecute, options.Identity, options.Scope, !options.DontChangeIdentity);
            return WelvitorMsGraph.SuccessCode;
        }

        private int RunRemoveRequest(RemoveOptions options)
        {
            RequestToExecute = Request.DeleteAccount;

            // No authority is set here, because removal only needs the accounts held in the local
            // cache.
            Client = PublicClientApplicationBuilder.Create(WelvitorMsGraph.ClientId)
                // https://docs.microsoft.com/en-us/azure/active-directory/develop/msal-client-application-configuration
                .WithClientVersion(WelvitorVersion.STRING)
                .Build();

            SetupCache(Client);

            // Delete ignores scopes and canChangeMail, so placeholders are passed.
            MainWindow = new MainWindow(Request.DeleteAccount, options.Identity, Enumerable.Empty<string>(), false);
            return WelvitorMsGraph.SuccessCode;
        }

        /// <summary>
        /// Checks the current-user settings value first. If it is empty or "select", the
        /// local-machine value under the same path is used, and "select" there becomes en-US. The
        /// local-machine key is only consulted when the current-user key exists. Example: the
        /// current user has "select" and the machine has no value, which gives null and leaves the
        /// culture unchanged.
        /// </summary>
        private void GetLanguageFromRegistry()
        {
            // get the current user culture set for the application
            string registryPath = $@"SOFTWARE\Welvitor\Pro\{WelvitorVersion.MAJOR}\settings";
            using (RegistryKey commonKey = Registry.CurrentUser.OpenSubKey(registryPath))
            {
                if (commonKey != null)
                {
                    // the localized language is defined based on the application language set
                    // either into the registry or into the application config
                    string currentCulture = (string)commonKey.GetValue("application_language");
                    if (String.IsNullOrEmpty(currentCulture) || String.Equals(currentCulture, "select"))
                    {
                        using (var commonLocalMachineKey = Registry.LocalMachine.OpenSubKey(registryPath))
                        {
                            currentCulture = (string)commonLocalMachineKey?.GetValue("application_language");
                        }
                        if (String.Equals(currentCulture, "select"))
                        {
                            currentCulture = "en-US";
                        }
                    }

                    // Only five-character names such as "de-DE" are applied, so a bare "de" keeps
                    // the default UI culture.
                    if (!String.IsNullOrEmpty(currentCulture) && currentCulture.Length == 5)
                    {
                        CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo(currentCulture);
                    }
                }
            }
        }

        /// <summary>
        /// Both callbacks are static methods on TokenCache that share one file, so every client
        /// built in this class uses the same persisted cache.
        /// </summary>
        private void SetupCache(IPublicClientApplication client)
        {
            ITokenCache cache = client.UserTokenCache;

            // Loads a cache before any request so we don't need to sign in every time
            cache.SetBeforeAccess(TokenCache.Read);

            // Caches access and refresh tokens once they are acquired
            cache.SetAfterAccess(TokenCache.Write);
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            bool isValidExecution = (ResultData != null && ResultData.ResultCode == WelvitorMsGraph.SuccessCode);

            // write to standard console the result of the request
            switch (RequestToExecute)
            {
                case Request.AcquireToken:
                    // A success code is not enough; both username and token must be present before
                    // any JSON is written.
                    isValidExecution = isValidExecution && ResultData.Token != null && ResultData.Username != null;

                    if (isValidExecution)
                    {
                        var resultJson = new JObject();
                        resultJson["user"] = ResultData.Username;
                        resultJson["token"] = ResultData.Token;
                        Console.WriteLine(resultJson.ToString(Formatting.None));

                        e.ApplicationExitCode = ResultData.ResultCode;
                    }
                    else
                    {
                        // A missing ResultData, for example when the window closed before a result
                        // was stored, maps to GenericErrorCode.
                        e.ApplicationExitCode = (ResultData != null) ? ResultData.ResultCode : WelvitorMsGraph.GenericErrorCode;
                    }
                    break;

                case Request.DeleteAccount:
                    // Deletion prints nothing; the exit code alone carries the outcome.
                    e.ApplicationExitCode = (ResultData != null) ? ResultData.ResultCode : WelvitorMsGraph.GenericErrorCode;
                    break;

                default:
                    // Reached for InvalidRequest, meaning no verb handler set a request.
                    e.ApplicationExitCode = WelvitorMsGraph.GenericErrorCode;
                    break;
            }
        }
    }
}
