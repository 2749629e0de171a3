/*
 * Holds application startup behind a modal instruction window built entirely in code, and opens
 * MainWindow only if the user confirms it. OnStartup calls WelcomeDialog.Ask, which blocks until
 * the dialog closes and returns true only when the confirm button was pressed; any other outcome
 * shuts the application down. Ask builds a card with four numbered instructions and two buttons
 * whose click handlers set a captured flag and then close the window. MakeButton supplies those
 * rounded buttons, with a hover color applied through a control template parsed from a XAML
 * string.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Markup;

namespace ObreNo
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            if (!WelcomeDialog.Ask())
            {
                // Return right after Shutdown so no main window is created when the user declines.
                Shutdown();
                return;
            }
            // Set after the dialog has closed, so it governs the windows opened from here on: the
            // application ends when the last of them closes.
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            new MainWindow().Show();
        }
    }

    internal static class WelcomeDialog
    {
        public static bool Ask()
        {
            // Captured by both click lambdas and read after ShowDialog returns; it stays false
            // unless the confirm handler runs, so closing the window with its title-bar button
            // also counts as a refusal.
            bool ok = false;
            // Fixed width with height sized to content: the instruction text wraps at the width,
            // and the window grows vertically to fit it.
            var win = new Window
            {
                Title = "Перед началом работы",
                Width = 580,
                SizeToContent = SizeToContent.Height,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.SingleBorderWindow,
                ShowInTaskbar = true,
                Background = new SolidColorBrush(Color.FromRgb(0x00, 0xAD, 0xEF))
            };

            var card = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(14),
                Padding = new Thickness(20)
            };
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock
            {
                Text = "Прочитайте перед началом работы",
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xB4)),
                Margin = new Thickness(0, 0, 0, 14)
            });

            // Each entry becomes one numbered row; the loop styles the final entry differently
            // from the rest.
            string[] points = new[]
            {
                "Папка с программой должна лежать в корне диска.",
                "Внутри папки есть папка FW — в неё нужно положить файлы прошивки.",
                "При первом запуске обязательно установите драйверы программатора из меню самой программы. При последующих запусках делать этого не нужно.",
                "Сначала отключаем питание на устройстве, потом подключаем программатор к устройству, далее подключаем программатор к компьютеру. Последовательность только такая!"
            };

            for (int i = 0; i < points.Length; i++)
            {
                // A two-column row: a fixed 28-unit column for the number and a star column taking
                // the remaining width, so wrapped lines stay aligned to the right of the number.
                var row = new Grid { Margin = new Thickness(0, 0, 0, 11) };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // Shows one-based numbering; index 0 displays "1.".
                var num = new TextBlock
                {
                    Text = (i + 1) + ".",
                    FontWeight = FontWeights.Bold,
                    FontSize = 14,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0x78, 0xB4)),
                    VerticalAlignment = VerticalAlignment.Top
                };
                Grid.SetColumn(num, 0);

                // With four entries, only index 3 gets the red bold style; the others use dark
                // normal text.
                bool last = (i == points.Length - 1);
                var txt = new TextBlock
                {
                    Text = points[i],
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 20
                };
                if (last)
                {
                    txt.Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)); // красный
                    txt.FontWeight = FontWeights.Bold;
                }
                else
                {
                    txt.Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)); // тёмный
                    txt.FontWeight = FontWeights.Normal;
                }
                Grid.SetColumn(txt, 1);

                row.Children.Add(num);
                row.Children.Add(txt);
                stack.Children.Add(row);
            }

            var buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 16, 0, 0)
            };
            // Each call passes a normal background and a hover background as color strings.
            var btnOk = MakeButton("ПОНЯТНО", "#2E7D32", "#1B5E20");
            var btnNo = MakeButton("НЕПОНЯТНО", "#C62828", "#8E1B1B");
            // Each handler records the choice before closing; Close ends ShowDialog, and Ask then
            // returns the flag.
            btnOk.Click += (s, ev) => { ok = true; win.Close(); };
            btnNo.Click += (s, ev) => { ok = false; win.Close(); };
            buttons.Children.Add(btnOk);
            buttons.Children.Add(btnNo);
            stack.Children.Add(buttons);

            card.Child = stack;
            win.Content = card;
            // Blocks until the window closes, so the flag read on the next line already reflects
            // the clicked button.
            win.ShowDialog();
            return ok;
        }

        /// <summary>
        /// Colors arrive as strings and are converted with BrushConverter, so a string it cannot
        /// parse throws while the button is being created.
        /// </summary>
        private static Button MakeButton(string text, string bg, string hover)
        {
            var btn = new Button
            {
                Content = text,
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 14,
                Width = 170,
                Height = 44,
                Margin = new Thickness(10, 0, 10, 0),
                Cursor = System.Windows.Input.Cursors.Hand,
                Background = (Brush)new BrushConverter().ConvertFromString(bg)
            };
            // Replaces the default button chrome with a rounded Border whose background is
            // template-bound to the button's Background; the IsMouseOver trigger sets the Border
            // to the hover string, which is concatenated directly into the Value attribute.
            string tmpl = "<ControlTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Button'>"
                        + "<Border x:Name='bd' CornerRadius='8' Background='{TemplateBinding Background}'>"
                        + "<ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/></Border>"
                        + "<ControlTemplate.Triggers>"
                        + "<Trigger Property='IsMouseOver' Value='True'><Setter TargetName='bd' Property='Background' Value='" + hover + "'/></Trigger>"
                        + "</ControlTemplate.Triggers></ControlTemplate>";
            // XamlReader.Parse builds the template at runtime; the xmlns declarations inside the
            // string let it resolve the element names and the x:Name attribute.
            btn.Template = (ControlTemplate)XamlReader.Parse(tmpl);
            return btn;
        }
    }
}
