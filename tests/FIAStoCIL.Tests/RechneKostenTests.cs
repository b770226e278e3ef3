/*
 * Checks the tariff lookup with three nested prefixes. 00431234 matches 0043 over 00 and 0, and 61
 * seconds start two minutes, so 2 × 0.29 = 0.58. 60 seconds are exactly one minute, and a number
 * no prefix matches costs 0.
 */
using System.IO;
using FIAStoCIL;
using Xunit;

public class RechneKostenTests
{
    [Fact]
    public void LaengsteVorwahlAngefangeneMinuteUndUnbekannteNummer()
    {
        string datei = Path.GetTempFileName();
        File.WriteAllLines(datei, new[] { "0;0.09;Inland", "00;0.49;Ausland", "0043;0.29;Oesterreich" });
        RechneKosten rechner = new RechneKosten(datei);

        RechneKosten.kosten_austrag austrag = rechner.GetKosten("00431234", 61);
        Assert.Equal(0.58, austrag.kosten);
        Assert.Equal("Oesterreich", austrag.bemerkung);
        Assert.Equal(0.09, rechner.GetKosten("0891234", 60).kosten);

        austrag = rechner.GetKosten("110", 90);
        Assert.Equal(0, austrag.kosten);
        Assert.Contains("kein Tarif", austrag.bemerkung);
    }
}
