/*
 * Checks the FIAS link handshake, with Programm playing the exchange. The LC record carries the
 * program name, and the partner data come from LD. LE clears that data, and a new LA brings
 * another LC. Closing the form sends LE and stops listening on FIAS_PORT.
 */
using System.Net.Sockets;
using Xunit;

public class LinkTests
{
    [Fact]
    public void LinkAufbauGibtLaUndLcUndPartnerdaten()
    {
        using (Programm p = new Programm())
        {
            Assert.StartsWith("LC|A0|A1FIAStoCIL|A2", p.Verbinde());
            Fias.Fias.AppliInfo partner = p.Form.fias.getAppliInfo();
            Assert.Equal("PBX", partner.IF);
            Assert.Equal("1.0", partner.Vers);
            // DA261214, IFPBX and V#1.0 come from the LD frame that Verbinde sends.
            Assert.Equal("261214", partner.DA);
        }
    }

    [Fact]
    public void NachLeGibtLaWiederLcMitProgrammname()
    {
        using (Programm p = new Programm())
        {
            p.Verbinde();
            p.Sende("LE|DA261214|TI183000|");
            p.Sende("LA|DA261214|TI183100|");
            Assert.StartsWith("LC|A0|A1FIAStoCIL|A2", p.Frame("LC|"));
            Assert.Equal("", p.Form.fias.getAppliInfo().IF);
        }
    }

    [Fact]
    public void SchliessenSendetLeUndBeendetDenLink()
    {
        using (Programm p = new Programm())
        {
            p.Verbinde();
            p.Schliessen();
            Assert.StartsWith("LE|DA", p.Frame("LE|"));
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", p.Conf.FIAS_PORT));
        }
    }
}
