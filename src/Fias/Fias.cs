/*
 * Runs one link to a telephone system that exchanges text records framed by STX and ETX bytes. For
 * NFON it is an SSL/TCP client built on Chilkat.Socket; for AS400 it is a plain TCP server built
 * on TcpListener. The constructor sets up the transport and starts one worker thread. For NFON the
 * caller must then call Connect and the worker only polls the socket, while for AS400 the worker
 * waits for and accepts connections itself. Outgoing records wait in two lists: link records in
 * LinkSendeliste go before commands queued by sendCommand in Sendeliste. Received records pass
 * through Verarbeiten, which answers link records itself and forwards the rest through
 * ComandReceived.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using Chilkat;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Fias
{
public class Fias {

#region constantes FIAS
        /// <summary>
        /// Frame bytes that open and close every record on the wire, in both directions and for
        /// both transports.
        /// </summary>
        const byte STX = 0x02;
        const byte ETX = 0x03;
        /// <summary>
        /// Size of the AS400 receive buffer; a record body of this many bytes without an ETX is
        /// dropped.
        /// </summary>
        const int BUFFER_LEN = 512;
        protected int TcpPort;
        protected string TcpAdress;

        /// <summary>
        /// Local address parsed in the constructor; the AS400 listener binds to it.
        /// </summary>
        protected IPAddress myTcpAdress;
#endregion

#region Threads
        /// <summary>
        /// The single worker that runs myStartingMethod and does all socket reads and writes; Stop
        /// ends it with Abort.
        /// </summary>
        Thread myThread;  //Thread fuer das Senden/Empfangen
#endregion

#region private

        private string AppliName;
        private string AppliVersion;
        private string AppliCopyr;

        private AppliInfo AppliInf;
        /// <summary>
        /// AS400 stop is two-phase: the first Stop call sets this after queuing LE, and a later
        /// call finishes the stop.
        /// </summary>
        bool stoping; //zum stoppen des Links
        /// <summary>
        /// Becomes true when an LA record arrives, and false on LE, on a lost NFON connection or on
        /// a first AS400 send failure.
        /// </summary>
        public bool LinkLebt;
        private string Kunde;
        private string Login;
        private string Passwort;
        /// <summary>
        /// Compared as a string with the server certificate's SHA-1 thumbprint in Connect.
        /// </summary>
        private string fp;   // fingerprint vom server
        /// <summary>
        /// Counts NFON loop passes since the last send; reaching the limit queues a Link Alive
        /// record.
        /// </summary>
        private int LinkLebtZeit;
        private TELANL telanl;

        private Chilkat.Socket socket;
        private TcpListener server;
        private bool ssl;
        private string sslServerHost;
        private int sslServerPort;

        /// <summary>
        /// Result of the last NFON socket.Connect call, which Connect also returns.
        /// </summary>
        private bool ssl_ok;
        /// <summary>
        /// Makes the NFON "connection lost" messages appear once per outage instead of on every 10
        /// ms pass.
        /// </summary>
        private bool gemeldet;
        /// <summary>
        /// Keeps the worker loops running; Stop clears it.
        /// </summary>
        private bool laeuft;
        private Cert cert;

        /// <summary>
        /// Commands from sendCommand, sent one at a time from index 0 and removed only after a
        /// successful send.
        /// </summary>
        private List<string> Sendeliste;
        /// <summary>
        /// Link-control records (LS, LA, LC and so on); whenever this list is not empty, its head
        /// is sent before anything in Sendeliste.
        /// </summary>
        private List<string> LinkSendeliste;
        /// <summary>
        /// The caller's list, shared by reference: an LD record clears it, LR records add entries,
        /// and PrPara reads it to build the LC record.
        /// </summary>
        private List<string> Befehlsliste;
        public bool IsConnectet;
        /// <summary>
        /// AS400 idle counter, reset by each received ETX and each successful send.
        /// </summary>
        private int timer;
        /// <summary>
        /// Counts the one-second waits for an incoming AS400 connection; it only feeds the status
        /// text.
        /// </summary>
        private int wartetimer;
        /// <summary>
        /// Keeps the AS400 worker serving the current connection; a second send failure clears it
        /// and returns to waiting for a new one.
        /// </summary>
        private bool anforderung;
#endregion
        /// <summary>
        /// Port serves both as the NFON server port and as the AS400 listening port. Each early
        /// return exits before the worker thread starts, so the object stays inert: an unlock
        /// failure, an unsupported TELANL such as UCM62XX, or a null command list.
        /// </summary>
        public Fias(TELANL anl, ref List<string> inBefehlsliste, string eigeneAdresse, string Adresse, int Port, bool inSSL, string inKunde, string inLogin, string inPasswort, string infp, string inAppliName, string inAppliVersion, string inAppliCopyr)
        {
            
            Kunde = inKunde;
            Login = inLogin;
            Passwort = inPasswort;
            fp = infp;  
            AppliName = inAppliName;
            AppliVersion = inAppliVersion;
            AppliCopyr = inAppliCopyr;
            telanl = anl;
            myTcpAdress = IPAddress.Parse(eigeneAdresse);
            if (telanl == TELANL.NFON)
            {
                socket = new Chilkat.Socket();
                bool success = socket.UnlockComponent("YOUR_CHILKAT_UNLOCK_CODE");
                if (!success)
                {
                    MessageBox.Show("Failed to unlock SSL component");
                    return;
                }
            }
            else if (telanl == TELANL.AS400)
            {
                // The AS400 listener starts here, before the command-list check, so it is already
                // listening even if the constructor returns early below.
                server = new TcpListener(myTcpAdress, Port);
                server.Start();
                laeuft = true;
            }
            else {
                MessageBox.Show("diese telefonanlage wird nicht unterstützt.!");
                return;
            }
            if (inBefehlsliste == null)
            {
                MessageBox.Show("Befehlsliste ist nicht initialisiert.");
                return;
            }
            Befehlsliste = inBefehlsliste;
            ssl_ok = false;
            ssl = inSSL;
            sslServerHost = Adresse;
            sslServerPort = Port;
            Sendeliste = new List<string>();
            LinkSendeliste = new List<string>();
            // The worker starts last, once the queues exist, because its first pass reads them.
            myThread = new Thread(new ThreadStart(myStartingMethod));
            myThread.Start();
        }
        /// <summary>
        /// Returns true once the link is fully stopped. NFON stops in one call. AS400 needs
        /// repeated calls: the first queues LE (only when connected) and returns false. Later calls
        /// return false until Sendeliste is empty, so LE has gone out, and only then stop the
        /// listener and the worker. Any exception returns true.
        /// </summary>
        public bool Stop() {

            try
            {
                if (telanl == TELANL.NFON)
                {
                    if (socket != null)
                    {
                        // Close waits at most 20000 ms; the Chilkat session log is then passed on
                        // through Meldung.
                        socket.Close(20000);
                        Meldung(this, MeldungsTye.MELDUNG, socket.SessionLog);
                    }

                    IsConnectet = false;
                    if (Meldung != null) Meldung(this, MeldungsTye.MELDUNG, sslServerHost.ToString() + " TCP Client beendet");
                    laeuft = false;
                    myThread.Abort();
                    cert = null;
                    return true;
                }
                else if (telanl==TELANL.AS400) {
                    if (stoping == false)
                    {
                        DateTime t = DateTime.Now;
                        if (IsConnectet)
                        {
                            // Queued through sendCommand into Sendeliste, so the next Stop call
                            // waits for this LE to be sent.
                            sendCommand("LE|DA" + t.ToString("yyMMdd") + "|TI" + t.ToString("HHmmss") + "|");
                        }
                        Meldung(this, MeldungsTye.MELDUNG, "TCP Server gestopt.");
                        stoping = true;
                    }
                    else if (Sendeliste.Count == 0){
                        laeuft = false;
                        LinkLebt = false;
                        stoping = false;
                        server.Stop();
                        myThread.Abort();
                        return true;
                    }
                    return false;
                }
                else return true;
            }
            catch { 
                return true;
            }
        }
        /// <summary>
        /// Closes the NFON socket and refreshes IsConnectet from it; the worker thread keeps
        /// running and reports the lost connection. Any exception is swallowed.
        /// </summary>
        public void Disconnect() {

            try
            {
                if (socket != null)
                {
                    socket.Close(20000);
                }
                IsConnectet = socket.IsConnected;
                if (Meldung != null) Meldung(this, MeldungsTye.MELDUNG, sslServerHost.ToString() + " Verbindung disconnectet.");
            }
            catch
            {
            }

        }
        /// <summary>
        /// Returns the Chilkat component version; socket exists only for NFON.
        /// </summary>
        public string SSL_Version() {
            return socket.Version;
        }
        /// <summary>
        /// Certificate stored by the last NFON Connect, or null before it, after a failed connect,
        /// or after Stop.
        /// </summary>
        public Chilkat.Cert getCert() {
            return cert;
        }
        /// <summary>
        /// For NFON it connects only if the socket is not already connected, with a 2000 ms
        /// timeout. It then checks the server certificate and queues an LS record carrying Kunde,
        /// Login and Passwort. The worker, already polling, sends that record. For AS400 it returns
        /// true and does nothing, because the worker accepts connections itself. Any exception
        /// returns false.
        /// </summary>
        public bool Connect()
        {
            try
            {
                if (telanl == TELANL.NFON)
                {
                    cert = null;
                    if (!socket.IsConnected)
                    {
                        ssl_ok = socket.Connect(sslServerHost, sslServerPort, ssl, 2000);
                        if (!ssl_ok) return false;
                    }
                    cert = socket.GetSslServerCert();
                    if (Meldung != null) Meldung(this, MeldungsTye.MELDUNG, sslServerHost.ToString() + " connectet.");
                    // The SHA-1 thumbprint must match fp exactly as a string. On a mismatch, the
                    // socket is closed again, Connect returns false and no LS record is queued.
                    if (getCert().Sha1Thumbprint != fp)
                    {
                        if (Meldung != null) Meldung(this, MeldungsTye.MELDUNG, sslServerHost.ToString() + " FingerPrint ist falsch.");
                        Disconnect();
                        return false;
                    }
                    if (Meldung != null) Meldung(this, MeldungsTye.MELDUNG, sslServerHost.ToString() + " FingerPrint ist OK.");

                    socket.StringCharset = "UTF-8";
                    // The LS record goes into LinkSendeliste, so it is sent ahead of any waiting
                    // commands. The worker masks the PW field when it logs the record.
                    lock (LinkSendeliste) LinkSendeliste.Add("LS|DA" + DateTime.Now.ToString("yyMMdd") + "|TI" + DateTime.Now.ToString("HHmmss") + "|ST" + Kunde + "|LI" + Login + "|PW" + Passwort + "|");
                    Meldung(this, MeldungsTye.STATUS, "Verbindung hergestellt");
                    return ssl_ok;
                }
                else if (telanl == TELANL.AS400) return true;
                else return false;
            }
            catch 
            {
                return false;
            }
        }
#region privat Methoden
        /// <summary>
        /// Worker body; one branch per transport, each looping while laeuft is true. Exceptions
        /// inside a pass are swallowed or reported, and the loop continues.
        /// </summary>
        private void myStartingMethod()
        {
            if (telanl == TELANL.NFON)
            {
                try
                {
                    string respString = "";
                    string Eingabe = "";
                    string Rest = "";   // ein Satz ohne ETX wartet auf den naechsten Empfang
                    laeuft = true;
                    while (laeuft)
                    {
                        try
                        {
                            // IsConnectet mirrors the socket every pass, so sendCommand starts
                            // throwing as soon as the connection drops.
                            IsConnectet = socket.IsConnected;
                            if (socket.IsConnected)
                            {
                                gemeldet = false;
                                // Receiving takes priority: a pass that reads data sends nothing,
                                // and sending happens only on passes with no pending input.
                                if (socket.PollDataAvailable())
                                {
                                    // Zunächst kurze Timeout-Werte setzen, so dass der Aufruf
                                    // ReceiveString nur relativ kurz (1 Sekunde) blockiert.
                                    socket.MaxReadIdleMs = 1000;
                                    respString = socket.ReceiveString();
                                    if (respString != null)
                                    {
                                        // Text left over from the last receive is put in front, so
                                        // a record split across two receives is joined again.
                                        respString = Rest + respString;
                                        Rest = "";
                                        int offset = 0;
                                        while (offset < respString.Length)
                                        {
                                            try
                                            {
                                                // IndexOf returns -1 when nothing is found, so
                                                // adding offset gives offset-1. The p2 < offset test
                                                // therefore means no ETX remains after offset; a
                                                // record begun with STX is kept for the next receive.
                                                int p = respString.Substring(offset).IndexOf("\x02") + offset;
                                                int p2 = respString.Substring(offset).IndexOf("\x03") + offset;
                                                if (p2 < offset) { if (p >= offset) Rest = respString.Substring(p); break; }
                                                // Takes the text strictly between STX and ETX. For
                                                // example "\x02LA|DA..|\x03" gives p=0 and p2 at the
                                                // ETX, so Eingabe is "LA|DA..|". If no STX comes
                                                // before this ETX, Eingabe is empty and only the
                                                // offset moves on.
                                                Eingabe = (p >= offset && p2 > p) ? respString.Substring(p + 1, (p2 - (p + 1))) : "";

                                                offset = p2 + 1;
                                                // Records are processed only while a ComandReceived
                                                // handler is attached, including link records such
                                                // as LA; without a handler they are read and
                                                // dropped.
                                                if (Eingabe != "" && ComandReceived != null)
                                                {
                                                    Verarbeiten(Eingabe);
                                                }
                                            }
                                            catch (Exception ex) { ex.ToString(); }
                                        }
                                    }
                                }
                                else if (Sendeliste.Count > 0 || LinkSendeliste.Count > 0)
                                {
                                    socket.MaxSendIdleMs = 2000;
                                    if (LinkSendeliste.Count > 0)
                                    {
                                        // One record per pass, wrapped in real STX and ETX bytes
                                        // and encoded as ASCII.
                                        byte[] reply = System.Text.Encoding.ASCII.GetBytes("\u0002" + LinkSendeliste[0] + "\u0003");
                                        if (socket.SendBytes(reply))
                                        {
                                            string logtext = LinkSendeliste[0];
                                            int pw = logtext.IndexOf("|PW");
                                            // Everything from "|PW" on is replaced in the log
                                            // text, so the password of an LS record is not shown;
                                            // the sent bytes are unchanged.
                                            if (pw > -1) logtext = logtext.Substring(0, pw) + "|PW***|";
                                            Meldung(this, MeldungsTye.LINK, " > " + logtext);
                                            lock (LinkSendeliste) LinkSendeliste.RemoveAt(0);
                                        }
                                    }
                                    else
                                    {
                                        byte[] sendeBytes = System.Text.Encoding.ASCII.GetBytes("\u0002" + Sendeliste[0] + "\u0003");
                                        if (socket.SendBytes(sendeBytes))
                                        {
                                            Meldung(this, MeldungsTye.AUFTRAG, Sendeliste[0]);
                                            lock (Sendeliste) Sendeliste.RemoveAt(0);
                                        }
                                    }
                                    // Any send resets the keep-alive counter, so LA is only queued
                                    // after a quiet stretch.
                                    LinkLebtZeit = 0;
                                }
                                LinkLebtZeit++;
                                // Each pass sleeps 10 ms in the finally block, so 6000 passes take
                                // at least about 60 seconds without sending.
                                if (LinkLebtZeit > 6000)
                                {
                                    LinkSendeliste.Add("LA|DA" + DateTime.Now.ToString("yyMMdd") + "|TI" + DateTime.Now.ToString("HHmmss") + "|");
                                    LinkLebtZeit = 0;
                                }
                            }
                            else
                            {
                                LinkLebt = false;
                                if (!gemeldet)
                                {
                                    Meldung(this, MeldungsTye.STATUS, "Verbindungsfehler");
                                    Meldung(this, MeldungsTye.MELDUNG, "Verbindung unterbrochen.");
                                    gemeldet = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ex.ToString();
                        }
                        finally { Thread.Sleep(10); }
                    }
                }
                catch { }
            }
            else if (telanl == TELANL.AS400) {

                try
                {
                    TcpClient client = null;
                    NetworkStream stream = null;
                    byte[] ByteBuffer = new byte[BUFFER_LEN];
                    int receivedByteCount = 0;
                    if (Meldung != null) Meldung(this, MeldungsTye.STATUS, "Starte Server");
                    while (laeuft)
                    {
                        // Blocks this thread, checking once a second, until a client is waiting to
                        // connect.
                        while (!server.Pending())
                        {
                            Thread.Sleep(1000);
                            wartetimer++;
                            if (Meldung != null) Meldung(this, MeldungsTye.STATUS, " warte auf Anforderung (" + wartetimer.ToString() + ") ");
                        }
                        anforderung = true;
                        wartetimer = 0;
                        while (anforderung == true)
                        {
                            try
                            {
                                // A new pending connection replaces the current one: the old
                                // client is closed and the next step accepts the newcomer.
                                if (server.Pending() && IsConnectet == true)
                                {
                                    if (client != null) { client.Close(); };
                                    if (Meldung != null) Meldung(this, MeldungsTye.STATUS, "TCP getrennt! ");
                                    IsConnectet = false;
                                    Thread.Sleep(10);
                                }
                                if (IsConnectet == false)
                                {
                                    try
                                    {
                                        client = server.AcceptTcpClient();
                                    }
                                    catch (Exception ex)
                                    {
                                        if (Meldung != null) Meldung(this, MeldungsTye.MELDUNG, ex.ToString());
                                    }
                                    IsConnectet = true;
                                    DateTime t = DateTime.Now;
                                    // Every accepted connection is greeted with an LS record ahead
                                    // of any queued command.
                                    LinkSendeliste.Add("LS|DA" + t.ToString("yyMMdd") + "|TI" + t.ToString("HHmmss") + "|");
                                    if (Meldung != null) Meldung(this, MeldungsTye.MELDUNG, client.Client.RemoteEndPoint.ToString() + " OK");
                                    stream = client.GetStream();
                                }
                                else
                                {
                                    // Reads one byte per pass, so a record arrives over several 10
                                    // ms passes.
                                    if (stream.DataAvailable)
                                    {
                                        // Keeps the write index inside the 512-byte buffer.
                                        receivedByteCount %= ByteBuffer.Length;

                                        byte readByte;
                                        if (stream.Read(ByteBuffer, receivedByteCount, 1) > 0)
                                        {
                                            readByte = ByteBuffer[receivedByteCount];

                                            if (readByte == STX)
                                            {
                                                // STX restarts the record at index 0; the STX byte
                                                // itself is overwritten by the next byte read.
                                                receivedByteCount = 0;

                                            }
                                            else if (readByte == ETX)
                                            {
                                                // Bytes 0 to receivedByteCount-1 are the record
                                                // body. For example STX 'L' 'A' '|' ETX leaves the
                                                // count at 3 and passes "LA|". The count is not
                                                // reset here; the next STX resets it.
                                                Verarbeiten(System.Text.Encoding.ASCII.GetString(ByteBuffer, 0, receivedByteCount));
                                                timer = 0;
                                            }
                                            else
                                            {
                                                receivedByteCount++;
                                                // A body that reaches BUFFER_LEN bytes without ETX
                                                // is dropped with a message, and collection starts
                                                // again at index 0.
                                                if (receivedByteCount >= BUFFER_LEN)
                                                {
                                                    if (Meldung != null) Meldung(this, MeldungsTye.MELDUNG, "empfangener String ist zu lange.!");
                                                    receivedByteCount = 0;
                                                }
                                            }
                                        }
                                    }

                                    if (Sendeliste.Count > 0 || LinkSendeliste.Count > 0)
                                    {
                                        byte[] sendeBytes;
                                        if (LinkSendeliste.Count > 0)
                                        {
                                            sendeBytes = System.Text.Encoding.ASCII.GetBytes(STX + LinkSendeliste[0] + ETX);
                                        }
                                        else
                                        {
                                            sendeBytes = System.Text.Encoding.ASCII.GetBytes(STX + Sendeliste[0] + ETX);
                                        }
                                        sendeBytes[0] = STX;
                                        sendeBytes[sendeBytes.Length - 1] = ETX;
                                        // A record leaves its list only after Write succeeds, so a
                                        // failed record is tried again on the next pass.
                                        try
                                        {
                                            stream.Write(sendeBytes, 0, sendeBytes.Length);
                                            if (LinkSendeliste.Count > 0)
                                            {
                                                if (Meldung != null) Meldung(this, MeldungsTye.LINK, " > " + LinkSendeliste[0]);
                                                LinkSendeliste.RemoveAt(0);
                                            }
                                            else
                                            {
                                                if (Meldung != null) Meldung(this, MeldungsTye.AUFTRAG, Sendeliste[0]);
                                                lock (Sendeliste) Sendeliste.RemoveAt(0);
                                            }
                                            timer = 0;
                                        }
                                        catch
                                        {
                                            // The first failure while the link is alive only marks
                                            // it dead. A second failure closes the client and ends
                                            // the inner loop, so the worker goes back to waiting
                                            // for a new connection.
                                            if (LinkLebt == true)
                                            {
                                                if (Meldung != null)
                                                {
                                                    Meldung(this, MeldungsTye.MELDUNG, " Fehler beim Senden an " + client.ToString());
                                                    Meldung(this, MeldungsTye.STATUS, "Verbindungsfehler");
                                                }
                                                LinkLebt = false;
                                            }
                                            else
                                            {
                                                if (client != null) { client.Close(); };
                                                if (Meldung != null) Meldung(this, MeldungsTye.MELDUNG, " Verbindung geschlossen. " + myTcpAdress.ToString());
                                                IsConnectet = false;
                                                anforderung = false;
                                                Thread.Sleep(1000);
                                            }
                                        }
                                    }
                                    Thread.Sleep(10);
                                    timer++;
                                    // Each pass sleeps 10 ms, so 35000 quiet passes take at least
                                    // 350 seconds. The timer is then reset and an LA record is
                                    // queued.
                                    if (timer > 35000) //nach 5 Min.
                                    {
                                        timer = 0;
                                        LinkSendeliste.Add("LA|DA" + DateTime.Now.ToString("yyMMdd") + "|TI" + DateTime.Now.ToString("HHmmss") + "|");
                                        Meldung(this, MeldungsTye.MELDUNG, "kein Link Alive seit mehr als 5 Minuten empfangen");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (Meldung != null) Meldung(this, MeldungsTye.MELDUNG, ex.ToString());
                            }
                        }
                    }
                    // Runs once laeuft is false and the inner loop has ended, closing the client
                    // and the listener.
                    try
                    {
                        if (client != null) client.Close();
                        if (server != null) server.Stop();
                    }
                    catch (Exception ex)
                    {
                        if (Meldung != null) Meldung(this, MeldungsTye.MELDUNG, ex.ToString());
                    }
                }
                catch { }

            }
        }

        public bool sendCommand(string was) {
            // Commands are only queued here, and the worker thread sends them in order. This
            // throws when no connection is up, so callers must handle the exception. The list is
            // locked, because the worker thread removes what it has sent.
            if (!IsConnectet) throw new Exception(@" Verbindung zur TelAnlage ist unterbrochen .!");
            lock (Sendeliste) Sendeliste.Add(was);
            return true;
        }
        /// <summary>
        /// Looks in Befehlsliste for an entry whose first two characters equal Rec. With Para null,
        /// finding such an entry is enough. Otherwise it checks two-character field codes from
        /// index 5 onward. For example the entry "GI|FLRNGN" holds the record id, a separator and
        /// "FL", so the scan checks "RN" and "GN". Any exception, such as an entry shorter than two
        /// characters, returns false.
        /// </summary>
        private bool PrPara(string Rec, string Para)
        {
            try
            {
                for (int i = 0; i < Befehlsliste.Count; i++)
                {
                    if (Befehlsliste[i].Substring(0,2) == Rec )
                    {
                        if (Para == null)
                        {
                            return true; //wenn nur der Befehl getestet werden soll
                        }
                        for (int x = 5; x < Befehlsliste[i].Length; x += 2)
                        {
                            if (Befehlsliste[i].Substring(x,2) == Para)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        private void Verarbeiten(string indata) {
            // Drops the last character of the record, normally its closing '|'. For example
            // "LE|DAxx|" becomes "LE|DAxx", so Split leaves no empty last field.
            string inda= indata.Substring(0, indata.Length - 1);
            string[] Datenbloecke = inda.Split('|');
            DateTime t = DateTime.Now;
            switch (Datenbloecke[0])
            {
                case "LD":
                    Meldung(this, MeldungsTye.LINK, " < " + indata);
                    // Each field is found by its two-letter prefix through Pharse; a missing field
                    // becomes an empty string.
                    AppliInf.DA =Pharse(Datenbloecke, "DA");
                    AppliInf.TI =Pharse(Datenbloecke, "TI");
                    AppliInf.IF =Pharse(Datenbloecke, "IF");
                    AppliInf.Vers =Pharse(Datenbloecke, "V#");
                    AppliInf.RT =Pharse(Datenbloecke, "RT");
                    AppliInf.RL =Pharse(Datenbloecke, "RL");

                    Meldung(this, MeldungsTye.MELDUNG,Pharse(Datenbloecke, "IF") +" "+ Pharse(Datenbloecke, "RT")  + " " +  Pharse(Datenbloecke, "V#"));
                    //Serial number IF*
                    //Date DA*
                    //Time TI*
                    //Version/ RevisionV
                    //Release Type RT
                    //Release Level RL
                    Befehlsliste.Clear();

                    return;
                case "LR":
                    //Request Version/Release and Record Info
                    //vom Server
                    Meldung(this, MeldungsTye.LINK, " < " + indata);
                    if (Pharse(Datenbloecke, "RI") != "")
                    {

                        // Substring(5) drops "LR|RI", so "LR|RIGI|FLRNGN" is stored as
                        // "GI|FLRNGN"; PrPara matches entries in this form.
                        Befehlsliste.Add(inda.Substring(5));
                        return;
                    }
                    // An LR record without an RI field is neither stored nor forwarded through
                    // ComandReceived.
                    break;
                case "LA":
                    //Link Alive
                    //beide Seiten
                    Meldung(this, MeldungsTye.LINK, " < " + indata);
                    // Every incoming LA is answered with an LA.
                    LinkSendeliste.Add("LA|DA" + t.ToString("yyMMdd") + "|TI" + t.ToString("HHmmss") + "|");
                    //wenn noch kein Link exisitiert, dann Konfiguration machen 
                    if (!LinkLebt)
                    {
                        // The LC record is built only on the first LA after the link was down, and
                        // only if the partner listed LC. Each field is added only if the partner
                        // listed it for LC.
                        if (PrPara("LC", null))
                        {
                            string link = "LC";
                            if (PrPara("LC", "A0")) link = link + "|A0";
                            if (PrPara("LC", "A1")) link = link + "|A1" + AppliName;
                            if (PrPara("LC", "A2")) link = link + "|A2" + AppliVersion;
                            if (PrPara("LC", "A3")) link = link + "|A3" + AppliCopyr;
                            if (PrPara("LC", "PH")) link = link + "|PH";
                            if (PrPara("LC", "RP")) link = link + "|RP";
                            LinkSendeliste.Add(link + "|");
                        }  
                    }
                    // The link counts as alive whether or not an LC record was sent.
                    LinkLebt = true;
                    Meldung(this, MeldungsTye.MELDUNG, " Link konfiguriert alles OK!");
                    Meldung(this, MeldungsTye.STATUS, "OK");
                    return;
                case "LS":
                    //Link Start
                    Meldung(this, MeldungsTye.LINK, " < " + indata);
                    // Antwort von Hotel, jetzt kann die konfiguration passieren
                    // wenn Link aktiv ist, sofort Link Alive senden.
                    // Wenn der server muss er dann die daten senden.
                    if (LinkLebt) LinkSendeliste.Add("LA|DA" + t.ToString("yyMMdd") + "|TI" + t.ToString("HHmmss") + "|");
                    else LinkSendeliste.Add("LS|DA" + t.ToString("yyMMdd") + "|TI" + t.ToString("HHmmss") + "|");
                    return;

                case "LE":
                    //beenden
                    Meldung(this, MeldungsTye.LINK, " < " + indata);
                    // Clearing these makes getAppliInfo show no partner after the link ends.
                    AppliInf.IF = "";
                    AppliInf.Vers = "";
                    AppliInf.RT = "";
                    LinkLebt = false;
                    Meldung(this, MeldungsTye.MELDUNG, " Link von Telanlage beendet");
                    return;
                default:
                    Meldung(this, MeldungsTye.EMPFANG, indata);
                    // Any record type not handled above is forwarded unchanged, closing '|'
                    // included, to ComandReceived.
                    ComandReceived(this, indata);
                    return;
            }
        }

        #endregion
        #region public
        public enum TELANL { AS400 = 0, NFON = 1, UCM62XX = 2 };
        /// <summary>
        /// AppliInfo is a struct, so the caller gets a copy of the partner data last set by LD and
        /// cleared by LE.
        /// </summary>
        public AppliInfo getAppliInfo() {
            return AppliInf; 
        }
        public struct AppliInfo {

            public string IF;//* Serial Number                   9 Bytes
            public string DA;//* Date                            8 Bytes
            public string TI;//* Time                            6 Bytes
            public string Vers;//Telefonanlage            Version ( 5 Bytes mm.nn.dd)
            public string RT;//  Release Type                     1 Byte
            public string RL;//  Release Level                   10 Bytes
        };

        /// <summary>
        /// Returns the text after the two-letter prefix of the first field whose prefix matches
        /// Was, ignoring case, or "" if no field matches. For example the field "V#1.2" with Was
        /// "V#" gives "1.2".
        /// </summary>
        private string Pharse(string[] Wo, string Was)
        {
            for (int i = 0; i < Wo.Length; i++)
            {
                if (Wo[i].Substring(0, 2).ToUpper() == Was.ToUpper())
                {
                    return Wo[i].Substring(2);
                }
            }
            return "";
        }
        #endregion
        #region Events

        public delegate void FiasComandReceivedEventHandler(object sender, string e);
        /// <summary>
        /// Receives every record that Verarbeiten does not handle itself; it is raised on the
        /// worker thread.
        /// </summary>
        public event FiasComandReceivedEventHandler ComandReceived;

        public enum MeldungsTye { STATUS=0, MELDUNG=1, AUFTRAG=2, EMPFANG=3, LINK=4 }; 
        public delegate void FiaserrorHandler(object sender, MeldungsTye Typ, string e);
        /// <summary>
        /// Raised on the worker thread and on the calling thread with status text, log lines, and
        /// sent or received records, tagged by MeldungsTye.
        /// </summary>
        public event  FiaserrorHandler Meldung;

        #endregion
    }
}
