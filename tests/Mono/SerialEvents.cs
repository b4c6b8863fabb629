using System.IO.Ports;
using System.Reflection;
using System.Threading;
using HarmonyLib;

namespace MonoTests
{
    // Stand-in, for the Mono tests only, for the part of SerialPort that Mono leaves out: Mono never
    // raises SerialPort.DataReceived. A postfix on SerialPort.Open starts a background thread for
    // each opened port that polls BytesToRead and raises the event through Mono's internal
    // OnDataReceived, so that RfidReader's handler gets the reader simulator's replies.
    static class SerialEvents
    {
        static readonly MethodInfo onDataReceived = AccessTools.Method(typeof(SerialPort), "OnDataReceived", new[] { typeof(SerialDataReceivedEventArgs) });
        static readonly ConstructorInfo eventArgs = AccessTools.Constructor(typeof(SerialDataReceivedEventArgs), new[] { typeof(SerialData) });

        // Once, from ProgramFixture.
        public static void Install()
        {
            new Harmony("tests.serialevents").Patch(AccessTools.Method(typeof(SerialPort), "Open"), postfix: new HarmonyMethod(typeof(SerialEvents), nameof(Open)));
        }

        static void Open(SerialPort __instance)
        {
            new Thread(() => Poll(__instance)) { IsBackground = true }.Start();
        }

        static void Poll(SerialPort port)
        {
            try
            {
                while (port.IsOpen)
                {
                    if (port.BytesToRead > 0) onDataReceived.Invoke(port, new[] { eventArgs.Invoke(new object[] { SerialData.Chars }) });
                    Thread.Sleep(10);
                }
            }
            catch
            {
                // the port was closed while it was polled
            }
        }
    }
}
