/*
 * Runs a Windows tray icon that shows the state of the COLSService service and lets the user start
 * or stop it, open its configuration page, or exit. Main builds the icon and its context menu on
 * the UI thread, starts a polling thread, and then runs a message loop with no form. The polling
 * thread reads the service status twice a second and hands icon, tooltip and menu-item changes to
 * the UI thread through the menu strip's Invoke. The menu click handlers only issue commands, so
 * the next poll is what shows their effect in the tray.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.ServiceProcess;

namespace COLSTray
{
	static class Program
	{
        /// <summary>
        /// Shared by the UI thread and the polling thread; the polling thread touches them only
        /// inside the Invoke delegate.
        /// </summary>
        private static NotifyIcon ni;
        private static ToolStripMenuItem exitItem, showUiItem, startServiceItem, stopServiceItem;
        private static Thread th;
		private static String basePath;

		private delegate void EnableCallback(ToolStripItem widget, Boolean enable, Boolean now);
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			// Icons are loaded from the executable's own directory, so they are found whatever the
			// working directory is.
			basePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);

            ni = new NotifyIcon();
            ni.Visible = true;

			// Shows the unknown-state icon until the first poll replaces it.
			ni.Icon = new Icon(Path.Combine(basePath, "Unknown.ico"));
			ni.Text = "";

			showUiItem = new ToolStripMenuItem();
			showUiItem.DisplayStyle = ToolStripItemDisplayStyle.Text;
			showUiItem.Text = "Pokaż konfigurację";
			showUiItem.Click += new System.EventHandler(showUiItem_Click);

			startServiceItem = new ToolStripMenuItem();
			startServiceItem.DisplayStyle = ToolStripItemDisplayStyle.Text;
			startServiceItem.Text = "Uruchom usługę";
			startServiceItem.Click += new System.EventHandler(startServiceItem_Click);

			stopServiceItem = new ToolStripMenuItem();
			stopServiceItem.DisplayStyle = ToolStripItemDisplayStyle.Text;
			stopServiceItem.Text = "Zatrzymaj usługę";
			stopServiceItem.Click += new System.EventHandler(stopServiceItem_Click);

			exitItem = new ToolStripMenuItem();
			exitItem.DisplayStyle = ToolStripItemDisplayStyle.Text;
			exitItem.Text = "Zamknij";
			exitItem.Click += new System.EventHandler(exitItem_Click);

            var ctxMenu = new ContextMenuStrip();
            ctxMenu.Items.AddRange(new ToolStripItem[] {
				showUiItem,
				startServiceItem,
				stopServiceItem,
                exitItem
            });
            ni.ContextMenuStrip = ctxMenu;
            // The polling thread changes the tray through the strip's Invoke, which needs its window.
            IntPtr ctxMenuHandle = ctxMenu.Handle;

            th = new Thread(threadMain);
            th.Start();
            // Runs a message loop with no main form, so the process lives until Application.Exit
            // is called from the Zamknij item.
            Application.Run();
        }

        private static void Enable(ToolStripItem widget, Boolean enable, Boolean now) {
            if (!now) {
                EnableCallback d = new EnableCallback(Enable);
                d.Invoke(widget, enable, true);
                return;
            }
                widget.Enabled = enable;
		}

		private static void showUiItem_Click(Object sender, EventArgs e) {
			Process p = new Process();
			p.StartInfo.UseShellExecute = true;
			// Reads the page address from the registry. GetValue returns the given default when
			// the value is missing and null when the key is missing, and the as-cast yields null
			// for a non-string value, so the ?? restores the default in those cases.
			p.StartInfo.FileName = (Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\CALREBEX\\COLS", "UIURL", "http://localhost/cols/") as String) ?? "http://localhost/cols/";
			// With UseShellExecute set, the address opens in whatever handler the shell has for
			// it, such as the default browser.
			p.Start();
		}

		private static void startServiceItem_Click(Object sender, EventArgs e) {
			try {
				using (ServiceController svc = new ServiceController("COLSService"))
					svc.Start();
			}
			catch {
				// Any failure, such as the service not existing or too few rights, only shows this
				// message; the menu state is left to the next poll.
				MessageBox.Show("Wystąpił błąd podczas uruchamiania usługi.", "COLSTray");
			}
		}

		private static void stopServiceItem_Click(Object sender, EventArgs e) {
			try {
				using (ServiceController svc = new ServiceController("COLSService"))
					svc.Stop();
			}
			catch {
				MessageBox.Show("Wystąpił błąd podczas zatrzymywania usługi.", "COLSTray");
			}
		}

        /// <summary>
        /// Polls the service every 500 ms and maps its status to an icon, a tooltip and the enabled
        /// state of the start and stop items. A new ServiceController is created, and released,
        /// on every pass, so each status read is fresh. The status is read here, but the tray is
        /// changed on the UI thread, which owns it.
        /// </summary>
        private static void threadMain() {
            while (true) {
				ServiceController svc = new ServiceController("COLSService");
				// Paused matches no case in the switch, so if reading Status throws, the pass
				// falls to the default branch and shows the unknown icon and text.
				ServiceControllerStatus status = ServiceControllerStatus.Paused;
				try {
					status = svc.Status;
				}
				catch {
				}
				// Disposed right after the read because a new controller is created on every pass.
				svc.Dispose();

                // Invoke blocks until the UI thread has run the delegate, so passes never overlap
                // and the sleep counts from when the tray was updated.
                ni.ContextMenuStrip.Invoke((MethodInvoker)delegate {
                // Each pass loads a new icon, so the one it replaces is released.
                Icon oldIcon = ni.Icon;
                switch (status)
                {
                    case ServiceControllerStatus.Running:
						ni.Icon = new Icon(Path.Combine(basePath, "Running.ico"));
						ni.Text = "Usługa jest uruchomiona";
						startServiceItem.Enabled = false;
						stopServiceItem.Enabled = true;
                        break;
                    case ServiceControllerStatus.Stopped:
						ni.Icon = new Icon(Path.Combine(basePath, "Stopped.ico"));
						ni.Text = "Usługa jest zatrzymana";
						startServiceItem.Enabled = true;
						stopServiceItem.Enabled = false;
                        break;
                    case ServiceControllerStatus.StartPending:
						ni.Icon = new Icon(Path.Combine(basePath, "Starting.ico"));
						ni.Text = "Uruchamianie usługi...";
						startServiceItem.Enabled = false;
						stopServiceItem.Enabled = false;
                        break;
                    default:
						ni.Icon = new Icon(Path.Combine(basePath, "Unknown.ico"));
						ni.Text = "Stan usługi jest nieznany";
						startServiceItem.Enabled = false;
						stopServiceItem.Enabled = false;
                        break;
                }
                // Disposed only after the new icon is assigned, so the tray never holds a released
                // icon.
                oldIcon.Dispose();
                });

				// Sets the polling rate; a change in service state shows in the tray at most about
				// half a second, plus the read time, later.
				Thread.Sleep(500);
            }
        }

        private static void exitItem_Click(Object sender, EventArgs e) {
                // Hides the icon first so it does not linger in the notification area after the
                // process ends.
                ni.Visible = false;
                // The polling thread is a foreground thread by default and loops forever, so
                // without stopping it the process would stay alive after the message loop ends.
                th.Abort();
                Application.Exit();
        }
    }
}
