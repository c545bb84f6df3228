/*
 * Builds a modal message box in code and waits for the user to close it. A vertical panel holds
 * the message text above a horizontal row of buttons, one per entry in buttons. Each button's
 * click handler stores its own text in a captured local and closes the window. The dialog is shown
 * only under a classic desktop lifetime, owned by the main window. Otherwise nothing is shown and
 * the method returns null at once.
 */
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Threading.Tasks;

namespace AvaloniaCrossPlatform.Helpers
{
    public static class MessageDialogHelper
    {
        /// <summary>
        /// Returns the text of the button that closed the dialog, or null.
        /// </summary>
        public static async Task<string> ShowMessage(string message, string[] buttons)
        {
            // Stays null if the window is closed from its title bar instead of a button.
            string clicked = null;
            var stkContent = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 10
            };

            var txtMessage = new TextBlock
            {
                Text = message,
                Margin = new Avalonia.Thickness(10),
                TextAlignment = TextAlignment.Center,
                FontSize = 16
            };
            stkContent.Children.Add(txtMessage);

            var stkButtons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Spacing = 10
            };

            var msgBox = new Window
            {
                Width = 400,
                Height = 200,
                Content = stkContent
            };

            // Buttons appear left to right in array order; an empty array leaves no button, so
            // only closing the window ends the dialog.
            foreach (var buttonText in buttons)
            {
                var btn = new Button
                {
                    Content = buttonText,
                    Width = 80
                };

                btn.Click += (_, __) =>
                {
                    clicked = buttonText;
                    msgBox.Close();
                };

                stkButtons.Children.Add(btn);
            }

            stkContent.Children.Add(stkButtons);

            if (Avalonia.Application.Current.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
            {
                await msgBox.ShowDialog(desktop.MainWindow);
            }
            return clicked;
        }
    }
}
