/*
 * Reads SETUP.DTA, turns its second line into catalog file names, downloads each catalog into
 * ../MODEM/, and queues every listed file that is absent there or whose size differs from the
 * catalog. The queued files are then fetched one after another. The constructor runs this whole
 * sequence synchronously, so building the object performs the transfer and blocks the calling
 * thread. One WebClient is shared by every download. Progress, counts, errors and the final
 * completion message go out through four optional delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.IO;

namespace SelroTor
{
    /// <summary>
    /// Télécharger des fichiers grace a un setup.dta
    /// </summary>
    public class Download : IDisposable
    {
        /// <summary>
        /// Read relative to the working directory; its second line encodes which catalogs to fetch.
        /// </summary>
        private const String FichierSetup = "SETUP.DTA";
        /// <summary>
        /// Target folder one level above the working directory; the constructor creates it if it is
        /// absent.
        /// </summary>
        private const String Modem = "../MODEM/";

        /// <summary>
        /// ShouldWait and ShouldClose default to true, so a plain error report also closes; the
        /// completion message passes ShouldWait false.
        /// </summary>
        public delegate void DelegateSetErreur(String Message, bool ShouldWait = true, bool ShouldClose=true);
        public delegate void DelegateSetNbRestant(int Nombre);
        public delegate void DelegateSetProgressFile(int percent);
        /// <summary>
        /// A null percent means only the displayed file name changes, as happens while catalogs
        /// download.
        /// </summary>
        public delegate void DelegateSetProgressGlobal(String FileName, int? percent = null);

        /// <summary>
        /// Filled by DownloadCAT without case-insensitive duplicates, then consumed in order by
        /// GetMissingFiles.
        /// </summary>
        public List<String> LstFichier;

        /// <summary>
        /// Any callback may be null; the private wrappers invoke them with ?., so a missing handler
        /// is skipped.
        /// </summary>
        public DelegateSetErreur onSetErreur;
        public DelegateSetProgressFile onSetProgressFile;
        public DelegateSetNbRestant onSetNbRestant;
        public DelegateSetProgressGlobal onSetProgressGlobal;

        private JsonConfig Cfg = null;
        private WebClient Dl = null;

        private void SetErreur(string Message, bool ShouldWait = true, bool ShouldClose = true)
        {
            onSetErreur?.Invoke(Message, ShouldWait, ShouldClose);
        }
        private void SetProgressFile(int percent)
        {
            onSetProgressFile?.Invoke(percent);
        }
        private void SetProgressGlobal(string FileName, int? percent=null)
        {
            onSetProgressGlobal?.Invoke(FileName,percent);
        }
        private void SetNbRestant(int Nombre)
        {
            onSetNbRestant?.Invoke(Nombre);
        }

        /// <summary>
        /// Stores the callbacks and sets up TLS, the client and the proxy, ensures the target
        /// folder exists, then runs DownloadCAT before returning.
        /// </summary>
        public Download(JsonConfig cfg, DelegateSetErreur onErreur, DelegateSetNbRestant onNbRestantChange, DelegateSetProgressGlobal onProgressGlobal, DelegateSetProgressFile onProgressFile)
        {
            Cfg = cfg;
            this.onSetErreur = onErreur;
            this.onSetNbRestant = onNbRestantChange;
            this.onSetProgressFile = onProgressFile;
            this.onSetProgressGlobal = onProgressGlobal;

            try
            {
                // The |= keeps protocols that are already enabled and adds TLS 1.1 and 1.2 for the
                // whole process; a failure here is ignored.
                System.Net.ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            }
            catch
            {

            }

            Dl = new WebClient();
            Dl.DownloadProgressChanged += Dl_DownloadProgressChanged;

            // The proxy is used only when IsProxy reports a server or a port, and credentials are
            // attached only when a user name is given.
            if (Cfg.IsProxy())
            {
                Dl.Proxy = new WebProxy(Cfg.Proxy.Server, Cfg.Proxy.Port);
                if (!String.IsNullOrWhiteSpace(Cfg.Proxy.User))
                {
                    Dl.Proxy.Credentials = new NetworkCredential(Cfg.Proxy.User, Cfg.Proxy.Password);
                }
            }

            if (!Directory.Exists(Modem))
            {
                Directory.CreateDirectory(Modem);
            }

            // A missing setup file, or one holding only whitespace, is reported as an error, which
            // with the default flags closes the application.
            if (File.Exists(FichierSetup) && !String.IsNullOrWhiteSpace(File.ReadAllText(FichierSetup)))
            {
                DownloadCAT();
            }
            else
            {
                SetErreur("Aucun Fichier de licence trouvé");
            }
        }

        private void Dl_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // A finished file is reported as -1 instead of 100; other percentages pass through
            // unchanged.
            if (e.ProgressPercentage == 100)
            {
                SetProgressFile(-1);
            }
            else
            {
                SetProgressFile(e.ProgressPercentage);
            }
        }

        public void Dispose()
        {
            if (Dl != null)
            {
                Dl.Dispose();
            }
        }

        /// <summary>
        /// Télécharge les fichier XXCAT.TXT
        /// </summary>
        private void DownloadCAT()
        {
            // Reset on each call, so the list holds only entries from catalogs read in this run.
            LstFichier = new List<String>();

            // The setup file needs at least two lines, and the second needs at least 10
            // characters, or the indexing or Substring throws; the rest is read in groups of
            // three.
            String Str = File.ReadAllLines(FichierSetup)[1];
            Str = Str.Substring(10);

            // Trailing characters that do not fill a whole group are dropped: a 14-character
            // remainder becomes 12, giving four groups.
            if (Str.Length % 3 != 0)
            {
                Str = Str.Substring(0, Str.Length - (Str.Length % 3));
            }

            if (Str.Length<3)
            {
                SetErreur("Aucun licence valide");
            }
            else
            {
                for (int i = 0; i < Str.Length; i = i + 3)
                {
                    // Only the first two characters of each group name the catalog: a remainder
                    // AB1CD2 yields ABCAT.TXT and CDCAT.TXT.
                    var FichierCat = Str.Substring(i, 2) + "CAT.TXT";
                    try
                    {
                        SetProgressGlobal(FichierCat);
                        TryDownload(Cfg.BaseUrl() + FichierCat, Modem + FichierCat);

                        String[] lines = File.ReadAllLines(Modem + FichierCat);

                        foreach (string line in lines)
                        {
                            // Lines are name;size;date with the date as yyyyMMdd, and lines with
                            // fewer than three fields are skipped; a malformed size or date
                            // throws, ends this catalog and is reported as a connection error.
                            String[] Sp = line.Split(';');
                            if (Sp.Length >= 3)
                            {
                                DateTime mt = new DateTime(Convert.ToInt32(Sp[2].Substring(0, 4)), Convert.ToInt32(Sp[2].Substring(4, 2)), Convert.ToInt32(Sp[2].Substring(6, 2)));

                                FileInfo Nf = new FileInfo(Modem + Sp[0]);

                                // An entry X;2048;… is queued when the local X is missing or, say,
                                // 1024 bytes long, and skipped when it is 2048 bytes.
                                if (!LstFichier.Select(w => w.ToUpper()).Contains(Sp[0].ToUpper()) && (!Nf.Exists || Nf.Length != Convert.ToInt64(Sp[1])))
                                {
                                    LstFichier.Add(Sp[0]);
                                }
                            }
                        }
                    }
                    catch (Exception iE)
                    {
                        SetErreur("Impossible de se connecter au server: " + iE.Message);
                    }
                }

                try
                {
                    // File downloads start only after every catalog has been read, so the total
                    // count is known.
                    GetMissingFiles();
                }
                catch (Exception iE)
                {
                    SetErreur(iE.Message);
                }
            }
        }

        public void GetMissingFiles()
        {
            // Before each file, reports how many remain, counting this one, and the share already
            // done: with 4 files, index 1 reports 3 remaining and 25 percent.
            for (int i = 0; i < LstFichier.Count; i++)
            {
                SetNbRestant(LstFichier.Count - i);
                SetProgressGlobal(LstFichier[i], (int)((i / (double)LstFichier.Count) * 100 ));

                // After three failed attempts TryDownload throws, which stops the loop;
                // DownloadCAT catches it and reports the message.
                TryDownload(Cfg.BaseUrl() + LstFichier[i], Modem + LstFichier[i]);
            }

            SetNbRestant(0);
            SetProgressGlobal("",100);
            // Completion goes through the error callback with ShouldWait false, so the message is
            // shown and the application closes without the extra delay.
            SetErreur("Téléchargement terminer",false,true);
        }

        /// <summary>
        /// Makes up to three attempts, stopping at the first success; the finally counts every
        /// attempt. After three failures it throws with the URL and the last error text.
        /// </summary>
        public void TryDownload(string Url, string Path)
        {
            int errCount = 0;
            bool Dlok = false;
            string ErrLast = "";
            while (errCount < 3 && !Dlok)
            {
                try
                {
                    try
                    {
                        // Wait blocks this thread until the file is written, and it wraps any
                        // failure in an AggregateException whose message is kept.
                        var task = Dl.DownloadFileTaskAsync(new Uri(Url), Path);
                        task.Wait();
                        Dlok = true;
                    }
                    catch (Exception iE)
                    {
                        ErrLast = iE.Message;
                    }
                }
                finally
                {
                    errCount++;
                }
            }

            if(!Dlok)
            {
                throw new Exception("Impossible de télécharger: " + Url + (string.IsNullOrWhiteSpace(ErrLast) ? "" : " -> " + ErrLast));
            }
        }
    }
}
