/*
 * Handles sign-in and the stored access token. Credentials are posted as a password-grant form to
 * the host kept in secure storage. The returned token, its computed expiry, the user name and the
 * password are saved there too. HasToken decides whether the stored token may be used. Login and
 * AutomaticSignIn both call SignIn and then call HasToken again, so success is judged by what
 * storage holds afterwards. Navigation, alerts and toasts go through Shell and the toast service.
 */
namespace DrariTro.Service;

using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using DrariTro.View;
using CommunityToolkit.Maui.Core;
using Microsoft.Maui.Controls;
using Newtonsoft.Json;

public class TokenService
{
	HttpClient httpClient;
	JsonSerializerOptions jsonSerializerOptions;
	public string foundToken;
	public string token_expiry;

	public readonly ISecureStorageService secureStorageService;

	public TokenService(ISecureStorageService secureStorageService)
	{
		this.httpClient = new HttpClient();
		httpClient.Timeout = TimeSpan.FromSeconds(30);
		this.secureStorageService = secureStorageService;

		this.jsonSerializerOptions = new JsonSerializerOptions
		{
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
			WriteIndented = true,
		};
	}

	/// <summary>
	/// Returns false unless both Token and Token_Expiry are stored. With any connectivity, the
	/// token counts only if its expiry is at least 24 hours away, so one expiring in 23 hours
	/// returns false and forces a new sign-in. Without connectivity, any stored token is accepted
	/// whatever its expiry.
	/// </summary>
	public async Task<bool> HasToken()
	{
		var foundToken = await this.secureStorageService.Get("Token");
		var foundTokenExpiry = await this.secureStorageService.Get("Token_Expiry");
		if (!string.IsNullOrEmpty(foundToken) && !string.IsNullOrEmpty(foundTokenExpiry))
		{
			if (FunctionService.HasInternetAccess() || FunctionService.HasNetworkAccess())
			{
				// Parses the "yyyy/MM/dd HH:mm:ss" local-time string written by SignIn.
				if (DateTime.Parse(foundTokenExpiry) >= DateTime.Now.AddHours(24))
				{
					return true;
				}
				LoggingService.LogInfo("Token will expire in 24 hours, we have connectivity. Get new token");
				LoggingService.LogInfo($"Expiry: {foundTokenExpiry}");
				return false;

			}
			LoggingService.LogInfo("No Internet or Network Access - Allowing access to DriverRoutes with existing Token");
			return true;
		}
		return false;
	}

	/// <summary>
	/// UserName is removed here, so a later AutomaticSignIn finds no credentials and returns false,
	/// even though Password is not deleted.
	/// </summary>
	public void DeleteToken()
	{
		this.secureStorageService.Delete("Token");
		this.secureStorageService.Delete("Token_Expiry");
		this.secureStorageService.Delete("UserName");
		ToastService.DisplayMessage("Logged Out", ToastDuration.Short);
		Shell.Current.GoToAsync("//MainPage");
	}

	public async Task Login(string UserName, string Password)
	{
		var hasToken = await this.HasToken();
		LoggingService.LogInfo($"Has Token: {hasToken}");
		// A usable stored token skips the network and the credential checks entirely.
		if (hasToken)
		{
			LoggingService.LogInfo("Has Token - Proceeding to Driver Routes Page");
			await Shell.Current.GoToAsync("DriverRoutes");
			return;
		}
		else
		{
			if (!string.IsNullOrEmpty(UserName) && !string.IsNullOrEmpty(Password))
			{
				await this.SignIn(UserName, Password);
				// SignIn reports its own errors and returns nothing, so the result is read back
				// from storage.
				hasToken = await this.HasToken();
				if (hasToken)
				{
					await Shell.Current.GoToAsync("DriverRoutes");
					// Walks the stack from the top down to index 1 and removes any LoginPage, so
					// going back does not return to the login form. The root page at index 0 is
					// never examined.
					var stack = Shell.Current.Navigation.NavigationStack.ToArray();
					for (int i = stack.Length - 1; i > 0; i--)
					{
						if (stack[i].ToString() == typeof(LoginPage).ToString())
						{
							Shell.Current.Navigation.RemovePage(stack[i]);
						}
					}
					return;
				}
				else
				{
					ToastService.DisplayMessage("Something went wrong. Please try again", ToastDuration.Short);
				}
			}
			else
			{
				string errorText = "Email Address and Password are required";
				ToastService.DisplayMessage(errorText, ToastDuration.Long);
			}
		}
	}

