// Stand-in for a GALNEREL HF RFID reader (not the real device): speaks its serial AT protocol on one
// end of a pty pair, in the forms RfidReader sends and parses, and keeps its own state (tags with
// memory and locks, LEDs, registers, clock, stored tags ...), so that a later read sees a write.
// Usage: ReaderSimulator <pty> <state file>
// The state file holds "key=value" lines: identity, serial, firmware, build, date, and one
// "tag=<uid>,<block count>,<block size>,<memory>" line for each tag in the field. The file is
// watched: a tag line that appears or goes away is a tag entering or leaving the field. A firmware
// image received through AT+flash-update is written to "<state file>.firmware".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

class Tag
{
    public string Uid;
    public int BlockSize;
    public byte[] Memory;
    public HashSet<int> Locked = new HashSet<int>();
    public string SignedWith;
}

class Simulator
{
    readonly FileStream port;
    readonly string stateFile;
    readonly object sync = new object();
    readonly Dictionary<string, string> settings = new Dictionary<string, string>();
    readonly Dictionary<string, Tag> tags = new Dictionary<string, Tag>();
    List<string> present = new List<string>();

    string scan = "OFF";
    int rf = 1, activeAntenna = 1, antennaCount = 4;
    string isoModes = "15,14A";
    char[] leds = "00000000".ToCharArray();
    byte[] registers = new byte[256];
    byte[] config = new byte[256];
    bool chargingEnabled = true, optionFlag, memWrite;
    int memMode = 1;
    string signingKey, display = "", prepared;
    int preparedIndex, exchanges, last;
    List<string> storedTags = new List<string>();
    TimeSpan clockOffset = TimeSpan.Zero;

