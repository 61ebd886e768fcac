using System.Windows;
using System.Windows.Controls;

namespace Router.Dialogs
{
    /// <summary>
    /// Shows its text until the user presses OK.
    /// </summary>
    public class CustomMessageBox : CustomTextOnlyMessageBox
    {
        public CustomMessageBox(string text) : base(text)
        {
            var ok = new Button { Content = "OK", Width = 70, Margin = new Thickness(0, 10, 0, 0), IsDefault = true };
            ok.Click += (sender, e) => Close();
            Panel.Children.Add(ok);
        }
    }
}
