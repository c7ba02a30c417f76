using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using Drasavex.Classes;

namespace Drasavex
{
    // The start: refuses to run from a temp or archive folder, and runs one launcher at a time.
    // A second start asks the running launcher to come to the front, then exits.
    public partial class App : Application
    {
        private const string InstanceName = "Drasavex.Launcher.SingleInstance";
        private static Mutex _instanceMutex;
        private static bool _ownsInstance;
        private static EventWaitHandle _bringToFront;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            string reason = LaunchLocation.ArchiveReason(Process.GetCurrentProcess().MainModule.FileName, LaunchLocation.TempRoots());
            if (reason != null)
            {
                LauncherWindow.LogInfo("Refused to start: the launcher runs " + reason);
                ShowStopMessage(PlayerText.RunFromArchive(PlayerText.Lang()));
                Shutdown();
                return;
            }

            _bringToFront = new EventWaitHandle(false, EventResetMode.AutoReset, InstanceName + ".BringToFront");
            _instanceMutex = new Mutex(false, InstanceName);
            if (!ReacquireSingleInstance())
            {
                _bringToFront.Set();
                Shutdown();
                return;
            }

            var window = new LauncherWindow();
            MainWindow = window;
            ThreadPool.RegisterWaitForSingleObject(_bringToFront,
                (state, timedOut) => Dispatcher.BeginInvoke(new Action(window.BringToFront)), null, Timeout.Infinite, false);
            window.Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            ReleaseSingleInstance();
            base.OnExit(e);
        }

        // Lets go of the single-instance mutex, so the launcher relaunched after a self-update can take it.
        public static void ReleaseSingleInstance()
        {
            if (!_ownsInstance) return;
            _instanceMutex.ReleaseMutex();
            _ownsInstance = false;
        }

        // Takes the single-instance mutex (back); false while another launcher holds it.
        public static bool ReacquireSingleInstance()
        {
            if (_ownsInstance) return true;
            try
            {
                _ownsInstance = _instanceMutex.WaitOne(0);
            }
            catch (AbandonedMutexException)
            {
                // The launcher that held it ended without letting go: it is ours now.
                _ownsInstance = true;
            }
            return _ownsInstance;
        }

        public static void ShowStopMessage(string text)
        {
            MessageBox.Show(text, PlayerText.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
