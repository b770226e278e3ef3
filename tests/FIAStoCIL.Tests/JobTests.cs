/*
 * End-to-end tests that drive the program through the Programm harness. They write CIL records to
 * the hotel socket and FIAS frames to the exchange socket, then check what arrives on the other
 * side and in the log. HotelZurAnlageTests share one linked instance through the Verbunden
 * fixture, so guest data and room status from earlier tests stay in the program. OhneAnlageTests
 * and GebuehrenLayoutTests start their own instance, because they drop the exchange link or change
 * the settings.
 */
using System;
using System.Net.Sockets;
using FIAStoCIL;
using Xunit;

/// <summary>
/// Fixture: one program, linked to the exchange and with the hotel connected, shared by the whole
/// class.
/// </summary>
public class Verbunden : Programm
{
    public Verbunden()
    {
        Verbinde();
        HotelVerbinden();
    }
}

public class HotelZurAnlageTests : IClassFixture<Verbunden>
{
    private Verbunden p;

    public HotelZurAnlageTests(Verbunden programm)
    {
        p = programm;
    }

    [Theory]
    [InlineData("61", "GI|", "|GNGast|GA261214|GD261218|GLGE|", "10")]
    [InlineData("60", "GO|", "|RN", "20")]
    [InlineData("62", "GC|", "|GNGast|GA261214|GD261218|", "30")]
    [InlineData("63", "RE|", "|MLY|", "31")]
    [InlineData("64", "RE|", "|MLN|", "32")]
    [InlineData("65", "WR|", "|TI063000|", "40")]
    [InlineData("66", "WC|", "|RN", "42")]
    [InlineData("67", null, "", "43")]
    [InlineData("68", null, "", "44")]
    [InlineData("70", null, "002 ", "50")]
    [InlineData("71", null, "1 ", "51")]
    public void HotelsatzGibtAuftragUndEcho(string typ, string auftrag, string feld, string echo)
    {
        // The room is 200 plus the type, e.g. type 61 goes to room 261, so the cases keep apart.
        int zimmer = 200 + int.Parse(typ);
        p.AnsHotel(Programm.Satz(typ, zimmer, "Gast", tuer: "002", weckzeit: "0630"));
        string zeile = p.VomHotel();
        // Each hotel record gets an echo line of the mapped type, e.g. 61 gets 10. Where auftrag
        // is set, a FIAS frame for that room must also reach the exchange with the given fields.
        Assert.StartsWith(echo + " ", zeile);
        Assert.Contains(" " + zimmer + " ", zeile);
        if (auftrag != null) Assert.Contains(feld, p.Frame(auftrag, "|RN" + zimmer + "|"));
        else Assert.EndsWith(feld, zeile);
    }

    [Fact]
    public void ZimmerabfrageGibtGespeicherteDaten()
    {
        p.AnsHotel(Programm.Satz("61", 301, "Meier"));
        p.VomHotel();
        p.AnsHotel(Programm.Satz("72", 301));
        string zeile = p.VomHotel();
        Assert.StartsWith("52 ", zeile);
        // The 72 answer carries the name at column 24 and arrival and departure from column 60,
        // the same columns Satz uses for the incoming record.
        Assert.Equal("Meier", zeile.Substring(24, 35).Trim());
        Assert.Equal("141226 181226", zeile.Substring(60, 13));
    }

    [Fact]
    public void UmlautImNamenWirdErsetztOhneBuchstabenZuVerlieren()
    {
        p.AnsHotel(Programm.Satz("61", 302, "Jäger Anna"));
        // ä becomes a, keeping the name's length, in both the echo and the GN field.
        Assert.Equal("Jager Anna", p.VomHotel().Substring(24, 35).TrimEnd());
        Assert.Contains("|GNJager Anna|", p.Frame("GI|", "|RN302|"));
    }

    [Fact]
    public void ZuKurzerSatzUnd69GebenKeinEcho()
    {
        // Neither the too short record nor 69 produces a line, so the first line read is the echo
        // of 71.
        p.AnsHotel("61 zu kurz");
        p.AnsHotel(Programm.Satz("69", 303));
        p.AnsHotel(Programm.Satz("71", 303));
        Assert.StartsWith("51 ", p.VomHotel());
    }

    [Theory]
    [InlineData("WA|RN102|TI063000|ASOK|", "41", " 102  ", " 0630 0 ")]
    [InlineData("WA|RN102|TI063000|ASNR|", "41", " 102  ", " 0630 2 ")]
    [InlineData("WR|RN102|TI070000|", "40", " 102  ", " 0700 0 ")]
    [InlineData("WC|RN102|TI070000|", "42", " 102  ", " 0700 ")]
    public void WeckantwortGibtCilSatz(string satz, string echo, string zimmer, string ende)
    {
        p.Sende(satz);
        string zeile = p.VomHotel();
        Assert.StartsWith(echo + " ", zeile);
        Assert.Contains(zimmer, zeile);
        Assert.EndsWith(ende, zeile);
    }

    [Fact]
    public void DrUndUnbekannteSaetzeNurInsLog()
    {
        p.Sende("DR|DA261214|TI183000|");
        p.Sende("XX|RN102|");
        p.Sende("WA|RN105|TI063000|ASOK|");
        Assert.StartsWith("41 ", p.VomHotel());
        // DR yields DR and an unknown record yields ERROR 3. Both are only logged with their
        // frame, so the first hotel line is the 41 for WA.
        Assert.True(p.ImLog("DR|DA261214|TI183000| DR"));
        Assert.True(p.ImLog("XX|RN102| ERROR 3"));
    }

