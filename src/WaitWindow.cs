namespace Resto.Front.Api.QrServicePlugin
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// The window that Pay shows while it waits for the QR to be paid: the text, and a button by
    /// which the cashier asks for the state to be checked with the bank now. WPF does not run
    /// under Mono, where this window is only compiled.
    /// </summary>
    public class WaitWindow : Window
    {
        public WaitWindow(string text, Action checkNow)
        {
            Title = "QrService";
            Width = 360;
            SizeToContent = SizeToContent.Height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Topmost = true;

            var button = new Button { Content = "Проверить оплату", Margin = new Thickness(10) };
            button.Click += (sender, e) => checkNow();

            var panel = new StackPanel();
            panel.Children.Add(new TextBlock { Text = text, Margin = new Thickness(10), TextWrapping = TextWrapping.Wrap });
            panel.Children.Add(button);
            Content = panel;
        }
    }
}
