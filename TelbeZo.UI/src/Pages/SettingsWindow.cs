/*
 * Builds a fixed-width settings dialog with one labelled editor per setting in a two-column grid
 * and a save button below it. Each editor is a Setting<T> control that wraps a Bindable<T>. The
 * bindable is either a stored setting, or a fresh bindable whose changes go to a callback. Editing
 * writes to the bindable at once, and each editor remembers the value it started with. Closing the
 * window without the button reverts every editor to that value. Editors keep their widgets in step
 * with the bindable through subscriptions that are dropped once the control leaves the visual
 * tree.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using TelbeZo.Core;
using TelbeZo.Core.Localized;
using TelbeZo.UI.Controls;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace TelbeZo.UI.Pages
{
    public class SettingsWindow : Window
    {
        /// <summary>
        /// Pairs a label and an optional tooltip with the editor control for one grid row.
        /// </summary>
        private class Setting
        {
            public readonly LocalizedString Text;
            public readonly LocalizedString Tooltip;
            public readonly ISettingControl Control;

            public Setting(LocalizedString text, ISettingControl control, LocalizedString tooltip = default)
            {
                Text = text;
                Control = control;
                Tooltip = tooltip;
            }
        }

        /// <summary>
        /// Only the save button sets this; the Closing handler reads it to decide whether edits are
        /// kept, so any other way of closing leaves it false.
        /// </summary>
        private bool save = false;

        public SettingsWindow()
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Workarounds.FixStartupLocation(this);
            // Equal min and max pin the width at 350, while SizeToContent lets the height follow
            // the number of rows.
            MinWidth = MaxWidth = 350;
            SizeToContent = SizeToContent.Height;
            Padding = new Thickness(15, 20);
            Background = Colors.DarkDarkGray;
            CanResize = false;
            LocaleBind.Bind(this, TitleProperty, Localized.Settings.WindowTitle);


            var logLevels = new[]
            {
                (LogLevel.None, Localized.Settings.LogLevelNone),
                (LogLevel.Basic, Localized.Settings.LogLevelBasic),
                (LogLevel.All, Localized.Settings.LogLevelAll),
            };

            var movRemaps = new[]
            {
                (MovRemap.None, Localized.Settings.MovRemapNone),
                (MovRemap.OnlyExisting, Localized.Settings.MovRemapExisting),
                (MovRemap.All, Localized.Settings.MovRemapAll),
            };

            // Each language entry is keyed by the text after the last dot of its key, for example
            // "a.b.en" gives "en", and a null key gives an empty string; these keys are the values
            // the language dropdown compares against BLanguage.
            var translations = Localized.Lang.GetAll()
                .Select(x => (Key: x.Key?.Split('.').Last() ?? string.Empty, x)).ToArray();


            // Array order is row order; Autostart uses the callback form, reading its state once
            // and sending changes to Autostart.SetEnabled, while the rest bind straight to
            // SettingsStore bindables.
            var settings = new[]
            {
                new Setting(Localized.Settings.Autostart, new SwitchSetting(Autostart.IsEnabled, Autostart.SetEnabled)),
                new Setting(Localized.Settings.Interval,  new NumberSetting(Localized.Settings.Minutes, SettingsStore.Settings.BCheckInterval)),
                new Setting(Localized.Settings.Language,  new DropDownSetting<string>(translations, SettingsStore.Settings.BLanguage)),
                new Setting(Localized.Settings.LogLevel,  new DropDownSetting<LogLevel>(logLevels, SettingsStore.Settings.BLogLevel)),
                new Setting(Localized.Settings.MapMovToMp4,  new DropDownSetting<MovRemap>(movRemaps, SettingsStore.Settings.BMapMovToMp4)),
                new Setting(Localized.Settings.UseTray,  new SwitchSetting(SettingsStore.Settings.BUseTray)),
                new Setting(Localized.Settings.ShowNewDirectoryWarning,  new SwitchSetting(SettingsStore.Settings.BShowNewDirectoryWarning)),
                new Setting(Localized.Settings.DownloadDuplicates,  new SwitchSetting(SettingsStore.Settings.BDownloadDuplicates)),
            };


            var grid = new Grid()
            {
                ColumnDefinitions = ColumnDefinitions.Parse("175* 125*"),
            };
            // One row per setting, so row i holds settings[i].
            grid.RowDefinitions.AddRange(settings.Select(_ => new RowDefinition()));

            for (int i = 0; i < settings.Length; ++i)
            {
                var setting = settings[i];

                // The cast holds because every editor derives from Setting<T>, a UserControl;
                // editors take column 1 and labels column 0 of the 175:125 star split, about 58%
                // and 42% of the width.
                grid.Children.Add(((Control)setting.Control).WithRowColumn(i, 1));
                grid.Children.Add(
                    CreateText(setting.Text)
                        .With(x => x.VerticalAlignment = VerticalAlignment.Center)
                        .WithRowColumn(i, 0));
            }

            var button = new MPButton()
            {
                Text = Localized.Settings.Button,
                Width = 100,
                Height = 25,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = Colors.MenuItemBackground,
                HoverBackground = Colors.From(113, 168, 79),
                FontWeight = FontWeight.Normal,
                FontSize = 12,
            };

            // save is set before Close so the Closing handler already sees it and keeps the edits.
            button.OnClick += () =>
            {
                save = true;
                Close();
            };

            // Editors have already written into their bindables while the window was open, so a
            // close without saving pushes each start value back; for Autostart this also calls
            // SetEnabled again.
            Closing += (_, _) =>
            {
                if (!save)
                    foreach (var setting in settings)
                        setting.Control.Revert();
            };

            // Settings grid above and button below, sharing the height in a 120:65 star ratio.
            Content = new Grid()
            {
                RowDefinitions =
                {
                    new(120, GridUnitType.Star),
                    new(65, GridUnitType.Star),
                },
                Children =
                {
                    grid,
                    button.WithRow(1)
                }
            };
        }

        /// <summary>
        /// The label is bound to its localized string so it follows language changes.
        /// </summary>
        private static TextBlock CreateText(LocalizedString text) => LocaleBind.Binded(new TextBlock()
        {
            Foreground = Colors.From(210),
            FontSize = 12,
            FontWeight = FontWeight.Normal
        }, text);

        /// <summary>
        /// Shared frame around the dropdown and text box editors.
        /// </summary>
        private static Border CreateBorder(Control control) => new Border()
        {
            BorderBrush = Colors.From(105),
            BorderThickness = new(1),
            CornerRadius = new(2),
            Background = Colors.From(52),
            Child = control,
        };

        /// <summary>
        /// Lets the window revert editors without knowing their value types.
        /// </summary>
        private interface ISettingControl
        {
            void Revert();
        }

        private abstract class Setting<T> : UserControl, ISettingControl
        {
            /// <summary>
            /// Captured once in the constructor, so Revert goes back to the value held when the
            /// window was built, not to any later one.
            /// </summary>
            private readonly T StartValue;

            public readonly Bindable<T> Value;

            public Setting(Bindable<T> bindable)
            {
                StartValue = bindable.Value;
                Value = bindable;
                Margin = new(0, 5);
                VerticalAlignment = VerticalAlignment.Center;
                HorizontalAlignment = HorizontalAlignment.Left;
            }

            /// <summary>
            /// Wraps the start value in a new bindable and forwards each change to onUpdate;
            /// because Revert goes through Value, it reaches onUpdate too.
            /// </summary>
            public Setting(T startValue, Action<T> onUpdate) : this(new Bindable<T>(startValue))
            {
                Value.Changed += (_, newv) => onUpdate(newv);
            }

            /// <summary>
            /// Writes through the bindable so its subscribers, including the widget sync, see the
            /// restored value.
            /// </summary>
            public void Revert() => Value.Value = StartValue;

            /// <summary>
            /// Subscribes like SubscribeChanged, and unsubscribes when the control leaves its closed
            /// window, since the settings' bindables outlive every settings window.
            /// </summary>
            protected void SubscribeWhileShown<TValue>(Bindable<TValue> bindable, Action<TValue, TValue> action)
            {
                bindable.SubscribeChanged(action, true);
                // Removal needs the same delegate instance that was subscribed, which is why
                // action is kept rather than wrapped.
                DetachedFromVisualTree += (_, _) => bindable.Changed -= action;
            }
        }

        private class SwitchSetting : Setting<bool>
        {
            public SwitchSetting(Bindable<bool> bindable) : base(bindable) => InitializeControl();

            public SwitchSetting(bool startValue, Action<bool> onUpdate) : base(startValue, onUpdate) => InitializeControl();

            private void InitializeControl()
            {
                var control = new SwitchControl()
                {
                    Width = 23,
                    Height = 13,
                    MainColor = Colors.From(113, 168, 79),
                    SecondaryColor = Colors.From(95),
                };

                // Toggling the switch writes straight into the bindable.
                control.OnToggle += Value.SetValue;
                SubscribeWhileShown(Value, (oldv, newv) =>
                {
                    // IsToggled is set only when it differs, so a change that came from the switch
                    // itself isn't applied back to it.
                    if (newv != control.IsToggled)
                        control.IsToggled = newv;
                });

                Content = control;
            }
        }

        private class DropDownSetting<T> : Setting<T>
        {
            /// <summary>
            /// Ordered (value, label) pairs; entry i matches combo item i.
            /// </summary>
            private readonly ImmutableArray<(T, LocalizedString)> Translations;

            public DropDownSetting(IReadOnlyCollection<(T, LocalizedString)> translations, Bindable<T> bindable) : base(bindable)
            {
                Translations = translations.ToImmutableArray();
                InitializeControl();
            }

            public DropDownSetting(IReadOnlyCollection<(T, LocalizedString)> translations, T startValue, Action<T> onUpdate) : base(startValue, onUpdate)
            {
                Translations = translations.ToImmutableArray();
                InitializeControl();
            }

            private void InitializeControl()
            {
                var control = new ComboBox()
                {
                    Height = 20,
                    Background = Colors.Transparent,
                    Foreground = Colors.From(148),
                    BorderThickness = new(0),
                    Padding = new(2, 0),
                    ItemsSource = Translations.Select(_ =>
                    {
                        // Items start empty; the language subscription below fills in their
                        // labels.
                        return new ComboBoxItem();
                    }).ToArray()
                };

                control.SelectionChanged += (_, _) =>
                {
                    // Ignores a null selection, such as the -1 reset in the language handler, so
                    // that reset never writes to the bindable.
                    if (control.SelectedItem is null)
                        return;
                    // The selected position is mapped back to its value through Translations.
                    Value.SetValue(Translations[control.SelectedIndex].Item1);
                };

                SubscribeWhileShown(Value, (oldv, newv) =>
                {
                    // Selects the first entry whose value equals newv by counting the entries
                    // before it; with the log levels, All gives 2, and a value that isn't listed
                    // gives 3, the entry count.
                    control.SelectedIndex = Translations
                        .TakeWhile(x => !EqualityComparer<T>.Default.Equals(x.Item1, newv))
                        .Count();
                });

                // Relabels every item from its localized string whenever the language changes,
                // including in the language dropdown itself.
                SubscribeWhileShown(SettingsStore.Settings.BLanguage, (oldv, newv) =>
                {
                    foreach (var (item, (_, locale)) in control.Items.OfType<ComboBoxItem>().Zip(Translations))
                    {
                        item.Content = locale;
                    }

                    // Clearing and restoring the index makes the combo redraw its selected item
                    // with the new label; the null step is ignored by the SelectionChanged
                    // handler.
                    var selected = control.SelectedIndex;
                    control.SelectedIndex = -1;
                    control.SelectedIndex = selected;
                });

                // Restyles parts of the template: toggle buttons get a transparent brush, arrow
                // paths get a gray chevron shape, and the border two levels above the presenter
                // loses its thickness; the casts and First assume this template shape and throw
                // otherwise.
                control.TemplateApplied += (_, _) =>
                {
                    var presenter = (Control)control.GetVisualChildren().First();

                    foreach (var button in MainTheme.FindChildren<ToggleButton>(presenter))
                        MainTheme.AddStyle<ToggleButton>(button.Styles, ("ThemeControlHighBrush", Colors.Transparent));

                    foreach (var button in MainTheme.FindChildren<Avalonia.Controls.Shapes.Path>(presenter))
                    {
                        button.Fill = Colors.Gray186;
                        button.Data = Geometry.Parse("M207.029 381.476L12.686 187.132c-9.373-9.373-9.373-24.569 0-33.941l22.667-22.667c9.357-9.357 24.522-9.375 33.901-.04L224\n                            284.505l154.745-154.021c9.379-9.335 24.544-9.317 33.901.04l22.667 22.667c9.373 9.373 9.373 24.569 0 33.941L240.971 381.476c-9.373 9.372-24.569 9.372-33.942 0z");
                    }

                    ((Border)control.Presenter!.Parent!.Parent!).BorderThickness = new(0);
                };

                Content = CreateBorder(control);
            }
        }

        private class TextBoxSetting<T> : Setting<T>
        {
            /// <summary>
            /// Text shown to the right of the box, such as the unit for the interval.
            /// </summary>
            protected readonly LocalizedString Description;

            public TextBoxSetting(LocalizedString description, Bindable<T> bindable) : base(bindable)
            {
                Description = description;
                InitializeControl();
            }

            public TextBoxSetting(LocalizedString description, T startValue, Action<T> onUpdate) : base(startValue, onUpdate)
            {
                Description = description;
                InitializeControl();
            }

            /// <summary>
            /// The bordered box comes first, then the description, aligned to the bottom and spaced
            /// 10 on each side.
            /// </summary>
            private void InitializeControl()
            {
                var panel = new StackPanel()
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal
                };

                panel.Children.Add(CreateBorder(CreateTextBox()));
                panel.Children.Add(CreateText(Description).With(x =>
                {
                    x.VerticalAlignment = VerticalAlignment.Bottom;
                    x.Margin = new(10, 0);
                }));

                Content = panel;
            }

            /// <summary>
            /// Subclasses call this base box and attach their own two-way sync to it.
            /// </summary>
            protected virtual TextBox CreateTextBox()
            {
                var foreground = Colors.From(148);

                return new TextBox()
                {
                    Height = 20,
                    Width = 50,
                    Padding = new(2, 0),
                    Foreground = foreground,
                    CaretBrush = foreground,
                    Background = Colors.Transparent,
                    SelectionBrush = Colors.DarkDarkGray,
                    BorderThickness = new(0),
                    VerticalContentAlignment = VerticalAlignment.Center,
                    FontSize = 11,
                };
            }
        }

        private class TextSetting : TextBoxSetting<string>
        {
            public TextSetting(LocalizedString description, Bindable<string> bindable) : base(description, bindable) { }

            public TextSetting(LocalizedString description, string startValue, Action<string> onUpdate) : base(description, startValue, onUpdate) { }

            protected override TextBox CreateTextBox()
            {
                var control = base.CreateTextBox();

                // The bindable pushes into the text, and every text change is written straight
                // back, so each keystroke updates the value.
                SubscribeWhileShown(Value, (oldv, newv) => control.Text = newv);
                control.GetObservable(TextBox.TextProperty).Subscribe(Value.SetValue);

                return control;
            }
        }

        private class NumberSetting : TextBoxSetting<int>
        {
            public NumberSetting(LocalizedString description, Bindable<int> bindable) : base(description, bindable) { }
            public NumberSetting(LocalizedString description, int startValue, Action<int> onUpdate) : base(description, startValue, onUpdate) { }

            protected override TextBox CreateTextBox()
            {
                var control = base.CreateTextBox();

                // Value-to-text direction; the text-to-value direction below filters input first.
                SubscribeWhileShown(Value, (oldv, newv) => control.Text = newv.ToString());
                control.GetObservable(TextBox.TextProperty).Subscribe(t =>
                {
                    // The rewrite runs later through a UI-thread post, not inside the text
                    // observer; it keeps only digits, so "12a3" becomes "123" and sets 123, while
                    // empty text leaves the value unchanged.
                    Dispatcher.UIThread.Post(() =>
                    {
                        var value = t is null ? string.Empty : new string(t.Where(char.IsDigit).ToArray());
                        control.Text = value;
                        // Text that is empty or too large for an int fails to parse and leaves the
                        // value as it was.
                        if (int.TryParse(value, out var result))
                            Value.SetValue(result);
                    }, DispatcherPriority.Normal);
                });

                return control;
            }
        }
    }
}
