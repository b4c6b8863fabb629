using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using ReaderManagement;
using Xunit;

namespace Tests
{
    public class ManagerTests
    {
        static SerialPort Open(string path)
        {
            SerialPort port = new SerialPort(path, 115200) { Encoding = Encoding.ASCII };
            port.Open();
            return port;
        }

        [Fact]
        public void R2_AddGetRemoveReader_ClosesThePortAndRaisesTheRemoval()
        {
            using PtyPair pty = new PtyPair();
            using FileStream other = new FileStream(pty.Other, FileMode.Open, FileAccess.ReadWrite);
            Manager manager = new Manager(null, false, false, false);
            BlockingCollection<ReaderListChangedEventArgs> changes = new BlockingCollection<ReaderListChangedEventArgs>();
            manager.readerListChanged += (s, e) => changes.Add(e);
            SerialPort port = Open(pty.Port);

            manager.AddReader(port, "RFID HF Reader", true, true, false);

            Assert.True(changes.TryTake(out ReaderListChangedEventArgs added, 5000));
            Assert.Equal(ReaderListAction.ReaderAdded, added.action);
            RfidReader reader = manager.GetReader(pty.Port);
            Assert.NotNull(reader);
            Assert.Equal(1, manager.ReaderCount);
            byte[] buffer = new byte[3];
            other.ReadExactly(buffer);
            Assert.Equal("ATI", Encoding.ASCII.GetString(buffer));

            manager.RemoveReader(pty.Port);

            Assert.True(changes.TryTake(out ReaderListChangedEventArgs removed, 5000));
            Assert.Equal(ReaderListAction.ReaderRemoved, removed.action);
            Assert.False(port.IsOpen);
            Assert.False(reader.IsAlive);
            Assert.Null(manager.GetReader(pty.Port));
        }
    }
}
