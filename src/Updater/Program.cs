/*
 * Replaces an installed application with a freshly downloaded version. Main can take a different
 * download address from its first argument, then DownloadAndInstall fetches a ZIP into a fresh
 * temp folder, extracts it, renames the MSI it contains and finds the setup executable. Only after
 * both files are found does it kill running WebSocketSigner processes, uninstall the old version
 * by product code and launch the setup elevated without waiting for it. Any exception ends the run
 * and is logged through Log, which every step uses to append timestamped lines to a temp log file
 * and echo them to the console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Updater
{
    internal class Program
    {
        /// <summary>
        /// Default source of the installer ZIP, replaced by args[0] when an argument is given.
        /// </summary>
        static string downloadUrl =
            "https://ebelge.gib.gov.tr/EFaturaWebSocketWin/GibeImzaAraciKurulum.zip";

        /// <summary>
        /// MSI product code that UninstallWithProductCode passes to msiexec /x.
        /// </summary>
        static string productCode =
            "{AAB9C5CC-17D2-4E87-8318-7A7ACECA4A2E}";


        static async Task Main(string[] args)
        {
            if (args.Length > 0)
                downloadUrl = args[0];

            // Every failure is caught here and only logged, so the process always ends normally
            // whether or not the update succeeded.
            try
            {
                Log("Updater başladı.");

                // Set before any HTTP call so the download negotiates TLS 1.2.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

                await DownloadAndInstall();

                Log("Updater işlemi tamamlandı.");
            }
            catch (Exception exception)
            {
                Log("HATA: " + exception);
            }
        }


        /// <summary>
        /// Kills every process named WebSocketSigner and waits for each to exit. A failure on one
        /// process is logged and the loop moves on to the next, so this method never throws.
        /// </summary>
        static void CloseApplication()
        {
            Log("Uygulama kapatılıyor...");

            Process[] processes =
                Process.GetProcessesByName("WebSocketSigner");

            foreach (Process process in processes)
            {
                try
                {
                    process.Kill();
                    process.WaitForExit();
                }
                catch (Exception exception)
                {
                    Log("Process kapatma hatası: " + exception.Message);
                }
            }

            Log("Uygulama kapatıldı.");
        }


        /// <summary>
        /// Runs msiexec /x on productCode with no UI (/qn) and no automatic reboot, requesting
        /// elevation through the runas verb, and blocks until it finishes.
        /// </summary>
        static void UninstallWithProductCode()
        {
            Log("Eski versiyon kaldırılıyor...");

            ProcessStartInfo psi = new ProcessStartInfo
            {
                FileName = "msiexec.exe",
                Arguments = "/x " + productCode + " /qn /norestart",
                UseShellExecute = true,
                Verb = "runas"
            };

            Process process = Process.Start(psi);

            if (process == null)
                throw new Exception("msiexec başlatılamadı.");

            process.WaitForExit();

            Log("Uninstall ExitCode: " + process.ExitCode);

            // 3010 is the standard msiexec code for success with a reboot required, so it is
            // accepted like 0. Any other code aborts the update before setup is launched.
            if (process.ExitCode != 0 &&
                process.ExitCode != 3010)
                throw new Exception(
                    "Uninstall başarısız. ExitCode: " +
                    process.ExitCode);

            Log("Eski versiyon kaldırıldı.");
        }


        static async Task DownloadAndInstall()
        {
            string tempDir = Path.Combine(
                Path.GetTempPath(),
                "GibEImzaUpdate");

            // Clearing the folder first keeps files from an earlier run out of the *.msi and *.exe
            // searches below.
            if (Directory.Exists(tempDir))
            {
                Log("Eski temp klasörü siliniyor: " + tempDir);

                Directory.Delete(tempDir, true);
            }

            Directory.CreateDirectory(tempDir);

            string zipPath =
                Path.Combine(
                    tempDir,
                    "kurulum.zip");

            Log("Güncel versiyon indiriliyor: " + downloadUrl);

            using (HttpClient client = new HttpClient())
            {
                client.Timeout = TimeSpan.FromMinutes(30);

                client.DefaultRequestHeaders.UserAgent.ParseAdd(
                    "Mozilla/5.0 (Windows NT 10.0; Win64; x64)");

                // ResponseHeadersRead lets the body be streamed straight into the file instead of
                // being buffered in memory first.
                using (HttpResponseMessage response =
                    await client.GetAsync(
                        downloadUrl,
                        HttpCompletionOption.ResponseHeadersRead))
                {
                    Log("HTTP Status: " +
                        ((int)response.StatusCode) +
                        " - " +
                        response.ReasonPhrase);

                    response.EnsureSuccessStatusCode();

                    using (Stream stream =
                        await response.Content
                            .ReadAsStreamAsync())
                    using (FileStream fs =
                        new FileStream(
                            zipPath,
                            FileMode.Create,
                            FileAccess.Write,
                            FileShare.None))
                    {
                        await stream.CopyToAsync(fs);
                    }
                }
            }

            FileInfo zip = new FileInfo(zipPath);

            Log("İndirilen ZIP boyutu: " + zip.Length);

            // Rejects anything under 100 * 1024 = 102400 bytes, for example a small error page
            // served in place of the ZIP.
            if (!zip.Exists ||
                zip.Length < 100 * 1024)
                throw new Exception(
                    "İndirilen dosya geçersiz veya çok küçük.");

            Log("Güncel versiyon indirildi.");

            Log("ZIP çıkarılıyor...");

            // Code page 857 is the Turkish OEM encoding, used here to decode entry names in the
            // archive.
            ZipFile.ExtractToDirectory(
                zipPath,
                tempDir,
                Encoding.GetEncoding(857));

            Log("ZIP çıkarıldı.");


            // Takes the first MSI found anywhere under the temp folder. If there are several,
            // which one is chosen depends on the order the file system returns them in.
            string msi =
                Directory.GetFiles(
                    tempDir,
                    "*.msi",
                    SearchOption.AllDirectories)
                .FirstOrDefault();

            if (msi == null)
                throw new Exception(
                    "MSI dosyası bulunamadı.");


            // The MSI is moved to a fixed name in its own folder. Because the comparison ignores
            // case, a name that differs only in letter case is left unchanged.
            string correctMsi =
                Path.Combine(
                    Path.GetDirectoryName(msi),
                    "Gib E-İmza Aracı Kurulum.msi");

            if (!msi.Equals(
                    correctMsi,
                    StringComparison.OrdinalIgnoreCase))
            {
                Log("MSI adı düzeltiliyor:");
                Log("Eski: " + msi);
                Log("Yeni: " + correctMsi);

                // An existing file at the target name is removed first, because File.Move throws
                // when the destination already exists.
                if (File.Exists(correctMsi))
                    File.Delete(correctMsi);

                File.Move(msi, correctMsi);
            }


            string setup =
                Directory.GetFiles(
                    tempDir,
                    "*.exe",
                    SearchOption.AllDirectories)
                .FirstOrDefault(f =>
                    Path.GetFileName(f)
                    .Equals(
                        "Kurulum (setup).exe",
                        StringComparison.OrdinalIgnoreCase));

            if (setup == null)
                throw new Exception(
                    "Kurulum (setup).exe bulunamadı.");

            Log("setup.exe bulundu: " + setup);

            // The old version is closed and uninstalled only after both installer files have been
            // found, so a bad download leaves the current installation untouched.
            CloseApplication();

            UninstallWithProductCode();


            ProcessStartInfo psi =
                new ProcessStartInfo
                {
                    FileName = setup,
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory =
                        Path.GetDirectoryName(setup)
                };

            // The setup is started elevated with its own folder as the working directory and is
            // not awaited, so this method returns as soon as it launches.
            Process.Start(psi);

            Log("setup.exe başlatıldı.");
        }


        static void Log(string message)
        {
            string path =
                Path.Combine(
                    Path.GetTempPath(),
                    "GibEImzaUpdater.log");

            string line =
                DateTime.Now
                .ToString("yyyy-MM-dd HH:mm:ss") +
                " - " +
                message +
                Environment.NewLine;

            // The log file is opened and appended to on every call, so lines from earlier runs
            // stay in the file.
            File.AppendAllText(path, line);

            Console.WriteLine(message);
        }
    }
}
