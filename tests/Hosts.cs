using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Tests
{
    static class ThreadPoolSetup
    {
        // The tests block pool threads while they wait for answers, and the serial ports raise
        // DataReceived on pool threads: enough threads keep those events on time (the DRV8811
        // board takes only replies that are parsed within 100 ms).
        [ModuleInitializer]
        internal static void Init() => ThreadPool.SetMinThreads(64, 64);
    }

    // Starts the stand-ins from stubs/ that the tests talk to, on 127.0.0.1 and on ptys of their own.
    public static class Hosts
    {
        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "BTRUpdater.slnx")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return dir;
        }

        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static Process Start(string file, string arguments, string waitForLine)
        {
            Process process = Process.Start(new ProcessStartInfo(file, arguments) { RedirectStandardOutput = true, UseShellExecute = false });
            while (process.StandardOutput.ReadLine() is string line && !line.Contains(waitForLine)) { }
            return process;
        }

        public static Process StartStub(string name, string arguments, string waitForLine)
        {
            return Start("dotnet", $"\"{Path.Combine(Root, "stubs", name, "bin", "Debug", "net10.0", name + ".dll")}\" {arguments}", waitForLine);
        }
    }

    // A socat pty pair: the program opens Port, the stand-in (or the test) the other end.
    public sealed class PtyPair : IDisposable
    {
        public readonly string Port;
        public readonly string Other;
        readonly Process socat;

        public PtyPair()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            Port = Path.Combine(dir, "port");
            Other = Path.Combine(dir, "other");
            socat = Process.Start("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={Other}");
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(Other)); i++)
            {
                System.Threading.Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            socat.Kill();
            socat.WaitForExit();
        }
    }

    // The update server stand-in over a temporary folder; reports land in Reports.
    public sealed class UpdateServer : IDisposable
    {
        public readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        public readonly string Reports;
        public readonly string Url;
        readonly Process process;

        public UpdateServer()
        {
            int port = Hosts.FreePort();
            Reports = Path.Combine(Folder, "reports.txt");
            Url = $"http://127.0.0.1:{port}/";
            process = Hosts.StartStub("UpdateServer", $"{port} \"{Folder}\" \"{Reports}\"", "listening");
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
        }
    }
}
