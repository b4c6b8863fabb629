// The ReaderManagement library's example: adds the reader on the given serial port through the
// Manager, prints its information, runs an inventory and prints the tags, reads a tag's memory,
// writes it and reads it back, sets an LED, resets the reader and removes it.
// Usage: ReaderExample <port>
using System;
using System.IO.Ports;
using System.Threading;
using ReaderManagement;

class Program
{
    // Subscribes to the answer and sends the request; returns when the answer has come.
    static void Step(string what, Action<Action> subscribeAndSend)
    {
        ManualResetEventSlim answered = new ManualResetEventSlim();
        subscribeAndSend(answered.Set);
        if (!answered.Wait(10000))
        {
            throw new TimeoutException("no answer: " + what);
        }
    }

    static void Main(string[] args)
    {
        Manager manager = new Manager(null, false, false, false);
        SerialPort port = new SerialPort(args[0], 115200);
        port.Open();
        manager.AddReader(port, "RFID HF Reader", true, true, false);
        RfidReader reader = manager.GetReader(args[0]);

        Step("reader information", done => { reader.getReaderInformationsSuccessful += (s, e) => done(); reader.UpdateReaderInformations(); });
        Step("antennas", done => { reader.updateAntennaCountSuccessful += (s, e) => done(); reader.UpdateAntennaeCount(); });
        RfidReaderInfos infos = reader.Infos;
        Console.WriteLine($"Reader {infos.Type} on {infos.PortName}: S/N {infos.SerialNumber}, firmware {infos.FirmwareVersion} build {infos.FirmwareBuild} ({infos.FirmwareDate}), {infos.AntennaeCount} antennas");

        Step("inventory", done => { reader.inventoryScanComplete += (s, e) => done(); reader.InventoryScan(true); });
        foreach (RfidTag tag in reader.GetTagList())
        {
            Console.WriteLine("Tag " + tag.Uid);
        }
        string uid = reader.GetTagList()[0].Uid;

        string memory = null;
        Step("tag memory", done => { reader.readSelectedTagMemorySuccessful += (s, e) => { memory = e.MemoryString; done(); }; reader.ReadTagMemory(uid, 0, 16); });
        Console.WriteLine($"Memory of {uid}: {memory}");

        Step("write", done => { reader.writeSelectedTagMemorySuccessful += (s, e) => done(); reader.WriteTagMemory(uid, 0, "WRITTEN BY DEMO!"); });
        Step("tag memory", done => { reader.readSelectedTagMemorySuccessful += (s, e) => { memory = e.MemoryString; done(); }; reader.ReadTagMemory(uid, 0, 16); });
        Console.WriteLine($"Memory of {uid} after writing: {memory}");

        Step("LED", done => { reader.setLEDStateSuccessful += (s, e) => { Console.WriteLine($"LED {e.Antenna} set to {e.State}"); done(); }; reader.SetLEDStateSingle(1, 2); });
        Step("reset", done => { reader.readerResetSuccessful += (s, e) => { Console.WriteLine("Reader reset"); done(); }; reader.ResetReader(1000); });
        Step("removal", done => { manager.readerListChanged += (s, e) => { Console.WriteLine($"Reader on {e.portName}: {e.action}"); done(); }; manager.RemoveReader(args[0]); });
    }
}
