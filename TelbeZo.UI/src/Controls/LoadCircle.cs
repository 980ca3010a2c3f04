/*
 * A small spinning circle: a ring in one brush with a quarter arc in the other turning over it
 * while the control is shown.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using Avalonia.Threading;

namespace TelbeZo.UI.Controls;

public class LoadCircle : UserControl
{
    public LoadCircle(IBrush background, IBrush foreground)
    {
        Width = Height = 20;

        var rotation = new RotateTransform();
        Content = new Panel
        {
            Children =
            {
                new Ellipse { Stroke = background, StrokeThickness = 3 },
                new Arc { Stroke = foreground, StrokeThickness = 3, StartAngle = 0, SweepAngle = 90, RenderTransform = rotation },
            },
        };

        var timer = new DispatcherTimer(TimeSpan.FromMilliseconds(30), DispatcherPriority.Render, (_, _) => rotation.Angle = (rotation.Angle + 12) % 360);
        AttachedToVisualTree += (_, _) => timer.Start();
        DetachedFromVisualTree += (_, _) => timer.Stop();
    }
}
