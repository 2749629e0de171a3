/*
 * Tests drive NextionUploader against a Python script run on a pseudo-terminal. Each test starts
 * the script with options that set its speed, model, flash size or firmware behaviour, opens the
 * terminal as a serial port, calls Connect to get a NextionDisplayInfo, and passes that info to
 * Upload. The script writes every byte it receives to a temporary file, which Uploaded reads back
 * after the process exits so the test can compare it with the image sent. Tft builds a random
 * image with a chosen declared length in its header, which lets the refusal tests reach Upload's
 * checks with no port at all.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using Xunit;

namespace ObreNo
{
    public class DisplayTests
    {
        [Fact]
        public void ConnectFindsTheDisplaysSpeedAndReadsItsInfo()
        {
            using (var display = new DisplayStandIn("--baud 115200 --model NX8048P070_011C --flash 33554432"))
            {
                // The port was opened at 9600 but the script answers at 115200, so the asserted
                // Baud shows that Connect found the script's speed rather than keeping the port's.
                var info = new NextionUploader(null, null).Connect(display.Port, 0);

                Assert.Equal(115200, info.Baud);
                Assert.Equal("NX8048P070_011C", info.Model);
                Assert.Equal(33554432, info.FlashSize);
            }
        }

        [Theory]
        [InlineData("")]            // whmi-wris
        [InlineData("--no-wris")]   // older firmware: whmi-wri
        public void UploadDeliversTheWholeImage(string firmware)
        {
            // The declared length equals the array length, 10000, so the header check passes.
            byte[] tft = Tft(10000, 10000);
            using (var display = new DisplayStandIn(firmware))
            {
                (int done, int total) last = (0, 0);
                // The callback keeps only the latest (done, total) pair, so the assertion below
                // checks that the final report covered all 10000 bytes.
                var uploader = new NextionUploader(null, (done, total) => last = (done, total));

                var info = uploader.Connect(display.Port, 0);
                uploader.Upload(display.Port, tft, info, 256000);

                // Uploaded waits up to 5 s for the script to exit before reading its file, so an
                // incomplete transfer fails there instead of hanging.
                Assert.Equal(tft, display.Uploaded());
                Assert.Equal((10000, 10000), last);
            }
        }

        [Fact]
        public void ConnectThrowsWhenNoSpeedGetsAnAnswer()
        {
            // The script answers only at 1200, and the test expects none of the speeds Connect
            // tries to get a reply.
            using (var display = new DisplayStandIn("--baud 1200"))
                Assert.Throws<NextionException>(() => new NextionUploader(null, null).Connect(display.Port, 0));
        }

        [Theory]
        [InlineData(4095, 4095)]     // smaller than one block
        [InlineData(5000, 5001)]     // header length differs from the file's
        [InlineData(10000, 10000)]   // larger than the display's flash
        public void UploadRefusesABadFile(int length, long declared)
        {
            // Only FlashSize matters for these cases, and the port is null, so each refusal has to
            // happen before any serial I/O.
            var info = new NextionDisplayInfo { Baud = 9600, FlashSize = 8192 };
            Assert.Throws<NextionException>(() => new NextionUploader(null, null).Upload(null, Tft(length, declared), info, 256000));
        }

        /// <summary>
        /// Fills length random bytes, seeded by length so each case repeats, then stores declared
        /// as a 4-byte little-endian value at offsets 60 to 63, keeping only its low 32 bits; for
        /// example, 5001 (0x1389) becomes 0x89, 0x13, 0, 0.
        /// </summary>
        static byte[] Tft(int length, long declared)
        {
            var tft = new byte[length];
            new Random(length).NextBytes(tft);
            for (int i = 0; i < 4; i++)
                tft[60 + i] = (byte)(declared >> (8 * i));
            return tft;
        }
    }

    /// <summary>stubs/nextion_display.py on a pseudo-terminal, opened as MainWindow.OpenDisplayPort does.</summary>
    sealed class DisplayStandIn : IDisposable
    {
        readonly Process process;
        readonly string output = Path.GetTempFileName();
        public readonly SerialPort Port;

        public DisplayStandIn(string options)
        {
            string dir = AppContext.BaseDirectory;
            // Walks up from the test binaries' folder until it finds a directory that holds a
            // stubs folder.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            process = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(dir, "stubs", "nextion_display.py")}\" \"{output}\" {options}")
            { RedirectStandardOutput = true });
            // The script's first line of standard output is the terminal's path, and ReadLine
            // blocks until it is printed, so the port is opened only after the terminal exists.
            Port = new SerialPort(process.StandardOutput.ReadLine(), 9600, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                DtrEnable = false,
                RtsEnable = false,
                ReadTimeout = 500,
                WriteTimeout = 20000,
                ReadBufferSize = 65536,
                WriteBufferSize = 65536
            };
            Port.Open();
        }

        public byte[] Uploaded()
        {
            Assert.True(process.WaitForExit(5000), "the display stand-in did not finish the upload");
            return File.ReadAllBytes(output);
        }

        public void Dispose()
        {
            Port.Dispose();
            // The script is still running only when a test ends before the upload completes, so it
            // is killed in that case alone.
            if (!process.HasExited) process.Kill();
            process.Dispose();
            File.Delete(output);
        }
    }
}
