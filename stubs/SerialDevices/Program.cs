// Stand-ins for the library's other serial devices (not the real ones), each on one end of a pty pair:
//   lf <pty> <state file>       TI TIRIS MDR-2 LF reader with a humidity and temperature sensor:
//                               frames SOH, length, data, XOR of length and data; a sensor answer
//                               arrives in two parts, as it does at 9600 baud.
//   scemtec <pty> <state file>  Scemtec HF reader: frames STX, ASCII payload, ETX, XOR of STX..ETX;
//                               answers ACK STX payload ETX XOR, or NAK.
//   drv8811 <pty> <state file>  DRV8811 stepper motor board: 5-byte commands, answered 00 00 01 (done)
//                               or 00 00 00 (refused).
// The state file holds "key=value" lines and is read again for every request: lf reads temperature
// and humidity; scemtec reads serial and "tag=<uid>,<antenna>" lines for the tags in the field, and
// refuses every command with NAK while a "busy=" line is there. The
// drv8811 board writes its motor state to the state file after each command, and puts a stray byte
// in front of its next answer while a "noise=" line is there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

class Program
{
    static FileStream port;
    static string stateFile;

    static int Next()
    {
        int b = port.ReadByte();
        if (b < 0) throw new EndOfStreamException();
        return b;
    }

    static void Send(params byte[] data)
    {
        port.Write(data, 0, data.Length);
        port.Flush();
    }

    static Dictionary<string, string> State() =>
        File.ReadAllLines(stateFile).Where(l => l.Contains('=')).GroupBy(l => l.Substring(0, l.IndexOf('=')))
            .ToDictionary(g => g.Key, g => g.Last().Substring(g.Key.Length + 1));

    static byte Xor(IEnumerable<byte> data) => data.Aggregate((byte)0, (x, b) => (byte)(x ^ b));

    static void Lf()
    {
        byte[] identity = { 0x09, 0x3e, 0x8a, 0x46, 0x10, 0x00, 0x15, 0x00 };
        while (true)
        {
            if (Next() != 0x01) continue;
            int length = Next();
            byte[] data = Enumerable.Range(0, length).Select(_ => (byte)Next()).ToArray();
            if (Next() != Xor(data.Prepend((byte)length))) continue;
            byte[] answer;
            if (data[0] == 0x83 && data[1] == 0x03)
            {
                answer = identity;
            }
            else if (data[0] == 0x80)
            {
                Dictionary<string, string> state = State();
                int temperature = (int)Math.Round((double.Parse(state["temperature"]) - 20) * 374.4 + 24925);
                int humidity = (int)Math.Round((double.Parse(state["humidity"]) - 30) * 523.98 + 18874);
                answer = new byte[] { 0x00, 0x07, 0x35, 0x00, (byte)humidity, (byte)(humidity >> 8), (byte)temperature, (byte)(temperature >> 8) };
            }
            else
            {
                answer = new byte[] { 0x00 };
            }
            byte[] frame = new byte[] { 0x01, (byte)answer.Length }.Concat(answer).Append(Xor(answer.Prepend((byte)answer.Length))).ToArray();
            if (data[0] == 0x80)
            {
                Send(frame.Take(5).ToArray());
                System.Threading.Thread.Sleep(50);
                frame = frame.Skip(5).ToArray();
            }
            Send(frame);
        }
    }

    static void Scemtec()
    {
        const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;
        int power = 1, antenna = 1;
        while (true)
        {
            if (Next() != STX) continue;
            List<byte> frame = new List<byte> { STX };
            int b;
            while ((b = Next()) != ETX) frame.Add((byte)b);
            frame.Add(ETX);
            if (Next() != Xor(frame))
            {
                Send(NAK);
                continue;
            }
            string command = Encoding.ASCII.GetString(frame.ToArray(), 1, frame.Count - 2);
            Dictionary<string, string> state = State();
            string answer = null;
            if (state.ContainsKey("busy"))
                answer = null;
            else if (command == "1019")
                answer = "1019" + state["serial"];
            else if (command == "101002")
                answer = "1010000" + power;
            else if (command.StartsWith("1011020") && command.Length == 10 && command[9] >= '1' && command[9] <= '4')
            {
                power = command[9] - '0';
                answer = "10110000";
            }
            else if (command.StartsWith("200D00") && command.Length == 8 && command[6] >= '1' && command[6] <= '4')
            {
                antenna = command[6] - '0';
                answer = "200D0000";
            }
            else if (command == "6C24s")
            {
                // the UIDs of the tags on the selected antenna, each sent least significant byte first
                string[] uids = File.ReadAllLines(stateFile).Where(l => l.StartsWith("tag=") && l.EndsWith("," + antenna))
                    .Select(l => l.Substring(4, 16)).ToArray();
                answer = "6C2400" + uids.Length.ToString("X4") + string.Concat(uids.Select(u =>
                    string.Concat(Enumerable.Range(0, 8).Select(i => u.Substring(14 - 2 * i, 2)))));
            }
            if (answer == null)
            {
                Send(NAK);
                continue;
            }
            byte[] reply = new byte[] { STX }.Concat(Encoding.ASCII.GetBytes(answer)).Append(ETX).ToArray();
            Send(new byte[] { ACK }.Concat(reply).Append(Xor(reply)).ToArray());
        }
    }

    static void Drv8811()
    {
        Dictionary<string, string> motor = new Dictionary<string, string> { { "controls", "00" }, { "vref", "0" }, { "running", "False" }, { "moved", "0" } };
        while (true)
        {
            byte[] command = Enumerable.Range(0, 5).Select(_ => (byte)Next()).ToArray();
            bool done = true, noise = State().ContainsKey("noise");
            switch (command[0])
            {
                case 0xF1:
                    continue;
                case 0x03:
                    motor["controls"] = command[1].ToString("X2");
                    if (command[2] == 0x40) motor["vref"] = ((command[3] << 8 | command[4]) / 1638.0).ToString("0.00");
                    break;
                case 0x05:
                    done = command[1] == 0x01 && command[2] == 0x40 && command[3] <= 0x0F;
                    if (done) motor["vref"] = ((command[3] << 8 | command[4]) / 1638.0).ToString("0.00");
                    break;
                case 0x0F:
                    motor["moved"] = (int.Parse(motor["moved"]) + 1).ToString();
                    break;
                case 0x15:
                    done = (command[1] << 8 | command[2]) > 0;
                    if (done) motor["moved"] = (int.Parse(motor["moved"]) + (command[3] << 8 | command[4])).ToString();
                    break;
                case 0x12:
                case 0x14:
                    done = (command[1] << 8 | command[2]) > 0;
                    if (done) motor["running"] = "True";
                    break;
                case 0x13:
                    motor["running"] = "False";
                    break;
                default:
                    done = false;
                    break;
            }
            File.WriteAllLines(stateFile, motor.Select(p => p.Key + "=" + p.Value));
            if (noise) Send(0xFF);
            Send(0x00, 0x00, (byte)(done ? 0x01 : 0x00));
        }
    }

    static void Main(string[] args)
    {
        port = new FileStream(args[1], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        stateFile = args[2];
        Console.WriteLine("ready");
        try
        {
            if (args[0] == "lf") Lf();
            else if (args[0] == "scemtec") Scemtec();
            else Drv8811();
        }
        catch (IOException)
        {
            // the program closed the port
        }
    }
}
