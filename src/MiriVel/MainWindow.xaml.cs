/*
 * Runs an updater from its main window. On construction it checks the registry for the WebView2
 * client key and installs the runtime if that key is missing. SetPerms then puts any needed folder
 * creation, permission grant and TLS registry changes into one batch file that runs elevated, and
 * it chains into RunUpdate. RunUpdate closes running copies of the app, and CheckIfSameFiles
 * compares the local install folder with an FTP folder by size and write time, downloads what
 * differs and leaves the main executable for last. Finally it retargets shortcuts that point at
 * the old executable, starts the app and shuts this process down. isFirstRun is state that
 * SetPerms sets and RunUpdate reads.
 */
using System;
using System.Net;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using FluentFTP;
using Microsoft.Win32;
using IWshRuntimeLibrary;
using Shell32;
using Application = System.Windows.Application;
using File = System.IO.File;
using Garlenia;

namespace MiriVel
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set by SetPerms when the install folder or the program-files folder does not exist yet.
        /// RunUpdate reads it after the file sync to decide whether to create a desktop shortcut.
        /// </summary>
        private bool isFirstRun = false;
        /// <summary>
        /// The whole update starts from here. The WebView2 step comes first, then SetPerms, which
        /// calls RunUpdate. A failure in the WebView2 step only shows a message box, so startup
        /// still goes on to SetPerms.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            appName.Text = Config.AppName;
            imgHK.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("/Resources/HkRenderedSmall.png", UriKind.Relative));


            try
            {
                try
                {
                    bool isWebViewMissing;
                    // The runtime counts as present if its EdgeUpdate client key exists under HKLM
                    // (through Wow6432Node on a 64-bit OS) or, failing that, under HKCU. The
                    // installer is fetched only when both keys are missing.
                    using (var key = Registry.LocalMachine.OpenSubKey("Software" + (Environment.Is64BitOperatingSystem ? @"\Wow6432Node" : "") + @"\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
                    {
                        isWebViewMissing = key == null;
                        if (isWebViewMissing)
                            using (var key2 = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}"))
                            {
                                isWebViewMissing = key2 == null;
                            }

                        if (isWebViewMissing)
                        {
                            using (var client = new WebClient())
                            {
                                // The installer is saved under a relative name, so it lands in the
                                // process's current working directory. It runs with /install and
                                // is waited on, so the runtime is ready before continuing, and
                                // then it is deleted.
                                client.DownloadFile("https://go.microsoft.com/fwlink/p/?LinkId=2124703", "WebView2RuntimeInstaller.exe");
                            }
                            var p = Process.Start("WebView2RuntimeInstaller.exe", "/install");
                            p.WaitForExit();
                            File.Delete("WebView2RuntimeInstaller.exe");
                        }
                    }

                }
                catch (Exception ex)
                {
                    MessageBox.Show("Failed To Get WebView2" + Environment.NewLine + ex.Message + Environment.NewLine + ex.StackTrace);
                }

                // SetPerms ends by calling RunUpdate, so the rest of the update pipeline begins
                // with this call.
                SetPerms();
            }
            catch (Exception ex)
            {

                Logger.AddLog(ex);
                throw;
            }

        }
        /// <summary>
        /// Writes a desktop .lnk with a fixed name that points at Config.AppExe inside
        /// Config.LocalPath, with the install folder as working directory. If that .lnk already
        /// exists, WSH loads it and Save overwrites it.
        /// </summary>
        public static void CreateShortcut()
        {
            //Create a instance of the WshShell COM object.
            WshShell wshShell = new WshShell();
            //Define the shortcut file.
            string shortcutAddress = (string)wshShell.SpecialFolders.Item("Desktop") + @"\Kivi.lnk";

            //Create the shortcut.
            IWshShortcut shortcut = (IWshShortcut)wshShell.CreateShortcut(shortcutAddress);

            //Set the location where the shortcut should point to.
            shortcut.WorkingDirectory = Config.LocalPath;
            shortcut.Description = "KiviERP";
            shortcut.TargetPath = Path.Combine(Config.LocalPath, Config.AppExe);

            //Save the shortcut.
            shortcut.Save();
        }


        /// <summary>
        /// Collects every system change the install needs into one batch script, so a single
        /// elevated cmd.exe applies them all, and nothing runs when nothing is needed. It finishes
        /// by calling RunUpdate, so it must run before the update. It contains no await, so it runs
        /// on the caller's thread until RunUpdate reaches its first await.
        /// </summary>
        public async void SetPerms()
        {
            try
            {
                bool isProFilesMissing = !Directory.Exists(Config.GetProFiles);
                var securityInfoUser = WindowsIdentity.GetCurrent();
                // A missing install folder also counts as a first run.
                if (!Directory.Exists(Config.LocalPath))
                    isFirstRun = true;
                string cmdCodes = "";
                // The header lines turn off echo and switch to code page 65001 (UTF-8), so
                // non-ASCII paths in later commands are read correctly. Whichever step first finds
                // the script empty writes them, and each later step repeats the same check, so
                // they appear once.
                if (isProFilesMissing)
                {
                    cmdCodes += "@echo off" + Environment.NewLine;
                    cmdCodes += "chcp 65001" + Environment.NewLine;
                    cmdCodes += " mkdir \"" + Config.GetProFiles + "\"" + Environment.NewLine;
                    isFirstRun = true;
                }
                var securityInfo = true;
                var getProFilesInfo = new DirectoryInfo(Config.GetProFiles);
                // When the folder does not exist yet, security and infoUserRule stay null and
                // checkAccess stays false. As a result, a grant command follows the mkdir line.
                var security = getProFilesInfo.Exists ? getProFilesInfo?.GetAccessControl() : null;
                if (security == null)
                    securityInfo = false;
                // Explicit and inherited rules are both read, with identities given as SIDs so
                // they can be compared with the current user's SID.
                var infoUserRule = security?.GetAccessRules(true, true, typeof(SecurityIdentifier));
                if (!securityInfo && infoUserRule == null)
                    securityInfo = false;
                bool checkAccess = false;
                if (infoUserRule != null)
                {
                    // Access counts as present only if a rule for the current user's own SID
                    // includes every FullControl bit. Rights that come through groups are not
                    // counted here.
                    if (infoUserRule.Cast<FileSystemAccessRule>().Where(rule => securityInfoUser.User != null && securityInfoUser.User.Equals(rule.IdentityReference)).Any(rule => (rule.FileSystemRights & FileSystemRights.FullControl) == FileSystemRights.FullControl))
                    {
                        checkAccess = true;
                        securityInfo = true;
                    }
                }
                if (!securityInfo || !checkAccess)
                {
                    if (string.IsNullOrWhiteSpace(cmdCodes))
                    {
                        cmdCodes += "@echo off" + Environment.NewLine;
                        cmdCodes += "chcp 65001" + Environment.NewLine;
                    }

                    // Grants the current user full control, inherited by files (OI) and subfolders
                    // (CI), and applied recursively to existing content (/T).
                    cmdCodes += "icacls \"" + Config.GetProFiles + "\" /grant \"" + securityInfoUser.Name + "\":(OI)(CI)F /T" + Environment.NewLine;
                }

                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.1\Client", false);
                // The TLS 1.1 and 1.2 client keys are changed only when the DisabledByDefault
                // value is absent. An existing value is left as it is, whatever it holds.
                if (key == null || !key.GetValueNames().Contains("DisabledByDefault"))
                {
                    if (string.IsNullOrWhiteSpace(cmdCodes))
                    {
                        cmdCodes += "@echo off" + Environment.NewLine;
                        cmdCodes += "chcp 65001" + Environment.NewLine;
                    }

                    cmdCodes += "Reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols\\TLS 1.1\\Client\" /v DisabledByDefault /t REG_DWORD /d 0" + Environment.NewLine;
                }

                RegistryKey key2 = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.2\Client", false);
                if (key2 == null || !key2.GetValueNames().Contains("DisabledByDefault"))
                {
                    if (string.IsNullOrWhiteSpace(cmdCodes))
                    {
                        cmdCodes += "@echo off" + Environment.NewLine;
                        cmdCodes += "chcp 65001" + Environment.NewLine;
                    }

                    cmdCodes += "Reg add \"HKLM\\SYSTEM\\CurrentControlSet\\Control\\SecurityProviders\\SCHANNEL\\Protocols\\TLS 1.2\\Client\" /v DisabledByDefault /t REG_DWORD /d 0" + Environment.NewLine;
                }

                if (!string.IsNullOrWhiteSpace(cmdCodes))
                {
                    cmdCodes += "exit";
                    // The script goes into a subfolder of the roaming application-data folder,
                    // which is created if missing. The file is overwritten on each run.
                    var batchPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarleNia", "perm.bat");
                    if (!Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarleNia")))
                    {
                        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "GarleNia"));
                    }
                    File.WriteAllText(batchPath, cmdCodes);
                    // The runas verb asks Windows to elevate cmd.exe, so the script, not this
                    // process, makes the machine-wide changes. WaitForExit makes sure the folder,
                    // permissions and registry values exist before RunUpdate starts.
                    ProcessStartInfo info = new ProcessStartInfo
                    {
                        WindowStyle = ProcessWindowStyle.Hidden,
                        CreateNoWindow = true,
                        FileName = "cmd.exe",
                        Verb = "runas",
                        Arguments = $"/C \"{batchPath}\""
                    };
                    var p = new Process()
                    {
                        StartInfo = info
                    };
                    p.Start();
                    p.WaitForExit();

                }


                RunUpdate();
            }
            catch (Exception ex)
            {
                Logger.AddLog(ex);
                throw;
            }
        }
        /// <summary>
        /// Closes running copies of the app, syncs files, creates a desktop shortcut on a first
        /// run, launches the app and shuts this process down. The awaited sync resumes on the UI
        /// thread, so the sync code can update controls directly.
        /// </summary>
        public async void RunUpdate()
        {

            AddLog("Program Başlatılıyor...");

            AddLog("Açık Uygulamalar Kontrol Ediliyor...");

            bool isWorking = false;

            // Matches by substring of the process name, so any process whose name contains the
            // base name of the current or old executable is killed. For "App.exe", both "App" and
            // "AppHelper" match. WaitForExit after each kill lets the executables unlock before
            // they are overwritten.
            foreach (var pr in Process.GetProcesses())
            {
                if (pr.ProcessName.Contains(Config.AppExe.Replace(".exe", "")) || pr.ProcessName.Contains(Config.OldAppExe.Replace(".exe", "")))
                {
                    AddLog($"{Config.AppExe} Kapatılıyor...");
                    isWorking = true;
                    pr.Kill();
                    pr.WaitForExit();
                }

            }

            if (!isWorking)
            {
                AddLog("Uygulama Açık Değil...");
            }

            //Check ftp library
            if (isWorking)
            {
                // Only when a copy of the app was running, the FluentFTP.dll next to this updater
                // is deleted if its file version differs from the exact string it is compared
                // with.
                var libPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "FluentFTP.dll");
                if (File.Exists(libPath))
                {
                    FileVersionInfo fileVersion = FileVersionInfo.GetVersionInfo(libPath);
                    if (fileVersion.FileVersion != "48.0.3.0")
                    {
                        File.Delete(libPath);
                    }
                }

            }

            // The bool result is ignored, and the app is launched whether or not files were
            // downloaded.
            await CheckIfSameFiles(Config.LocalPath, Config.RemoteFolder, Config.AppExe);
            if (isFirstRun)
            {
                CreateShortcut();
            }
            // The path is built by joining with "/", and the working directory is the install
            // folder.
            var mProStart = new ProcessStartInfo
            {
                FileName = Config.LocalPath + "/" + Config.AppExe,
                WorkingDirectory = Config.LocalPath

            };
            new Process()
            {
                StartInfo = mProStart,
            }.Start();
            Application.Current.Shutdown();
        }


        /// <summary>
        /// Syncs the local folder path with remotePath on the FTP host. It returns true with
        /// nothing downloaded when the main executable already matches or every file matches, and
        /// false after downloading. The main executable is downloaded last: if anything fails
        /// earlier, it still differs from the server, and since CheckMainFile gates on that file
        /// alone, the next run repeats the full check.
        /// </summary>
        public async Task<bool> CheckIfSameFiles(string path, string remotePath, string mainExe)
        {
            try
            {
                AddLog("Ana Klasör Kontrol Ediliyor");
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                progText.Text = "Dosyalar Taranıyor!";
                AddLog("Ana Klasör Bulundu");
                // When the main executable matches by size and time, the other files are not
                // checked at all.
                var mainappFile = await CheckMainFile(path, remotePath, mainExe);
                if (!mainappFile)
                {
                    return true;
                }
                var files = await ListFiles(remotePath);
                AddLog("Dosya Kontrolleri Yapılıyor...");
                using (var client = new AsyncFtpClient(Config.Host))
                {
                    client.Config.RetryAttempts = 3;
                    List<FtpListItem> filesToDownload = new List<FtpListItem>();

                    foreach (FtpListItem file in files)
                    {
                        // Maps a remote name to a local one by dropping the remote folder prefix.
                        // With path "C:\App", remotePath "app" and FullName "/app/lib/x.dll", the
                        // result is "C:\App/lib/x.dll".
                        var localPath = path + file.FullName.Replace("/" + remotePath, "");

                        if (!File.Exists(localPath))
                        {
                            filesToDownload.Add(file);
                            await Task.Delay(1);
                            continue;
                        }

                        var locFile = new FileInfo(localPath);
                        if (locFile.Length != file.Size)
                        {
                            filesToDownload.Add(file);
                            continue;
                        }

                        // Only whole seconds of difference count, because the cast truncates, so a
                        // 0.7 s gap counts as equal. This works because each download sets the
                        // local write time to the server's Modified value.
                        if ((int)(locFile.LastWriteTimeUtc - file.Modified).TotalSeconds != 0)
                        {
                            filesToDownload.Add(file);
                            continue;
                        }
                    }

                    if (filesToDownload.Count < 1)
                    {
                        AddLog("Tüm Dosyalar Güncel");
                        AddLog("Güncelleme Tamamlandı!");
                        return true;
                    }

                    AddLog($"{filesToDownload.Count} Adet Dosya İndirilecek");
                    // progBar counts files, while progBar2 shows the current file's percentage
                    // from the download progress callback.
                    progBar.Maximum = filesToDownload.Count;
                    progBar.Value = 0;
                    progText.Text = progBar.Value + "/" + progBar.Maximum;
                    client.Credentials = Config.Credentials;
                    await client.AutoConnect();
                    foreach (var item in filesToDownload)
                    {
                        // The main executable is skipped here and downloaded after the loop.
                        if (item.Name == mainExe)
                        {
                            continue;
                        }

                        // Rebuilds the local subfolders. "/app/lib/sub/x.dll" splits into app,
                        // lib, sub and x.dll; the first part (the remote root) and the last part
                        // (the file name) are skipped, so "path/lib/sub" is created. With two
                        // parts or fewer, the file goes straight into path.
                        var directories = item.FullName.Split(new[] { "/" },
                            StringSplitOptions.RemoveEmptyEntries);
                        var localPath = path;
                        if (directories.Length > 2)
                        {
                            for (int i = 0; i < directories.Length; i++)
                            {
                                if (i == 0)
                                {
                                    continue;
                                }
                                if (i == directories.Length - 1)
                                {
                                    continue;
                                }
                                localPath += "/" + directories[i];
                                if (!Directory.Exists(localPath))
                                {
                                    Directory.CreateDirectory(localPath);
                                }
                            }

                        }
                        
                        // Size in megabytes with two decimals, at 1,000,000 bytes per MB, so
                        // 2,345,678 bytes shows as 2.35.
                        double size = Math.Round(item.Size / 1000000f, 2);
                        // Files whose name contains the updater's own name are skipped when this
                        // updater runs from inside the target folder. Skipped files do not advance
                        // progBar.
                        if (!item.Name.Contains("MiriVel") || !Assembly.GetExecutingAssembly().Location.Contains(path))
                        {
                            Logs.Text += $"{item.Name} İndiriliyor >> {size}mb ";
                            // Any status other than Success shows a message and throws, which
                            // stops the whole sync. Files already downloaded stay in place, and
                            // the main executable is still old, so the next run checks everything
                            // again.
                            if (await client.DownloadFile(localPath + "/" + item.Name, item.FullName, FtpLocalExists.Overwrite, progress: new Progress<FtpProgress>(progress =>
                                {
                                    progBar2.Value = progress.Progress;
                                })) != FtpStatus.Success)
                            {
                                MessageBox.Show("Dosya İndirme Hatası, Lütfen Tekrar Deneyin!");
                                throw new Exception("Dosya İndirme Hatası, Lütfen Tekrar Deneyin!");
                            }

                            // Tries up to four times, 100 ms apart, to set the local write time to
                            // the server's time; the fourth failure shows the path and rethrows.
                            // Without this stamp, the time check above would download the file
                            // again on every run.
                            for (int i = 0; i < 4; i++)
                            {
                                try
                                {
                                    File.SetLastWriteTimeUtc(path + item.FullName.Replace("/" + remotePath, ""),
                                        item.Modified);
                                    break;
                                }
                                catch (Exception)
                                {
                                    if (i >= 3)
                                    {
                                        MessageBox.Show("Tarih değiştirme hatası" + Environment.NewLine + path +
                                                        item.FullName.Replace("/" + remotePath, ""));
                                        throw;
                                    }

                                    Thread.Sleep(100); //Bakalım Bekletince İşe Yarayacakmı
                                }
                            }

                            AddLog($" - İndirildi");
                            progBar.Value++;
                            progText.Text = progBar.Value + "/" + progBar.Maximum;
                        }

                    }

                    // The main executable is expected in the list because CheckMainFile found it
                    // out of date by the same size and time tests. First throws if no item has
                    // that name.
                    FtpListItem mainItem = filesToDownload.First(x => x.Name == mainExe);


                    // Same subfolder rebuild as in the loop above.
                    var mainDirectories = mainItem.FullName.Split(new[] { "/" },
                        StringSplitOptions.RemoveEmptyEntries);
                    var mainLocalPath = path;
                    if (mainDirectories.Length > 2)
                    {
                        for (int i = 0; i < mainDirectories.Length; i++)
                        {
                            if (i == 0)
                            {
                                continue;
                            }
                            if (i == mainDirectories.Length - 1)
                            {
                                continue;
                            }
                            mainLocalPath += "/" + mainDirectories[i];
                            if (!Directory.Exists(mainLocalPath))
                            {
                                Directory.CreateDirectory(mainLocalPath);
                            }

                        }

                    }
                    double mainSize = Math.Round(mainItem.Size / 1000000f, 2);
                    Logs.Text += $"{mainItem.Name} İndiriliyor >> {mainSize}mb ";
                    if (await client.DownloadFile(mainLocalPath + "/" + mainItem.Name, mainItem.FullName, FtpLocalExists.Overwrite, progress: new Progress<FtpProgress>(progress =>
                        {
                            progBar2.Value = progress.Progress;
                        })) != FtpStatus.Success)
                    {
                        MessageBox.Show("Dosya İndirme Hatası, Lütfen Tekrar Deneyin!");
                        throw new Exception("Dosya İndirme Hatası, Lütfen Tekrar Deneyin!");
                    }
                    // Unlike the loop, there is no retry here, so a failure goes straight to the
                    // outer catch.
                    File.SetLastWriteTimeUtc(path + mainItem.FullName.Replace("/" + remotePath, ""),
                        mainItem.Modified);
                    AddLog($" - İndirildi");
                    progBar.Value++;
                    progText.Text = progBar.Value + "/" + progBar.Maximum;

                    // Handles the move from the old executable name. Shortcuts in the Start Menu,
                    // Programs and Desktop trees that point at the old path are retargeted to the
                    // new one, and then the old file is deleted.
                    if (File.Exists(Path.Combine(Config.LocalPath, Config.OldAppExe)))
                    {
                        string newAppPath = Path.Combine(Config.LocalPath, Config.AppExe);
                        string oldAppPath = Path.Combine(Config.LocalPath, Config.OldAppExe);
                        try
                        {
                            foreach (var link in GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "*.lnk"))
                            {
                                if (GetShortcutTargetFile(link) != oldAppPath) continue;
                                var wshShell = new WshShell();
                                var shortcut = (IWshShortcut)wshShell.CreateShortcut(link);
                                shortcut.TargetPath = newAppPath;
                                shortcut.Save();
                                AddLog($"{link} Kısa yolu güncellendi!");

                            }

                            foreach (var link in GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "*.lnk"))
                            {
                                if (GetShortcutTargetFile(link) != oldAppPath) continue;
                                var wshShell = new WshShell();
                                var shortcut = (IWshShortcut)wshShell.CreateShortcut(link);
                                shortcut.TargetPath = newAppPath;
                                shortcut.Save();
                                AddLog($"{link} Kısa yolu güncellendi!");

                            }

                            bool desktopLinkUpdated = false;
                            foreach (var link in GetFiles(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "*.lnk"))
                            {
                                if (GetShortcutTargetFile(link) != oldAppPath) continue;
                                var wshShell = new WshShell();
                                var shortcut = (IWshShortcut)wshShell.CreateShortcut(link);
                                shortcut.TargetPath = newAppPath;
                                shortcut.Save();
                                desktopLinkUpdated = true;
                                AddLog($"{link} Kısa yolu güncellendi!");

                            }
                            // A fresh desktop shortcut is created if none was retargeted. Any
                            // exception while scanning or saving also falls back to creating one.
                            if (!desktopLinkUpdated)
                                CreateShortcut();
                        }
                        catch (Exception)
                        {
                            //create again
                            CreateShortcut();

                        }

                        // The delete runs after the shortcut work, whatever its outcome.
                        File.Delete(Path.Combine(Config.LocalPath, Config.OldAppExe));
                        AddLog("Eski dosya silindi!");
                    }


                    AddLog("Güncelleme Tamamlandı!");
                    return false;
                }
            }
            catch (Exception ex)
            {
                Logger.AddLog(ex);
                throw;
            }
        }

        /// <summary>
        /// Looks up Config.AppExe inside Config.RemoteFolder on the server. It returns true when
        /// the local copy is missing, differs in size, or differs in write time by a whole second
        /// or more. The finally block disposes the client even when connecting or the lookup
        /// throws.
        /// </summary>
        private async Task<bool> CheckMainFile(string path, string remotePath, string mainApp)
        {
            AddLog("Sisteme Bağlanılıyor...");
            AsyncFtpClient client = new AsyncFtpClient(Config.Host);
            try
            {
                client.Config.RetryAttempts = 3;
                client.Credentials = Config.Credentials;
                await client.AutoConnect();
                AddLog("Bağlantı Kuruldu");

                bool check = false;
                var remoteFile = await client.GetObjectInfo("/" + Config.RemoteFolder + "/" + Config.AppExe);
                var localPath = Config.LocalPath + remoteFile.FullName.Replace("/" + Config.RemoteFolder, "");
                if (!File.Exists(localPath))
                {
                    check = true;
                }
                    
                // When the file is missing, check is already true, so Length, which would throw
                // for a missing file, is never read.
                var locFile = new FileInfo(localPath);
                if (!check)
                {
                    if (locFile.Length != remoteFile.Size)
                    {
                        check = true;
                    }
                }
                if (!check)
                {
                    if ((int)(locFile.LastWriteTimeUtc - remoteFile.Modified).TotalSeconds != 0)
                    {
                        check = true;
                    }
                }

                AddLog(check ? "Program Güncel Değil Tam Kontrol Yapılacak!" : "Program Güncel");
                return check;
            }
            finally
            {
                client?.Dispose();
            }

        }

        /// <summary>
        /// Collects every file under remotePath, searching subfolders one level per round, over a
        /// single connection. The result is a flat list of file entries whose FullName carries the
        /// remote path.
        /// </summary>
        private async Task<List<FtpListItem>> ListFiles(string remotePath)
        {
            try
            {
                List<FtpListItem> files = new List<FtpListItem>();
                using (var client = new AsyncFtpClient(Config.Host))
                {
                    client.Config.RetryAttempts = 3;
                    client.Credentials = Config.Credentials;
                    await client.AutoConnect();
                    AddLog("Dosya Listesi Alınıyor...");

                    List<FtpListItem> dirs = new List<FtpListItem>();

                    // Only File and Directory entries are kept, and entries of any other type are
                    // ignored.
                    foreach (FtpListItem item in await client.GetListing($"/{remotePath}"))
                    {
                        switch (item.Type)
                        {
                            case FtpObjectType.File:
                                files.Add(item);
                                break;
                            case FtpObjectType.Directory:
                                dirs.Add(item);
                                break;
                        }
                    }

                    List<FtpListItem> dirToRem = new List<FtpListItem>();
                    List<FtpListItem> dirToAdd = new List<FtpListItem>();
                    // Each round lists all pending folders. dirToAdd and dirToRem grow across
                    // rounds, so after AddRange and RemoveAll only folders that were found but not
                    // yet listed remain. Example: the root holds A, and A holds B. Round one lists
                    // A, and dirs becomes A, B minus A, which is B. Round two lists B, and dirs
                    // becomes B, B minus A and B, which is empty, so the loop stops.
                    while (dirs.Count > 0)
                    {
                        foreach (var dir in dirs)
                        {
                            foreach (FtpListItem item in await client.GetListing(dir.FullName))
                            {
                                switch (item.Type)
                                {
                                    case FtpObjectType.File:
                                        files.Add(item);
                                        break;
                                    case FtpObjectType.Directory:
                                        dirToAdd.Add(item);
                                        break;
                                }
                            }
                            dirToRem.Add(dir);
                            
                        }
                        dirs.AddRange(dirToAdd);
                        dirs.RemoveAll(x=>dirToRem.Contains(x));


                    }

                    AddLog($"{files.Count} Dosya Bulundu");
                    await client.Disconnect();
                    return files;
                }
            }
            catch (Exception ex)
            {
                // The error is shown with its stack trace and rethrown to CheckIfSameFiles, which
                // logs it and rethrows again.
                MessageBox.Show(ex.Message + Environment.NewLine + ex.StackTrace);
                throw;
            }
        }

        //Utility functions

        private void AddLog(string str)
        {
            // Appends a line and scrolls to it. It touches a control, so it must be called on the
            // UI thread.
            Logs.Text += str + Environment.NewLine;
            Logs.ScrollToEnd();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left-button press drags the window.
            switch (e.ChangedButton)
            {
                case MouseButton.Left:
                    DragMove();
                    break;
            }
        }

        private void imgHK_MouseDown(object sender, MouseButtonEventArgs e)
        {
            switch (e.ChangedButton)
            {
                case MouseButton.Left:
                    // Only the fifth click in a rapid left-click sequence ends the application, at
                    // whatever point the update has reached.
                    if (e.ClickCount == 5)
                    {
                        Application.Current.Shutdown();
                    }
                    break;
            }
        }



        /// <summary>
        /// Walks a folder tree depth first with an explicit stack and yields matching files lazily.
        /// A folder that cannot be read or listed is skipped rather than ending the walk.
        /// </summary>
        static IEnumerable<string> GetFiles(string root, string searchPattern)
        {
            Stack<string> pending = new Stack<string>();
            pending.Push(root);
            while (pending.Count != 0)
            {
                var path = pending.Pop();
                string[] next = null;
                try
                {
                    next = Directory.GetFiles(path, searchPattern);
                }
                catch { }
                if (next != null && next.Length != 0)
                    foreach (var file in next) yield return file;
                try
                {
                    next = Directory.GetDirectories(path);
                    foreach (var subdir in next) pending.Push(subdir);
                }
                catch { }
            }
        }


        /// <summary>
        /// Resolves a .lnk through the Shell32 namespace of its folder. It returns an empty string
        /// when the shell cannot find the item, so such links never match the old app path.
        /// </summary>
        private static string GetShortcutTargetFile(string shortcutFilename)
        {
            string pathOnly = System.IO.Path.GetDirectoryName(shortcutFilename);
            string filenameOnly = System.IO.Path.GetFileName(shortcutFilename);

            Shell shell = new Shell();
            Shell32.Folder folder = shell.NameSpace(pathOnly);
            FolderItem folderItem = folder.ParseName(filenameOnly);
            if (folderItem != null)
            {
                Shell32.ShellLinkObject link = (Shell32.ShellLinkObject)folderItem.GetLink;
                return link.Path;
            }

            return string.Empty;
        }
    }
}
