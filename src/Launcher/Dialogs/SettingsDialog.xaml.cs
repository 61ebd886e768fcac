using System.Linq;
using System.Windows;
using Launcher.Components.Settings;

namespace Launcher.Dialogs
{
    /// <summary>
    /// Interaction logic for SettingsDialog.xaml
    /// </summary>
    public partial class SettingsDialog : Window
    {
        /// <summary>
        /// Set by the panels when a value is edited; cleared once the edits are saved.
        /// </summary>
        public static bool SettingsChanged { get; set; }
        public static bool ClientSettingsChanged { get; set; }

        public SettingsDialog()
        {
            InitializeComponent();
        }

        private void Save(object sender, RoutedEventArgs e)
        {
            foreach (var panel in Panels.Children.OfType<ISaveable>())
                panel.Save();
            SettingsChanged = false;
            ClientSettingsChanged = false;
        }

        private void CloseDialog(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
