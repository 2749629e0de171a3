/*
 * Finds device sketches in a remote folder beside the executable, reads build settings and Wi-Fi
 * defaults from them, and prepares a patched copy of a chosen sketch for building. Brands scans
 * each subfolder except tools and uses FindSketchDir to locate its .ino files; Fqbn reads the
 * board from board.txt, and ToolchainReady checks a machine-wide Arduino home under common
 * application data. PrepareSketch copies the sketch into a build folder under that home, writes
 * the device ID into its #define line and the Wi-Fi values into its WFSSID/WFPWD lines, and
 * returns the folder path. The lookups swallow errors and fall back to empty results or defaults,
 * while PrepareSketch throws when a line to patch is missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace ObreNo
{
    /// <summary>Производитель устройства (своя папка со скетчем внутри папки remote).</summary>
    public class EspBrand
    {
        public string Name;        // имя производителя — берётся из папки
        public string SketchDir;   // папка скетча (может быть вложенной, если скетч на уровень ниже)
        public override string ToString() { return Name; }
    }

    public static class EspTools
    {
        // Всё берётся ТОЛЬКО из папки remote рядом с программой. Имена производителей — из их папок.
        public static string RemoteDir { get { return Path.Combine(AppContext.BaseDirectory ?? "", "remote"); } }
        public static string CliPath { get { return Path.Combine(RemoteDir, "tools", "arduino-cli.exe"); } }
        /// <summary>
        /// True only if the cli executable exists and at least one brand is found; every read
        /// rescans the remote folder.
        /// </summary>
        public static bool Available { get { return File.Exists(CliPath) && Brands().Count > 0; } }

        /// <summary>Производители = каждая папка внутри remote, внутри которой есть скетч.</summary>
        public static List<EspBrand> Brands()
        {
            var list = new List<EspBrand>();
            // Any exception during the scan is swallowed, and the brands collected before it are
            // still returned.
            try
            {
                if (!Directory.Exists(RemoteDir)) return list;
                foreach (var dir in Directory.GetDirectories(RemoteDir))
                {
                    string name = Path.GetFileName(dir);
                    if (string.Equals(name, "tools", StringComparison.OrdinalIgnoreCase)) continue;  // папка с инструментом — пропускаем
                    string sketch = FindSketchDir(dir);
                    if (sketch != null) list.Add(new EspBrand { Name = name, SketchDir = sketch });
                }
            }
            catch { }
            // Sorted case-insensitively, so "acme" comes before "Beta".
            return list.OrderBy(b => b.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>Папка внутри производителя, в которой лежит скетч (сам брендовый каталог может оказаться этой папкой).</summary>
        private static string FindSketchDir(string brandDir)
        {
            try
            {
                // Searches only the brand folder itself, then its immediate subfolders in
                // GetDirectories order; the first one containing an .ino wins. Deeper nesting is
                // not found, which yields null, and the brand is skipped.
                if (Directory.GetFiles(brandDir, "*.ino").Length > 0) return brandDir;
                foreach (var sub in Directory.GetDirectories(brandDir))
                    if (Directory.GetFiles(sub, "*.ino").Length > 0) return sub;
            }
            catch { }
            return null;
        }

        // Плата по умолчанию, если в board.txt ничего не указано
        public const string DefaultFqbn = "esp8266:esp8266:nodemcuv2";
        public const string Esp8266IndexUrl = "https://arduino.esp8266.com/stable/package_esp8266com_index.json";
        public const string CorePackage = "esp8266:esp8266@3.1.2";
        public static readonly string[] Libraries = { "PubSubClient@2.8", "ModbusMaster@2.0.1" };
        /// <summary>
        /// Folder names that ToolchainReady expects under the user libraries directory, one per
        /// entry of Libraries but without the version suffix.
        /// </summary>
        public static readonly string[] LibraryDirs = { "PubSubClient", "ModbusMaster" };

        public static string Fqbn()
        {
            try
            {
                // Returns the first line that is non-empty after trimming and does not start with
                // #; for example, the lines "# board", "" and " esp8266:esp8266:d1_mini " give
                // "esp8266:esp8266:d1_mini". A missing file, a read error or a file with only
                // comments gives DefaultFqbn.
                string fqbnFile = Path.Combine(RemoteDir, "board.txt");
                if (File.Exists(fqbnFile))
                    foreach (var line in File.ReadAllLines(fqbnFile))
                    {
                        string t = line.Trim();
                        if (t.Length > 0 && !t.StartsWith("#")) return t;   // 1-я значимая строка
                    }
            }
            catch { }
            return DefaultFqbn;
        }

        // ---- Свой портативный ArduinoHome вне рабочей папки -----------------
        public static string ArduinoHome { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObreNo", "arduino"); } }
        public static string DataDir { get { return Path.Combine(ArduinoHome, "data"); } }
        public static string DownloadsDir { get { return Path.Combine(ArduinoHome, "downloads"); } }
        public static string UserDir { get { return Path.Combine(ArduinoHome, "user"); } }

        // ---- Готовность плагина и библиотек --------------------------------
        public static bool ToolchainReady()
        {
            try
            {
                // Only checks that folders exist; versions and contents are not inspected.
                string core = Path.Combine(DataDir, "packages", "esp8266");
                if (!Directory.Exists(core)) return false;
                string libs = Path.Combine(UserDir, "libraries");
                foreach (var dir in LibraryDirs)
                    if (!Directory.Exists(Path.Combine(libs, dir))) return false;
                return true;
            }
            catch { return false; }
        }

        // ---- Wi-Fi из скетча -----------------------------------------------
        private static readonly Regex SsidRe = new Regex(@"^[ \t]*const\s+char\s*\*\s*WFSSID\s*=\s*""([^""]*)""\s*;", RegexOptions.Multiline);
        private static readonly Regex PwdRe = new Regex(@"^[ \t]*const\s+char\s*\*\s*WFPWD\s*=\s*""([^""]*)""\s*;", RegexOptions.Multiline);

        public static (string Ssid, string Password) ReadWifiDefaults(EspBrand brand)
        {
            try
            {
                // Stops at the first file where either pattern matches; if that file has only
                // WFSSID, the password comes back as "" even when another file declares it.
                foreach (var f in SketchInoFiles(brand))
                {
                    string text = File.ReadAllText(f);
                    Match ms = SsidRe.Match(text), mp = PwdRe.Match(text);
                    if (ms.Success || mp.Success)
                        return (ms.Success ? ms.Groups[1].Value : "", mp.Success ? mp.Groups[1].Value : "");
                }
            }
            catch { }
            return ("", "");
        }

        // Сначала «главный» скетч (как его называет сам Arduino IDE по имени папки), затем остальные
        private static List<string> SketchInoFiles(EspBrand brand)
        {
            // The main sketch is the .ino named after its folder, following the Arduino
            // convention; it is listed first when present, and the rest follow in GetFiles order.
            string folderName = Path.GetFileName(brand.SketchDir);
            string main = Path.Combine(brand.SketchDir, folderName + ".ino");
            var files = new List<string>();
            if (File.Exists(main)) files.Add(main);
            files.AddRange(Directory.GetFiles(brand.SketchDir, "*.ino").Where(f => f != main));
            return files;
        }

        // ---- Подготовка скетча (Device ID + Wi-Fi в копию брендового скетча) ----
        public static string PrepareSketch(EspBrand brand, long deviceId, string wifiSsid, string wifiPass)
        {
            string folderName = Path.GetFileName(brand.SketchDir);
            // The build copy keeps the exact sketch folder name, so its main .ino still matches
            // the folder name.
            string temp = Path.Combine(ArduinoHome, "build", folderName);
            // Delete and recreate are retried on IO or access errors with a 250 ms pause; after
            // retries 0 through 3 fail, the exception filter is false and the fifth failure
            // propagates.
            int retry = 0;
            while (true)
            {
                try { if (Directory.Exists(temp)) Directory.Delete(temp, true); Directory.CreateDirectory(temp); }
                catch (IOException) when (retry < 4) { Thread.Sleep(250); retry++; continue; }
                catch (UnauthorizedAccessException) when (retry < 4) { Thread.Sleep(250); retry++; continue; }
                break;
            }
            // Копируем ВЕСЬ скетч целиком (в нём может быть много файлов — например вкладок .ino), с сохранением точного имени папки.
            CopyTree(brand.SketchDir, temp);

            // Device ID подставляем в строку #define — сначала ищем в «главном» скетче
            var define = new Regex(@"^[ \t]*#define\s+DEVICE_ID\s+\d+", RegexOptions.Multiline);
            string replacement = "#define DEVICE_ID " + deviceId;
            bool done = false;
            string mainIno = Path.Combine(temp, folderName + ".ino");
            var inoList = new List<string>();
            if (File.Exists(mainIno)) inoList.Add(mainIno);
            inoList.AddRange(Directory.GetFiles(temp, "*.ino").Where(f => f != mainIno));
            foreach (var f in inoList)
            {
                string text = File.ReadAllText(f);
                if (define.IsMatch(text))
                {
                    File.WriteAllText(f, define.Replace(text, replacement, 1));
                    done = true;
                    break;
                }
            }
            if (!done)
                throw new NextionException("В скетче «" + brand.Name + "» не найдена строка «#define DEVICE_ID …» — Device ID подставить некуда.");

            // Wi-Fi из полей окна — в первый попавшийся .ino, где объявлены WFSSID/WFPWD
            string ssidLine = "const char* WFSSID = \"" + CString(wifiSsid) + "\";";
            string pwdLine = "const char* WFPWD = \"" + CString(wifiPass) + "\";";
            bool sDone = false, pDone = false;
            // Uses plain GetFiles order here; the SSID and password lines are patched
            // independently and may end up in different files, and each file is written at most
            // once per pass.
            foreach (var f in Directory.GetFiles(temp, "*.ino"))
            {
                string text = File.ReadAllText(f);
                bool wrote = false;
                // A MatchEvaluator is used instead of a replacement string, so a $ in the SSID or
                // password is not read as a substitution token.
                if (!sDone && SsidRe.IsMatch(text)) { text = SsidRe.Replace(text, m => ssidLine, 1); sDone = true; wrote = true; }
                if (!pDone && PwdRe.IsMatch(text)) { text = PwdRe.Replace(text, m => pwdLine, 1); pDone = true; wrote = true; }
                if (wrote) File.WriteAllText(f, text);
                if (sDone && pDone) break;
            }
            // Throws if either line was not found; any file already rewritten stays in the build
            // folder.
            if (!sDone || !pDone)
                throw new NextionException("В скетче «" + brand.Name + "» не найдены строки WFSSID/WFPWD — данные Wi-Fi подставить некуда.");
            return temp;
        }

        // Экранирование значения для строкового литерала C/C++
        private static string CString(string value)
        {
            // Backslashes are doubled before quotes are escaped; in the reverse order, the
            // backslash added before each quote would be doubled too. Null becomes an empty
            // string.
            return (value ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"");
        }

        /// <summary>
        /// Recursive copy that recreates the subfolder structure; File.Copy without overwrite
        /// throws if a target file already exists.
        /// </summary>
        private static void CopyTree(string from, string to)
        {
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (var dir in Directory.GetDirectories(from))
            {
                string target = Path.Combine(to, Path.GetFileName(dir));
                Directory.CreateDirectory(target);
                CopyTree(dir, target);
            }
        }
    }
}
