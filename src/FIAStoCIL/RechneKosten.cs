using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace FIAStoCIL
{
    /// <summary>
    /// Der lokale Tarifrechner. Die Tarifdatei hat eine Zeile je Vorwahl:
    /// "Vorwahl;Preis je angefangene Minute;Bemerkung", der Preis mit Dezimalpunkt.
    /// </summary>
    public class RechneKosten
    {
        public struct kosten_austrag
        {
            public double kosten;
            public string bemerkung;
        }

        private struct Tarif
        {
            public string Vorwahl;
            public double Preis;
            public string Bemerkung;
        }

        private List<Tarif> Tarife = new List<Tarif>();

        public RechneKosten(string datei)
        {
            foreach (string zeile in File.ReadAllLines(datei))
            {
                string[] teil = zeile.Split(';');
                if (teil.Length < 3) continue;
                Tarife.Add(new Tarif { Vorwahl = teil[0].Trim(), Preis = Convert.ToDouble(teil[1], CultureInfo.InvariantCulture), Bemerkung = teil[2].Trim() });
            }
        }

        /// <summary>
        /// Nimmt die laengste Vorwahl, mit der rfnr beginnt: Kosten = angefangene Minuten mal Preis.
        /// </summary>
        public kosten_austrag GetKosten(string rfnr, int sekunden)
        {
            kosten_austrag austrag = new kosten_austrag { kosten = 0, bemerkung = "kein Tarif fuer " + rfnr };
            int laenge = -1;
            foreach (Tarif tarif in Tarife)
            {
                if (rfnr.StartsWith(tarif.Vorwahl) && tarif.Vorwahl.Length > laenge)
                {
                    laenge = tarif.Vorwahl.Length;
                    int minuten = (sekunden + 59) / 60;
                    austrag.kosten = Math.Round(minuten * tarif.Preis, 2);
                    austrag.bemerkung = tarif.Bemerkung;
                }
            }
            return austrag;
        }
    }
}
