/*
 * Runs the real MainForm on its own STA thread against loopback sockets. The constructor writes
 * FIAStoCIL.xml and a two-line tariff file into the base directory, where MainForm_Load reads
 * them. The assembly attribute keeps xUnit from running these tests in parallel. The test plays
 * the exchange by connecting to FIAS_PORT and exchanging STX/ETX frames. It plays the hotel by
 * connecting to HotelPort and exchanging CRLF lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using FIAStoCIL;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts FIAStoCIL as Program does, with its settings in FIAStoCIL.xml beside the exe and loopback
/// ports, and plays the exchange (FIAS frames over TCP) and the hotel (lines over TCP).
/// </summary>
public class Programm : IDisposable
{
    /// <summary>
    /// Split on commas by Verbinde and sent in this order during link setup.
    /// </summary>
    public const string Befehle = "LR|RIGI|FLRNGNGAGDGLDATI|,LR|RIGO|FLRNDATI|,LR|RIGC|FLRNGAGDDATI|,LR|RIRE|FLRNMLRSDATI|,"
        + "LR|RIWR|FLRNDATI|,LR|RIWC|FLRNDATI|,LR|RIPS|FLRNDATIDDDUTAMPP#|,LR|RIPA|FLRNDATIASP#|,LR|RILC|FLA0A1A2|";
    public static readonly Encoding Ansi = Encoding.GetEncoding(1252);
    public Konfiguration Conf;
    public MainForm Form;
    public TcpClient Anlage, Hotel;
    private Thread ui;
    private byte[] anlagePuffer = new byte[0];
    private StreamReader hotelLeser;

    /// <summary>
    /// The defaults give an AS400 link with CIL2 and charges on; anpassen can change any setting
    /// before the file is written.
    /// </summary>
    public Programm(string telanl = "AS400", string kunde = "Hotel", string passwort = "fias", int anlagePort = 0,
        Action<Konfiguration> anpassen = null)
    {
        Conf = new Konfiguration
        {
            telanl = (Fias.Fias.TELANL)Enum.Parse(typeof(Fias.Fias.TELANL), telanl), EigeneAdresse = "127.0.0.1",
            FIAS_ADRESS = "localhost", FIAS_PORT = anlagePort == 0 ? FreierPort() : anlagePort, Kunde = kunde,
            Login = "fias", Passwort = passwort, HotelPort = FreierPort(), CilTyp = CilVonNach.CilType.CIL2,
            VComNr = "1", TA_Geteilt = 100, AuchEinheiten = true, AuchKosten = true, KostenPerPulse = 0.12,
            TarifDatei = "TestTarife.csv"
        };
        if (anpassen != null) anpassen(Conf);
        string ordner = AppDomain.CurrentDomain.BaseDirectory;
        // With prefixes 0 and 01, numbers starting 01 take the Mobil rate and other 0 numbers the
        // Inland rate, by longest match.
        File.WriteAllLines(Path.Combine(ordner, Conf.TarifDatei), new[] { "0;0.09;Inland", "01;0.19;Mobil" });
        using (StreamWriter schreiber = new StreamWriter(Path.Combine(ordner, "FIAStoCIL.xml")))
        {
            new XmlSerializer(typeof(Konfiguration)).Serialize(schreiber, Conf);
        }
        ManualResetEvent bereit = new ManualResetEvent(false);
        ui = new Thread(() =>
        {
            Form = new MainForm();
            // Shown fires after Load has run, so once bereit is set both listeners are up.
            Form.Shown += (s, e) => bereit.Set();
            Application.Run(Form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
        Assert.True(bereit.WaitOne(20000), "MainForm did not open");
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is then released for the program to bind.
    /// </summary>
    public static int FreierPort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>Connects the exchange and links: LS, then LD, the LR records and LA; returns LC.</summary>
    public string Verbinde()
    {
        Anlage = new TcpClient("127.0.0.1", Conf.FIAS_PORT);
        // The program speaks first, with LS, once the exchange connects.
        Assert.StartsWith("LS|", Frame("LS|"));
        Sende("LD|DA261214|TI183000|V#1.0|IFPBX|RT1|RL|");
        foreach (string lr in Befehle.Split(',')) Sende(lr);
        Sende("LA|DA261214|TI183000|");
        Frame("LA|");
        return Frame("LC|");
    }

    public void Sende(string satz)
    {
        byte[] daten = Encoding.ASCII.GetBytes("\x02" + satz + "\x03");
        Anlage.GetStream().Write(daten, 0, daten.Length);
    }

    /// <summary>The next frame from the program that starts with was and holds mit.</summary>
    public string Frame(string was, string mit = "", int ms = 15000)
    {
        DateTime ende = DateTime.Now.AddMilliseconds(ms);
        // The short read timeout lets the loop recheck the overall deadline about every half
        // second; the timeout surfaces as the IOException swallowed below.
        Anlage.ReceiveTimeout = 500;
        while (true)
        {
            // Takes the first STX and the first ETX after it. Frames that do not match are
            // dropped, so a later call never sees them; e.g. a buffer of \x02LS|\x03\x02LA|
            // returns LS| and keeps \x02LA|.
            int stx = Array.IndexOf(anlagePuffer, (byte)2), etx = Array.IndexOf(anlagePuffer, (byte)3);
            if (stx >= 0 && etx > stx)
            {
                string frame = Encoding.ASCII.GetString(anlagePuffer, stx + 1, etx - stx - 1);
                anlagePuffer = anlagePuffer.Skip(etx + 1).ToArray();
                if (frame.StartsWith(was) && frame.Contains(mit)) return frame;
                continue;
            }
            Assert.True(DateTime.Now < ende, "no frame " + was + " from the program");
            byte[] b = new byte[1024];
            int n = 0;
            try { n = Anlage.GetStream().Read(b, 0, b.Length); } catch (IOException) { }
            // n stays 0 after a timeout, so nothing is appended.
            anlagePuffer = anlagePuffer.Concat(b.Take(n)).ToArray();
        }
    }

    public void HotelVerbinden()
    {
        Hotel = new TcpClient("127.0.0.1", Conf.HotelPort);
        // A read waiting longer than 15 seconds throws instead of hanging the test.
        Hotel.ReceiveTimeout = 15000;
        hotelLeser = new StreamReader(Hotel.GetStream(), Ansi);
    }

    public void AnsHotel(string satz)
    {
        byte[] daten = Ansi.GetBytes(satz + "\r\n");
        Hotel.GetStream().Write(daten, 0, daten.Length);
    }

    /// <summary>The next line the hotel receives that is not blank.</summary>
    public string VomHotel()
    {
        string zeile;
        do zeile = hotelLeser.ReadLine(); while (zeile.Trim() == "");
        return zeile;
    }

    /// <summary>A CIL record from the hotel, its fields at their columns.</summary>
    public static string Satz(string typ, int zimmer, string name = "", string ankunft = "141226", string abreise = "181226",
        string tuer = "   ", string weckzeit = "    ")
    {
        // A 92-column line of spaces. setze removes exactly as many characters as it inserts, so
        // each field overwrites its columns and the length stays 92.
        StringBuilder s = new StringBuilder(new string(' ', 92));
        Action<int, string> setze = (spalte, wert) => { s.Remove(spalte, wert.Length); s.Insert(spalte, wert); };
        setze(0, typ);
        // The room is padded to four columns and the name to 35, so they fill columns 19–22 and
        // 24–58.
        setze(19, zimmer.ToString().PadRight(4));
        setze(24, name.PadRight(35));
        setze(60, ankunft);
        setze(67, abreise);
        setze(74, "006");
        setze(78, "0");
        setze(80, "1");
        setze(82, tuer);
        setze(87, weckzeit);
        return s.ToString();
    }

    public bool ImLog(string text, int ms = 15000)
    {
        DateTime ende = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < ende)
        {
            // Reads the ListBox on the UI thread through Invoke, polling every 100 ms until the
            // text appears or ms pass.
            bool da = (bool)Form.Invoke((Func<bool>)(() => Form.lbLog.Items.Cast<object>().Any(z => z.ToString().Contains(text))));
            if (da) return true;
            Thread.Sleep(100);
        }
        return false;
    }

    public void Schliessen()
    {
        if (Form != null && ui.IsAlive)
        {
            // Close must run on the UI thread. It raises FormClosing, which stops the links, and
            // ends Application.Run, so the thread can be joined.
            Form.Invoke((MethodInvoker)Form.Close);
            ui.Join(20000);
        }
    }

    public void Dispose()
    {
        Schliessen();
        if (Anlage != null) Anlage.Close();
        if (Hotel != null) Hotel.Close();
    }
}
