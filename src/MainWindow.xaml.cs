/*
 * Runs a desktop flashing tool with a home screen and three working screens. One screen programs
 * or erases AVR chips through avrdude and a USBasp, one uploads .tft images to a serial display,
 * and one compiles and uploads ESP8266 monitoring firmware through arduino-cli. Long operations
 * share one pattern: return early while busy is set, call SetBusy(true) to disable the controls
 * (either the handler does it or RunAsync does), do the process or serial work off the UI thread,
 * report through Log and SetStatus, which both go through SafeUi, and clear busy at the end.
 * Child-process output is streamed line by line into the log; while avrdude flashes, it also goes
 * to DetectPhase, which switches the banner between writing and verifying. COM ports are collected
 * from WMI and the serial port list when the window loads, when a screen is entered, when a
 * refresh button is pressed and, after a short delay, when a device-change message arrives.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Management;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ObreNo
{
    public partial class MainWindow : Window
    {
        // ===== USBasp / avrdude =====
        private string hexPath = "";
        /// <summary>
        /// Programmer id that BaseArgs places after -c; every avrdude command built here uses it.
        /// </summary>
        private const string Programmer = "usbasp";
        private const string PartMain = "m128";   // ATmega128
        private const string PartPua = "m328p";   // ATmega328P
        /// <summary>
        /// Compared verbatim in UpdateBadge with the signature ProbeAsync extracts, which is always
        /// lowercased and written as "0x" plus six hex digits, so this constant must stay in that
        /// form.
        /// </summary>
        private const string ExpectedSig = "0x1e9702";

        // ===== Nextion прошивка дисплея =====
        // Скорости загрузки в дисплей, бод
        private static readonly int[] UploadBauds = { 256000, 115200, 57600, 19200, 9600 };
        // Строки esptool, которые означают, что запись НЕ подтверждена
        private static readonly string[] UploadFatalMarkers =
        {
            "A fatal esptool", "fatal error occurred", "Failed uploading",
            "Failed to connect", "Timed out waiting"
        };
        // Строки, которые подтверждают успешную запись (хеш считан с модуля)
        private static readonly string[] UploadSuccessMarkers =
        {
            "Hash of data verified", "Hard resetting"
        };
        /// <summary>
        /// Path of the chosen .tft image; it stays empty until PickTft_Click accepts a file, and
        /// FlashTft_Click checks that it still exists before use.
        /// </summary>
        private string tftPath = "";
        /// <summary>
        /// Set to the baud at which the display answered in each successful Connect, and passed to
        /// the next Connect so later probes and uploads start from it; it is written from a worker
        /// thread inside Task.Run.
        /// </summary>
        private int lastDisplayBaud = 0; // 0 = неизвестна (автопоиск)

        /// <summary>
        /// Guard for long operations: handlers return early while it is set, and SetBusy writes it
        /// on the UI thread in the same step that enables or disables the controls.
        /// </summary>
        private bool busy = false;
        /// <summary>
        /// Holds the last phase DetectPhase showed, so the banner changes only on a transition;
        /// FlashAsync presets it to "w" because it has already put up the writing text.
        /// </summary>
        private string phase = ""; // "", "w", "v"
        /// <summary>
        /// Set only around the avrdude flash run in FlashAsync, so output from probes and erases
        /// never reaches DetectPhase.
        /// </summary>
        private bool trackFlashPhases = false;
        /// <summary>
        /// Storyboard that is currently blinking the status banner, or null; StopBlink stops it and
        /// drops it before a new one starts.
        /// </summary>
        private Storyboard blinkSb;
        private Process activeCli; // запущенный arduino-cli — для завершения при закрытии
        /// <summary>
        /// Created on the first device-change message and reused for every later one.
        /// </summary>
        private DispatcherTimer usbRefreshTimer; // авто-обновление списка USB
        private string displayInfoText;          // «Дисплей: …» после проверки
        private bool refreshingPorts = false;    // защита от повторного входа

        // Цвета: зелёный = устройство/успех, синий = идёт процесс, красный = ошибка
        private static readonly Color ClrGreen = Color.FromRgb(46, 158, 58);
        private static readonly Color ClrBlue = Color.FromRgb(21, 118, 210);
        private static readonly Color ClrRed = Color.FromRgb(198, 40, 40);
        /// <summary>
        /// Gray is used only for the neutral "checking" state of the adapter badge in
        /// ProbeTft_Click.
        /// </summary>
        private static readonly Color ClrGray = Color.FromRgb(122, 129, 137);

        /// <summary>
        /// Wires up the window and fills the baud list.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            // The labels are added in the same order as UploadBauds, so a BaudBox index is also an
            // index into the array read by SelectedUploadBaud.
            foreach (int b in UploadBauds)
                BaudBox.Items.Add(b + " бод");
            BaudBox.SelectedIndex = 0;
            // The remote-monitoring menu button is shown, and the title suffix added, only when
            // EspTools.Available is true; otherwise the menu offers no way into that screen.
            if (EspTools.Available)
            {
                RemoteMenuBtn.Visibility = Visibility.Visible;
                Title += " (For Work)";
            }
            // Keeps the top area at least 200 pixels tall and otherwise leaves 240 pixels for the
            // rest: a grid 700 pixels high gives 460, and one 300 pixels high gives 200.
            RootGrid.SizeChanged += (s, e) => TopHost.MaxHeight = Math.Max(200, e.NewSize.Height - 240);
            // Changing the selected brand reloads that brand's stored Wi-Fi defaults into the two
            // text boxes.
            BrandBox.SelectionChanged += (s, e) => PrefillWifi();
            // The first port scan runs once the window has loaded, so the adapter badges are
            // filled before the user opens a screen.
            Loaded += async (s, e) => await RefreshPortsAsync();
        }

        // ===== пути =====

        private string ToolsDir => System.IO.Path.Combine(AppContext.BaseDirectory, "tools");
        /// <summary>
        /// avrdude and its config are expected in tools beside the program; RunAsync checks only
        /// that the executable exists.
        /// </summary>
        private string Avrdude => System.IO.Path.Combine(ToolsDir, "avrdude.exe");
        private string AvrdudeConf => System.IO.Path.Combine(ToolsDir, "avrdude.conf");
        /// <summary>
        /// Folder the two file pickers open first; each tries to create it and otherwise opens the
        /// program folder.
        /// </summary>
        private string FwDir => System.IO.Path.Combine(AppContext.BaseDirectory, "FW");

        // ===== Безопасные пути для avrdude (кириллица ломает чтение .hex) =====

        private static bool IsAscii(string s)
        {
            // Any char above 127 counts as non-ASCII, so one Cyrillic letter anywhere in the path
            // is enough to reject it.
            foreach (char c in s) if (c > 127) return false;
            return true;
        }

        /// <summary>
        /// Win32 call that writes the 8.3 short form of an existing path; it returns the number of
        /// chars written, the buffer size needed when the buffer is too small, or zero on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetShortPathName(string lpszLongPath, StringBuilder lpszShortPath, int cchBuffer);

        /// <summary>
        /// Returns the short form only when the call succeeds and the result fits in the 1024-char
        /// buffer. On zero, on a result too long for the buffer, or on any exception it returns the
        /// input unchanged. A short form is not guaranteed to be ASCII, which is why callers test
        /// it with IsAscii.
        /// </summary>
        private static string ShortPath(string path)
        {
            try
            {
                var sb = new StringBuilder(1024);
                int r = GetShortPathName(path, sb, sb.Capacity);
                if (r > 0 && r < sb.Capacity) return sb.ToString();
            }
            catch { }
            return path;
        }

        /// <summary>
        /// Tries three ways, in order, to give avrdude an ASCII-only path to the same data: the
        /// short name of the original file, a copy named psf_fw.hex in the temp folder, and, if the
        /// program folder's short path is ASCII, a copy with that name there. Each copy overwrites
        /// any earlier psf_fw.hex. If all three fail or throw, it returns the original's short path
        /// even when that is not ASCII. FlashAsync logs whenever the result differs from the path
        /// the user picked.
        /// </summary>
        private string SafeHexForAvrdude(string hex)
        {
            // Вариант А: короткое имя Windows (8.3) — обычно ASCII
            string sp = ShortPath(hex);
            if (IsAscii(sp)) return sp;

            // Вариант Б: копия в %TEMP% — там путь обычно ASCII
            try
            {
                // The temp folder is shortened first, so a non-ASCII user name inside the temp
                // path does not stop the copy from getting an ASCII path.
                string tmp = System.IO.Path.Combine(ShortPath(System.IO.Path.GetTempPath()), "psf_fw.hex");
                File.Copy(hex, tmp, true);
                string sp2 = ShortPath(tmp);
                if (IsAscii(sp2)) return sp2;

                // Вариант В: запасной — копия прямо в папку программы
                if (IsAscii(ShortPath(AppContext.BaseDirectory)))
                {
                    string local = System.IO.Path.Combine(AppContext.BaseDirectory, "psf_fw.hex");
                    File.Copy(hex, local, true);
                    string sp3 = ShortPath(local);
                    if (IsAscii(sp3)) return sp3;
                }
            }
            catch { }

            // Не получилось — вернём короткий путь как есть
            return sp;
        }

        /// <summary>
        /// Common avrdude prefix: the config file from tools, the programmer and the part, with
        /// callers adding -U operations. For example, BaseArgs(PartPua) gives -C
        /// "&lt;tools&gt;\avrdude.conf" -c usbasp -p m328p.
        /// </summary>
        private string BaseArgs(string part)
            => $"-C \"{AvrdudeConf}\" -c {Programmer} -p {part}";

        // ===== Вывод / UI ==
        private void SafeUi(Action a)
        {
            // Skips UI work once the dispatcher is shutting down, so output that a child process
            // writes after the window closes does not throw.
            if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
            // Invoke is synchronous: a caller on a worker thread waits until the update has run,
            // and a caller on the UI thread runs it directly. TaskCanceledException arises when
            // the dispatcher shuts down during the wait.
            try { Dispatcher.Invoke(a); } catch (TaskCanceledException) { /* закрытие окна */ }
        }

        /// <summary>
        /// Appends the text as given, so callers add their own line breaks; it can be called from
        /// any thread.
        /// </summary>
        private void Log(string s)
        {
            SafeUi(() =>
            {
                LogBox.AppendText(s);
                LogBox.ScrollToEnd();
            });
        }

        /// <summary>
        /// Sets the banner's text, colour and weight and starts or stops the blink in one
        /// dispatcher call, so worker threads can call it too.
        /// </summary>
        private void SetStatus(string text, Color color, bool blink, bool bold = true)
        {
            SafeUi(() =>
            {
                StatusBanner.Text = text;
                StatusBanner.Foreground = new SolidColorBrush(color);
                StatusBanner.FontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
                if (blink) StartBlink(); else StopBlink();
            });
        }

        /// <summary>
        /// Stops any earlier animation first, so only one storyboard animates the banner's opacity
        /// at a time; the new one fades between 1.0 and 0.2 every 450 ms, back and forth, until
        /// StopBlink.
        /// </summary>
        private void StartBlink()
        {
            StopBlink();
            var anim = new DoubleAnimation
            {
                From = 1.0,
                To = 0.2,
                Duration = TimeSpan.FromMilliseconds(450),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever
            };
            blinkSb = new Storyboard();
            blinkSb.Children.Add(anim);
            Storyboard.SetTarget(anim, StatusBanner);
            Storyboard.SetTargetProperty(anim, new PropertyPath(OpacityProperty));
            blinkSb.Begin();
        }

        /// <summary>
        /// Opacity is set back to 1.0 whether or not an animation was running, so the banner ends
        /// fully visible; this touches StatusBanner directly, so it must run on the UI thread.
        /// </summary>
        private void StopBlink()
        {
            if (blinkSb != null)
            {
                blinkSb.Stop();
                blinkSb = null;
            }
            StatusBanner.Opacity = 1.0;
        }

        // В ходе прошивки переключаем надпись: запись — зелёная, верификация — синяя
        private void DetectPhase(string line)
        {
            // Matches on lowercased text. Writing markers are tested first and verify/read markers
            // second, and the banner switches only when the phase really changes, so repeated
            // progress lines do not restart the blink. Example: "Writing | ####" sets "w" once,
            // and a later "Reading | ####" sets "v".
            string l = line.ToLowerInvariant();
            if (l.Contains("writing") || l.Contains("flash written"))
            {
                if (phase != "w")
                {
                    phase = "w";
                    SetStatus("Программирование", ClrGreen, true);
                    // Returning here stops a line that also contains a verify word from moving
                    // straight on to "v" in the same call.
                    return;
                }
            }
            if (l.Contains("verif") || l.Contains("reading"))
            {
                if (phase != "v")
                {
                    phase = "v";
                    SetStatus("Верификация", ClrBlue, true);
                }
            }
        }

        /// <summary>
        /// Writes busy and enables or disables the action controls of all screens in one dispatcher
        /// call, so the flag and the controls change together. RefreshPortsAsync also re-enables
        /// its two refresh buttons based on busy.
        /// </summary>
        private void SetBusy(bool b)
        {
            SafeUi(() =>
            {
                busy = b;
                ProbeBtn.IsEnabled = !b;
                DriverBtn.IsEnabled = !b;
                DisplayDriverBtn.IsEnabled = !b;
                FlashMainBtn.IsEnabled = !b;
                FlashPuaBtn.IsEnabled = !b;
                EraseBtn.IsEnabled = !b;
                PickHexBtn.IsEnabled = !b;
                PickTftBtn.IsEnabled = !b;
                ProbeTftBtn.IsEnabled = !b;
                FlashTftBtn.IsEnabled = !b;
                PortsRefreshBtn.IsEnabled = !b;
                PortBox.IsEnabled = !b;
                BaudBox.IsEnabled = !b;
                BackPcbBtn.IsEnabled = !b;
                BackDisplayBtn.IsEnabled = !b;
                BackRemoteBtn.IsEnabled = !b;
                RemotePortsRefreshBtn.IsEnabled = !b;
                RemotePortBox.IsEnabled = !b;
                BrandBox.IsEnabled = !b;
                DeviceIdBox.IsEnabled = !b;
                WifiSsidBox.IsEnabled = !b;
                WifiPassBox.IsEnabled = !b;
                FlashEspBtn.IsEnabled = !b;
                PrepareToolchainBtn.IsEnabled = !b;
            });
        }

        // ===== навигация между экранами =====

        private void ShowScreen(FrameworkElement screen)
        {
            // Only the panel passed in stays visible; the other panels are collapsed.
            HomePanel.Visibility = screen == HomePanel ? Visibility.Visible : Visibility.Collapsed;
            PcbPanel.Visibility = screen == PcbPanel ? Visibility.Visible : Visibility.Collapsed;
            DisplayPanel.Visibility = screen == DisplayPanel ? Visibility.Visible : Visibility.Collapsed;
            RemotePanel.Visibility = screen == RemotePanel ? Visibility.Visible : Visibility.Collapsed;
            // The log splitter and the status group appear only on the working screens, not on the
            // home screen.
            var work = screen == HomePanel ? Visibility.Collapsed : Visibility.Visible;
            LogSplitter.Visibility = work;
            StatusGroup.Visibility = work;
        }

        private async void PcbMenu_Click(object sender, RoutedEventArgs e)
        {
            ShowScreen(PcbPanel);
            // Entering the board screen probes the programmer at once unless an operation is
            // running.
            if (!busy) await ProbeAsync();
        }

        private async void DisplayMenu_Click(object sender, RoutedEventArgs e)
        {
            ShowScreen(DisplayPanel);
            // Entering the display screen rescans the ports so the adapter badge is current.
            if (!busy) await RefreshPortsAsync();
        }

        private void BackHome_Click(object sender, RoutedEventArgs e)
        {
            // Leaving a working screen is refused while busy, so the running operation's progress
            // stays in view.
            if (busy) return;
            ShowScreen(HomePanel);
        }

        private async void RemoteMenu_Click(object sender, RoutedEventArgs e)
        {
            ShowScreen(RemotePanel);
            // Brands and the compiler badge are read again from EspTools on every visit to this
            // screen.
            UpdateBrands();
            UpdateToolchainBadge();
            if (!busy) await RefreshPortsAsync();
       }

        // ===== мониторинг: подготовка компилятора, прошивка, Wi-Fi =====

        private void UpdateBrands()
        {
            // The earlier selection is looked up by Name in the new list, not by reference,
            // because ItemsSource is replaced below.
            var current = BrandBox.SelectedItem as EspBrand;
            var list = EspTools.Brands();
            BrandBox.ItemsSource = list;
            if (list.Count > 0)
            {
                int idx = current == null ? -1
                    : list.FindIndex(b => b.Name == current.Name);
                // With no earlier choice, or when that choice is gone, the entry named "BelveRa"
                // is preferred, then the first one.
                if (idx < 0) idx = list.FindIndex(b => string.Equals(b.Name, "BelveRa", StringComparison.OrdinalIgnoreCase));
                BrandBox.SelectedIndex = idx >= 0 ? idx : 0;
            }
            // Called directly as well as through SelectionChanged, so the Wi-Fi boxes are cleared
            // when the list is empty and nothing gets selected.
            PrefillWifi();
        }

        private void PrefillWifi()
        {
            // With no brand selected, both Wi-Fi boxes are emptied.
            if (!(BrandBox.SelectedItem is EspBrand b)) { WifiSsidBox.Text = ""; WifiPassBox.Text = ""; return; }
            var (ssid, pass) = EspTools.ReadWifiDefaults(b);
            WifiSsidBox.Text = ssid;
            WifiPassBox.Text = pass;
        }

        private void UpdateToolchainBadge()
        {
            // Reflects EspTools.ToolchainReady at the moment of the call; PrepareToolchain_Click
            // calls this again when it finishes.
            if (EspTools.ToolchainReady())
            {
                ToolchainBadge.Text = "Компилятор ESP8266 установлен и готов к работе.";
                ToolchainBadge.Foreground = new SolidColorBrush(ClrGreen);
            }
            else
            {
                ToolchainBadge.Text = "Компилятор ещё не установлен. Нажмите кнопку — программа скачает его один раз (~400 МБ, нужен интернет). Ставится один раз на компьютер (папка ProgramData).";
                ToolchainBadge.Foreground = new SolidColorBrush(ClrRed);
            }
        }

        // arduino-cli: лог построчно, код возврата
        private async Task<(int code, string output)> RunCliAsync(string args, Action<string> onLine = null)
        {
            // Runs arduino-cli with both streams redirected and read as UTF-8. The returned text
            // mixes stdout and stderr in the order they arrive, and onLine sees each line as it
            // comes, on a worker thread. The steps are: set the environment, log the command,
            // start, record the process in activeCli, wait, then return the exit code and the
            // collected text.
            var psi = new ProcessStartInfo
            {
                FileName = EspTools.CliPath,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
            };
            // кэш ядра/библиотек — в ProgramData (не в профиле пользователя)
            psi.EnvironmentVariables["ARDUINO_DIRECTORIES_DATA"] = EspTools.DataDir;
            // These variables give arduino-cli the EspTools data, download and user folders and
            // add the ESP8266 board index, so every call here uses the same installation.
            psi.EnvironmentVariables["ARDUINO_DIRECTORIES_DOWNLOADS"] = EspTools.DownloadsDir;
            psi.EnvironmentVariables["ARDUINO_DIRECTORIES_USER"] = EspTools.UserDir;
            psi.EnvironmentVariables["ARDUINO_BOARD_MANAGER_ADDITIONAL_URLS"] = EspTools.Esp8266IndexUrl;
            Log("\n$ arduino-cli " + args + "\n");
            var outSb = new StringBuilder();
            using (var p = new Process { StartInfo = psi, EnableRaisingEvents = true })
            {
                // One handler serves both streams; the null Data that marks the end of a stream is
                // skipped.
                void Line(object s, DataReceivedEventArgs e)
                {
                    if (e.Data == null) return;
                    // Locked because the stdout and stderr events can run on different threads at
                    // the same time.
                    lock (outSb) outSb.AppendLine(e.Data);
                    Log(e.Data + "\n");
                    onLine?.Invoke(e.Data);
                }
                p.OutputDataReceived += Line;
                p.ErrorDataReceived += Line;
                p.Start();
                // Recorded so OnClosing can kill the process; the finally block clears it when the
                // wait ends or throws.
                activeCli = p;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                try
                {
                    // The wait without arguments also waits until both redirected streams are
                    // drained, so outSb is complete when it is read below; it runs on the thread
                    // pool to keep the window responsive.
                    await Task.Run(() => p.WaitForExit());
                    lock (outSb) return (p.ExitCode, outSb.ToString());
                }
                finally { activeCli = null; }
            }
        }

        // «успешно» только при явных маркерах и отсутствии фатальных сообщений
        private static bool UploadLooksSuccessful(string output)
        {
            // A fatal marker wins even when a success marker is present, and output with neither
            // counts as failure; case is ignored. Example: output containing "Hash of data
            // verified" gives true, but if "Timed out waiting" also appears anywhere it gives
            // false.
            foreach (var bad in UploadFatalMarkers)
                if (output.IndexOf(bad, StringComparison.OrdinalIgnoreCase) >= 0)
                    return false;
            foreach (var ok in UploadSuccessMarkers)
                if (output.IndexOf(ok, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        /// <summary>
        /// Installs the toolchain as a chain of arduino-cli calls: core index, library index, the
        /// ESP8266 core, then each library. The first nonzero exit code stops the chain. Success
        /// also requires EspTools.ToolchainReady to be true afterwards.
        /// </summary>
        private async void PrepareToolchain_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            SetBusy(true);
            SetStatus("Установка компилятора…", ClrBlue, true);
            try
            {
                // The three folders are created before the first call, since every arduino-cli
                // call points at them.
                Directory.CreateDirectory(EspTools.DataDir);
                Directory.CreateDirectory(EspTools.DownloadsDir);
                Directory.CreateDirectory(EspTools.UserDir);
                int code = (await RunCliAsync("core update-index")).code;
                if (code == 0) code = (await RunCliAsync("lib update-index")).code;
                if (code == 0) code = (await RunCliAsync($"core install {EspTools.CorePackage}")).code;
                foreach (var lib in EspTools.Libraries)
                {
                    // Once any step has failed, the remaining libraries are skipped and code keeps
                    // that nonzero value.
                    if (code != 0) break;
                    code = (await RunCliAsync($"lib install \"{lib}\"")).code;
                }
                if (code == 0 && EspTools.ToolchainReady())
                {
                    SetStatus("Компилятор установлен - успешно", ClrGreen, false);
                    Log("[ok] Компилятор ESP8266 готов ✓\n");
                }
                else
                {
                    SetStatus("Ошибка", ClrRed, false);
                    Log("[!] Установка не завершена. Проверьте интернет и повторите.\n");
                }
            }
            catch (Exception ex)
            {
                SetStatus("Ошибка", ClrRed, false);
                Log("[!] " + ex.Message + "\n");
            }
            finally
            {
                SetBusy(false);
                // The badge is refreshed on every outcome, including an exception.
                UpdateToolchainBadge();
            }
        }

        /// <summary>
        /// Checks every input and asks for confirmation before setting busy, so a rejected input
        /// leaves the UI untouched. It then builds the sketch off the UI thread, compiles it, and
        /// uploads it. The upload counts as done only when the exit code is 0 and
        /// UploadLooksSuccessful accepts the output.
        /// </summary>
        private async void FlashEsp_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            if (!(RemotePortBox.SelectedItem is PortItem target)) { MessageBox.Show("Переходник USB-UART не найден. Подключите модуль и нажмите «Обновить».", "BelveRa Flasher"); return; }
            if (!(BrandBox.SelectedItem is EspBrand brand)) { MessageBox.Show("Не найдено ни одного ПО мониторинга (папка remote).", "BelveRa Flasher"); return; }
            // Device ID must parse as a whole number from 1 to int.MaxValue: "3260077" passes,
            // while "0", "-5", "abc" and "3000000000" are rejected.
            if (!long.TryParse((DeviceIdBox.Text ?? "").Trim(), out long deviceId) || deviceId <= 0 || deviceId > int.MaxValue)
            { MessageBox.Show("Введите Device ID — целое число до 2 147 483 647, например 3260077.", "BelveRa Flasher"); DeviceIdBox.Focus(); return; }
            string wifiSsid = (WifiSsidBox.Text ?? "").Trim();
            string wifiPass = (WifiPassBox.Text ?? "").Trim();
            // After trimming, the SSID must be 1 to 32 characters and the password 0 to 63; double
            // quotes and backslashes are refused in both.
            if (wifiSsid.Length == 0 || wifiSsid.Length > 32 || wifiSsid.IndexOf('"') >= 0 || wifiSsid.IndexOf('\\') >= 0)
            { MessageBox.Show("Введите имя сети Wi-Fi (до 32 символов, без кавычек).", "BelveRa Flasher"); WifiSsidBox.Focus(); return; }
            if (wifiPass.Length > 63 || wifiPass.IndexOf('"') >= 0 || wifiPass.IndexOf('\\') >= 0)
            { MessageBox.Show("Пароль Wi-Fi — до 63 символов, без кавычек.", "BelveRa Flasher"); WifiPassBox.Focus(); return; }
            if (!EspTools.ToolchainReady()) { MessageBox.Show("Сначала установите компилятор ESP8266 (кнопка «Подготовить компилятор»).", "BelveRa Flasher"); return; }
            if (MessageBox.Show($"Прошить модуль мониторинга?\n\nПО: {brand.Name}\nDevice ID: {deviceId}\nСеть Wi-Fi: {wifiSsid}\nПорт: {target.Port}", "Прошивка удалённого мониторинга", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            SetBusy(true);
            SetStatus("Подготовка…", ClrBlue, true);
            try
            {
                string fqbn = EspTools.Fqbn();
                // The sketch path returned here is the one both compile and upload use.
                string sketch = await Task.Run(() => EspTools.PrepareSketch(brand, deviceId, wifiSsid, wifiPass));
                Log($"[i] ПО: {brand.Name} · Device ID: {deviceId} · Wi-Fi: {wifiSsid} · плата: {fqbn}\n");
                SetStatus("Компиляция…", ClrBlue, true);
                var comp = await RunCliAsync($"compile --fqbn {fqbn} \"{sketch}\"");
                // Без успешной компиляции НЕ запускать upload.
                if (comp.code != 0)
                    throw new NextionException("Ошибка компиляции — подробности в логе выше.");

                SetStatus("Загрузка в модуль", ClrGreen, true);
                // Matches progress text such as "(42 %)" or "(42%)" in upload output and puts 42
                // into the banner.
                var pctRe = new Regex(@"\((\d+)\s*%\)");
                var up = await RunCliAsync($"upload -p {target.Port} --fqbn {fqbn} \"{sketch}\"",
                    line =>
                    {
                        var m = pctRe.Match(line);
                        if (m.Success)
                            SafeUi(() => StatusBanner.Text = $"Загрузка в модуль — {m.Groups[1].Value}%");
                    });
                // Код возврата ОБЯЗАТЕЛЬНО == 0 И в выводе —
                // явный маркер успеха и нет ни одного маркера ошибки.
                if (up.code != 0 || !UploadLooksSuccessful(up.output))
                    throw new NextionException(
                        "Ошибка загрузки в модуль — запись НЕ подтверждена.\n" +
                        $"Проверьте: модуль подключён к порту {target.Port}, питание есть, порт не занят другой программой.\n" +
                        "Если модуль без авто-сброса — зажмите FLASH при подаче питания и повторите.");
                SetStatus("Мониторинг прошит - успешно", ClrGreen, false);
                Log($"[ok] Модуль прошит (Device ID {deviceId}) ✓\n");
            }
            catch (Exception ex)
            {
                SetStatus("Ошибка", ClrRed, false);
                Log("[!] " + ex.Message + "\n");
            }
            finally
            {
                SetBusy(false);
            }
        }

        // ===== авто-обновление портов при подключении USB =====
        protected override void OnSourceInitialized(EventArgs e)
        {
            // Hooks the window procedure once the window handle exists, so device-change messages
            // reach WndProc.
            base.OnSourceInitialized(e);
            if (System.Windows.PresentationSource.FromVisual(this) is System.Windows.Interop.HwndSource src)
                src.AddHook(WndProc);
        }

        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // 0x0219 is the device-change message, and only the node-changed notification is acted
            // on. Each such message restarts a 600 ms timer, so a burst of messages during plug-in
            // leads to a single refresh 600 ms after the last one.
            if (msg == 0x0219 && wParam.ToInt64() == 7 /*DBT_DEVNODES_CHANGED*/)
            {
                if (usbRefreshTimer == null)
                {
                    usbRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(600) };
                    usbRefreshTimer.Tick += async (s2, e2) =>
                    {
                        // One-shot: the timer stops itself before refreshing, and the refresh is
                        // skipped entirely while busy.
                        usbRefreshTimer.Stop();
                        if (!busy) await RefreshPortsAsync();
                    };
                }
                usbRefreshTimer.Stop();
                usbRefreshTimer.Start();
            }
            // Returns zero without setting handled, so the message still reaches other handlers.
            return IntPtr.Zero;
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // While busy, closing needs an explicit Yes, and No is the default button. On Yes,
            // only the process held in activeCli is killed; processes started by RunAsync or
            // serial uploads are not recorded there.
            if (busy)
            {
                // Закрытие во время прошивки — только после подтверждения;
                // запущенный arduino-cli при этом завершаем.
                var dlg = MessageBox.Show(
                    "Идёт прошивка! Прерывание может оставить устройство или дисплей без рабочей прошивки.\n\nВсё равно закрыть программу?",
                    "BelveRa Flasher", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No);
                if (dlg != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                try
                {
                    var cli = activeCli;
                    // Failures while killing, such as the process exiting in between, are ignored
                    // and closing continues.
                    if (cli != null && !cli.HasExited) cli.Kill();
                }
                catch { }
            }
            base.OnClosing(e);
        }
        /// <summary>
        /// Runs avrdude and manages busy itself. It returns (-1, "", "") without starting when
        /// avrdude.exe is missing or another operation is running. Otherwise it sets busy, streams
        /// both outputs to the log and, while trackFlashPhases is set, to DetectPhase, and clears
        /// busy before returning. A failure to start is logged and also gives -1. Unlike
        /// RunCliAsync, it keeps stdout and stderr apart.
        /// </summary>
        private async Task<(int code, string stdout, string stderr)> RunAsync(string args)
        {
            if (!File.Exists(Avrdude)) { Log("[!] Не найден avrdude.exe в папке tools рядом с программой.\n"); return (-1, "", ""); }
            if (busy) return (-1, "", "");
            SetBusy(true);
            Log($"\n$ avrdude {args}\n");
            var psi = new ProcessStartInfo
            {
                FileName = Avrdude,
                Arguments = args,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };
            var outSb = new StringBuilder();
            var errSb = new StringBuilder();
            try
            {
                using (var p = new Process { StartInfo = psi, EnableRaisingEvents = true })
                {
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) { outSb.AppendLine(e.Data); Log(e.Data + "\n"); if (trackFlashPhases) DetectPhase(e.Data); } };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) { errSb.AppendLine(e.Data); Log(e.Data + "\n"); if (trackFlashPhases) DetectPhase(e.Data); } };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // The wait without arguments makes sure both output buffers are complete
                    // before they are read.
                    await Task.Run(() => p.WaitForExit());
                    int code = p.ExitCode;
                    SetBusy(false);
                    return (code, outSb.ToString(), errSb.ToString());
                }
            }
            catch (Exception ex)
            {
                Log("[!] Ошибка запуска: " + ex.Message + "\n");
                SetBusy(false);
                return (-1, "", "");
            }
        }

        private async Task ProbeAsync()
        {
            // Reads the three signature bytes of the main part. When busy, RunAsync returns -1 and
            // the badge shows no response.
            var (code, stdout, stderr) = await RunAsync(BaseArgs(PartMain) + " -U signature:r:-:h");
            string all = stdout + stderr;
            string sig = "";
            // A run of six hex digits anywhere in stdout or stderr is used first. Otherwise the
            // first three two-digit values in stdout are joined: "0xAB, 0xCD, 0xEF" becomes
            // "0xabcdef". With fewer than three values, sig stays empty.
            var mFull = Regex.Match(all, @"0x([0-9a-fA-F]{6})");
            if (mFull.Success) sig = ("0x" + mFull.Groups[1].Value).ToLower();
            else
            {
                var bytes = Regex.Matches(stdout, @"0x[0-9a-fA-F]{2}");
                if (bytes.Count >= 3)
                {
                    sig = ("0x" + bytes[0].Value.Substring(2) + bytes[1].Value.Substring(2) + bytes[2].Value.Substring(2)).ToLower();
                }
            }
            // Passes whether avrdude exited with 0 together with the parsed signature.
            Dispatcher.Invoke(() => UpdateBadge(code == 0, sig));
        }

        private void UpdateBadge(bool connected, string sig)
        {
            // Cases are checked in order: the expected signature, any other signature, exit code 0
            // without a readable signature, and no answer at all.
            if (sig == ExpectedSig)
            {
                BadgeText.Text = "Устройство обнаружено — сигнатура " + sig;
                BadgeText.Foreground = System.Windows.Media.Brushes.Green;
            }
            else if (!string.IsNullOrEmpty(sig))
            {
                BadgeText.Text = "Другой чип — сигнатура " + sig;
                BadgeText.Foreground = System.Windows.Media.Brushes.DarkOrange;
            }
            else if (connected)
            {
                BadgeText.Text = "Связь есть";
                BadgeText.Foreground = System.Windows.Media.Brushes.Green;
            }
            else
            {
                BadgeText.Text = "Программатор/устройство не отвечает";
                BadgeText.Foreground = System.Windows.Media.Brushes.Red;
            }
        }

        private async void Probe_Click(object sender, RoutedEventArgs e)
        {
            await ProbeAsync();
        }

        private void PickHex_Click(object sender, RoutedEventArgs e)
        {
            try { Directory.CreateDirectory(FwDir); } catch { }
            var dlg = new OpenFileDialog
            {
                Filter = "HEX files (*.hex)|*.hex|Все файлы (*.*)|*.*",
                InitialDirectory = Directory.Exists(FwDir) ? FwDir : AppContext.BaseDirectory
            };
            if (dlg.ShowDialog() == true)
            {
                // The chosen path is kept for later flashes; FlashAsync checks that the file still
                // exists each time.
                hexPath = dlg.FileName;
                HexBox.Text = hexPath;
            }
        }

        private void ClearLog_Click(object sender, RoutedEventArgs e)
        {
            LogBox.Clear();
        }

        private async void FlashMain_Click(object sender, RoutedEventArgs e)
        {
            await FlashAsync(PartMain, "Прошить устройство?");
        }

        private async void FlashPua_Click(object sender, RoutedEventArgs e)
        {
            await FlashAsync(PartPua, "Прошить ПУА-01?");
        }

        /// <summary>
        /// Flashes the selected hex into the given part after confirmation; it does not set busy
        /// itself and relies on RunAsync for that.
        /// </summary>
        private async Task FlashAsync(string part, string question)
        {
            if (string.IsNullOrEmpty(hexPath) || !File.Exists(hexPath))
            {
                MessageBox.Show("Выберите .hex файл.", "BelveRa Flasher");
                return;
            }
            if (MessageBox.Show(question + "\n\nПрошивка устройства не затрагивает настройки, изменяется только сама программа. Для корректной работы рекомендуется после успешной прошивки сбросить все настройки устройства на заводские.",
                "Прошивка", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            string safeHex = SafeHexForAvrdude(hexPath);
            if (safeHex != hexPath) Log("[i] Путь содержит не-ASCII символы — использую безопасный путь:\n    " + safeHex + "\n");
            // ":i" tells avrdude the file is Intel HEX, and the path is quoted to allow spaces,
            // e.g. -U flash:w:"C:\FW\a.hex":i.
            string args = BaseArgs(part) + $" -U flash:w:\"{safeHex}\":i";
            // Phase tracking is switched on only for this run; phase is preset to "w" to match the
            // banner set next, so the first writing line does not restart the blink.
            trackFlashPhases = true;
            phase = "w";
            SetStatus("Программирование", ClrGreen, true);
            var (code, _, _) = await RunAsync(args);
            trackFlashPhases = false;
            if (code == 0) SetStatus("Прошивка и Верификация - успешно", ClrGreen, false);
            else SetStatus("Ошибка", ClrRed, false);
            Log(code == 0 ? "[ok] Прошито ✓\n" : "[!] Ошибка прошивки.\n");

            // После прошивки ATmega128 — перепроверка
            if (code == 0 && part == PartMain)
            {
                await ProbeAsync();
            }
        }

        /// <summary>
        /// Clears EEPROM by writing a file full of 0xFF bytes in raw format (":r"); naming only the
        /// eeprom memory leaves flash untouched. It has no busy check of its own: RunAsync refuses
        /// while busy and returns -1, which counts as a failed attempt.
        /// </summary>
        private async void Erase_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show("Стереть все настройки устройства (EEPROM)? Прошивка останется на месте.",
                "Стирание настроек", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            SetStatus("Стирание памяти", ClrBlue, true);
            Log("[i] Стираю настройки (EEPROM)…\n");

            // Сначала пробуем ATmega128 (4096 байт)
            string f4096 = MakeFF(4096);
            // Any nonzero code from this attempt, for whatever reason, leads to the second attempt
            // with the other part and size.
            var (code, _, _) = await RunAsync(BaseArgs(PartMain) + $" -U eeprom:w:\"{f4096}\":r");
            if (code == 0) { Log("[ok] Настройки стёрты ✓\n"); SetStatus("Память стёрта - успешно", ClrGreen, false); return; }

            // Иначе — ATmega328P (1024 байт)
            Log("[i] Пробую другой тип устройства…\n");
            string f1024 = MakeFF(1024);
            (code, _, _) = await RunAsync(BaseArgs(PartPua) + $" -U eeprom:w:\"{f1024}\":r");
            if (code == 0) { Log("[ok] Настройки стёрты ✓\n"); SetStatus("Память стёрта - успешно", ClrGreen, false); }
            else { Log("[!] Не удалось стереть настройки.\n"); SetStatus("Ошибка", ClrRed, false); }
        }

        /// <summary>
        /// Writes the file to the temp folder, e.g. eeprom_ff_4096.bin, overwriting an earlier one,
        /// and returns its short path when that is ASCII, otherwise the full path.
        /// </summary>
        private string MakeFF(int size)
        {
            string f = System.IO.Path.Combine(System.IO.Path.GetTempPath(), $"eeprom_ff_{size}.bin");
            File.WriteAllBytes(f, Enumerable.Repeat((byte)0xFF, size).ToArray());
            string sp = ShortPath(f);
            return IsAscii(sp) ? sp : f;
        }

        private void Driver_Click(object sender, RoutedEventArgs e)
        {
            // Если рядом с программой положен zadig.exe — сразу запускаем его оттуда.
            string zadig = System.IO.Path.Combine(ToolsDir, "zadig.exe");
            // If the driver tool is in tools, it is started through the shell and the steps are
            // shown; otherwise the user is offered its download page in the default browser.
            if (System.IO.File.Exists(zadig))
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = zadig,
                        WorkingDirectory = ToolsDir,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Не удалось запустить Zadig: " + ex.Message);
                }
                MessageBox.Show(
                    "Драйвер libusbK уже выбран автоматически. Осталось два шага:\n\n" +
                    "1) В окне «Контроль учётных записей» нажмите «Да».\n" +
                    "2) В Zadig нажмите кнопку «Install Driver».\n\n" +
                    "Если в списке несколько устройств — выберите USBasp.\n" +
                    "После установки окно Zadig закроется само.",
                    "Установка драйвера USBasp", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                if (MessageBox.Show(
                    "Для работы USBasp нужен драйвер libusbK, он ставится через Zadig.\n\n" +
                    "Открыть страницу загрузки Zadig?\n\n" +
                    "Подсказка: если положить zadig.exe в папку tools рядом с программой, " +
                    "эта кнопка будет запускать его сразу.\n\n" +
                    "В Zadig: выберите USBasp и нажмите Install Driver.",
                    "Драйвер USBasp", MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                {
                    try
                    {
                        Process.Start(new ProcessStartInfo { FileName = "https://zadig.akeo.ie/", UseShellExecute = true });
                    }
                    catch { }
                }
            }
        }


        // ===== дополнительная панель: монитор COM-портов + Nextion =====

        private async void RefreshPorts_Click(object sender, RoutedEventArgs e)
        {
            await RefreshPortsAsync();
        }

        private void SetAdapterBadge(string text, System.Windows.Media.Color color)
        {
            AdapterBadge.Text = text;
            AdapterBadge.Foreground = new SolidColorBrush(color);
        }

        private void UpdateAdapterBadge()
        {
            // Three states: no port (red, and the stored display text is forgotten), a display
            // already identified (green, showing that text), or an adapter present but not checked
            // yet (blue). An unrecognized chip is shown as "USB-UART".
            if (!(PortBox.SelectedItem is PortItem item))
            {
                displayInfoText = null;
                SetAdapterBadge("Переходник USB-UART (CH340/CP2102) не найден. Подключите его к компьютеру.", ClrRed);
                return;
            }
            if (displayInfoText != null)
            {
                SetAdapterBadge(displayInfoText, ClrGreen);
                return;
            }
            string chip = item.IsKnown ? item.Chip : "USB-UART";
            SetAdapterBadge($"Переходник {chip} ({item.Port}) подключён. Нажмите «Проверить дисплей».", ClrBlue);
        }

        private void UpdateRemoteBadge()
        {
            // Same port check as the adapter badge but for the remote screen's own selection; it
            // has no stored display text.
            if (!(RemotePortBox.SelectedItem is PortItem item))
            {
                RemoteBadge.Text = "Переходник USB-UART (CH340/CP2102) не найден. Подключите модуль к компьютеру.";
                RemoteBadge.Foreground = new SolidColorBrush(ClrRed);
                return;
            }
            string chip = item.IsKnown ? item.Chip : "USB-UART";
            RemoteBadge.Text = $"Переходник {chip} ({item.Port}) подключён.";
            RemoteBadge.Foreground = new SolidColorBrush(ClrGreen);
        }

        // Обновление списков портов (без повторного входа)
        private async Task RefreshPortsAsync()
        {
            // Re-entry guard: a refresh requested while a scan is running returns at once instead
            // of waiting; both refresh buttons stay disabled during the scan.
            if (refreshingPorts) return;
            refreshingPorts = true;
            PortsRefreshBtn.IsEnabled = false;
            RemotePortsRefreshBtn.IsEnabled = false;
            try
            {
                // The selections are read before ItemsSource is replaced, because replacing it
                // clears SelectedItem.
                var selected = PortBox.SelectedItem as PortItem;
                var rSelected = RemotePortBox.SelectedItem as PortItem;
                // The WMI and serial enumeration run on the thread pool; the rest continues on the
                // UI thread.
                var items = await Task.Run(() => CollectPorts());
                PortBox.ItemsSource = items;
                if (items.Count > 0)
                {
                    // The previous port is found again by name; if it is gone or nothing was
                    // selected, the first item is chosen, which is a recognized adapter whenever
                    // one exists, given how CollectPorts sorts.
                    int idx = selected == null ? -1 : items.FindIndex(i => i.Port == selected.Port);
                    PortBox.SelectedIndex = idx >= 0 ? idx : 0;
                }
                UpdateAdapterBadge();
                // The remote box gets its own copy of the list, and its selection is restored
                // separately from PortBox.
                RemotePortBox.ItemsSource = items.ToList();
                if (items.Count > 0)
                {
                    int idx = rSelected == null ? -1 : items.FindIndex(i => i.Port == rSelected.Port);
                    RemotePortBox.SelectedIndex = idx >= 0 ? idx : 0;
                }
                UpdateRemoteBadge();
            }
            finally
            {
                refreshingPorts = false;
                // The buttons are enabled again only when no operation holds busy.
                PortsRefreshBtn.IsEnabled = !busy;
                RemotePortsRefreshBtn.IsEnabled = !busy;
            }
        }

        // Поиск COM-портов CH340/CP2102 через WMI с фолбэком.
        private List<PortItem> CollectPorts()
        {
            // Runs on a worker thread. It lists Plug and Play devices whose name contains
            // "(COMn)", takes the port name from that text, and labels the chip by the vendor IDs
            // in the device ID: three IDs give CH340, one gives CP210x, and anything else gives
            // "другой" with IsKnown false. Ports known to SerialPort but not to WMI are added as
            // unrecognized; a WMI failure is logged and leaves only those.
            var found = new List<PortItem>();
            try
            {
                string wql = "SELECT Name, PNPDeviceID FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'";
                using (var searcher = new ManagementObjectSearcher(wql))
                {
                    foreach (ManagementObject o in searcher.Get())
                    {
                        string name = o["Name"] as string ?? "";
                        string pnp = (o["PNPDeviceID"] as string ?? "").ToUpperInvariant();
                        var m = Regex.Match(name, @"\((COM\d+)\)");
                        if (!m.Success) continue;
                        string chip = pnp.Contains("VID_1A86") || pnp.Contains("VID_4348") || pnp.Contains("VID_9986") ? "CH340"
                                    : pnp.Contains("VID_10C4") ? "CP210x" : null;
                        found.Add(new PortItem { Port = m.Groups[1].Value, Chip = chip ?? "другой", IsKnown = chip != null });
                    }
                }
            }
            catch (Exception ex)
            {
                Log("[!] Поиск портов (WMI): " + ex.Message + "\n");
            }

            // Фолбэк: COM-порты, не попавшие в WMI-список
            foreach (var pn in SerialPort.GetPortNames())
            {
                if (!found.Any(i => i.Port == pn))
                    found.Add(new PortItem { Port = pn, Chip = "другой", IsKnown = false });
            }

            // Sorts recognized adapters first, then shorter names, then ordinal order, which keeps
            // numbers in order within one prefix: COM3, COM9, COM10 instead of COM10, COM3, COM9.
            return found.OrderByDescending(i => i.IsKnown)
                        .ThenBy(i => i.Port.Length)
                        .ThenBy(i => i.Port, StringComparer.Ordinal)
                        .ToList();
        }

        private void PickTft_Click(object sender, RoutedEventArgs e)
        {
            try { Directory.CreateDirectory(FwDir); } catch { }
            var dlg = new OpenFileDialog
            {
                Filter = "TFT files (*.tft)|*.tft|Все файлы (*.*)|*.*",
                InitialDirectory = Directory.Exists(FwDir) ? FwDir : AppContext.BaseDirectory
            };
            if (dlg.ShowDialog() != true) return;
            // The extension is checked again after the dialog, ignoring case, because the filter
            // also offers all files.
            if (!dlg.FileName.ToLowerInvariant().EndsWith(".tft"))
            {
                MessageBox.Show("Выберите файл прошивки дисплея с расширением .tft.", "Неподходящий файл", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            tftPath = dlg.FileName;
            TftBox.Text = tftPath;
        }

        private int SelectedUploadBaud()
        {
            int idx = BaudBox.SelectedIndex;
            // An out-of-range index falls back to the first entry of UploadBauds.
            if (idx < 0 || idx >= UploadBauds.Length) return UploadBauds[0];
            // Example: BaudBox index 2 gives 57600.
            return UploadBauds[idx];
        }

        /// <summary>
        /// The uploader reports log lines and progress as (done, total). Progress becomes a whole
        /// percentage, e.g. 512 of 2048 gives 25, and 100L keeps the multiplication in 64 bits.
        /// Both callbacks go through Log or SafeUi, so the uploader can call them from a worker
        /// thread.
        /// </summary>
        private NextionUploader MakeUploader() => new NextionUploader(s => Log(s + "\n"),
            (done, total) => { int pct = (int)(100L * done / total); SafeUi(() => StatusBanner.Text = $"Загрузка в дисплей — {pct}%"); });

        private SerialPort OpenDisplayPort(string portName)
        {
            // Opens the port at 9600 baud, 8N1, with no handshake and with DTR and RTS not
            // asserted; the caller owns and disposes it. Reads time out after 500 ms and writes
            // after 20 s, with 64 KB buffers.
            var sp = new SerialPort(portName, 9600, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                DtrEnable = false,
                RtsEnable = false,
                ReadTimeout = 500,
                WriteTimeout = 20000,
                ReadBufferSize = 65536,
                WriteBufferSize = 65536
            };
            sp.Open();
            return sp;
        }

        // Проверка дисплея
        private async void ProbeTft_Click(object sender, RoutedEventArgs e)
        {
            // Lets the uploader find and identify the display, starting from the last known baud,
            // and stores its description in displayInfoText so the adapter badge keeps showing it.
            // The serial work runs on the thread pool, and the port closes at the end of the using
            // block.
            if (busy) return;
            if (!(PortBox.SelectedItem is PortItem item))
            { MessageBox.Show("Переходник USB-UART не найден. Подключите его и нажмите «Обновить».", "BelveRa Flasher"); return; }
            SetBusy(true);
            SetAdapterBadge("Проверка…", ClrGray);
            SetStatus("Поиск дисплея…", ClrBlue, true);
            try
            {
                string text = null;
                await Task.Run(() =>
                {
                    using (var sp = OpenDisplayPort(item.Port))
                    {
                        var info = MakeUploader().Connect(sp, lastDisplayBaud);
                        lastDisplayBaud = info.Baud;
                        // Flash size is shown in whole MiB, so 16777216 bytes appear as 16; a size
                        // of 0 or less leaves that part out.
                        text = $"Дисплей: {info.Model}" + (info.FlashSize > 0 ? $" · флеш {info.FlashSize / 1024 / 1024} МБ" : "");
                        Log("[i] " + text + "\n");
                    }
                });
                displayInfoText = text;
                UpdateAdapterBadge();
                SetStatus("Дисплей на связи", ClrGreen, false);
            }
            catch (Exception ex)
            {
                // Clearing the stored text lets the badge fall back to the adapter state on its
                // next update.
                displayInfoText = null;
                SetAdapterBadge("Дисплей не отвечает", ClrRed);
                SetStatus("Ошибка", ClrRed, false);
                Log("[!] " + ex.Message + "\n");
            }
            finally
            {
                SetBusy(false);
            }
        }

        // Прошивка дисплея
        private async void FlashTft_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            if (!(PortBox.SelectedItem is PortItem item))
            { MessageBox.Show("Переходник USB-UART не найден. Подключите его и нажмите «Обновить».", "BelveRa Flasher"); return; }
            if (string.IsNullOrEmpty(tftPath) || !File.Exists(tftPath))
            { MessageBox.Show("Выберите .tft файл.", "BelveRa Flasher"); return; }
            if (MessageBox.Show("Дисплей будет полностью перепрошит выбранным файлом .tft. Во время загрузки не отключайте переходник и питание дисплея.\n\nПрошить?",
                "Прошивка дисплея", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The baud is read on the UI thread before Task.Run, because BaudBox cannot be
            // accessed from the worker.
            int uploadBaud = SelectedUploadBaud();
            SetBusy(true);
            SetStatus("Подключение…", ClrBlue, true);
            try
            {
                await Task.Run(() =>
                {
                    // The whole image is read into memory before the port opens, so a missing or
                    // unreadable file fails before the display is touched.
                    byte[] data = File.ReadAllBytes(tftPath);
                    using (var sp = OpenDisplayPort(item.Port))
                    {
                        var up = MakeUploader();
                        // Connects and identifies first, as ProbeTft_Click does, so the badge is
                        // updated before the upload; Upload then gets the connect result and the
                        // chosen baud.
                        var info = up.Connect(sp, lastDisplayBaud);
                        lastDisplayBaud = info.Baud;
                        string dtext = $"Дисплей: {info.Model}" + (info.FlashSize > 0 ? $" · флеш {info.FlashSize / 1024 / 1024} МБ" : "");
                        Log("[i] " + dtext + "\n");
                        // Both the field and the badge are changed inside SafeUi, because this
                        // code runs on a worker thread.
                        SafeUi(() => { displayInfoText = dtext; UpdateAdapterBadge(); });
                        SetStatus("Загрузка в дисплей", ClrGreen, true);
                        up.Upload(sp, data, info, uploadBaud);
                    }
                });
                SetStatus("Дисплей прошит - успешно", ClrGreen, false);
                Log("[ok] Дисплей прошит ✓\n");
            }
            catch (Exception ex)
            {
                SetStatus("Ошибка", ClrRed, false);
                Log("[!] " + ex.Message + "\n");
            }
            finally
            {
                SetBusy(false);
            }
        }

        // Установка драйвера дисплея (автовыбор по адаптеру, запасной вопрос)
        private string DriversDir => System.IO.Path.Combine(ToolsDir, "drivers");

        // Определяет конкретный адаптер: CH340 / CP210x / null.
        private string DetectDisplayAdapterChip()
        {
            // Scans all USB Plug and Play devices, not only COM ports, and names a chip only when
            // exactly one of the two families is present; both, neither, or a WMI error gives
            // null.
            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT PNPDeviceID FROM Win32_PnPEntity WHERE PNPDeviceID LIKE 'USB%'"))
                {
                    bool ch = false, cp = false;
                    foreach (ManagementObject o in searcher.Get())
                    {
                        string pnp = (o["PNPDeviceID"] as string ?? "").ToUpperInvariant();
                        if (pnp.Contains("VID_1A86") || pnp.Contains("VID_4348") || pnp.Contains("VID_9986")) ch = true;
                        if (pnp.Contains("VID_10C4")) cp = true;
                    }
                    if (ch && !cp) return "CH340";
                    if (cp && !ch) return "CP210x";
                }
            }
            catch { }
            return null;
        }

        private async void DisplayDriver_Click(object sender, RoutedEventArgs e)
        {
            if (busy) return;
            // Определение USB-чипа — на фоновом потоке, чтобы не фризить окно
            string chip = await Task.Run(() => DetectDisplayAdapterChip());
            // A null result falls through to asking the user.
            if (chip == "CH340")
            {
                InstallCh340Driver();
                return;
            }
            if (chip == "CP210x")
            {
                InstallCp210xDriver();
                return;
            }
            // Автовыбор не сработал — спрашиваем явно
            var q = MessageBox.Show(
                "Переходник не обнаружен автоматически (или подключено несколько).\n\n" +
                "Какой драйвер установить?\n\n" +
                "«Да» — CH340/CH341 (драйвер CH341SER)\n" +
                "«Нет» — CP2102 (Silicon Labs)",
                "Драйвер дисплея", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Yes installs the CH340 driver, No the CP210x driver, and Cancel does nothing.
            if (q == MessageBoxResult.Yes) InstallCh340Driver();
            else if (q == MessageBoxResult.No) InstallCp210xDriver();
        }

        /// <summary>
        /// Starts the bundled installer through the shell and shows the remaining steps; a missing
        /// file or a failed start shows a message and stops.
        /// </summary>
        private void InstallCh340Driver()
        {
            string exe = System.IO.Path.Combine(DriversDir, "CH341SER.EXE");
            if (!File.Exists(exe)) { MessageBox.Show("Не найден " + exe, "BelveRa Flasher"); return; }
            try
            {
                Process.Start(new ProcessStartInfo { FileName = exe, UseShellExecute = true });
            }
            catch (Exception ex) { MessageBox.Show("Не удалось запустить установщик: " + ex.Message, "BelveRa Flasher"); return; }
            MessageBox.Show(
                "Установщик драйвера CH340 (CH341SER) запущен. Два шага:\n\n" +
                "1) В окне «Контроль учётных записей» нажмите «Да».\n" +
                "2) В установщике нажмите кнопку «INSTALL» и дождитесь сообщения об успехе.\n\n" +
                "После установки переподключите переходник.",
                "Драйвер CH340", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Installs the bundled INF with pnputil /add-driver ... /install, elevated through the
        /// runas verb. Exit codes 0 and 3010 are treated as success. Any other code, or an
        /// exception such as the one raised when elevation is refused, shows the manual fallback.
        /// </summary>
        private async void InstallCp210xDriver()
        {
            string inf = System.IO.Path.Combine(DriversDir, "CP210x", "silabser.inf");
            if (!File.Exists(inf))
            {
                MessageBox.Show("Не найден " + inf, "BelveRa Flasher");
                return;
            }
            // pnputil всегда из System32 (на 64-битной ОС в 32-битном процессе — Sysnative)
            string sys32 = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                Environment.Is64BitProcess || !Environment.Is64BitOperatingSystem ? "System32" : "Sysnative");

            // Нужен запуск с правами администратора (UAC): runas.
            var psi = new ProcessStartInfo { FileName = System.IO.Path.Combine(sys32, "pnputil.exe"),
                Arguments = $"/add-driver \"{inf}\" /install", UseShellExecute = true, Verb = "runas" };

            // Busy is held while pnputil runs, so no other operation can start meanwhile.
            SetBusy(true);
            try
            {
                Log("[i] Устанавливаю драйвер CP210x (pnputil)…\n");
                using (var p = Process.Start(psi))
                {
                    await Task.Run(() => p.WaitForExit());
                    if (p.ExitCode == 0 || p.ExitCode == 3010)
                    {
                        Log("[ok] Драйвер CP210x установлен ✓\n");
                        MessageBox.Show("Драйвер CP2102 установлен. Переподключите переходник.", "Драйвер CP2102", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else
                    {
                        Log("[!] pnputil завершился с кодом " + p.ExitCode + "\n");
                        MessageBox.Show("pnputil завершился с кодом " + p.ExitCode + ".\n\nЗапасной способ: правый клик по файлу\n" + inf + "\n→ «Установить».",
                            "Драйвер CP2102", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось установить драйвер: " + ex.Message + "\n\nЗапасной способ: правый клик по файлу\n" + inf + "\n→ «Установить».",
                    "Драйвер CP2102", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                SetBusy(false);
            }
        }

        private void Wiring_Click(object sender, RoutedEventArgs e)
        {
            // Opens the bundled PDF in tools with the viewer Windows associates with it.
            string pdf = System.IO.Path.Combine(ToolsDir, "Схема подключения дисплея.pdf");
            if (!File.Exists(pdf))
            {
                MessageBox.Show("Не найден файл схемы:\n" + pdf, "BelveRa Flasher");
                return;
            }
            try
            {
                Process.Start(new ProcessStartInfo { FileName = pdf, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось открыть схему: " + ex.Message, "BelveRa Flasher");
            }
        }

        // Элемент списка COM-портов
        private class PortItem
        {
            /// <summary>
            /// Port name taken from WMI or SerialPort, such as COM5.
            /// </summary>
            public string Port;
            /// <summary>
            /// Chip label, or "другой" when the vendor ID was not recognized.
            /// </summary>
            public string Chip;
            /// <summary>
            /// True only when a vendor ID matched; CollectPorts sorts on it and the badges use it
            /// to choose their wording.
            /// </summary>
            public bool IsKnown;
            public string Display => Port + " — " + Chip;
            /// <summary>
            /// The combo boxes show each item through this, e.g. "COM5 — CH340".
            /// </summary>
            public override string ToString() => Display;
        }
    }
}
