/*
 * Holds a serial port with its port name and reader type. Unlike RfidReader, it attaches no
 * receive handler and starts no thread. CloseSerialPort only closes and disposes the port, and it
 * swallows any exception from doing so.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace ReaderManagement
{
    public class SelretecReader
    {
        private SerialPort serialPort;
        private SynchronizationContext guiSynchContext;

        public SelretecReader(SerialPort serialPort, string readerType, SynchronizationContext context)
        {
            this.serialPort = serialPort;
            this.PortName = serialPort.PortName;
            this.ReaderType = readerType;
            this.guiSynchContext = context;
        }

        public string PortName { get; private set; }

        public string ReaderType { get; private set; }

        public void CloseSerialPort()
        {
            try
            {
                serialPort.Close();
                serialPort.Dispose();
            }
            catch (Exception) { }
        }
    }
}
