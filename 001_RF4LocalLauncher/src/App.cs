/*
 * Before the main window opens, Main calls UpdateManager.CleanupOldUpdateFiles; app.Run then lasts
 * until that window closes.
 */
using System;
using System.Windows;

namespace RF4LocalLauncher
{
    /// <summary>Точка входа лаунчера: одно главное окно.</summary>
    public class App : Application
    {
        [STAThread]
        public static void Main()
        {
            UpdateManager.CleanupOldUpdateFiles();
            App app = new App();
            app.Run(new MainWindow());
        }
    }
}
