/*
 * Sends queued UCM62XX commands to the exchange over TCP on one background thread. Callers add
 * strings to the static zurMitel list, which Senden polls every 10 ms. It wraps the first entry in
 * STX/ETX, writes it and removes it only after the write succeeds. An entry whose send failed is
 * retried after a one-second pause on a fresh connection, so order is kept. Stop only clears the
 * flag; the thread ends after its current pass and then closes the socket.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FIAStoCIL
{
    /// <summary>
    /// Die Befehle an die UCM62XX im Mitel-Format, in der Reihenfolge, in der sie laufen muessen.
    /// Der Sender schickt sie ueber TCP, eingerahmt mit STX und ETX wie die FIAS-Saetze.
    /// </summary>
    public class Mitel
    {
        /// <summary>
        /// Static, so every Mitel instance drains the same queue.
        /// </summary>
        public static List<string> zurMitel = new List<string>();

        private string Adresse;
        private int Port;
        private bool laeuft;
        private Thread myThread;

        public Mitel(string inAdresse, int inPort)
        {
            Adresse = inAdresse;
            Port = inPort;
            laeuft = true;
            myThread = new Thread(new ThreadStart(Senden));
            myThread.IsBackground = true;
            myThread.Start();
        }

        public void Stop()
        {
            laeuft = false;
        }

        private void Senden()
        {
            TcpClient client = null;
            while (laeuft)
            {
                if (zurMitel.Count == 0)
                {
                    Thread.Sleep(10);
                    continue;
                }
                try
                {
                    // Eine getrennte Verbindung ist lesbar ohne Daten: dann neu verbinden.
                    if (client != null && client.Client.Poll(0, SelectMode.SelectRead) && client.Client.Available == 0)
                    {
                        client.Close();
                        client = null;
                    }
                    if (client == null)
                    {
                        // Connects only once something is queued.
                        client = new TcpClient(Adresse, Port);
                        MainForm.Meldung("Mitel verbunden " + Adresse + ":" + Port.ToString());
                    }
                    // Encoding.ASCII writes any character outside ASCII as '?'.
                    byte[] daten = Encoding.ASCII.GetBytes("\x02" + zurMitel[0] + "\x03");
                    client.GetStream().Write(daten, 0, daten.Length);
                    MainForm.Meldung("Mitel > " + zurMitel[0]);
                    zurMitel.RemoveAt(0);
                }
                catch (Exception ex)
                {
                    MainForm.Meldung("Mitel: " + ex.Message);
                    if (client != null) client.Close();
                    client = null;
                    Thread.Sleep(1000);
                }
            }
            if (client != null) client.Close();
        }
    }
}
