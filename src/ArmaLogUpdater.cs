/*
 * Exported entry points, called by the host through its extension interface, replace a native
 * library next to this assembly with a freshly downloaded copy and return a timestamped status
 * line. Each export first sets the shared static file name and path for its bitness, then calls
 * Main, which sets up TLS and certificate checking before calling Download. Download deletes any
 * old backup, moves the current file to a .bak, downloads the new file, and moves the backup back
 * if the download fails.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RGiesecke.DllExport;
namespace UpdateArmALog
{
    public class ArmaLogUpdater
    {
        /// <summary>
        /// If the directory can't be determined, this is empty and Path.Combine yields just the
        /// file name, relative to the working directory.
        /// </summary>
        private static string CurrentFolder => Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? "";
        /// <summary>
        /// The base URL is joined to the file name by plain concatenation, so any override set in
        /// the environment variable needs a trailing slash.
        /// </summary>
        private static string DownloadUrl => Environment.GetEnvironmentVariable("ARMALOG_DOWNLOAD_URL") ?? "https://downloads.example/";
        private static string OrigFileName = "armalog.dll";
        /// <summary>
        /// Set once from the default name; each export reassigns both fields before Main runs.
        /// </summary>
        private static string OrigFilePath = Path.Combine(CurrentFolder, OrigFileName);

        private static string Download()
        {
            var bakFilePath = OrigFilePath + ".bak";
            try
            {
                if (File.Exists(bakFilePath))
                {
                    // File.Delete throws on read-only files, so the attribute is cleared first.
                    File.SetAttributes(bakFilePath, File.GetAttributes(bakFilePath) & ~FileAttributes.ReadOnly);
                    if (File.Exists(bakFilePath))
                    {
                        File.Delete(bakFilePath);
                    }
                }
            } catch (Exception ex)
            {
                // Returning here leaves the current library untouched.
                return string.Format("{0:[dd.MM.yyyy][HH:mm:ss]} Can not delete {1}.bak: {2}", DateTime.Now,  OrigFileName, ex.Message);
            }
            
            try
            {
                if (File.Exists(OrigFilePath))
                {
                    File.SetAttributes(OrigFilePath, File.GetAttributes(OrigFilePath) & ~FileAttributes.ReadOnly);
                    // File.Move throws if the destination exists, which is why the old backup is
                    // removed first.
                    File.Move(OrigFilePath, bakFilePath);
                    if (File.Exists(OrigFilePath))
                    {
                        File.Delete(OrigFilePath);
                    }
                }
                try
                {
                    // The download runs only when the target is absent; otherwise the success
                    // message is returned without one.
                    if (!File.Exists(OrigFilePath))
                    {
                        using (var wc = new WebClient())
                        {
                            wc.DownloadFile(DownloadUrl + OrigFileName, OrigFilePath);
                        }
                    }
                    return string.Format("{0:[dd.MM.yyyy][HH:mm:ss]} Downloaded and installed new {1}", DateTime.Now, OrigFileName);
                }
                catch (Exception ex)
                {
                    try
                    {
                        // Restoring only when the target is missing keeps Move from throwing;
                        // restore errors are swallowed so the download error is reported.
                        if (!File.Exists(OrigFilePath) && File.Exists(bakFilePath))
                        {
                            File.Move(bakFilePath, OrigFilePath);
                        }
                    }
                    catch { }
                    return string.Format("{0:[dd.MM.yyyy][HH:mm:ss]} Can not update {1}: {2}", DateTime.Now, OrigFileName, ex.Message);
                }
            } catch (Exception ex)
            {
                // Reached when clearing the attribute or moving the current file fails.
                return string.Format("{0:[dd.MM.yyyy][HH:mm:ss]} Error deleting old {1}: {2}", DateTime.Now, OrigFileName, ex.Message);
            }
        }

        private static string Main(string function)
        {
            // ServicePointManager settings apply to every later connection in the process, not
            // only this download.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = delegate (
                object sender,
                X509Certificate certificate,
                X509Chain chain,
                SslPolicyErrors sslPolicyErrors)
            {
                return sslPolicyErrors == SslPolicyErrors.None;
            };

            return Download();
        }

        [DllExport("_RVExtension@12", CallingConvention = CallingConvention.Winapi)]
        private static void RvExtension32(StringBuilder output, int outputSize, [MarshalAs(UnmanagedType.LPStr)] string function)
        {
            OrigFileName = "armalog.dll";
            OrigFilePath = Path.Combine(CurrentFolder, OrigFileName);
            output.Append(Main(function));
        }

        [DllExport("RVExtension", CallingConvention = CallingConvention.Winapi)]
        private static void RvExtension64(StringBuilder output, int outputSize, [MarshalAs(UnmanagedType.LPStr)] string function)
        {
            // The 64-bit export targets the x64 build of the library.
            OrigFileName = "armalog_x64.dll";
            OrigFilePath = Path.Combine(CurrentFolder, OrigFileName);
            output.Append(Main(function));
        }
    }
}
