/*
 * Signs the user in, then opens the main window and closes itself. Opened at start with a saved
 * session, it uses that session at once and shows no form unless the session fails. The form
 * takes an email and password, or signs in through an external provider whose link opens in the
 * system browser; errors are shown under it.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using TelbeZo.Core;
using TelbeZo.UI.Controls;

namespace TelbeZo.UI.Pages;

/// <summary>
/// Both constructors lead to SignIn, the one path that completes a login. It disables the form,
/// runs the given login delegate on the thread pool, stores the session in the shared settings,
/// builds a SyncService and asks it for the directories. Only when that also succeeds does it open
/// MainWindow with the service and close this window. Any failure goes to ShowError, which turns
/// the form back on and picks the status text by error kind. Form and Status are shared by all of
/// these, so the saved-session path, the email button and every provider button end in the same
/// place.
/// </summary>
public class LoginWindow : Window
{
    private readonly Api Api = new();
    private readonly TextBox Email;
    private readonly TextBox Password;
    private readonly TextBlock Status;
    private readonly StackPanel Form;

    /// <summary>
    /// Chains to the other constructor first, so Form and Status already exist when this one hides
    /// the form.
    /// </summary>
    public LoginWindow(bool useSavedSession) : this(default(LocalizedString))
    {
        var settings = SettingsStore.Settings;
        // All three saved values must be non-blank. If the username is missing, for example, the
        // form simply stays visible and nothing is sent.
        if (useSavedSession && !string.IsNullOrWhiteSpace(settings.SessionId) && !string.IsNullOrWhiteSpace(settings.UserId) && !string.IsNullOrWhiteSpace(settings.Username))
        {
            Form.IsVisible = false;
            // The saved session is wrapped as an already finished result so it takes the same
            // SignIn path as a fresh login. The server is first asked about it by the directory
            // request inside SignIn, and a rejection there re-shows the form through ShowError.
            SignIn(() => Task.FromResult<OperationResult<LoginResult>>(new LoginResult(settings.Username, settings.UserId, settings.SessionId)));
        }
    }

    public LoginWindow(LocalizedString message)
    {
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Workarounds.FixStartupLocation(this);
        Width = 360;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        Padding = new(30, 20);
        Background = Colors.DarkDarkGray;
        Title = App.AppName;
        Icon = App.Icon;

        Email = new TextBox { Margin = new(0, 5, 0, 10) };
        Password = new TextBox { PasswordChar = '*', Margin = new(0, 5, 0, 10) };
        Status = new TextBlock { Foreground = Colors.From(230, 120, 120), TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new(0, 10, 0, 0) };
        if (message.Key is not null) Status.Bind(TextBlock.TextProperty, message);

        var signIn = Button(Localized.Login.SignIn);
        signIn.OnClick += () =>
        {
            // The fields are read when the button is clicked. If either one is null or empty, the
            // click stops before any request is made.
            var (email, password) = (Email.Text, Password.Text);
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                Status.Bind(TextBlock.TextProperty, Localized.Login.EmptyField);
                return;
            }
            SignIn(() => Api.AuthenticateAsync(email, password, CancellationToken.None, "#compatibility", "#compatibility"));
        };

        Form = new StackPanel
        {
            Children =
            {
                Label(Localized.Login.Email), Email,
                Label(Localized.Login.Password), Password,
                signIn,
            },
        };
        // Adds one button per LoginType value. The foreach variable is new on each pass, so every
        // button's handler asks for its own provider.
        foreach (var type in Enum.GetValues<LoginType>())
        {
            var external = Button(Localized.Login.SignInWith, type);
            external.OnClick += () => SignIn(() => SignInExternal(type));
            Form.Children.Add(external);
        }

        Content = new StackPanel { Children = { Label(Localized.Login.WindowTitle).With(x => x.FontSize = 18), Form, Status } };
    }

    private async Task<OperationResult<LoginResult>> SignInExternal(LoginType type)
    {
        // If the link request fails, its error is returned as the sign-in result. Item1 is the
        // link to open, and Item2's task completes once that link has been followed.
        var link = await Api.GetExternalAuthLink(type, CancellationToken.None);
        if (!link) return link.Error;

        Logger.Log(Localized.Console.ExternalLink.With(link.Result.Item1), true);
        // A failure to start the browser is only logged. The method still waits below, so the user
        // can open the logged link by hand.
        try
        {
            Process.Start(new ProcessStartInfo(link.Result.Item1) { UseShellExecute = true });
        }
        catch (Exception e)
        {
            Logger.LogErr(e.Message);
        }
        return await link.Result.Item2.Task;
    }

    /// <summary>
    /// Runs a sign-in; on success saves the session, loads the folders and opens the main window.
    /// </summary>
    private async void SignIn(Func<Task<OperationResult<LoginResult>>> login)
    {
        // The disabled form blocks a second sign-in while this one runs. ShowError is what enables
        // it again.
        Form.IsEnabled = false;
        Status.Bind(TextBlock.TextProperty, Localized.Login.Loading);

        // The login runs off the UI thread. The await then resumes on the UI thread, where the
        // settings and the controls are touched.
        var result = await Task.Run(login);
        if (!result)
        {
            ShowError(result.Error);
            return;
        }

        // The session is stored before the service is created, so it is kept even when the
        // directory request below fails.
        var settings = SettingsStore.Settings;
        settings.SessionId = result.Result.SessionId;
        settings.UserId = result.Result.UserId;
        settings.Username = result.Result.Username;

        // The storage is named by the username, so each user's records are kept apart.
        var service = await Task.Run(() => SyncService.Create(result.Result.SessionId, result.Result.UserId, new DatabaseStorage(result.Result.Username), CancellationToken.None));
        var dirs = await Task.Run(() => service.GetDirectories(CancellationToken.None));
        // On failure, no window will own the service, so it is disposed here. On success,
        // MainWindow receives it.
        if (!dirs)
        {
            service.Dispose();
            ShowError(dirs.Error);
            return;
        }

        Logger.Log(Localized.Console.LoginSuccess.With(result.Result.Username), true);
        new MainWindow(service, dirs.Result).Show();
        Close();
    }

    private void ShowError(OperationError error)
    {
        Form.IsVisible = Form.IsEnabled = true;
        // An expired session is tested first, ahead of the broader status-OK case. The server
        // reports a wrong password with an HTTP 200 answer that carries an error code, which is
        // why any other OK error means wrong credentials.
        if (error is HttpOperationError { ErrorCode: HttpErrorCode.SidExpired })
            Status.Bind(TextBlock.TextProperty, Localized.Login.SidExpired);
        else if (error is HttpOperationError { StatusCode: HttpStatusCode.OK })
            Status.Bind(TextBlock.TextProperty, Localized.Login.WrongLoginPassword);
        else if (error is LocalizedOperationError localized)
            Status.Bind(TextBlock.TextProperty, localized.LocalizedMessage);
        else
            Status.Text = error.Message;
    }

    private static TextBlock Label(LocalizedString text)
        => new TextBlock { Foreground = Colors.WhiteText, FontSize = 13 }.Binded(text);

    /// <summary>
    /// With no parameters the text is used as given. Otherwise it is formatted with them first, as
    /// with SignInWith and the provider type.
    /// </summary>
    private static MPButton Button(LocalizedString text, params object[] parameters)
    {
        var button = new MPButton { Height = 30, FontSize = 13, Margin = new(0, 5), Background = Colors.MenuItemBackground, HoverBackground = Colors.From(113, 168, 79) };
        // A formatted text is passed as a key that no language file holds, so it shows as itself.
        button.Text = parameters.Length == 0 ? text : new LocalizedString(text.With(parameters));
        return button;
    }
}
