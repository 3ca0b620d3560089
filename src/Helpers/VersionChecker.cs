namespace DrariTro.Helpers;

/// <summary>
/// Given to the settings page by the app's services; the page calls none of its members yet.
/// </summary>
public class VersionChecker
{
}