	public async Task SignIn(string username, string password)
	{
		try
		{
			string host = await this.secureStorageService.Get("Host");
			LoggingService.LogInfo($"Signing in to host: {host} with username: {username}");
			string tokenEndpoint = "/token";
			// With no Host stored, nothing is sent and no message is shown. The caller's HasToken
			// check then decides the outcome.
			if (host != null)
			{
				// ParseQueryString(string.Empty) yields a collection whose ToString URL-encodes
				// the pairs into a form body such as username=a&password=b&grant_type=password.
				var keyValues = HttpUtility.ParseQueryString(string.Empty);
				keyValues.Add("username", username);
				keyValues.Add("password", password);
				keyValues.Add("grant_type", "password");

				var content = new StringContent(keyValues.ToString(), Encoding.UTF8, "application/x-www-form-urlencoded");
				var baseAddress = new Uri(host);
				var absoluteUrl = new Uri(baseAddress, tokenEndpoint);

				using var response = await this.httpClient.PostAsync(absoluteUrl, content);
				if (response.IsSuccessStatusCode)
				{
					var responseContent = await response.Content.ReadAsStringAsync();
					var json = JsonConvert.DeserializeObject<dynamic>(responseContent);
					if (json.access_token != null)
					{
						ToastService.DisplayMessage("Login Successful", ToastDuration.Short);
						// Old values are cleared first. If the response lacks a positive
						// expires_in, no expiry is saved and HasToken will return false.
						this.secureStorageService.Delete("Token");
						this.secureStorageService.Delete("Token_Expiry");
						this.secureStorageService.Delete("UserName");
						this.secureStorageService.Delete("Password");
						if (json.expires_in != null && (int)json.expires_in > 0)
						{
							// For example, signing in at 10:00:00 with expires_in 172800 stores
							// the time two days later at 10:00:00.
							int foundExpirySeconds = (int)json.expires_in;
							DateTime currentDateTime = DateTime.Now;
							currentDateTime = currentDateTime.AddSeconds(foundExpirySeconds);
							string tokenExpiry = currentDateTime.ToString("yyyy/MM/dd HH:mm:ss");
							await this.secureStorageService.Save("Token_Expiry", tokenExpiry);
						}
						await this.secureStorageService.Save("Token", json.access_token.ToString());
						// The user name is saved upper-cased and the password as typed.
						// AutomaticSignIn reads both back later.
						await this.secureStorageService.Save("UserName", username.ToUpper());
						await this.secureStorageService.Save("Password", password);
					}
					else
					{
						ToastService.DisplayMessage("Login Failure - Failed to get access token", ToastDuration.Short);
					}
				}
				else
				{
					// A 400 response is shown as wrong credentials. Every other failure code is
					// shown with its number and reason phrase.
					if (response.StatusCode == System.Net.HttpStatusCode.BadRequest)
					{
						LoggingService.LogInfo($"Credentials Error");
						await Shell.Current.DisplayAlert("Credentials Error", $"{(int)response.StatusCode} {response.StatusCode}\n{response.ReasonPhrase}\nIncorrect Email Address or Password", "OK");
					}
					else
					{
						LoggingService.LogInfo($"Token Failure");
						await Shell.Current.DisplayAlert("Token Failure", $"{(int)response.StatusCode} {response.StatusCode}\n{response.ReasonPhrase}", "OK");
					}
				}
			}
		}
		catch (Exception ex)
		{
			// Catches any exception from the attempt, such as a timeout, an invalid host URI or a
			// missing field on the dynamic JSON. It is logged and shown in an alert.
			LoggingService.LogError("Exception during SignIn", ex);
			await Shell.Current.DisplayAlert("Exception", ex.Message, "OK");
		}
	}

	/// <summary>
	/// Repeats SignIn with the stored credentials. It returns HasToken's answer afterwards, or
	/// false when either credential is missing.
	/// </summary>
	public async Task<bool> AutomaticSignIn()
	{
		var username = await this.secureStorageService.Get("UserName");
		var password = await this.secureStorageService.Get("Password");
		if(!string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password))
		{
			await this.SignIn(username, password);
			var hasToken = await this.HasToken();
			if(hasToken)
			{
				LoggingService.LogInfo("Automatic Sign In Successful");
				return true;
			}
			else
			{
				LoggingService.LogInfo("Automatic Sign In Failed - No Token");
				return false;
			}
		}
		LoggingService.LogInfo("Sign In Failed - No Username or Password");
		return false;
	}
}
