// Stand-in for the vendor's update server (not the real one): plain HTTP on 127.0.0.1.
// GET serves the files of a folder (the firmware index JSON and the firmware zips);
// POST takes the progress report form that GarriRio's ReportModel sends and appends it,
// one line of form fields per report, to a file, answering "OK".
// Usage: UpdateServer <port> <folder> <reports file>
using System;
using System.IO;
using System.Net;
using System.Text;

class Program
{
    static void Main(string[] args)
    {
        string folder = Path.GetFullPath(args[1]);
        string reportsFile = args[2];
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
        listener.Start();
        Console.WriteLine("listening");
        while (true)
        {
            HttpListenerContext context = listener.GetContext();
            byte[] body;
            if (context.Request.HttpMethod == "POST")
            {
                string form = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (listener)
                {
                    File.AppendAllText(reportsFile, form + "\n");
                }
                body = Encoding.UTF8.GetBytes("OK");
            }
            else
            {
                string path = Path.GetFullPath(Path.Combine(folder, Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'))));
                if (!path.StartsWith(folder) || !File.Exists(path))
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }
                body = File.ReadAllBytes(path);
            }
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }
    }
}
