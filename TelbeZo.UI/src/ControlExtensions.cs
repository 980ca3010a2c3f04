/*
 * Chainable helpers for building controls in code: each returns the control it was given.
 */
using System;
using Avalonia.Controls;

namespace TelbeZo.UI;

public static class ControlExtensions
{
    public static T With<T>(this T control, Action<T> action)
    {
        action(control);
        return control;
    }

    public static T WithRow<T>(this T control, int row) where T : Control
    {
        Grid.SetRow(control, row);
        return control;
    }

    public static T WithRowColumn<T>(this T control, int row, int column) where T : Control
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        return control;
    }
}
