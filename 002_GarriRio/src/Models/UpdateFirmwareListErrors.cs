/*
 * Outcomes of refreshing the firmware list, including download and parse failures.
 */
namespace GarriRio.Models
{
    public enum UpdateFirmwareListErrors
    {
        None,
        DownloadError,
        ParseError,
        IsIdle,
        NotSpecified,
    }
}