    public Simulator(string portPath, string stateFile)
    {
        port = new FileStream(portPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        this.stateFile = stateFile;
        ReadState();
    }

    string Setting(string key, string fallback) => settings.TryGetValue(key, out string value) ? value : fallback;

    Tag FirstTag => present.Count > 0 ? tags[present[0]] : null;

    // Reads the state file; returns the tags that entered and left the field.
    (List<string>, List<string>) ReadState()
    {
        List<string> now = new List<string>();
        foreach (string line in File.ReadAllLines(stateFile))
        {
            int eq = line.IndexOf('=');
            if (eq < 0) continue;
            string key = line.Substring(0, eq), value = line.Substring(eq + 1);
            if (key != "tag")
            {
                settings[key] = value;
                continue;
            }
            string[] fields = value.Split(',', 4);
            if (!tags.ContainsKey(fields[0]))
            {
                int blockCount = int.Parse(fields[1]), blockSize = int.Parse(fields[2]);
                byte[] memory = new byte[blockCount * blockSize];
                Encoding.ASCII.GetBytes(fields.Length > 3 ? fields[3] : "").Take(memory.Length).ToArray().CopyTo(memory, 0);
                tags[fields[0]] = new Tag { Uid = fields[0], BlockSize = blockSize, Memory = memory };
            }
            now.Add(fields[0]);
        }
        List<string> entered = now.Except(present).ToList(), left = present.Except(now).ToList();
        present = now;
        return (entered, left);
    }

    void Send(params string[] lines)
    {
        lock (sync)
        {
            byte[] data = Encoding.Latin1.GetBytes(string.Concat(lines.Select(l => l + "\r\n")));
            port.Write(data, 0, data.Length);
            port.Flush();
        }
    }

    void SendBytes(params byte[] data)
    {
        lock (sync)
        {
            port.Write(data, 0, data.Length);
            port.Flush();
        }
    }

    int ReadByte()
    {
        int b = port.ReadByte();
        if (b < 0) throw new EndOfStreamException();
        return last = b;
    }

    string ReadLine()
    {
        StringBuilder line = new StringBuilder();
        int b, previous = last;
        while ((b = ReadByte()) != '\r')
        {
            // only the \n of a "\r\n" line end is dropped; one inside a line (an NDEF MIME record's) stays
            if (b != '\n' || previous != '\r') line.Append((char)b);
            previous = b;
        }
        return line.ToString();
    }

    byte[] ReadBytes(int count)
    {
        byte[] data = new byte[count];
        for (int i = 0; i < count; i++) data[i] = (byte)ReadByte();
        return data;
    }

    string ScanLine(Tag tag, bool added) =>
        (added ? "+SCAN:+UID=" : "+SCAN:-UID=") + tag.Uid + ",ANT=" + activeAntenna +
        (added ? ",RSSI=5/3,BC=" + tag.Memory.Length / tag.BlockSize + ",TYPE=ISO 15693" : "");

    void WatchState()
    {
        DateTime seen = File.GetLastWriteTimeUtc(stateFile);
        while (true)
        {
            Thread.Sleep(100);
            DateTime now = File.GetLastWriteTimeUtc(stateFile);
            if (now == seen) continue;
            seen = now;
            lock (sync)
            {
                var (entered, left) = ReadState();
                if (scan == "OFF") continue;
                foreach (string uid in entered) Send(ScanLine(tags[uid], true));
                foreach (string uid in left) Send(ScanLine(tags[uid], false));
            }
        }
    }

    public void Run()
    {
        new Thread(WatchState) { IsBackground = true }.Start();
        Console.WriteLine("ready");
        try
        {
            while (true)
            {
                string line = ReadLine();
                if (line.Length == 0) continue;
                lock (sync)
                {
                    try
                    {
                        Answer(line);
                    }
                    catch (FormatException)
                    {
                        Send("ERROR=format");
                    }
                }
            }
        }
        catch (IOException)
        {
            // the reader closed the port
        }
    }

    static string Hex(byte[] data) => Convert.ToHexString(data);

    void Answer(string command)
    {
        Match m;
        Tag tag = FirstTag;
        if (command == "ATI")
        {
            Send(Setting("identity", "GALNEREL GmbH - RFID HF OEM Module"), "S/N " + Setting("serial", "12345678"),
                "FW " + Setting("firmware", "2.14") + ", Build " + Setting("build", "100") + ", " + Setting("date", "Jan 01 2026"), "OK");
        }
        else if ((m = Regex.Match(command, @"^ATZ(\d+)$")).Success)
        {
            scan = "OFF";
            Send("OK");
        }
        else if (command == "AT+SCAN?")
        {
            Send("+SCAN=" + scan, "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+SCAN(=?)(.+)$")).Success)
        {
            string wasScanning = scan;
            scan = m.Groups[1].Value == "=" ? m.Groups[2].Value : (m.Groups[2].Value == "0" ? "OFF" : "AC");
            Send("OK");
            if (wasScanning == "OFF" && scan != "OFF")
                foreach (string uid in present) Send(ScanLine(tags[uid], true));
        }
        else if (command == "AT+A" || command == "AT+I")
        {
            foreach (string uid in present)
            {
                Send("+UID=" + uid + ",RSSI=5/3");
                if (memWrite && (memMode == 2 || storedTags.Count < 100)) storedTags.Add(uid);
                if (memWrite && storedTags.Count > 100) storedTags.RemoveAt(0);
            }
            Send("OK");
        }
        else if (command == "AT+S")
        {
            if (tag == null) Send("ERROR=no tag");
            else Send("+UID=" + tag.Uid + ",BC=" + tag.Memory.Length / tag.BlockSize + ",BS=" + tag.BlockSize + ",DSFID=0,AFI=0,IC=2", "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+R(\d+)(,(\d+))?$")).Success)
        {
            int block = int.Parse(m.Groups[1].Value);
            int count = m.Groups[3].Success ? int.Parse(m.Groups[3].Value) : 1;
            if (tag == null || (block + count) * tag.BlockSize > tag.Memory.Length) Send("ERROR");
            else Send("+DATA " + count * tag.BlockSize + ":" + Encoding.Latin1.GetString(tag.Memory, block * tag.BlockSize, count * tag.BlockSize), "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+([Ww])(\d+),(\d+)$")).Success)
        {
            byte[] data = ReadBytes(int.Parse(m.Groups[3].Value));
            int block = int.Parse(m.Groups[2].Value);
            if (tag == null || data.Length != tag.BlockSize || (block + 1) * tag.BlockSize > tag.Memory.Length || tag.Locked.Contains(block)) Send("ERROR");
            else
            {
                data.CopyTo(tag.Memory, block * tag.BlockSize);
                Send("OK");
            }
        }
        else if ((m = Regex.Match(command, @"^AT\+(R|Read),([0-9A-F]{16}),(\d+),(\d+)$")).Success)
        {
            tags.TryGetValue(m.Groups[2].Value, out tag);
            int start = int.Parse(m.Groups[3].Value), length = int.Parse(m.Groups[4].Value);
            if (tag != null && m.Groups[1].Value == "R")
            {
                start *= tag.BlockSize;
                length *= tag.BlockSize;
            }
            if (tag == null || !present.Contains(tag.Uid) || start + length > tag.Memory.Length) Send("ERROR");
            else Send("+DATA " + length + ":" + Encoding.Latin1.GetString(tag.Memory, start, length), "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+Write,([0-9A-F]{16}),(\d+),(\d+)$")).Success)
        {
            byte[] data = ReadBytes(int.Parse(m.Groups[3].Value));
            tags.TryGetValue(m.Groups[1].Value, out tag);
            Send(Write(tag, int.Parse(m.Groups[2].Value), data) ? "OK" : "ERROR");
        }
        else if ((m = Regex.Match(command, @"^AT\+LED,(\d+)=([012])$")).Success)
        {
            int led = int.Parse(m.Groups[1].Value);
            if (led >= leds.Length) Send("ERROR");
            else
            {
                leds[led] = m.Groups[2].Value[0];
                Send("OK");
            }
        }
        else if ((m = Regex.Match(command, @"^AT\+LED,(\d+)\?$")).Success)
        {
            int led = int.Parse(m.Groups[1].Value);
            if (led >= leds.Length) Send("ERROR");
            else Send("+LED," + led + "=" + leds[led], "OK");
        }
        else if (command == "AT+LED?")
        {
            Send("+LED=" + new string(leds), "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+TRREG,([0-9A-F]{2})$")).Success)
        {
            Send("REG=" + m.Groups[1].Value + " VALUE=" + registers[Convert.ToByte(m.Groups[1].Value, 16)].ToString("X2"), "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+TWREG,([0-9A-F]{2}),([0-9A-F]{2}),(.*)$")).Success)
        {
            registers[Convert.ToByte(m.Groups[1].Value, 16)] = Convert.ToByte(m.Groups[2].Value, 16);
            Send("OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+Config,(\d+)\?$")).Success)
        {
            int register = int.Parse(m.Groups[1].Value);
            Send("+CONFIG " + register + ":" + config[register].ToString("X2"), "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+Config,(\d+)=([0-9A-F]{2})(,.*)?$")).Success)
        {
            config[int.Parse(m.Groups[1].Value)] = Convert.ToByte(m.Groups[2].Value, 16);
            Send("OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+REFLECT,(\d+),(\d+)=(.*)$")).Success)
        {
            Send("Reply: " + m.Groups[3].Value + "(on try #1)", "OK");
        }
        else if (command == "AT+RF?")
        {
            Send("+RF=" + rf, "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+RF([01])$")).Success)
        {
            rf = int.Parse(m.Groups[1].Value);
            Send("OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+P(\d+)$")).Success)
        {
            int power = int.Parse(m.Groups[1].Value);
            Send(power >= 1 && power <= 15 ? "OK" : "ERROR");
        }
        else if (command == "AT+ANT?")
        {
            Send("+ANT=" + activeAntenna + "/" + antennaCount, "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+ANT(\d+)$")).Success)
        {
            int antenna = int.Parse(m.Groups[1].Value);
            if (antenna < 1 || antenna > antennaCount) Send("ERROR");
            else
            {
                activeAntenna = antenna;
                Send("OK");
            }
        }
        else if (command == "AT+ISOSEL?")
        {
            Send("ISOSEL=" + isoModes, "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+ISOSEL=(.*)$")).Success)
        {
            isoModes = m.Groups[1].Value;
            Send("OK");
        }
        else if ((m = Regex.Match(command, @"^ATS (\d+)$")).Success)
        {
            Send("OK");
        }
        else if (command == "AT+EN=0" || command == "AT+EN=8")
        {
            Send("OK");
        }
        else if (command == "AT+Challenge")
        {
            Send("+CHALLENGE=" + Hex(Guid.NewGuid().ToByteArray()), "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+KTSKEY=(.+)$")).Success)
        {
            signingKey = m.Groups[1].Value;
            Send("OK");
        }
        else if (command == "AT+SIGNTRANSPONDER")
        {
            if (tag == null || signingKey == null) Send("ERROR=" + (tag == null ? "no tag" : "no key"));
            else
            {
                tag.SignedWith = signingKey;
                Send("+UID=" + tag.Uid + ", signed");
            }
        }
        else if (command == "AT+VERIFYTRANSPONDER")
        {
            if (tag == null || tag.SignedWith == null || tag.SignedWith != signingKey) Send("ERROR=not signed");
            else Send("+UID=" + tag.Uid + ", verified");
        }
        else if ((m = Regex.Match(command, @"^AT\+LOCK,(([0-9A-F]{16}),)?(\d+)$")).Success)
        {
            if (m.Groups[2].Success) tags.TryGetValue(m.Groups[2].Value, out tag);
            int block = int.Parse(m.Groups[3].Value);
            if (tag == null || (block + 1) * tag.BlockSize > tag.Memory.Length) Send("ERROR=block");
            else
            {
                tag.Locked.Add(block);
                Send("OK");
            }
        }
        else if ((m = Regex.Match(command, @"^AT\+LOCK(,([0-9A-F]{16}))?\?$")).Success)
        {
            if (m.Groups[2].Success) tags.TryGetValue(m.Groups[2].Value, out tag);
            if (tag == null) Send("ERROR=no tag");
            else Send("+LOCK=" + string.Join(",", tag.Locked.OrderBy(b => b)), "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+NDEF,(([0-9A-F]{16}),)?(URL|TEL|URI|VCARD|MIME)=(.*)$", RegexOptions.Singleline)).Success)
        {
            if (m.Groups[2].Success) tags.TryGetValue(m.Groups[2].Value, out tag);
            // an NDEF message: TLV 03, length, then the record text
            byte[] record = Encoding.UTF8.GetBytes(m.Groups[3].Value + ":" + m.Groups[4].Value);
            Send(Write(tag, 0, new byte[] { 0x03, (byte)record.Length }.Concat(record).ToArray()) ? "OK" : "ERROR");
        }
        else if (command == "AT+Select" || command == "AT+Deselect")
        {
            exchanges = 0;
            Send(tag == null ? "ERROR" : "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+Transceive,([0-9A-Fa-f]*)$")).Success)
        {
            // an ISO 14443A loopback test card: it answers each APDU with its data reversed and the
            // status word 9000, and the third APDU after a select with "EOT Command"
            byte[] answer = ++exchanges >= 3 ? Encoding.ASCII.GetBytes("EOT Command") : Convert.FromHexString(m.Groups[1].Value).Reverse().ToArray();
            if (tag == null) Send("ERROR");
            else Send("+TRANSCEIVE=" + Hex(answer) + "9000", "OK");
        }
        else if (command == "AT+PC_CHRG_EN" || command == "AT+PC_CHRG_DE")
        {
            chargingEnabled = command.EndsWith("EN");
            Send("OK");
        }
        else if (command == "AT+PC_CHRG_EN?")
        {
            Send("+CHRG=" + (chargingEnabled ? 1 : 0) + "/" + (chargingEnabled && int.Parse(Setting("battery_percent", "80")) < 100 ? 1 : 0), "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+PC_CHRG_USB=(\d{4})$")).Success)
        {
            settings["battery_cur"] = chargingEnabled ? m.Groups[1].Value.TrimStart('0') : "0";
            Send("OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+PC_FUEL_(VOLT|CAP|CUR|PERCENT|REMAIN_TIME)$")).Success)
        {
            string[] defaults = { "VOLT", "3700", "CAP", "1200", "CUR", "-250", "PERCENT", "80", "REMAIN_TIME", "90" };
            string key = m.Groups[1].Value;
            Send("+PC_FUEL_" + key + "=" + Setting("battery_" + key.ToLower(), defaults[Array.IndexOf(defaults, key) + 1]), "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+FUELLSTAND,CAL_(FULL|EMPTY)$")).Success)
        {
            settings["calibrated_" + m.Groups[1].Value.ToLower()] = Setting("fill_sensor", "50");
            Send("OK");
        }
        else if (command == "AT+FUELLSTAND?")
        {
            // the fill level in percent between the calibrated empty and full sensor values
            double empty = double.Parse(Setting("calibrated_empty", "0")), full = double.Parse(Setting("calibrated_full", "100"));
            double level = full == empty ? 0 : (double.Parse(Setting("fill_sensor", "50")) - empty) * 100 / (full - empty);
            Send("+FUELLSTAND=" + (int)Math.Round(Math.Clamp(level, 0, 100)), "+CYCLES=" + Setting("fill_cycles", "3"), "OK");
        }
        else if (command == "AT+MEM_Write=ON" || command == "AT+MEM_Write=OFF")
        {
            memWrite = command.EndsWith("ON");
            Send("OK");
        }
        else if (command == "AT+MEM_Write?")
        {
            Send("+MEM_Write=" + (memWrite ? "ON" : "OFF"), "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+MEM_Read,(\d+),(\d+)$")).Success)
        {
            int index = int.Parse(m.Groups[1].Value), count = int.Parse(m.Groups[2].Value);
            for (int i = index; i < Math.Min(storedTags.Count, index + count); i++)
                Send("+MEMENTRY," + i + "," + storedTags[i].Length + ":" + storedTags[i]);
            Send("OK");
        }
        else if (command == "AT+MEM_Clear")
        {
            storedTags.Clear();
            Send("OK");
        }
        else if (command == "AT+MEM?")
        {
            Send("+MEM=" + storedTags.Count + "/100", "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+MEM_Mode=([12])$")).Success)
        {
            memMode = int.Parse(m.Groups[1].Value);
            Send("OK");
        }
        else if (command == "AT+MEM_Mode?")
        {
            Send("+MEMMODE=" + memMode, "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+Write_Prepare,(\d+),(\d+)$")).Success)
        {
            preparedIndex = int.Parse(m.Groups[1].Value);
            prepared = Encoding.Latin1.GetString(ReadBytes(int.Parse(m.Groups[2].Value)));
            Send("OK");
        }
        else if (command == "AT+Write_Prepare?")
        {
            if (prepared == null) Send("ERROR=nothing prepared");
            else Send("+PREPAREDDATA," + preparedIndex + "," + prepared.Length + ":" + prepared, "OK");
        }
        else if (command == "AT+Write_Prepare,Clear")
        {
            prepared = null;
            Send("OK");
        }
        else if (command == "AT+Write!")
        {
            Send(prepared != null && Write(tag, preparedIndex, Encoding.Latin1.GetBytes(prepared)) ? "OK" : "ERROR");
        }
        else if (command == "AT+TIME?")
        {
            Send("+TIME=" + (DateTime.Now + clockOffset).ToString("s", CultureInfo.InvariantCulture), "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+TIME=(.+)$")).Success)
        {
            if (!DateTime.TryParse(m.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time)) Send("ERROR");
            else
            {
                clockOffset = time - DateTime.Now;
                Send("OK");
            }
        }
        else if (command == "AT+OPTIONFLAG?")
        {
            Send("+OPTIONFLAG=" + (optionFlag ? 1 : 0), "OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+OPTIONFLAG=([01])$")).Success)
        {
            optionFlag = m.Groups[1].Value == "1";
            Send("OK");
        }
        else if ((m = Regex.Match(command, @"^AT\+WriteDisplay=(.*)$")).Success)
        {
            display = m.Groups[1].Value;
            Send(display.Length <= 32 ? "OK" : "ERROR=too long");
        }
        else if ((m = Regex.Match(command, @"^AT\+flash-update!(\d+)$")).Success)
        {
            FlashUpdate(int.Parse(m.Groups[1].Value));
        }
        else
        {
            Send("ERROR");
        }
    }

    bool Write(Tag tag, int position, byte[] data)
    {
        if (tag == null || !present.Contains(tag.Uid) || position + data.Length > tag.Memory.Length) return false;
        for (int i = position; i < position + data.Length; i++)
            if (tag.Locked.Contains(i / tag.BlockSize)) return false;
        data.CopyTo(tag.Memory, position);
        return true;
    }

    // 4b5b data symbols of the firmware update's line code
    static readonly byte[] symbols = { 0x1E, 0x09, 0x14, 0x15, 0x0A, 0x0B, 0x0E, 0x0F, 0x12, 0x13, 0x16, 0x17, 0x1A, 0x1B, 0x1C, 0x1D };

    // Asks for packets with 0x18, takes each as 0x18, two symbols per byte, CR, and acknowledges it
    // with CR; a symbol that does not decode is answered with 0x00 (send again).
    void FlashUpdate(int length)
    {
        List<byte> image = new List<byte>();
        SendBytes(0x18);
        while (image.Count < length)
        {
            while (ReadByte() != 0x18) { }
            List<byte> packet = new List<byte>();
            int b;
            while ((b = ReadByte()) != 0x0D) packet.Add((byte)b);
            int[] nibbles = packet.Select(s => Array.IndexOf(symbols, (byte)(s & 0x1F))).ToArray();
            if (nibbles.Length % 2 != 0 || nibbles.Contains(-1))
            {
                SendBytes(0x00);
                continue;
            }
            for (int i = 0; i < nibbles.Length; i += 2) image.Add((byte)(nibbles[i] | nibbles[i + 1] << 4));
            SendBytes(0x0D);
            if (image.Count < length) SendBytes(0x18);
        }
        File.WriteAllBytes(stateFile + ".firmware", image.ToArray());
    }
}

class Program
{
    static void Main(string[] args)
    {
        new Simulator(args[0], args[1]).Run();
    }
}
