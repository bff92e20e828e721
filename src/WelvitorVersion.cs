/// <summary>
/// Holds the version as numbers and strings. MAJOR feeds the registry path, MAJOR_STRING the cache
/// path, and STRING the MSAL client version.
/// </summary>
internal class WelvitorVersion
{
	// https://stackoverflow.com/a/3923036
	public const int MAJOR = 13;
	public const int MINOR = 70;
	public const int PATCH = 0;
	public const int BUILD = 30;

	public const string MAJOR_STRING = "13";
	public const string MINOR_STRING = "70";
	public const string PATCH_STRING = "0";
	public const string BUILD_STRING = "30";

	public const string STRING = "13.70.0.30";
};
