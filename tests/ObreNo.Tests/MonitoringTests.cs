/*
 * Tests check EspTools against a remote folder that each test builds for itself, covering brand
 * discovery, reading Wi-Fi defaults, preparing an edited sketch copy, choosing the board from
 * board.txt and checking the toolchain. xUnit creates a new instance for each test, so the
 * constructor and Dispose run around every test, and both delete RemoteDir and ArduinoHome. Each
 * test therefore starts with neither folder and leaves none behind. Write creates a file under
 * RemoteDir together with its parent folders and returns the full path, which tests use when they
 * need to read the file back.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ObreNo
{
    /// <summary>Each test lays its own remote/ folder beside the tests and ArduinoHome, and removes both.</summary>
    public class MonitoringTests : IDisposable
    {
        /// <summary>
        /// Format template for a sketch, where {0} becomes the SSID and {1} the password; DEVICE_ID
        /// starts at 0 so PrepareSketch has a define to rewrite.
        /// </summary>
        const string Sketch = "#define DEVICE_ID 0\nconst char* WFSSID = \"{0}\";\nconst char* WFPWD = \"{1}\";\n";

        /// <summary>
        /// Clearing in the constructor as well removes folders left by a run that stopped before
        /// Dispose.
        /// </summary>
        public MonitoringTests() { Dispose(); }

        public void Dispose()
        {
            if (Directory.Exists(EspTools.RemoteDir)) Directory.Delete(EspTools.RemoteDir, true);
            if (Directory.Exists(EspTools.ArduinoHome)) Directory.Delete(EspTools.ArduinoHome, true);
        }

        static string Write(string relative, string text)
        {
            string path = Path.Combine(EspTools.RemoteDir, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        /// <summary>
        /// Single throws unless exactly one brand has the name, so a test fails if discovery misses
        /// the brand or lists it twice.
        /// </summary>
        static EspBrand Brand(string name) => EspTools.Brands().Single(b => b.Name == name);

        [Fact]
        public void BrandsAreTheFoldersHoldingASketch()
        {
            // Zeta keeps its sketch under its own name and alpha inside a firmware subfolder,
            // while Empty has no .ino and tools is excluded, so only alpha and Zeta count. An
            // ordinal sort would put Zeta first, so the expected order shows that names are
            // compared without case.
            Write("Zeta/Zeta.ino", "");
            Write("alpha/firmware/firmware.ino", "");
            Write("Empty/readme.txt", "");
            Write("tools/tools.ino", "");

            Assert.Equal(new[] { "alpha", "Zeta" }, EspTools.Brands().Select(b => b.Name));
            Assert.Equal(Path.Combine(EspTools.RemoteDir, "alpha", "firmware"), Brand("alpha").SketchDir);
            Assert.False(EspTools.Available);

            Write("tools/arduino-cli.exe", "");
            Assert.True(EspTools.Available);
        }

        [Fact]
        public void WifiDefaultsComeFromTheMainSketchFirst()
        {
            // Five other tabs carry different credentials, yet the sketch named after its folder
            // must still supply the defaults.
            for (int i = 0; i < 5; i++)
                Write($"Brand/tab{i}.ino", string.Format(Sketch, "tab", "tabpwd"));
            Write("Brand/Brand.ino", string.Format(Sketch, "Office", "secret"));

            Assert.Equal(("Office", "secret"), EspTools.ReadWifiDefaults(Brand("Brand")));
        }

        [Fact]
        public void PrepareSketchWritesIdAndWifiIntoACopy()
        {
            string main = Write("Dev/Dev.ino", string.Format(Sketch, "old", "old"));
            Write("Dev/net.ino", "void net() {}\n");
            Write("Dev/src/lib.h", "#pragma once\n");

            // The SSID holds quotes and the password holds a backslash and $1; the expected text
            // shows both escaped as C string literals, with $1 kept as written.
            string copy = EspTools.PrepareSketch(Brand("Dev"), 3260077, "My \"Net\"", @"p\w$1");

            Assert.Equal("#define DEVICE_ID 3260077\nconst char* WFSSID = \"My \\\"Net\\\"\";\nconst char* WFPWD = \"p\\\\w$1\";\n",
                File.ReadAllText(Path.Combine(copy, "Dev.ino")));
            // Other tabs and nested files are copied byte for byte, and the original main sketch
            // stays unchanged.
            Assert.Equal("void net() {}\n", File.ReadAllText(Path.Combine(copy, "net.ino")));
            Assert.Equal("#pragma once\n", File.ReadAllText(Path.Combine(copy, "src", "lib.h")));
            Assert.Equal(string.Format(Sketch, "old", "old"), File.ReadAllText(main));

            // A main sketch with no DEVICE_ID define makes PrepareSketch throw NextionException.
            Write("NoId/NoId.ino", "const char* WFSSID = \"\";\nconst char* WFPWD = \"\";\n");
            Assert.Throws<NextionException>(() => EspTools.PrepareSketch(Brand("NoId"), 1, "net", ""));
        }

        [Fact]
        public void BoardIsTheFirstMeaningfulLineOfBoardTxt()
        {
            // With no board.txt, or one holding only comments and blank lines, DefaultFqbn is
            // returned; otherwise the first other line wins over later ones, with its surrounding
            // spaces trimmed.
            Assert.Equal(EspTools.DefaultFqbn, EspTools.Fqbn());
            Write("board.txt", "# плата\n\n  # ещё комментарий\n");
            Assert.Equal(EspTools.DefaultFqbn, EspTools.Fqbn());
            Write("board.txt", "# плата\n\n  esp8266:esp8266:d1_mini  \nesp8266:esp8266:generic\n");
            Assert.Equal("esp8266:esp8266:d1_mini", EspTools.Fqbn());
        }

        [Fact]
        public void ToolchainIsReadyOnlyWithCoreAndBothLibraries()
        {
            // Both libraries alone are not enough; adding packages/esp8266 under DataDir makes the
            // toolchain ready, and removing ModbusMaster again makes it not ready.
            Directory.CreateDirectory(Path.Combine(EspTools.UserDir, "libraries", "PubSubClient"));
            Directory.CreateDirectory(Path.Combine(EspTools.UserDir, "libraries", "ModbusMaster"));
            Assert.False(EspTools.ToolchainReady());
            Directory.CreateDirectory(Path.Combine(EspTools.DataDir, "packages", "esp8266"));
            Assert.True(EspTools.ToolchainReady());
            Directory.Delete(Path.Combine(EspTools.UserDir, "libraries", "ModbusMaster"));
            Assert.False(EspTools.ToolchainReady());
        }
    }
}
