/*
 * Shared constants: the update batch file name and the default process timeout in milliseconds.
 */
namespace GarriRio
{
    static class Defines
    {
        internal static readonly string BATCH_FILE_NAME = "update.bat";
        internal static readonly int DEFAULT_PROCESS_TIMEOUT_MS = 30000;
    }
}
