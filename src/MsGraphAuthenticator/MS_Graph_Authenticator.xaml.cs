/*
 * Performs the request chosen at startup from the window's constructor. A token request tries the
 * cached account silently and then interactive sign-in; a delete request removes the matching
 * cached account. Either path stores its MsGraphResultData in App.ResultData before closing the
 * window, so App_Exit can read it. Errors are printed to the console and turned into the result
 * codes that App_Exit passes on as the exit code.
 */
using System;
using System.Collections.Generic;
using Microsoft.Identity.Client;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using Properties;

namespace MsGraphAuthenticator
{
    public class MainWindow : Window
    {
        public MainWindow(Request request, string identity, IEnumerable<string> scopes, bool canChangeMail)
        {
            switch (request)
            {
                case Request.AcquireToken:
                    AcquireToken(identity, scopes, canChangeMail);
                    break;

                case Request.DeleteAccount:
                    DeleteAccount(identity);
                    break;

                default:
                    // An unknown request closes at once without setting App.ResultData, which
                    // App_Exit turns into GenericErrorCode.
                    Close();
                    break;
            }
        }

        /// <summary>
        /// The result is assigned before Close so that App_Exit sees it during shutdown.
        /// </summary>
        private async void AcquireToken(string identity, IEnumerable<string> scope, bool canChangeMail)
        {
            App.ResultData = await Authenticate(identity, scope, canChangeMail);
            Close();
        }

        private async Task<MsGraphResultData> Authenticate(string identity, IEnumerable<string> scopes, bool canChangeMail)
        {
            AuthenticationResult result = null;

            var accounts = await App.Client.GetAccountsAsync();
            IAccount accountToUse = null;
            foreach (IAccount account in accounts)
            {
                // The identity was lowercased by BaseOptions, so lowering the cached username
                // makes this match ignore case; with no match accountToUse stays null.
                if (account.Username.ToLower().Equals(identity))
                {
                    accountToUse = account;
                    break;
                }
            }

            try
            {
                try
                {
                    // With a null or expired account, MSAL throws MsalUiRequiredException, which
                    // leads to the interactive attempt below.
                    result = await App.Client.AcquireTokenSilent(scopes, accountToUse)
                        .ExecuteAsync();
                }
                catch (MsalUiRequiredException)
                {
                    try
                    {
                        result = await App.Client.AcquireTokenInteractive(scopes)
                            .WithLoginHint(identity)
                            .ExecuteAsync();
                    }
                    catch (MsalException ex)
                    {
                        // Any MSAL failure in interactive sign-in, including the user closing the
                        // dialog, is reported as UserCanceledCode.
                        Console.WriteLine("Error acquiring token: " + ex.Message);
                        return new MsGraphResultData(WelvitorMsGraph.UserCanceledCode);
                    }
                }
            }
            catch (HttpRequestException ex)
            {
                // Network failures from either attempt map to HttpErrorCode; any other exception,
                // including non-UI MSAL errors from the silent call, maps to GenericErrorCode.
                Console.WriteLine("Error acquiring token: " + ex.Message);
                return new MsGraphResultData(WelvitorMsGraph.HttpErrorCode);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error acquiring token: " + ex.Message);
                return new MsGraphResultData(WelvitorMsGraph.GenericErrorCode);
            }

            if (result != null)
            {
                // Some accounts (with specific scopes) like organization or city are returning Username with user email uppercase.
                // At exit request, we have a case insensitive comparison, so this cannot cause any problem.
                if (!canChangeMail && !result.Account.Username.ToLower().Equals(identity))
                {
                    string message = String.Format(MSGraphAuthenticator.ConfimWithRequestedUser, identity, result.Account.Username);
                    string title = MSGraphAuthenticator.AlertDialogTitle;
                    MessageBox.Show(
                        message,
                        title,
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning,
                        MessageBoxResult.OK);

                    return await Authenticate(identity, scopes, canChangeMail);
                }

                return new MsGraphResultData(result.Account.Username, result.AccessToken);
            }
            else
            {
                return new MsGraphResultData(WelvitorMsGraph.GenericErrorCode);
            }
        }

        private async void DeleteAccount(string identity)
        {
            App.ResultData = await DeleteAccountFromStorage(identity);
            Close();
        }

        /// <summary>
        /// Matching ignores case. The loop keeps the last match, and either finding no account or a
        /// failed removal returns GenericErrorCode.
        /// </summary>
        private async Task<MsGraphResultData> DeleteAccountFromStorage(string identity)
        {
            var accounts = await App.Client.GetAccountsAsync();
            IAccount accountToDelete = null;
            foreach (IAccount account in accounts)
            {
                if (String.Equals(account.Username, identity, StringComparison.OrdinalIgnoreCase))
                {
                    accountToDelete = account;
                }
            }

            if (accountToDelete != null)
            {
                try
                {
                    await App.Client.RemoveAsync(accountToDelete);
                    // Built with the int constructor, so no username or token is carried; the
                    // DeleteAccount branch of App_Exit reads only the code.
                    return new MsGraphResultData(WelvitorMsGraph.SuccessCode);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error deleting account: " + ex.Message);
                }
            }

            return new MsGraphResultData(WelvitorMsGraph.GenericErrorCode);
        }
    }
}
