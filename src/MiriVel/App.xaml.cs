/*
 * Starts the WPF application: any FluentFTP.dll beside the executable is deleted, startup stops
 * unless a web address can be opened, and FluentFTP and Newtonsoft.Json are loaded from embedded
 * resources and served through AssemblyResolve. With a first argument of CheckNew, App_OnStartup
 * compares the size and modification time of the remote application executable, reached over FTP,
 * against the local copy. It shows MainWindow when they differ and exits otherwise. Any other
 * argument, or none, shows MainWindow directly.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows;
using FluentFTP;

namespace MiriVel
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // The resolve event fires only when normal probing fails, so removing the file
                // copy makes references bind to the embedded copy; failures such as a locked file
                // are ignored.
                string fluentpath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "FluentFTP.dll");
                if (File.Exists(fluentpath))
                {
                    File.Delete(fluentpath);
                }
            }
            catch (Exception)
            {
            }

            if (!CheckForInternetConnection())
            {
                MessageBox.Show("Sisteme Bağlanılamadı!" + Environment.NewLine + " İnternetinizi Kontrol Edin, İnternete Bağlı Olmayabilirsiniz!" + Environment.NewLine + " Veya İnternet Faturanız Ödenmemiş Olabilir!");
                // Exit code 2 marks the connection failure, and returning skips assembly loading
                // and base.OnStartup.
                Application.Current.Shutdown(2);
                return;
            }

            string resourceFluentFtp = "MiriVel.Resources.FluentFTP.dll";
            string resourceNJson = "MiriVel.Resources.Newtonsoft.Json.dll";
            EmbeddedAssembly.Load(resourceFluentFtp, "FluentFTP.dll");
            EmbeddedAssembly.Load(resourceNJson, "Newtonsoft.Json.dll");
            // Attached before base.OnStartup raises Startup, so FTP and JSON types used later can
            // resolve.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            base.OnStartup(e);
        }
        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            return EmbeddedAssembly.Get(args.Name);
        }
        
        private async void App_OnStartup(object sender, StartupEventArgs e)
        {
            if (e.Args.Length > 0)
            {
                if (e.Args[0] == "CheckNew")
                {
                    using (AsyncFtpClient FtpClient = new AsyncFtpClient(Config.Host, 0))
                    {
                        FtpClient.Credentials = Config.Credentials;
                        FtpClient.Config.RetryAttempts = 3;

                        await FtpClient.AutoConnect();

                        bool check = false;

                        var remoteFile = await FtpClient.GetObjectInfo("/" + Config.RemoteFolder + "/" + Config.AppExe);

                        // With RemoteFolder "app" and AppExe "x.exe", "/app/x.exe" becomes
                        // "/x.exe" appended to LocalPath; Replace removes every occurrence.
                        string localFile = Config.LocalPath + remoteFile.FullName.Replace("/" + Config.RemoteFolder, "");
                        if (!File.Exists(localFile))
                        {
                            check = true;
                        }

                        // Constructing FileInfo for a missing file does not throw; Length is read
                        // only when check is still false.
                        FileInfo fileInfo = new FileInfo(localFile);

                        if (!check && fileInfo.Length != remoteFile.Size)
                        {
                            check = true;
                        }

                        if (!check)
                        {
                            // The int cast truncates, so a 0.7 second difference counts as equal.
                            if ((int)(fileInfo.LastWriteTimeUtc - remoteFile.Modified).TotalSeconds != 0)
                            {
                                check = true;
                            }
                        }

                        if (check)
                        {
                            MainWindow window = new MainWindow();
                            window.Show();
                            return;
                        }

                        // Exit code 0 means the local copy matches.
                        Application.Current.Shutdown(0);
                    }
                }
                else
                {
                    MainWindow mainWindow = new MainWindow();
                    mainWindow.Show();
                }
            }
            else
            {
                MainWindow mainWindow = new MainWindow();
                mainWindow.Show();
            }
        }

        /// <summary>
        /// Returns true once the stream opens, without reading it; any exception yields false.
        /// </summary>
        private static bool CheckForInternetConnection()
        {
            try
            {
                using (var client = new WebClient())
                {
                    using (client.OpenRead("http://download.example/check.html"))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
