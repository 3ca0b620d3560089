/*
 * A login form built in code. Its button passes the typed email and password straight to
 * TokenService.Login, with no check here first.
 */
using DrariTro.Service;

namespace DrariTro.View;

public class LoginPage : ContentPage
{
	public LoginPage(TokenService tokenService)
	{
		Title = "Login";
		var email = new Entry { Placeholder = "Email Address", Keyboard = Keyboard.Email };
		var password = new Entry { Placeholder = "Password", IsPassword = true };
		var login = new Button { Text = "Login" };
		login.Clicked += async (s, e) => await tokenService.Login(email.Text, password.Text);
		Content = new VerticalStackLayout { Padding = 30, Spacing = 15, Children = { email, password, login } };
	}
}
