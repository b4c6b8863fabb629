/*
 * Optional progress reporter. InitializeInstance stores a URL and an enabled flag in a private
 * singleton, and ReportProgress posts the result of one device update as form fields to that URL.
 * Without a non-blank URL, or with the flag off, ReportProgress returns at once. Failures are only
 * written to the console and never reach the caller.
 */
using GarriRio.MVVM;
using System;
using System.Collections.Specialized;
using System.Net;
using System.Text;

namespace GarriRio.Models
{
    public class ReportModel : ModelBase
    {
        private static ReportModel Instance { get; set; }

        internal string ReportUrl { get; private set; }

        internal bool ProgressReportingEnabled { get; private set; }

        private ReportModel()
        {

        }

        internal static void InitializeInstance(bool enabled, string url)
        {
            // A blank URL leaves any earlier instance in place, and if none exists, ReportProgress
            // does nothing.
            if (string.IsNullOrWhiteSpace(url)) { return; }

            // Each call with a URL replaces the instance; UpdateManagerModel calls this only
            // during its own first initialization.
            Instance = new ReportModel()
            {
                ReportUrl = url,
                ProgressReportingEnabled = enabled
            };
        }

        internal static void ReportProgress(
            string customer, 
            string fwOldVer,
            string fwOldBuild, string fwOldDate, 
            string fwNew, string fwFileName, 
            string portName, string driveLetter, string snr, bool success, 
            string errorType, string errorMsg)
        {
            if (Instance == null || !Instance.ProgressReportingEnabled) { return; }

            using (WebClient client = new WebClient())
            {
                try
                {
                    NameValueCollection info = new NameValueCollection();
                    // The customer argument is sent under the key CustomerHash, and fwOldBuild and
                    // fwOldDate are sent under FirmwareBuild and FirmwareDate.
                    info.Add("CustomerHash", customer);
                    info.Add("FirmwareVersionOld", fwOldVer);
                    info.Add("FirmwareBuild", fwOldBuild);
                    info.Add("FirmwareDate", fwOldDate);
                    info.Add("FirmwareVersionNew", fwNew);
                    info.Add("FirmwareFileName", fwFileName);
                    info.Add("COMPort", portName);
                    info.Add("DriveLetter", driveLetter);
                    info.Add("SerialNumber", snr);
                    info.Add("Status", success ? "True" : "False");
                    info.Add("ErrorType", errorType);
                    info.Add("ErrorMessage", errorMsg);

                    // UploadValues blocks until the server answers and sends the fields as an
                    // application/x-www-form-urlencoded POST.
                    byte[] res = client.UploadValues(Instance.ReportUrl, "POST", info);
                    string resString = Encoding.UTF8.GetString(res);
                    Console.WriteLine("Report sent. Response: " + resString);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }
    }
}
