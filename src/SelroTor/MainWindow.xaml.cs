/*
 * Loads or creates Config.json, shows the site and proxy, and builds a Download on a background
 * thread, either at once or when the button is clicked. The download reports through four
 * callbacks, each marshalled onto the UI thread with Dispatcher.Invoke, and IsClosing stops those
 * updates once shutdown begins. When the last message shown had ShouldWait set, Window_Closed
 * writes an empty ERRFTP.DTA, and the constructor deletes that file at each start. EndApp disposes
 * the client, stops the thread and shuts the application down.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.IO;

namespace SelroTor
{
    /// <summary>
    /// Logique d'interaction pour MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private const String CheminCfg = "Config.json";
        /// <summary>
        /// Empty marker file written on close after an error; a failed delete at startup is
        /// ignored.
        /// </summary>
        private const String FichierErreur = "ERRFTP.DTA";

        /// <summary>
        /// Set when shutdown begins; every callback checks it before touching controls.
        /// </summary>
        private bool IsClosing=false;
        /// <summary>
        /// Holds the ShouldWait flag of the last message shown, and Window_Closed reads it.
        /// </summary>
        private bool IsError = false;

        private JsonConfig Cfg;

        private Download Dl;

        /// <summary>
        /// Runs the Download constructor, which performs the whole transfer.
        /// </summary>
        private Thread Th;

        public MainWindow(bool AutoStart=false)
        {
            InitializeComponent();

            try
            {
                if(File.Exists(FichierErreur))
                {
                    File.Delete(FichierErreur);
                }
            }
            catch
            { }

            // Must come before AfficheConfig and StartDownload, because both read Cfg.
            ReadCreateConfig();


            AfficheConfig();

            if(AutoStart)
            {
                StartDownload();
            }
            else
            {
                BtnLancer.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Créer ou charge le fichier de config
        /// </summary>
        public void ReadCreateConfig()
        {
            if (File.Exists(CheminCfg))
            {
                Cfg = new JsonConfig(File.ReadAllText(CheminCfg));
            }
            else
            {
                Cfg = new JsonConfig();
                // A missing file is written with the default site and an empty proxy, so later
                // runs read the same values from disk.
                File.WriteAllText(CheminCfg, Cfg.ToString());
            }
        }

        /// <summary>
        /// Ferme l'app
        /// </summary>
        public void EndApp(bool wait=false)
        {
            // Does nothing when no thread was started. Otherwise it disposes the client, stops the
            // thread, optionally keeps the window up for 5 seconds, and then shuts down.
            if (Th != null)
            {
                IsClosing = true;

                try
                {
                    try
                    {
                        if (Dl != null)
                        {
                            Dl.Dispose();
                        }

                        // Only a thread in the Running state is aborted and polled every 5 ms
                        // until it ends.
                        if (Th.ThreadState == ThreadState.Running)
                        {
                            Th.Abort();

                            while (Th!=null && Th.IsAlive)
                            {
                                Thread.Sleep(5);
                            }
                        }
                    }
                    catch
                    {

                    }
                }
                finally
                {
                    if (wait)
                    {
                        Thread.Sleep(5000);
                    }
                    try
                    {
                        // Shutdown is marshalled to the UI thread because EndApp is reached from
                        // the download thread through AfficheErreur.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            Application.Current.Shutdown();
                        });
                    }
                    catch
                    { }
                }
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Set first so that callbacks still arriving from the download thread stop updating
            // controls while the window closes.
            IsClosing = true;
            try
            {
                if (Dl != null)
                {
                    Dl.Dispose();
                }

                if (Th != null)
                {
                    Th.Abort();

                    while (Th != null)
                    {
                        try
                        {
                            Th = null;
                        }
                        catch
                        { }

                        Thread.Sleep(5);
                    }
                        
                }
            }
            catch
            {

            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Only the last message decides this: an error leaves IsError true, while the
            // completion message, sent with ShouldWait false, clears it.
            if (IsError)
            {
                try
                {
                    File.WriteAllText(FichierErreur, "");
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Affiche la configuration actuel
        /// </summary>
        public void AfficheConfig()
        {
            // A blank site is replaced by the default in memory only; Config.json is not
            // rewritten.
            if (String.IsNullOrWhiteSpace(Cfg.UrlSite))
            {
                Cfg.UrlSite = JsonConfig.DefaultUrl;
            }
            LblSite.Content = Cfg.UrlSite;
            if (Cfg.IsProxy())
            {
                // Shows the server, then :port when positive, then @user when set: server p1, port
                // 8080 and user u1 display as p1:8080 @u1.
                LblProxy.Content = Cfg.Proxy.Server + (Cfg.Proxy.Port > 0 ? ":" + Cfg.Proxy.Port : "") + " " + (!String.IsNullOrWhiteSpace(Cfg.Proxy.User) ? "@" + Cfg.Proxy.User : "");
            }
            else
            {
                LblProxy.Content = "Aucun";
            }
        }

        /// <summary>
        /// Called from the download thread.
        /// </summary>
        public void AfficheErreur(string Message,bool ShouldWait,bool ShouldClose)
        {
            try
            {
                try
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        if (this != null && !IsClosing)
                        {
                            IsError = ShouldWait;
                            LblMessage.Text = Message;
                        }
                    });
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                // Runs even when the dispatcher call fails, so ShouldClose always takes effect,
                // and ShouldWait adds the 5 second delay.
                if(ShouldClose)
                {
                    EndApp(ShouldWait);
                }
            }
        }

        public void AfficheNbDownload(int NbFichier)
        {
            try
            {
                // Invoke blocks the download thread until the label is updated; any exception is
                // swallowed.
                this.Dispatcher.Invoke(() =>
                {
                    if (this != null && !IsClosing)
                    {
                        LblNbFiles.Content = NbFichier.ToString();
                    }
                });
            }
            catch
            { }
        }

        public void AfficheDownload(string Fichier,int? percent=null)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (this != null && !IsClosing)
                    {
                        LblName.Content = Fichier;
                        // A null percent updates only the file name and leaves the global bar
                        // unchanged.
                        if (percent != null)
                        {
                            ProgessGlobal.Value = percent.Value;
                        }
                    }
                });
            }
            catch
            { }
        }

        public void SetProgressDown(int percent)
        {
            try
            {
                this.Dispatcher.Invoke(() =>
                {
                    if (this != null && !IsClosing)
                    {
                        // Receives -1 from Download when a file reaches 100 percent.
                        ProgessFichier.Value = percent;
                    }
                });
            }
            catch
            { }
        }

        /// <summary>
        /// Forcer le téléchargement
        /// </summary>
        private void Lancer_Click(object sender, RoutedEventArgs e)
        {
            // Disabled so the button cannot start a second download.
            BtnLancer.IsEnabled = false;

            StartDownload();
        }

        /// <summary>
        /// Lance le thread principal
        /// </summary>
        public void StartDownload()
        {
            // A previous live thread is aborted before Th is replaced.
            if (Th != null && Th.IsAlive)
            {
                Th.Abort();
            }

            // Dl is assigned only after the constructor, and so the whole transfer, has finished;
            // during a run it still holds the previous instance or null.
            Th = new Thread(()=> Dl =new Download(Cfg, AfficheErreur, AfficheNbDownload, AfficheDownload,SetProgressDown));
            Th.Start();
        }

    }
}
