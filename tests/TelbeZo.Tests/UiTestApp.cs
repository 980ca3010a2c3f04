/*
 * The headless Avalonia application of the desktop tests: the Simple theme and the program's own
 * look, without App's start-up windows. It draws with Skia, so a hit test finds only what is
 * painted. Helpers click controls and wait for the UI thread.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Themes.Simple;
using Avalonia.Threading;
using TelbeZo.UI;

[assembly: AvaloniaTestApplication(typeof(TelbeZo.Tests.UiTestApp))]

namespace TelbeZo.Tests;

public class UiTestApp : Application
{
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<UiTestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public override void Initialize()
    {
        Styles.Add(new SimpleTheme());
        MainTheme.Apply(Resources, Styles);
    }

    /// <summary>
    /// A left click in the middle of the control, raised on the control itself.
    /// </summary>
    public static void Click(Control control)
    {
        Dispatcher.UIThread.RunJobs();
        var root = TopLevel.GetTopLevel(control)!;
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), root)!.Value;
        var pointer = new Pointer(Pointer.GetNextFreeId(), PointerType.Mouse, true);
        control.RaiseEvent(new PointerPressedEventArgs(control, pointer, root, point, 0,
            new PointerPointProperties(RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed), KeyModifiers.None));
        control.RaiseEvent(new PointerReleasedEventArgs(control, pointer, root, point, 0,
            new PointerPointProperties(RawInputModifiers.None, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
        Dispatcher.UIThread.RunJobs();
    }

    public static async Task WaitFor(Func<bool> condition, int seconds = 15)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed.TotalSeconds < seconds, "timed out");
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    public static IEnumerable<T> Find<T>(Control root) => MainTheme.FindChildren<T>(root);
}
