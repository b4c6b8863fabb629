/*
 * Thin async wrappers over WebClient that turn each exception into a return value and a console
 * message instead of throwing. A new client is created for each call and disposed once the awaited
 * transfer has finished.
 */
using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace GarriRio.Tools
{
    public static class Downloader
    {
        public static async Task<string> DownloadStringAsync(string url)
        {
            using (WebClient client = new WebClient())
            {
                try
                {
                    return await client.DownloadStringTaskAsync(url);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    // Null signals any failure, whether from the network or the URL.
                    return null;
                }
            }
        }

        public static async Task<Tuple<bool, string>> DownloadFileAsync(string url, string localFilePath)
        {
            string errorMsg = "";
            using (WebClient client = new WebClient())
            {
                try
                {
                    // new Uri throws for a null or relative URL, and the catch turns that into
                    // (false, message).
                    await client.DownloadFileTaskAsync(new Uri(url), localFilePath);
                    // Success also requires the file to exist after the transfer.
                    return new Tuple<bool, string>(File.Exists(localFilePath), errorMsg);
                }
                catch (Exception e)
                {
                    errorMsg = e.Message ?? "";
                    Console.WriteLine(e.Message);
                    return new Tuple<bool, string>(false, errorMsg);
                }
            }
        }
    }
}
