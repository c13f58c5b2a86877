/*
 * Runs the tray program's static Main through reflection on the test thread and checks, step by
 * step inside its own message loop, the tooltip and the enabled state of the start and stop menu
 * items. Each test sets the service status by writing a text file in the temp folder, or deleting
 * it for an unknown status. RunTray then runs a list of predicate and action steps on a WinForms
 * timer, while a second timer closes every open form and counts it as a message box. The program's
 * state is read through private static fields fetched by name, so ni, startServiceItem,
 * stopServiceItem, exitItem and th must keep those names.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class ColsTrayTests
    {
        /// <summary>
        /// The type is found by name, so GetType answers null and every Field call fails if the
        /// assembly or class is renamed.
        /// </summary>
        private static readonly Type Program = Assembly.Load("COLSTray").GetType("COLSTray.Program");

        /// <summary>
        /// The tests write the service status into this file and expect the tray to show it on a
        /// later poll; a missing file is expected to read as an unknown status.
        /// </summary>
        private static readonly string ServiceFile = Path.Combine(Path.GetTempPath(), "ServiceControl", "COLSService");

        /// <summary>
        /// RunTray resets this, and the closer timer raises it for each form it closes, so a test
        /// reads it only after RunTray has returned.
        /// </summary>
        private static int messageBoxes;

        private static T Field<T>(string name)
        {
            // GetField answers null for a wrong name, so a renamed field ends in a
            // NullReferenceException, not a failed assertion.
            return (T)Program.GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static void Service(string status)
        {
            // The folder may not exist yet in a fresh temp directory. A null status deletes the
            // file to model a service whose state cannot be read, and File.Delete does nothing
            // when the file is already gone.
            Directory.CreateDirectory(Path.GetDirectoryName(ServiceFile));
            if (status == null)
                File.Delete(ServiceFile);
            else
                File.WriteAllText(ServiceFile, status);
        }

        private static Func<bool> Shows(string tooltip, bool startEnabled, bool stopEnabled)
        {
            // It holds only when all three values match at once, so RunTray retries it on every
            // tick until the tray has caught up or the 20-second limit passes.
            return () => Field<NotifyIcon>("ni").Text == tooltip
                && Field<ToolStripMenuItem>("startServiceItem").Enabled == startEnabled
                && Field<ToolStripMenuItem>("stopServiceItem").Enabled == stopEnabled;
        }

        private static Func<bool> Then(Action action)
        {
            // This step always holds, so RunTray runs the action once and goes straight on to the
            // next step in the same tick.
            return () => { action(); return true; };
        }

        /// <summary>
        /// Runs Main on this thread. In its message loop one timer closes any message box, another takes
        /// each step once the one before it holds, then clicks Zamknij. Answers how many steps held.
        /// </summary>
        private static int RunTray(params Func<bool>[] steps)
        {
            int done = 0;
            messageBoxes = 0;
            Stopwatch clock = Stopwatch.StartNew();
            System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer { Interval = 100 };
            closer.Tick += delegate
            {
                // The list is copied first because Close removes the form from OpenForms while it
                // is being enumerated. Every open form is counted as a message box.
                foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                {
                    box.Close();
                    messageBoxes++;
                }
            };
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // Takes as many steps as hold in one tick. For example, with Shows, Then, Shows:
                // if the first tooltip already matches, the action runs, the loop stops at the
                // second Shows if the tray has not yet changed, and the next tick resumes there.
                while (done < steps.Length && steps[done]())
                    done++;
                // Whether all steps held or time ran out, the exit item is clicked so Main
                // returns, and the test sees a count below steps.Length instead of hanging.
                if (done == steps.Length || clock.Elapsed > TimeSpan.FromSeconds(20))
                {
                    timer.Stop();
                    Field<ToolStripMenuItem>("exitItem").PerformClick();
                }
            };
            closer.Start();
            timer.Start();
            // Blocks until the message loop ends. Both timers tick inside that loop because they
            // were started on this same thread.
            Program.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            timer.Dispose();
            closer.Dispose();
            return done;
        }

        [Fact]
        public void PollShowsTheServiceStatus()
        {
            Service(null);
            // Eight steps. The last Then only writes Paused and counts once it has run; how Paused
            // is shown is not checked.
            Assert.Equal(8, RunTray(
                Shows("Stan usługi jest nieznany", false, false),
                Then(() => Service("Running")),
                Shows("Usługa jest uruchomiona", false, true),
                Then(() => Service("StartPending")),
                Shows("Uruchamianie usługi...", false, false),
                Then(() => Service("Stopped")),
                Shows("Usługa jest zatrzymana", true, false),
                Then(() => Service("Paused"))));
        }

        [Fact]
        public void StartAndStopItemsChangeTheService()
        {
            Service("Stopped");
            // The final step reads the file back, so the stop item must itself leave Stopped in
            // the service file, not just change what is shown.
            Assert.Equal(6, RunTray(
                Shows("Usługa jest zatrzymana", true, false),
                Then(() => Field<ToolStripMenuItem>("startServiceItem").PerformClick()),
                Shows("Usługa jest uruchomiona", false, true),
                Then(() => Field<ToolStripMenuItem>("stopServiceItem").PerformClick()),
                Shows("Usługa jest zatrzymana", true, false),
                () => File.ReadAllText(ServiceFile) == "Stopped"));
            Assert.Equal(0, messageBoxes);
        }

        [Fact]
        public void StartOrStopThatFailsShowsAMessageBox()
        {
            Service("Stopped");
            // Before each click the service is put in the opposite state (Running before start,
            // removed before stop), so both commands fail. The test expects one message box for
            // each failure and no file to be recreated.
            Assert.Equal(4, RunTray(
                Shows("Usługa jest zatrzymana", true, false),
                Then(() => { Service("Running"); Field<ToolStripMenuItem>("startServiceItem").PerformClick(); }),
                Shows("Usługa jest uruchomiona", false, true),
                Then(() => { Service(null); Field<ToolStripMenuItem>("stopServiceItem").PerformClick(); })));
            Assert.Equal(2, messageBoxes);
            Assert.False(File.Exists(ServiceFile));
        }

        [Fact]
        public void ExitHidesTheIconAndEndsTheProgram()
        {
            Service("Stopped");
            RunTray();
            // After exit, the icon must be hidden and the program's thread th must end within two
            // seconds.
            Assert.False(Field<NotifyIcon>("ni").Visible);
            Assert.True(Field<Thread>("th").Join(2000));
        }
    }
}
