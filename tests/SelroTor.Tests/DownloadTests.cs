/*
 * Checks that Download fetches listed files into a MODEM folder beside the working folder, refuses
 * to start without a licence, retries failed downloads, and can go through an HTTP proxy. Each
 * test gets a fresh temporary root with an app subfolder as the current directory. Start builds a
 * Download whose callbacks append to three lists, so tests can assert on the exact order of
 * reported messages, remaining counts and progress. FileServer is a local HttpListener that serves
 * in-memory bytes and logs every request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SelroTor;
using Xunit;

namespace SelroTor.Tests
{
    /// <summary>
    /// Download tests: each one works in its own folder (the program reads SETUP.DTA
    /// and writes ../MODEM/ relative to the current folder), so they stay in one class.
    /// </summary>
    public class DownloadTests : IDisposable
    {
        /// <summary>
        /// Captured during field initialisation, before the constructor changes the current
        /// directory, so Dispose can restore it.
        /// </summary>
        private readonly string OldFolder = Directory.GetCurrentDirectory();
        /// <summary>
        /// The GUID makes the root unique, so tests in separate instances never share files.
        /// </summary>
        private readonly string Root = Path.Combine(Path.GetTempPath(), "SelroTor" + Guid.NewGuid().ToString("N"));
        private readonly FileServer Server = new FileServer();

        /// <summary>
        /// Error callback arguments in call order: the message and two flags, compared as tuples.
        /// </summary>
        private readonly List<Tuple<string, bool, bool>> Erreurs = new List<Tuple<string, bool, bool>>();
        private readonly List<int> NbRestants = new List<int>();
        private readonly List<Tuple<string, int?>> Globals = new List<Tuple<string, int?>>();

        public DownloadTests()
        {
            Directory.CreateDirectory(Path.Combine(Root, "app"));
            Directory.SetCurrentDirectory(Path.Combine(Root, "app"));
        }

        public void Dispose()
        {
            // Stop comes first so the serving thread ends before the folder it indirectly feeds is
            // deleted; the recursive delete also removes the MODEM sibling of app.
            Server.Stop();
            Directory.SetCurrentDirectory(OldFolder);
            Directory.Delete(Root, true);
        }

        /// <summary>
        /// MODEM sits next to app under Root, which is where ../MODEM resolves from the app folder.
        /// </summary>
        private string Modem(string name)
        {
            return Path.Combine(Root, "MODEM", name);
        }

        /// <summary>Joins the config and the callbacks as MainWindow.StartDownload does.</summary>
        private Download Start(string configText = null)
        {
            // The default UrlSite has no trailing slash; requests still arrive as /MAJ/NAME
            // because the config adds the slash.
            var cfg = new JsonConfig(configText ?? "{\"UrlSite\":\"http://127.0.0.1:" + Server.Port + "/MAJ\"}");
            return new Download(cfg,
                (m, w, c) => Erreurs.Add(Tuple.Create(m, w, c)),
                n => NbRestants.Add(n),
                (f, p) => Globals.Add(Tuple.Create(f, p)),
                p => { });
        }

        [Fact]
        public void LicenceMissingEmptyOrTooShortIsRefused()
        {
            // The constructor alone runs the licence check; disposing right away ends the test run
            // without downloading anything.
            using (Start()) { }
            Assert.Equal(Tuple.Create("Aucun Fichier de licence trouvé", true, true), Erreurs.Last());
            Assert.True(Directory.Exists(Path.Combine(Root, "MODEM")));

            File.WriteAllText("SETUP.DTA", "");
            using (Start()) { }
            Assert.Equal(Tuple.Create("Aucun Fichier de licence trouvé", true, true), Erreurs.Last());

            // Two short lines are read but refused with a different message than a missing or
            // empty file.
            File.WriteAllText("SETUP.DTA", "CLIENT\r\n0123456789AB\r\n");
            using (Start()) { }
            Assert.Equal(Tuple.Create("Aucun licence valide", true, true), Erreurs.Last());

            Assert.Equal(3, Erreurs.Count);
            // No request reaches the server when the licence is refused.
            Assert.Empty(Server.Requests);
        }

        [Fact]
        public void MissingFilesAreDownloadedWithProgress()
        {
            Server.Files["A.BIN"] = Encoding.ASCII.GetBytes("premier");
            Server.Files["B.BIN"] = Encoding.ASCII.GetBytes("second fichier");
            using (var dl = Start())
            {
                dl.LstFichier = new List<string> { "A.BIN", "B.BIN" };
                dl.GetMissingFiles();
            }

            Assert.Equal(Server.Files["A.BIN"], File.ReadAllBytes(Modem("A.BIN")));
            Assert.Equal(Server.Files["B.BIN"], File.ReadAllBytes(Modem("B.BIN")));
            // The remaining count is reported before each file and once more at the end: 2, then
            // 1, then 0.
            Assert.Equal(new[] { 2, 1, 0 }, NbRestants);
            // Progress is the share already done when each file starts: 0 of 2 gives 0, 1 of 2
            // gives 50, and the final empty name reports 100.
            Assert.Equal(new[] { Tuple.Create("A.BIN", (int?)0), Tuple.Create("B.BIN", (int?)50), Tuple.Create("", (int?)100) }, Globals);
            Assert.Equal(Tuple.Create("Téléchargement terminer", false, true), Erreurs.Last());
        }

        [Fact]
        public void FileMissingOnServerFailsAfterThreeTries()
        {
            using (var dl = Start())
            {
                dl.LstFichier = new List<string> { "ABSENT.BIN" };
                // ThrowsAny accepts any exception type, since only the message is checked.
                var e = Assert.ThrowsAny<Exception>(() => dl.GetMissingFiles());
                Assert.StartsWith("Impossible de télécharger: http://127.0.0.1:" + Server.Port + "/MAJ/ABSENT.BIN", e.Message);
            }
            // Each 404 counts as one attempt, so three requests show the retry limit.
            Assert.Equal(3, Server.Requests.Count(r => r == "/MAJ/ABSENT.BIN"));
        }

        [Fact]
        public void DownloadGoesThroughTheProxy()
        {
            Server.Files["A.BIN"] = Encoding.ASCII.GetBytes("par le proxy");
            // The site host is never contacted directly; the proxy settings point at the local
            // server instead.
            using (var dl = Start("{\"UrlSite\":\"http://downloads.example/MAJ/\",\"Proxy\":{\"Server\":\"127.0.0.1\",\"Port\":" + Server.Port + ",\"User\":\"client\",\"Password\":\"secret\"}}"))
            {
                dl.LstFichier = new List<string> { "A.BIN" };
                dl.GetMissingFiles();
            }

            Assert.Equal(Server.Files["A.BIN"], File.ReadAllBytes(Modem("A.BIN")));
            // A proxied request carries the absolute URL in its request line, so RawUrl holds the
            // full address rather than a path.
            Assert.Contains("http://downloads.example/MAJ/A.BIN", Server.Requests);
        }

        /// <summary>Serves files from memory by name and records each request's RawUrl.</summary>
        private class FileServer
        {
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
            public readonly List<string> Requests = new List<string>();
            public readonly int Port;
            private readonly HttpListener Listener = new HttpListener();

            public FileServer()
            {
                // Binding to port 0 lets the OS choose a free port, which is released again for
                // HttpListener to take.
                var free = new TcpListener(IPAddress.Loopback, 0);
                free.Start();
                Port = ((IPEndPoint)free.LocalEndpoint).Port;
                free.Stop();

                // The wildcard host accepts proxied requests whose Host header names another site.
                Listener.Prefixes.Add("http://*:" + Port + "/");
                Listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                while (Listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once Stop closes the listener, which ends the thread.
                    try { ctx = Listener.GetContext(); }
                    catch { return; }

                    // The lock guards the list, because tests read it from another thread.
                    lock (Requests) { Requests.Add(ctx.Request.RawUrl); }
                    byte[] data;
                    // Lookup uses only the last path segment, so direct and proxied requests find
                    // the same file.
                    if (Files.TryGetValue(Path.GetFileName(ctx.Request.Url.AbsolutePath), out data))
                    {
                        ctx.Response.ContentLength64 = data.Length;
                        ctx.Response.OutputStream.Write(data, 0, data.Length);
                    }
                    else
                    {
                        ctx.Response.StatusCode = 404;
                    }
                    ctx.Response.Close();
                }
            }

            public void Stop()
            {
                Listener.Close();
            }
        }
    }
}
