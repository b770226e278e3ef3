/*
 * Integration tests for the UCM62XX exchange path. A class fixture starts a Python stub of the
 * exchange's HTTPS API, backed by a two-record CDR file, and xUnit shares one fixture across the
 * test class. The tests drive Programm through a hotel connection and check three things: the
 * frames sent to a plain TCP listener, the log lines written after API check-ins, and the records
 * that getCDR returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using FIAStoCIL;
using Xunit;

/// <summary>Runs stubs/ucm62xx, the stand-in for the exchange's HTTPS API, with a small CDR file.</summary>
public class UcmApi : IDisposable
{
    public static readonly string[] Cdr = {
        "1,101,0891234567,2026-12-13 10:00:00,2026-12-13 10:00:05,2026-12-13 10:01:35,95,90,ANSWERED",
        "2,102,0171234567,2026-12-14 09:00:00,2026-12-14 09:00:03,2026-12-14 09:00:33,33,30,ANSWERED" };
    private Process stub;

    public UcmApi()
    {
        string ordner = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(ordner, "stubs", "ucm62xx", "ucm_api.py"))) ordner = Path.GetDirectoryName(ordner);
        string cdr = Path.Combine(Path.GetTempPath(), "ucm_cdr.csv");
        // The header goes in first because getCDR is expected to return exactly the rows after it,
        // as the last test checks.
        File.WriteAllLines(cdr, new[] { "AcctId,src,dst,start,answer,end,duration,billsec,disposition" });
        File.AppendAllLines(cdr, Cdr);
        stub = Process.Start(new ProcessStartInfo("python3", Path.Combine(ordner, "stubs", "ucm62xx", "ucm_api.py")
            + " --user fias --password fias --pms-password PMS_API_PASSWORD_PLACEHOLDER --cdr " + cdr)
            { UseShellExecute = false, RedirectStandardOutput = true });
        // Blocks until the stub prints its first line, so no test queries the API before it is
        // ready.
        Assert.StartsWith("ready", stub.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        stub.Kill();
    }
}

public class Ucm62xxTests : IClassFixture<UcmApi>
{
    private const string Url = "https://localhost:8089/api";

    [Fact]
    public void MitelCheckInSendetChk1Nam2Rst3()
    {
        // Port 0 lets the OS choose a free port, which is then handed to Programm as anlagePort.
        TcpListener mitel = new TcpListener(IPAddress.Loopback, 0);
        mitel.Start();
        using (Programm p = new Programm("UCM62XX", anlagePort: ((IPEndPoint)mitel.LocalEndpoint).Port))
        {
            p.HotelVerbinden();
            p.AnsHotel(Programm.Satz("61", 120, "Gast"));
            Assert.StartsWith("10 ", p.VomHotel());
            // The connection is accepted only after the check-in is acknowledged, and the three
            // frames are then read from it in order.
            p.Anlage = mitel.AcceptTcpClient();
            Assert.Equal("CHK1   120", p.Frame(""));
            Assert.Equal("NAM2 Gast                   120", p.Frame(""));
            Assert.Equal("RST3   120", p.Frame(""));
        }
        mitel.Stop();
    }

    [Fact]
    public void ApiCheckInMeldetDieNeuenZimmerdaten()
    {
        using (Programm p = new Programm("UCM62XX", "API"))
        {
            p.HotelVerbinden();
            p.AnsHotel(Programm.Satz("61", 121, "Gast"));
            Assert.StartsWith("10 ", p.VomHotel());
            Assert.True(p.ImLog("CheckIn Nst 121 (Gast) {\"status\": 0"));
            Assert.True(p.ImLog("\"firstname\": \"Gast\""));
        }
    }

    [Theory]
    [InlineData("falsch", "localhost")]
    [InlineData("fias", "127.0.0.2")]   // no exchange listens there
    public void FalschesPasswortOderKeineAnlageGibtLoginnError(string passwort, string adresse)
    {
        // A wrong password and an unreachable address must both end in the same Loginn ERROR log
        // entry.
        using (Programm p = new Programm("UCM62XX", "API", passwort, anpassen: c => c.FIAS_ADRESS = adresse))
        {
            p.HotelVerbinden();
            p.AnsHotel(Programm.Satz("61", 122, "Gast"));
            Assert.StartsWith("10 ", p.VomHotel());
            Assert.True(p.ImLog("CheckIn Nst 122 (Gast) Loginn ERROR"));
        }
    }

    [Fact]
    public void GetCdrGibtDieSaetzeNachDerKopfzeile()
    {
        List<string> saetze = ClassUMC.getCDR(Url, "fias", "fias", new DateTime(2026, 12, 1));
        Assert.Equal(UcmApi.Cdr, saetze);
        // A start date after both December 2026 records must yield no rows.
        Assert.Empty(ClassUMC.getCDR(Url, "fias", "fias", new DateTime(2027, 1, 1)));
    }
}