    [Fact]
    public void ZimmerstatusGibt50UndWirdGespeichert()
    {
        p.Sende("RE|RN103|RS2|");
        string zeile = p.VomHotel();
        Assert.StartsWith("50 ", zeile);
        Assert.Contains(" 103 ", zeile);
        Assert.EndsWith(" 2    ", zeile);
        p.AnsHotel(Programm.Satz("72", 103));
        Assert.Equal("2   ", p.VomHotel().Substring(82, 4));
    }

    [Fact]
    public void GebuehrMitTaGibtCilZeileUndPa()
    {
        p.Sende("PS|RN101|DA261214|TI183500|DD0891234567|DU000130|TA250|P#17|");
        string zeile = p.VomHotel();
        Assert.StartsWith("00 ", zeile);
        Assert.Contains(" 101  00130 0021 ", zeile);
        // 2.50 is TA250 divided by TA_Geteilt 100, formatted in the current culture.
        Assert.Contains(2.5.ToString("0.00") + " E 701", zeile);
        Assert.Contains("|RN101|ASOK|P#17|", p.Frame("PA|", "|P#17|"));
    }

    [Fact]
    public void GebuehrAusImpulsen()
    {
        p.Sende("PS|RN105|DA261214|TI183700|DD0891234567|DU000130|MP5|P#19|");
        string zeile = p.VomHotel();
        Assert.Contains(" 105  00130 0005 ", zeile);
        // Without TA the cost comes from pulses: MP5 times KostenPerPulse 0.12 gives 0.60, and
        // 0005 is the pulse count.
        Assert.Contains(0.6.ToString("0.00") + " E 701", zeile);
    }

    [Fact]
    public void GebuehrOhneTaNimmtDenLokalenTarif()
    {
        p.Sende("PS|RN104|DA261214|TI183600|DD0171234567|DU000130|P#18|");
        string zeile = p.VomHotel();
        Assert.StartsWith("00 ", zeile);
        // With neither TA nor MP, 0171234567 matches the longer prefix 01 at 0.19 per started
        // minute. 90 seconds start two minutes, so the cost is 0.38, and the tariff's remark Mobil
        // appears in the log.
        Assert.Contains(0.38.ToString("0.00") + " E 701", zeile);
        Assert.Contains("|RN104|ASOK|P#18|", p.Frame("PA|", "|P#18|"));
        Assert.True(p.ImLog("Mobil"));
    }
}

public class OhneAnlageTests
{
    [Fact]
    public void HotelsatzOhneVerbindungWirdGemeldetUndEsGehtWeiter()
    {
        using (Programm p = new Programm())
        {
            p.Verbinde();
            p.HotelVerbinden();
            // Linger 0 makes Close reset the connection, so the program sees the link drop at
            // once.
            p.Anlage.LingerState = new LingerOption(true, 0);
            p.Anlage.Close();
            p.AnsHotel(Programm.Satz("63", 110));
            Assert.StartsWith("31 ", p.VomHotel());
            Assert.True(p.ImLog("Verbindung geschlossen"));
            p.AnsHotel(Programm.Satz("64", 110));
            Assert.StartsWith("32 ", p.VomHotel());
            Assert.True(p.ImLog("Verbindung zur TelAnlage ist unterbrochen"));
            // The exchange comes back and gets what was queued before the drop.
            p.Anlage = new TcpClient("127.0.0.1", p.Conf.FIAS_PORT);
            Assert.Contains("|MLY|", p.Frame("RE|", "|RN110|"));
        }
    }
}

public class GebuehrenLayoutTests
{
    [Theory]
    [InlineData("CIL1", "1", "00 002 261214 1835 101  00130 0021           0891234567 a")]
    [InlineData("CIL3", "1", "00 002 261214 1835 101  00130 0021 0    0891234567               a                                    BETRAG E 701")]
    [InlineData("CIL2", "0", "$0 0002 0002 a    101  26:12:14 18:35      BETRAG 0891234567           00:01:30")]
    [InlineData("CIL2", "0", "$0 0002 0002 a    101  HEUTE 18:35      BETRAG 0891234567           00:01:30",
        "PS|RN101|TI183500|DD0891234567|DU000130|TA250|P#17|")]
    public void GebuehrNachCilTypOderDollarLayout(string cil, string vcom, string erwartet,
        string satz = "PS|RN101|DA261214|TI183500|DD0891234567|DU000130|TA250|P#17|")
    {
        // Sets the CIL layout and turns on VirtualCOM with the given VComNr before the settings
        // file is written.
        Action<Konfiguration> anpassen = c =>
        {
            c.CilTyp = (CilVonNach.CilType)Enum.Parse(typeof(CilVonNach.CilType), cil);
            c.VirtualCOM = true;
            c.VComNr = vcom;
        };
        using (Programm p = new Programm(anpassen: anpassen))
        {
            p.Verbinde();
            p.HotelVerbinden();
            p.Sende(satz);
            // BETRAG is the 2.50 charge in the current culture; HEUTE becomes today's date, which
            // is expected when the frame has no DA field.
            Assert.Equal(erwartet.Replace("BETRAG", 2.5.ToString("0.00")).Replace("HEUTE", DateTime.Now.ToString("yy:MM:dd")),
                p.VomHotel().TrimEnd());
        }
    }
}
