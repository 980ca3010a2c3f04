/*
 * Decides the first window at desktop startup. When the launch arguments begin with the exit
 * marker set by Program, a quit-or-continue message box becomes the main window; otherwise startup
 * goes straight on. Continuing applies the saved or current locale and the theme, then shows the
 * login window as the new main window. The static fields hold the title, version and icon that
 * other windows share.
 */
using System;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Styling;
using Avalonia.Markup.Xaml;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml.Styling;

using TelbeZo.Core;
using TelbeZo.UI.Pages;

namespace TelbeZo.UI;

public class App : Application
{
    public static readonly string AppName;
    public static readonly string Version;
    public static readonly WindowIcon Icon;

    /// <summary>
    /// Runs once before any App member is used. The icon load throws if the embedded resource is
    /// absent, because Resource.LoadStream never returns null.
    /// </summary>
    static App()
    {
        Icon = new(Resource.LoadStream(typeof(Mapping).Assembly, "img.icon.ico"));
        Version = Init.GetVersion();
        AppName = "MicroStock+ Sync   v" + Version;
    }

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime desktop)
            throw new InvalidOperationException("Non-desktop platforms are not supported");

        // Any first argument that starts with "exit" takes this path. The remaining arguments,
        // such as the other copy's file path, fill the placeholders of the message.
        if (Program.Args.FirstOrDefault()?.StartsWith(Program.ExitArgument) ?? false)
        {
            var messageBox = new MessageBox<bool>(true)
            {
                Text = Core.Localized.General.AnotherInstanceIsRunning.With(Program.Args.Skip(1).ToArray()),
                OnClick = quit =>
                {
                    // Quit does nothing further here, so the login window is never created.
                    if (quit)
                        return;

                    ContinueStartup();
                }
            };
            messageBox.AddButton(Core.Localized.General.Quit, true);
            messageBox.AddButton(Core.Localized.General.ContinueLoading, false);

            desktop.MainWindow = messageBox;

            base.OnFrameworkInitializationCompleted();
            return;
        }

        ContinueStartup();

        base.OnFrameworkInitializationCompleted();

        // Both paths share this step; when it is reached from the message box, the login window
        // replaces the box as MainWindow.
        void ContinueStartup()
        {
            Name = AppName;
            var lang = SettingsStore.Settings.Language;
            // If no language was saved, the locale currently in effect is written into the
            // settings.
            if (lang is not null)
                LocalizedString.SetLocale(lang);
            else
                SettingsStore.Settings.Language = LocalizedString.Locale;

            MainTheme.Apply(Resources, Styles);

            var loginWindow = new LoginWindow(true);
            desktop.MainWindow = loginWindow;

            loginWindow.Show();
        }
    }
}
