using System.Windows;
using System.Windows.Controls;

namespace Router.Dialogs
{
    /// <summary>
    /// Shows its text only; the code that opens it also closes it.
    /// </summary>
    public class CustomTextOnlyMessageBox : Window
    {
        protected readonly StackPanel Panel = new StackPanel { Margin = new Thickness(15) };

        public CustomTextOnlyMessageBox(string text)
        {
            Title = "Router";
            SizeToContent = SizeToContent.WidthAndHeight;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            ResizeMode = ResizeMode.NoResize;
            Panel.Children.Add(new TextBlock { Text = text });
            Content = Panel;
        }
    }
}
