/*
 * Starts the WPF app and refuses to run a second copy. It reads an optional "-c ip port" argument
 * and shows the main window. When both values were given, it applies them and then starts Collabo
 * after a delay.
 */
using System;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Windows;
using Router.Dialogs;

namespace Router
{
	///<summary>
	///Interaction logic for App.xaml
	///</summary>
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			// The count includes this process, so more than one means another copy is running.
			if (Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length > 1)
			{
				CustomMessageBox cm = new CustomMessageBox("Router is already running.\nCheck Task Manager for any lost instances of Router");
				cm.ShowDialog();
				this.Shutdown();
				return;
			}

			string ip = string.Empty;
			string port = string.Empty;

			// User start up with long command
			if (e.Args.Length != 0)
			{
				for (int i = 0; i != e.Args.Length; i++)
				{
					// The bounds check needs both values to follow -c, otherwise the flag is
					// ignored.
					if (e.Args[i] == "-c" && i + 2 < e.Args.Length)
					{
						ip = e.Args[++i];
						port = e.Args[++i];
						break;
					}
				}
			}

			MainWindow window = new MainWindow();

			window.Show();

			if (!String.IsNullOrEmpty(ip) && !String.IsNullOrEmpty(port))
			{

				Task.Run(async () =>
				{
					// The wait runs off the UI thread, and Invoke moves the window calls back to
					// its dispatcher.
					await Task.Delay(2000);
					window.Dispatcher.Invoke(() =>
					{
						window.SaveOldSettingsAndLoadNew(true, ip, port);
						window.StartCollabo();
					});
				});
				
			}
		}
	}
}
