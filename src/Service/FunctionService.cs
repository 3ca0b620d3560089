/*
 * Reads the platform's current network state to tell full internet apart from local or constrained
 * access.
 */
namespace DrariTro.Service;

public static class FunctionService
{
	public static bool HasInternetAccess() => Connectivity.Current.NetworkAccess == NetworkAccess.Internet;

	public static bool HasNetworkAccess() => Connectivity.Current.NetworkAccess is NetworkAccess.Local or NetworkAccess.ConstrainedInternet;
}
