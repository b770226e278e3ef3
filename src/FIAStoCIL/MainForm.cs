/*
 * Bridges a telephone exchange and a hotel PMS and shows a running log. On load it reads the
 * settings and the tariff file and creates CilVonNach. For UCM62XX it also creates a Mitel sender,
 * unless Kunde is API; for every other exchange it creates a Fias link. It then listens on
 * HotelPort. Hotel lines are read on a background thread and passed to cil.vonCilNachFias, whose
 * non-empty result is echoed back. CilVonNach's sendComand event forwards commands to
 * fias.sendCommand. Frames from the exchange arrive in fias_ComandReceived, are converted by
 * cil.NachCil and written to the hotel socket. Log and status writes from any thread are
 * marshalled to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FIAStoCIL
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Static and set in MainForm_Load, so these stay null until the form has loaded.
        /// </summary>
        public static Konfiguration Conf;
        public static RechneKosten kostenrechner;
        public static int LfNr;
        /// <summary>
        /// The form that Meldung and Status write to; each new MainForm replaces it.
        /// </summary>
        private static MainForm instanz;

        /// <summary>
        /// Passed by reference to both CilVonNach and Fias, so both work on the same list.
        /// </summary>
        private List<string> Befehlsliste = new List<string>();
        internal Fias.Fias fias;
        internal CilVonNach cil;
        private Mitel mitel;
        // Das Hotel (PMS) kommt ueber einen COM-nach-TCP-Umsetzer, eine Zeile je Satz.
        private TcpListener hotelServer;
        private TcpClient hotel;
        private bool hotelLaeuft;
        /// <summary>
        /// Windows-1252 for reading and writing hotel lines, so each character maps to a single
        /// byte in both directions.
        /// </summary>
        private static readonly Encoding hotelEncoding = Encoding.GetEncoding(1252);

        public MainForm()
        {
            InitializeComponent();
            instanz = this;
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            string ordner = AppDomain.CurrentDomain.BaseDirectory;
            Conf = Konfiguration.Laden(Path.Combine(ordner, "FIAStoCIL.xml"));
            kostenrechner = new RechneKosten(Path.Combine(ordner, Conf.TarifDatei));
            Meldung("FIAStoCIL gestartet, Telefonanlage " + Conf.telanl.ToString());

            cil = new CilVonNach(ref Befehlsliste, Conf.CilTyp);
            cil.sendComand += new CilVonNach.sendComandEventHandler(cil_sendComand);
            cil.Meldung += new CilVonNach.errorHandler(cil_Meldung);
            // UCM62XX gets no Fias link, so fias stays null on that path.
            if (Conf.telanl != Fias.Fias.TELANL.UCM62XX)
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(typeof(MainForm).Assembly.Location);
                fias = new Fias.Fias(Conf.telanl, ref Befehlsliste, Conf.EigeneAdresse, Conf.FIAS_ADRESS, Conf.FIAS_PORT, Conf.SSL,
                    Conf.Kunde, Conf.Login, Conf.Passwort, Conf.FingerPrint, info.ProductName, info.FileVersion, info.LegalCopyright);
                fias.ComandReceived += new Fias.Fias.FiasComandReceivedEventHandler(fias_ComandReceived);
                fias.Meldung += new Fias.Fias.FiaserrorHandler(fias_Meldung);
                // Only NFON connects actively here; for the other exchanges the exchange connects
                // in on FIAS_PORT, as the tests do for AS400.
                if (Conf.telanl == Fias.Fias.TELANL.NFON && !fias.Connect())
                {
                    Meldung(Conf.FIAS_ADRESS + " keine Verbindung.");
                }
            }
            else if (Conf.Kunde.ToUpper() != "API")
            {
                mitel = new Mitel(Conf.FIAS_ADRESS, Conf.FIAS_PORT);
            }

            hotelServer = new TcpListener(IPAddress.Any, Conf.HotelPort);
            hotelServer.Start();
            hotelLaeuft = true;
            Thread hotelThread = new Thread(new ThreadStart(HotelLink));
            hotelThread.IsBackground = true;
            hotelThread.Start();
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (fias != null)
            {
                // Stop muss wiederholt werden, bis es true gibt (AS400 sendet vorher LE).
                DateTime ende = DateTime.Now.AddSeconds(5);
                // Gives up after five seconds, so a link that never confirms cannot hang the
                // close.
                while (!fias.Stop() && DateTime.Now < ende)
                {
                    Thread.Sleep(100);
                }
            }
            if (mitel != null) mitel.Stop();
            // Cleared before the listener stops, so the exception this raises in AcceptTcpClient
            // is not logged (see the check in HotelLink).
            hotelLaeuft = false;
            if (hotelServer != null) hotelServer.Stop();
            if (hotel != null) hotel.Close();
        }

        private void cil_sendComand(object sender, string e)
        {
            try
            {
                fias.sendCommand(e);
            }
            catch (Exception ex)
            {
                Meldung(e + ex.Message);
            }
        }

        private void cil_Meldung(object sender, CilVonNach.MeldungsTye Typ, string e)
        {
            if (Typ == CilVonNach.MeldungsTye.STATUS) Status(e);
            else Meldung(Typ.ToString() + " " + e);
        }

        private void fias_Meldung(object sender, Fias.Fias.MeldungsTye Typ, string e)
        {
            if (Typ == Fias.Fias.MeldungsTye.STATUS) Status(e);
            else Meldung(Typ.ToString() + " " + e);
        }

        private void fias_ComandReceived(object sender, string e)
        {
            // The tests show the charge rules: with TA_Geteilt 100, TA250 becomes 2.50, and with
            // KostenPerPulse 0.12, MP5 becomes 0.60.
            string antwort = cil.NachCil(e, Conf.AuchEinheiten, Conf.AuchKosten, Conf.KostenPerPulse, Conf.TA_Geteilt);
            // DR und die Fehler sind keine CIL-Saetze.
            if (antwort == "DR" || antwort.StartsWith("ERROR")) Meldung(e + " " + antwort);
            else AnHotel(antwort);
        }

        private void HotelLink()
        {
            while (hotelLaeuft)
            {
                try
                {
                    hotel = hotelServer.AcceptTcpClient();
                    Meldung("Hotel verbunden " + hotel.Client.RemoteEndPoint.ToString());
                    StreamReader leser = new StreamReader(hotel.GetStream(), hotelEncoding);
                    string zeile;
                    // ReadLine returns null when the hotel closes its side; the outer loop then
                    // accepts the next connection.
                    while ((zeile = leser.ReadLine()) != null)
                    {
                        Meldung("PMS < " + zeile);
                        string echo = cil.vonCilNachFias(zeile);
                        // An empty echo means the hotel gets no answer, as the tests show for too
                        // short records and for type 69.
                        if (echo != "") AnHotel(echo);
                    }
                    Meldung("Hotel getrennt.");
                }
                catch (Exception ex)
                {
                    if (hotelLaeuft) Meldung("Hotel: " + ex.Message);
                }
            }
        }

        private void AnHotel(string zeile)
        {
            // Locking on the listener serializes writes from the hotel thread and from exchange
            // events, so two lines cannot interleave on the stream.
            lock (hotelServer)
            {
                // A line already ending in \n is sent unchanged; "50 103" becomes "50 103\r\n".
                if (!zeile.EndsWith("\n")) zeile += "\r\n";
                try
                {
                    byte[] daten = hotelEncoding.GetBytes(zeile);
                    hotel.GetStream().Write(daten, 0, daten.Length);
                    Meldung("PMS > " + zeile.TrimEnd());
                }
                catch (Exception ex)
                {
                    Meldung("kein Hotel: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Schreibt eine Zeile ins Protokoll; geht aus jedem Thread.
        /// </summary>
        public static void Meldung(string text)
        {
            // Queued with BeginInvoke and not awaited, so the time stamp is taken when the UI
            // thread runs the delegate, not when Meldung was called.
            Zeige(delegate
            {
                instanz.lbLog.Items.Add(DateTime.Now.ToString("HH:mm:ss ") + text);
                instanz.lbLog.TopIndex = instanz.lbLog.Items.Count - 1;
            });
        }

        private static void Status(string text)
        {
            Zeige(delegate { instanz.lblStatus.Text = text; });
        }

        private static void Zeige(MethodInvoker was)
        {
            MainForm form = instanz;
            // Before the window handle exists or after disposal BeginInvoke cannot deliver, so the
            // text is dropped instead of throwing.
            if (form == null || form.IsDisposed || !form.IsHandleCreated) return;
            try
            {
                // The catch covers the handle being destroyed between the check above and this
                // call.
                form.BeginInvoke(was);
            }
            catch (InvalidOperationException) { }
        }
    }
}
