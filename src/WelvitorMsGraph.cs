internal class WelvitorMsGraph
{
	// https://github.com/Azure-Samples/active-directory-dotnet-native-aspnetcore-v2
	// https://docs.microsoft.com/en-us/azure/active-directory/develop/tutorial-v2-wpf

	// The Client Id is used to uniquely identify the client application for the Identity Platform.
	// You can find this value in the application registration information.
	public const string ClientId = "YOUR_CLIENT_ID";

	// You can find this value in the application registration information.
	public const string TenantId = "YOUR_TENANT_ID";

	/// <summary>
	/// These are process exit codes read by the caller, so their values must stay stable. Zero
	/// means success.
	/// </summary>
	public const int SuccessCode = 0;
	public const int GenericErrorCode = 1;
	public const int HttpErrorCode = 2;
	public const int UserCanceledCode = 3;
}
