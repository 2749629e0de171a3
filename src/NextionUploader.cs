/*
 * Finds the baud rate at which a Nextion display answers a connect query, parses its comok reply
 * into a NextionDisplayInfo, and then streams a .tft image to it. Connect walks a list of baud
 * rates through TryConnect. Upload needs the returned info for the baud rate, the address prefix
 * and the flash size. It validates the file, sends whmi-wris (falling back to whmi-wri), switches
 * the port to the upload baud rate and sends 4096-byte chunks, each gated by ReadAck, which may
 * tell it to jump ahead. All timeouts use the millisecond clock in Ticks.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace ObreNo
{
    public class NextionDisplayInfo
    {
        /// <summary>
        /// Baud rate at which the display answered the connect query; Upload sends its commands at
        /// this rate.
        /// </summary>
        public int Baud;
        /// <summary>
        /// Reply text between "comok" and the 0xFF terminator, with spaces and commas trimmed from
        /// both ends.
        /// </summary>
        public string Raw;

        public bool Touch;
        /// <summary>
        /// Taken from the part after the dash in the second reply field; stays 0 when there is no
        /// dash or no number. A nonzero value makes Command prefix every command with it.
        /// </summary>
        public int Address;
        public string Model;
        public int Firmware;
        public string Serial;
        /// <summary>
        /// Stays 0 when the seventh field is missing or not a number, and then ValidateTft skips
        /// the size limit.
        /// </summary>
        public long FlashSize;
    }

    /// <summary>
    /// Протокол загрузки Nextion (whmi-wris / whmi-wri).
    /// </summary>
    public class NextionUploader
    {
        /// <summary>
        /// Upload sends the file in pieces of this size, and ValidateTft rejects any file smaller
        /// than one piece.
        /// </summary>
        public const int Chunk = 4096;
        /// <summary>
        /// Ends every command sent and marks the end of the comok reply.
        /// </summary>
        static readonly byte[] Term = { 0xFF, 0xFF, 0xFF };
        const byte Ack = 0x05;      // дисплей принял порцию / готов к данным
        const byte Skip = 0x08;     // дисплей говорит: пропусти N байт (возобновление)
        public static readonly int[] ConnectBauds = { 9600, 115200, 921600, 512000, 500000, 460800, 256000, 250000, 230400, 57600, 38400, 19200, 4800, 2400 };

        const string Wake = "DRAKJHSUYDGBNCJHGJKSHBDN";

        readonly Action<string> log;
        readonly Action<int, int> progress;

        public NextionUploader(Action<string> log, Action<int, int> progress)
        {
            // Null callbacks become no-ops, so the rest of the class calls log and progress
            // without checks.
            this.log = log ?? (a => { });
            this.progress = progress ?? ((a, b) => { });
        }

        /// <summary>
        /// Подобрать скорость, на которой дисплей отвечает, и опросить его.
        /// </summary>
        public NextionDisplayInfo Connect(SerialPort port, int preferredBaud)
        {
            // сначала предпочтительная скорость, потом остальные из списка, вплоть до 2400
            var tried = new List<int>();
            // A value of zero or less means no preferred rate, and only the list is tried.
            if (preferredBaud > 0)
                tried.Add(preferredBaud);
            // Skipping the preferred rate here keeps it from being tried twice.
            foreach (int b in ConnectBauds)
                if (b != preferredBaud)
                    tried.Add(b);

            foreach (int baud in tried)
            {
                var info = TryConnect(port, baud);
                if (info != null)
                {
                    log("Дисплей ответил на скорости " + baud + ": " + info.Model);
                    return info;
                }
            }

            // Reached only after every rate in the list has timed out.
            throw new NextionException("Дисплей не отвечает.\n" +
                "Проверьте подключение TX→RX, RX→TX, GND и питание дисплея.");
        }

        NextionDisplayInfo TryConnect(SerialPort port, int baud)
        {
            // Stale bytes from an earlier rate are discarded before the query, so they cannot be
            // taken for the reply.
            port.BaudRate = baud;
            DrainInput(port);

            // пробуждение + запрос информации; запрос повторяется
            var query = new List<byte>();
            query.AddRange(Encoding.ASCII.GetBytes(Wake)); query.AddRange(Term);
            query.AddRange(Encoding.ASCII.GetBytes("connect")); query.AddRange(Term);
            // Two extra 0xFF bytes come before the repeated connect command.
            query.Add(0xFF); query.Add(0xFF);

            query.AddRange(Encoding.ASCII.GetBytes("connect")); query.AddRange(Term);

            var bytes = query.ToArray();
            port.Write(bytes, 0, bytes.Length);
            // The wait is about one bit time in microseconds plus 400 ms. For example, 9600 gives
            // 104 + 400 = 504 ms, and 115200 gives 8 + 400 = 408 ms.
            string resp = ReadComok(port, 1000000 / baud + 400);
            if (resp == null)
                return null;

            // Reply fields by position: 0 is touch, 1 is address after a dash, 2 is model, 3 is
            // firmware, 5 is serial and 6 is flash size. Missing fields keep their defaults.
            var p = resp.Split(',');
            var info = new NextionDisplayInfo
            {
                Baud = baud,
                Raw = resp,
                Touch = p.Length > 0 && p[0].Trim() == "1",
                Model = p.Length > 2 ? p[2].Trim() : "?",
                Serial = p.Length > 5 ? p[5].Trim() : "?",
            };
            if (p.Length > 1)
            {
                int dash = p[1].IndexOf('-');
                int ad;
                // For example, a second field of "12-5" gives Address 5.
                if (dash >= 0 && int.TryParse(p[1].Substring(dash + 1).Trim(), out ad))
                    info.Address = ad;
            }
            int fw;
            if (p.Length > 3 && int.TryParse(p[3].Trim(), out fw))
                info.Firmware = fw;
            long fs;
            if (p.Length > 6 && long.TryParse(p[6].Trim(), out fs))
                info.FlashSize = fs;
            return info;
        }

        string ReadComok(SerialPort port, int timeoutMs)
        {
            var sb = new StringBuilder();
            // The received bytes are mapped one-to-one to chars, so the 0xFF terminator can be
            // found as "\xFF\xFF\xFF".
            long deadline = Ticks.Now() + timeoutMs;
            while (Ticks.Now() < deadline)
            {
                int b = port.BytesToRead;
                if (b > 0)
                {
                    var chunk = new byte[b];
                    port.Read(chunk, 0, b);
                    foreach (byte v in chunk) sb.Append((char)v);
                }
                else Thread.Sleep(10);

                string s = sb.ToString();
                int i = s.IndexOf("comok", StringComparison.Ordinal);
                if (i >= 0)
                {
                    int end = s.IndexOf("\xFF\xFF\xFF", i, StringComparison.Ordinal);
                    // If the terminator has not arrived yet, reading goes on until the deadline.
                    if (end > i)
                        return s.Substring(i + 5, end - i - 5).Trim(' ', ',');
                }
            }
            return null;
        }

        /// <summary>Загрузить готовый .tft (уже преобразованный) на дисплей.</summary>
        public void Upload(SerialPort port, byte[] tft, NextionDisplayInfo info, int uploadBaud)
        {
            // A bad file is rejected before anything is sent to the display.
            ValidateTft(tft, info);

            port.BaudRate = info.Baud;
            DrainInput(port);

            Command(port, info, "bs=42");
            Command(port, info, "sleep=0");
            Command(port, info, "dim=100");
            Thread.Sleep(200);
            DrainInput(port);

            // 5 — просто ack, 8 + 4 байта — «дай мне байты с N»
            log("Команда загрузки: " + tft.Length + " байт на скорости " + uploadBaud + "…");
            // WaitWire lets the command leave at info.Baud before the port changes to the upload
            // rate.
            WaitWire(Command(port, info, "whmi-wris " + tft.Length + "," + uploadBaud + ",1"), info.Baud);
            port.BaudRate = uploadBaud;
            // Only null matters here. Any Ack or Skip reply counts as the start of the transfer.
            long? resume = ReadAck(port, 10000);

            // Если дисплей молчит на whmi-wris — пробуем классический whmi-wri.
            if (resume == null)
            {
                log("Нет ответа на whmi-wris — проверяю состояние дисплея…");
                // TryConnect also puts the port back to info.Baud before whmi-wri is sent.
                if (TryConnect(port, info.Baud) == null)
                    throw new NextionException("Дисплей не подтвердил начало загрузки и не отвечает.\n" +
                        "Передёрните питание дисплея и попробуйте ещё раз\n(можно на меньшей скорости загрузки).");

                log("Дисплей не знает whmi-wris — пробую классический whmi-wri…");
                WaitWire(Command(port, info, "whmi-wri " + tft.Length + "," + uploadBaud + ",0"), info.Baud);
                port.BaudRate = uploadBaud;
                resume = ReadAck(port, 5000);
            }

            if (resume == null)
                throw new NextionException("Дисплей не подтвердил начало загрузки.\n" +
                    "Попробуйте меньшую скорость загрузки; если дисплей завис — передёрните его питание.");

            // Дисплей может сообщить, что часть файла уже совпадает с флеш-памятью
            // (ответ 0x08 + смещение u32) — тогда передача продолжается с этого смещения.
            log("Передача данных…");
            var began = DateTime.UtcNow;
            int offset = 0;
            while (offset < tft.Length)
            {
                // The last piece may be shorter. For example, 10000 bytes go as 4096, 4096 and
                // 1808.
                int n = Math.Min(Chunk, tft.Length - offset);
                port.Write(tft, offset, n);

                long? ack = ReadAck(port, 5000);
                if (ack == null)
                    throw new NextionException("Дисплей перестал отвечать на " +
                        100L * offset / tft.Length + "% загрузки.\n" +
                        "Передёрните питание дисплея и попробуйте ещё раз.");

                offset += n;
                // A Skip offset counts only if it is past the current position and within the
                // file. For example, after the first 4096 bytes an offset of 65536 moves offset to
                // 65536. A plain Ack (0) just advances by n.
                if (ack > 0 && ack > offset && ack <= tft.Length)
                {
                    log("Дисплей пропустил совпадающую часть: " + ack / 1024 + " КБ");
                    offset = (int)ack;
                }
                progress(offset, tft.Length);
            }
            double sec = (DateTime.UtcNow - began).TotalSeconds;
            log(string.Format("Передано за {0:F1} с ({1:F1} КБ/с)", sec, tft.Length / 1024.0 / sec));
            log("Дисплей перезагружается с новой прошивкой…");
        }

        void ValidateTft(byte[] tft, NextionDisplayInfo info)
        {
            // Smaller files are rejected here, which also ensures bytes 60 to 63 exist for the
            // header read.
            if (tft.Length < Chunk)
                throw new NextionException("Файл слишком мал (" + tft.Length + " байт) — это не .tft прошивка.");

            // u32 у смещения 60 должен совпадать с фактическим размером
            long declared = tft[60] | (tft[61] << 8) | (tft[62] << 16) | ((uint)tft[63] << 24);
            if (declared != tft.Length)
                throw new NextionException("Файл не похож на .tft (размер в заголовке " + declared +
                    " ≠ размер файла " + tft.Length + ").\nВозможно, файл повреждён или это не прошивка дисплея.");

            if (info.FlashSize > 0 && tft.Length > info.FlashSize)
                throw new NextionException("Файл (" + tft.Length + " байт) больше флеш-памяти дисплея (" +
                    info.FlashSize + " байт).");
        }

        /// <summary>Команда с адресом дисплея; возвращает число отправленных байт.</summary>
        int Command(SerialPort port, NextionDisplayInfo info, string cmd)
        {
            var bytes = new List<byte>();
            if (info.Address != 0)
            {
                // Address goes out low byte first, ahead of the command text.
                bytes.Add((byte)(info.Address & 0xFF));
                bytes.Add((byte)((info.Address >> 8) & 0xFF));
            }
            bytes.AddRange(Encoding.ASCII.GetBytes(cmd));
            bytes.AddRange(Term);
            var arr = bytes.ToArray();
            port.Write(arr, 0, arr.Length);
            // WaitWire uses this byte count to time the command on the wire.
            return arr.Length;
        }

        /// <summary>Подождать, пока команда дойдёт до дисплея.</summary>
        static void WaitWire(int bytes, int baud)
        {
            // 10 бит на байт + запас
            Thread.Sleep((int)Math.Max(50, (long)bytes * 10 * 1000 / baud + 30));
        }

        /// <summary>
        /// Ответ дисплея: 0x05 = принято, 0x08 + u32 = пропусти байты с этого смещения,
        /// null = таймаут.
        /// </summary>
        long? ReadAck(SerialPort port, int timeoutMs)
        {
            long deadline = Ticks.Now() + timeoutMs;
            var num = new byte[4];
            // A value of -1 means no Skip byte has arrived yet. From 0 to 3 it counts offset bytes
            // collected after a Skip.
            int numLen = -1;
            while (Ticks.Now() < deadline)
            {
                if (port.BytesToRead == 0) { Thread.Sleep(5); continue; }
                int b = port.ReadByte();
                // Bytes other than Ack and Skip that arrive before a Skip are ignored.
                if (b < 0) continue;
                if (numLen >= 0)
                {
                    num[numLen++] = (byte)b;
                    if (numLen == 4)
                        return num[0] | (num[1] << 8) | (num[2] << 16) | ((long)num[3] << 24);
                }
                else if (b == Ack)
                    return 0;
                else if (b == Skip)
                {
                    numLen = 0;
                    // After a Skip the four offset bytes get a fresh 5-second window, whatever
                    // timeout the caller gave.
                    deadline = Ticks.Now() + 5000;
                }
            }
            return null;
        }

        static void DrainInput(SerialPort port)
        {
            // Exceptions from DiscardInBuffer are ignored, and draining goes on with polling.
            try { port.DiscardInBuffer(); } catch { }
            long end = Ticks.Now() + 60;
            while (Ticks.Now() < end)
            {
                // Each arrival restarts the 60 ms window, so this returns only after 60 ms with no
                // new input.
                if (port.BytesToRead > 0) { try { port.DiscardInBuffer(); } catch { } end = Ticks.Now() + 60; }
                Thread.Sleep(5);
            }
        }
    }

    /// <summary>
    /// Thrown for every failure that the caller should show to the user: no reply, a rejected file
    /// or a stalled transfer.
    /// </summary>
    public class NextionException : Exception
    {
        public NextionException(string message) : base(message) { }
    }

    static class Ticks
    {
        // monotonic ms
        public static long Now()
        {
            // Multiplying before dividing keeps millisecond resolution when Frequency is not a
            // multiple of 1000.
            return System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        }
    }
}
