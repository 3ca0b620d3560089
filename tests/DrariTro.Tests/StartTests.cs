/*
 * Checks app start, sign-in, sign-out and token validity through the test phone and secure
 * storage. Sign-in stores a token, its expiry and the user name in upper case, and logout deletes
 * all three. HasToken needs a stored expiry more than a day ahead while online, and accepts a
 * shorter one offline.
 */
using DrariTro.Service;

namespace DrariTro.Tests;

public class StartTests : AppTest
{
    [Fact]
    public async Task StartShowsMainPageWithItsWays()
    {
        var screen = await Phone.WaitFor("Delivery Driver");
        Assert.Contains("(Login)", screen);
        await Phone.Tap("About");
        await Phone.WaitFor("Version 1.0");
        await Phone.Back();
        await Phone.Tap("Settings");
        await Phone.WaitFor("Device ID");
        await Phone.Back();
        await Phone.WaitFor("Delivery Driver");
    }

    [Fact]
    public async Task LoginStoresTokenAndUserAndLeavesLoginPage()
    {
        await SignIn();
        await Phone.WaitFor("Login Successful");
        var storage = Service<ISecureStorageService>();
        Assert.False(string.IsNullOrEmpty(await storage.Get("Token")));
        // A fresh token runs more than 13 days.
        Assert.True(DateTime.Parse(await storage.Get("Token_Expiry")) > DateTime.Now.AddDays(13));
        Assert.Equal("DRIVER1@EXAMPLE.COM", await storage.Get("UserName"));
        // A null stack entry is listed as MainPage, so after sign-in the stack is the root plus
        // DriverRoutes.
        Assert.Equal(["MainPage", "DriverRoutes"], Shell.Current.Navigation.NavigationStack.Select(p => p?.GetType().Name ?? "MainPage"));
    }

    [Fact]
    public async Task LoginErrors()
    {
        await SaveSettings(BackOfficeHost.Url);
        // The first tap opens the login form; the second submits it empty.
        await Phone.Tap("Login");
        await Phone.Tap("Login");
        await Phone.WaitFor("Email Address and Password are required");
        await Phone.Type("Email Address", "driver1@example.com");
        await Phone.Type("Password", "wrong");
        await Phone.Tap("Login");
        await Phone.WaitFor("Credentials Error");
        await Phone.Answer("OK");
        // After the credentials alert a general failure follows and no token is stored.
        await Phone.WaitFor("Something went wrong");
        Assert.Null(await Service<ISecureStorageService>().Get("Token"));
    }

    [Fact]
    public async Task LoginWithoutHostSendsNothing()
    {
        // No host was saved in this test, so the login ends with the general failure message.
        await Phone.Tap("Login");
        await Phone.Type("Email Address", "driver1@example.com");
        await Phone.Type("Password", "driver1pass");
        await Phone.Tap("Login");
        await Phone.WaitFor("Something went wrong");
    }

    [Fact]
    public async Task StoredTokenGoesStraightToOrders()
    {
        await SignIn();
        Restart();
        // With a stored token, the same two taps reach the order list without typing credentials.
        await Phone.Tap("Login");
        await Phone.Tap("Login");
        await Phone.WaitFor("Order List");
    }

    [Fact]
    public async Task TokenRulesWithDayLeftOfflineAndNoExpiry()
    {
        var storage = Service<ISecureStorageService>();
        var tokens = Service<TokenService>();
        await storage.Save("Token", "t");
        // A token with no expiry counts as none.
        Assert.False(await tokens.HasToken());
        // Online, 25 hours left passes and 23 fails, so the limit lies between them.
        await storage.Save("Token_Expiry", DateTime.Now.AddHours(25).ToString("yyyy/MM/dd HH:mm:ss"));
        Assert.True(await tokens.HasToken());
        await storage.Save("Token_Expiry", DateTime.Now.AddHours(23).ToString("yyyy/MM/dd HH:mm:ss"));
        Assert.False(await tokens.HasToken());
        // Offline, the same 23-hour token is accepted.
        Phone.Network = false;
        Assert.True(await tokens.HasToken());
    }

    [Fact]
    public async Task LogoutDeletesTokenAndReturnsToMainPage()
    {
        await SignIn();
        // Opens the settings page, where Logout is, on the UI dispatcher.
        await Shell.Current.Dispatcher.DispatchAsync(() => Shell.Current.GoToAsync("SettingsPage"));
        await Phone.Tap("Logout");
        await Phone.WaitFor("Logged Out");
        await Phone.WaitFor("Delivery Driver");
        var storage = Service<ISecureStorageService>();
        // The keys are deleted, so Get returns null rather than an empty string.
        Assert.Null(await storage.Get("Token"));
        Assert.Null(await storage.Get("Token_Expiry"));
        Assert.Null(await storage.Get("UserName"));
    }
}
