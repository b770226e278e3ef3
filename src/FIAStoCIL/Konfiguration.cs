/*
 * Holds the settings for the exchange link, the hotel (PMS) side and call charges, read in one
 * step from an XML file. XmlSerializer maps each public field to an element of the same name, so
 * renaming a field changes the XML it expects.
 */
using System.IO;
using System.Xml.Serialization;

namespace FIAStoCIL
{
    /// <summary>
    /// Die Einstellungen aus FIAStoCIL.xml neben der exe.
    /// </summary>
    public class Konfiguration
    {
        // Telefonanlage
        public Fias.Fias.TELANL telanl;
        public string EigeneAdresse;
        public string FIAS_ADRESS;
        public int FIAS_PORT;
        public bool SSL;
        public string FingerPrint;
        public string Kunde;
        public string Login;
        public string Passwort;

        // Hotel (PMS)
        public int HotelPort;
        public CilVonNach.CilType CilTyp;
        public bool VirtualCOM;
        public string VComNr;
        public bool GuestDataLong;

        // Gebuehren
        public bool AuchEinheiten;
        public bool AuchKosten;
        public double KostenPerPulse;
        public int TA_Geteilt;
        public string TarifDatei;

        public static Konfiguration Laden(string datei)
        {
            // A missing file throws here, and the using block closes the reader even when
            // deserializing fails.
            using (StreamReader leser = new StreamReader(datei))
            {
                return (Konfiguration)new XmlSerializer(typeof(Konfiguration)).Deserialize(leser);
            }
        }
    }
}
