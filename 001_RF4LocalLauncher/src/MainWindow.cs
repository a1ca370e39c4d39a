/*
 * Builds the launcher window in code and ties every control to the one LauncherSettings object
 * loaded in the constructor. Text boxes and switches write into that object as the user edits.
 * Disk writes happen only when the 3D switch flips and when Play is pressed. After the window has
 * loaded, it probes the server every five seconds and runs the update check, which may close the
 * window for a launcher restart. Play checks the game path, stores path and region, prepares the
 * mod and starts the game. Status and log text are posted through the Dispatcher, so code on other
 * threads can report progress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace RF4LocalLauncher
{
    /// <summary>
    /// Главное окно: путь к игре, сервер, имя игрока, регион, 3D-мод с модулями и кнопка «ИГРАТЬ».
    /// </summary>
    public class MainWindow : Window
    {
        /// <summary>
        /// Shared by all handlers and changed in place; what ends up on disk is whatever it holds
        /// when Save runs.
        /// </summary>
        private readonly LauncherSettings settings;
        private readonly TextBox gamePathBox = new TextBox();
        private readonly TextBlock gamePathMessage = new TextBlock { TextWrapping = TextWrapping.Wrap };
        private readonly TextBox hostBox = new TextBox();
        private readonly TextBox nameBox = new TextBox();
        /// <summary>
        /// Editable, so a region outside KnownRegions can be typed; NormalizeRegion settles the
        /// value only on Play.
        /// </summary>
        private readonly ComboBox regionBox = new ComboBox { IsEditable = true, ItemsSource = GameManager.KnownRegions };
        private readonly TextBlock serverStatus = new TextBlock { Text = "Сервер: проверка...", VerticalAlignment = VerticalAlignment.Center };
        private readonly TextBlock statusLine = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
        private readonly TextBox logBox = new TextBox
        {
            IsReadOnly = true,
            Height = 140,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        // Server status is re-probed every few seconds; results go back through the Dispatcher.
        private readonly Timer probeTimer = new Timer(5000);

        public MainWindow()
        {
            settings = LauncherSettings.Load();
            // Detection runs only when no path was saved; a saved path is kept even if it no
            // longer exists.
            if (string.IsNullOrWhiteSpace(settings.GamePath))
            {
                settings.GamePath = GameManager.AutoDetectGamePath();
            }

            Title = BuildDefaults.ServerDisplayName + " — лаунчер v" + BuildDefaults.AppVersion;
            Width = 520;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.CanMinimize;

            StackPanel root = new StackPanel { Margin = new Thickness(12) };

            DockPanel pathRow = new DockPanel();
            // Right-docked buttons are added first and the text box last. The box then fills the
            // remaining width, and the first button added sits at the far right.
            pathRow.Children.Add(MakeButton("Обзор...", OnBrowse, Dock.Right));
            pathRow.Children.Add(MakeButton("Найти", OnDetect, Dock.Right));
            pathRow.Children.Add(gamePathBox);
            // The handler is attached before Text is set, so loading the saved path validates it
            // at once and shows the message.
            gamePathBox.TextChanged += OnGamePathChanged;
            gamePathBox.Text = settings.GamePath;
            AddField(root, "Путь к игре (Game\\rf4_x64.exe):", pathRow);
            root.Children.Add(gamePathMessage);

            hostBox.Text = settings.ServerHost;
            // Host and name go into settings on every keystroke, trimmed, but reach disk only with
            // the next Save; the next server probe already uses the new host.
            hostBox.TextChanged += delegate { settings.ServerHost = hostBox.Text.Trim(); };
            AddField(root, "Адрес сервера:", hostBox);

            nameBox.Text = settings.PlayerName;
            nameBox.TextChanged += delegate { settings.PlayerName = nameBox.Text.Trim(); };
            AddField(root, "Имя игрока:", nameBox);

            regionBox.Text = settings.Region;
            AddField(root, "Регион:", regionBox);

            // The 3D switch acts at once: it toggles Doorstop in the folder typed in the path box,
            // even if that path is not valid, and saves every pending setting.
            root.Children.Add(MakeSwitch("3D-игроки (мод)", settings.Enable3DPlayers, delegate(bool on)
            {
                settings.Enable3DPlayers = on;
                ModManager.SetDoorstopEnabled(gamePathBox.Text.Trim(), on);
                settings.Save();
            }));

            StackPanel modules = new StackPanel();
            // Switches show "enabled" while settings store the inverse flag; unticking Radio, for
            // example, sets DisableRadio to true.
            modules.Children.Add(MakeSwitch("Игроки на карте", !settings.DisableMapOverlay, delegate(bool on) { settings.DisableMapOverlay = !on; }));
            modules.Children.Add(MakeSwitch("Радио", !settings.DisableRadio, delegate(bool on) { settings.DisableRadio = !on; }));
            modules.Children.Add(MakeSwitch("Голосовой чат", !settings.DisableVoiceChat, delegate(bool on) { settings.DisableVoiceChat = !on; }));
            modules.Children.Add(MakeSwitch("Пассажир в лодке", !settings.DisableBoatPassenger, delegate(bool on) { settings.DisableBoatPassenger = !on; }));
            modules.Children.Add(MakeSwitch("Фоторежим, открытые берега и аренда лодок", !settings.DisablePhotoAndShores, delegate(bool on) { settings.DisablePhotoAndShores = !on; }));
            modules.Children.Add(MakeSwitch("Кораблик и забрасываемый эхолот", !settings.DisableBaitBoatAndSonar, delegate(bool on) { settings.DisableBaitBoatAndSonar = !on; }));
            modules.Children.Add(MakeSwitch("RPG-меню", !settings.DisableRpgMenu, delegate(bool on) { settings.DisableRpgMenu = !on; }));
            root.Children.Add(new GroupBox { Header = "Модули 3D-мода", Content = modules, Margin = new Thickness(0, 6, 0, 0) });

            DockPanel serverRow = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            serverRow.Children.Add(MakeButton("Лог мода", OnOpenModLog, Dock.Right));
            serverRow.Children.Add(serverStatus);
            root.Children.Add(serverRow);

            Button play = MakeButton("ИГРАТЬ", OnPlay, Dock.Top);
            play.FontSize = 20;
            play.Height = 44;
            play.Margin = new Thickness(0, 8, 0, 0);
            root.Children.Add(play);
            root.Children.Add(statusLine);
            root.Children.Add(logBox);

            Content = root;
            // Probing and the update check start only after the window exists, so their Dispatcher
            // posts have a live target.
            Loaded += OnLoaded;
            // Timers.Timer raises Elapsed on a pool thread, and ProbeServer hands its result back
            // to the UI thread.
            probeTimer.Elapsed += delegate { ProbeServer(); };
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            ProbeServer();
            probeTimer.Start();

            SetStatus("Проверка обновлений...");
            // SetStatus and AppendLog are passed as callbacks; both post to the Dispatcher, so the
            // updater may call them from any thread.
            UpdateResult result = await UpdateManager.CheckAndApplyAsync(settings.ServerHost, settings.CertThumbprint, SetStatus, AppendLog);
            if (result.Outcome == UpdateOutcome.LauncherRestartRequired)
            {
                // Closing the only window makes app.Run in Main return.
                Close();
                return;
            }

            if (!string.IsNullOrEmpty(result.Message))
            {
                AppendLog(result.Message);
            }

            // With no message the status reads ready; otherwise the same message goes to both the
            // log and the status line.
            SetStatus(string.IsNullOrEmpty(result.Message) ? "Готово к запуску." : result.Message);
        }

        private async void ProbeServer()
        {
            // Reads settings.ServerHost on each call, so edits in the host box apply to the next
            // probe.
            ProbeResult result = await ServerProbe.CheckAsync(settings.ServerHost, 2000);
            Dispatcher.Invoke(new Action(delegate { serverStatus.Text = "Сервер: " + result.Summary; }));
        }

        private void OnGamePathChanged(object sender, TextChangedEventArgs e)
        {
            string normalized;
            // Runs on every keystroke: a null error means success with a normalized path;
            // otherwise the error text replaces the found message.
            string error = GameManager.ValidateGamePath(gamePathBox.Text, out normalized);
            gamePathMessage.Text = error ?? "Игра найдена: " + normalized;
        }

        private void OnDetect(object sender, RoutedEventArgs e)
        {
            string found = GameManager.AutoDetectGamePath();
            if (string.IsNullOrEmpty(found))
            {
                gamePathMessage.Text = "Игра не найдена автоматически — укажите rf4_x64.exe вручную.";
                return;
            }

            // Setting Text fires OnGamePathChanged, which validates the detected path.
            gamePathBox.Text = found;
        }

        private void OnBrowse(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Выберите Game\\rf4_x64.exe",
                Filter = "rf4_x64.exe|rf4_x64.exe|Программы (*.exe)|*.exe"
            };
            // ShowDialog returns bool?, and only true (OK pressed) counts.
            if (dialog.ShowDialog(this) == true)
            {
                gamePathBox.Text = dialog.FileName;
            }
        }

        private void OnOpenModLog(object sender, RoutedEventArgs e)
        {
            // Derived from the path typed in the box, not the saved one.
            string logPath = ModManager.GetModLogPath(gamePathBox.Text.Trim());
            if (!File.Exists(logPath))
            {
                ShowError("Лог мода ещё не создан: он появится после запуска игры с 3D-модом.");
                return;
            }

            try
            {
                // UseShellExecute opens the log with the program associated with its file type,
                // since it is not an executable.
                Process.Start(new ProcessStartInfo(logPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ShowError("Не удалось открыть лог мода: " + ex.Message);
            }
        }

        private void OnPlay(object sender, RoutedEventArgs e)
        {
            string gamePath;
            // Checked again here because the box may hold anything; the normalized result is what
            // gets stored and launched.
            string error = GameManager.ValidateGamePath(gamePathBox.Text, out gamePath);
            if (error != null)
            {
                ShowError(error);
                return;
            }

            try
            {
                settings.GamePath = gamePath;
                // The normalized region is written back into the combo box so the user sees the
                // value actually used.
                settings.Region = GameManager.NormalizeRegion(regionBox.Text);
                regionBox.Text = settings.Region;
                settings.Save();

                // Settings are saved before the mod is prepared and the game launched. An
                // exception from any of these steps stops the remaining steps and shows an error.
                AppendLog(ModManager.EnsureModReady(gamePath, settings.ServerHost, settings.PlayerName, settings.Enable3DPlayers, settings));
                GameManager.LaunchGame(gamePath, settings.Region);
                SetStatus("Игра запущена (регион " + settings.Region + ").");
            }
            catch (Exception ex)
            {
                ShowError("Ошибка запуска: " + ex.Message);
            }
        }

        private void ShowError(string message)
        {
            AppendLog(message);
            MessageBox.Show(this, message, Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void SetStatus(string text)
        {
            // BeginInvoke posts without waiting, so a caller on another thread never blocks on the
            // UI; updates apply in posting order.
            Dispatcher.BeginInvoke(new Action(delegate { statusLine.Text = text; }));
        }

        private void AppendLog(string line)
        {
            Dispatcher.BeginInvoke(new Action(delegate
            {
                // Each line gets an HH:mm:ss timestamp, and the box scrolls to the newest line.
                logBox.AppendText(DateTime.Now.ToString("HH:mm:ss") + "  " + line + Environment.NewLine);
                logBox.ScrollToEnd();
            }));
        }

        private static void AddField(Panel panel, string label, UIElement field)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 6, 0, 2) });
            panel.Children.Add(field);
        }

        private static Button MakeButton(string text, RoutedEventHandler onClick, Dock dock)
        {
            Button button = new Button { Content = text, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(4, 0, 0, 0) };
            // Dock takes effect only when the button's parent is a DockPanel.
            DockPanel.SetDock(button, dock);
            button.Click += onClick;
            return button;
        }

        private static CheckBox MakeSwitch(string text, bool isChecked, Action<bool> onChange)
        {
            CheckBox box = new CheckBox { Content = text, IsChecked = isChecked, Margin = new Thickness(0, 4, 0, 0) };
            // Events are hooked after IsChecked is set in the initializer, so the starting state
            // does not call onChange.
            box.Checked += delegate { onChange(true); };
            box.Unchecked += delegate { onChange(false); };
            return box;
        }
    }
}
