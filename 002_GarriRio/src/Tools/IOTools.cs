/*
 * Static file and process helpers: copying a folder tree with xcopy, running a batch file through
 * cmd.exe with a timeout and captured output, MD5 hashing, and creating, deleting and unzipping
 * into folders. The bool-returning helpers catch exceptions and report failure through the return
 * value and out parameters. GetMD5Hash produces the lowercase hex form that FirmwareInfoModel
 * compares against the index hash.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Reflection;
using GarriRio.Models;
using System.IO.Compression;
using System.Threading.Tasks;

namespace GarriRio.Tools
{
    public static class IOTools
    {
        public static bool Xcopy(string from, string to)
        {
            if (string.IsNullOrEmpty(from) || string.IsNullOrEmpty(to))
            {
                return false;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = false;
            startInfo.UseShellExecute = false;
            startInfo.FileName = "xcopy";
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // /s and /e copy subfolders including empty ones, /h includes hidden and system files,
            // /y overwrites without asking, and /i treats a missing target as a folder.
            startInfo.Arguments = $"\"{from}\" \"{to}\" /s /e /h /y /i";

            try
            {
                using (Process exeProcess = Process.Start(startInfo))
                {
                    // Waits with no time limit; a nonzero exit code or a failure to start returns
                    // false.
                    exeProcess.WaitForExit();
                    if (exeProcess.ExitCode != 0)
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        public enum ExecuteCommandErrorCodes
        {
            None = 0,
            FileNotFound = 1,
        }

        /// <summary>
        /// waitForProcessExitTime is in milliseconds. errorCode only ever becomes FileNotFound, so
        /// timeouts, start failures and nonzero exit codes return false with None.
        /// </summary>
        public static bool ExecuteCommand(string batchFilePath, out ExecuteCommandErrorCodes errorCode, int waitForProcessExitTime, out string output, out string errorOutput, params string[] arguments)
        {
            output = "";
            errorOutput = "";
            errorCode = ExecuteCommandErrorCodes.None;

            if (!File.Exists(batchFilePath))
            {
                errorCode = ExecuteCommandErrorCodes.FileNotFound;
                return false;
            }

            string argumentString = "";
            if (arguments != null)
            {
                foreach (string argument in arguments)
                {
                    // Arguments are joined with single spaces and not quoted, so ("a", "b c")
                    // gives " a b c", and cmd sees three words.
                    argumentString += " " + argument;
                }
            }

            // cmd /c runs the quoted batch path and exits when the batch file ends.
            ProcessStartInfo processStartInfo = new ProcessStartInfo("cmd.exe", "/c \"" + batchFilePath + "\"" + argumentString);
            processStartInfo.CreateNoWindow = true;
            processStartInfo.UseShellExecute = false;
            processStartInfo.RedirectStandardError = true;
            processStartInfo.RedirectStandardOutput = true;

            try
            {
                using (Process process = Process.Start(processStartInfo))
                {
                    // Both pipes are read at the same time, so a process that fills one of them
                    // cannot block, and the wait below can run out.
                    Task<string> outputTask = process.StandardOutput.ReadToEndAsync();
                    Task<string> errorTask = process.StandardError.ReadToEndAsync();

                    process.WaitForExit(waitForProcessExitTime);

                    // On timeout the process is killed and false is returned, with output and
                    // errorOutput still empty.
                    if (!process.HasExited)
                    {
                        process.Kill();
                        return false;
                    }

                    // The process has exited here, so Result waits only until both pipes reach end
                    // of stream.
                    output = outputTask.Result;
                    errorOutput = errorTask.Result;

                    return process.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        public static string ApplicationPath
        {
            get
            {
                // CodeBase is a file URI; its path is unescaped, for example %20 back to a space,
                // before the folder name is taken.
                UriBuilder uri = new UriBuilder(Assembly.GetExecutingAssembly().CodeBase);
                return Path.GetDirectoryName(Uri.UnescapeDataString(uri.Path));
            }
        }

        public static bool GetMD5Hash(string path, out string md5Hash)
        {
            try
            {
                using (var md5 = MD5.Create())
                using (var stream = File.OpenRead(path))
                {
                    // ComputeHash gives 16 bytes; BitConverter renders them as dash-separated
                    // upper-case pairs, and removing dashes and lowering the case leaves 32
                    // lowercase hex characters.
                    md5Hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", "").ToLower();
                    return true;
                }
            }
            catch
            {
                md5Hash = null;
                return false;
            }

        }

        /// <summary>
        /// retries is the number of extra attempts: with retries 2, retryCount checks 0&lt;2 and
        /// 1&lt;2 and then stops at 2&lt;2, giving three tries.
        /// </summary>
        public static bool GetTemporaryDirectory(out string path, out string errorMsg, ushort retries = 0)
        {
            ushort retryCount = 0;
            errorMsg = "";
            do
            {
                try
                {
                    string tempFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
                    if (Directory.Exists(tempFolder))
                    {
                        // In a do-while, continue jumps to the loop condition, so a name collision
                        // also uses up an attempt.
                        continue;
                    }

                    Directory.CreateDirectory(tempFolder);
                    path = tempFolder;
                    return true;
                }
                catch (Exception e)
                {
                    // Only the last exception's message is kept; if every attempt hit an existing
                    // folder, errorMsg stays empty.
                    errorMsg = e.Message ?? "";
                }
            }
            while (retryCount++ < retries);

            path = null;
            return false;
        }

        public static bool DeleteFolder(string folderPath)
        {
            try
            {
                // A missing folder counts as deleted, and passing true removes all contents
                // recursively.
                if (Directory.Exists(folderPath))
                {
                    Directory.Delete(folderPath, true);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool UnzipFiles(string filePath, string extractPath, out string errorMsg)
        {
            try
            {
                errorMsg = "";
                // Extraction fails and returns the exception message when a file it would write
                // already exists in extractPath.
                ZipFile.ExtractToDirectory(filePath, extractPath);
                return true;
            }
            catch (Exception e)
            {
                errorMsg = e.Message ?? "";
                return false;
            }
        }
    }
}
