using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;

namespace FIAStoCIL
{
    /// <summary>
    /// Each instance has its own running number, output layout, command list and room table. The
    /// duration fields D_S, D_M and D_s are static, so all instances share them.
    /// </summary>
    public class CilVonNach
    {
        /// <summary>
        /// One room's stored data, kept by value in Nstn. Changing an entry means copying it out,
        /// setting the field and writing the copy back at the same index, as every Set method below
        /// does. New entries get fixed-width blanks (six characters for the dates, four for
        /// W_Zeit), so they can be concatenated straight into fixed-width replies.
        /// </summary>
        public struct TlnDat
        {
            /// <summary>
            /// Room number as an int. Lookups compare it with Convert.ToInt16 of the room text, so
            /// "0101" and "101" find the same entry.
            /// </summary>
            public int Nst;
            public string Name;
            /// <summary>
            /// InDat and OutDat are kept at six characters, padded or set to six spaces, so that
            /// query replies keep their columns.
            /// </summary>
            public string InDat;
            public string OutDat;
            /// <summary>
            /// Four characters. Four spaces mean no wake time, and SetNstWeckzeit derives W_Stat
            /// from exactly that value.
            /// </summary>
            public string W_Zeit;
            /// <summary>
            /// Set to 0 or 1 by SetNstWeckzeit; SetNst copies whatever WeckSta it is given.
            /// </summary>
            public int W_Stat;
            /// <summary>
            /// Parsed with Convert.ToInt16 in SetNstRoomStatus; a query prints it modulo 10000 in
            /// four columns.
            /// </summary>
            public int R_Stat;
            public int G_Stat;
            /// <summary>
            /// Set to 0 or 1 by SetNstBarUnbar; SetNst changes it only for values below 3.
            /// </summary>
            public int A_ber;
            /// <summary>
            /// New entries get 6. The language number given to CheckIn and DataChange is turned
            /// into a two-letter code there, and unlisted values become EA.
            /// </summary>
            public int Sprache;
            /// <summary>
            /// Parsed from one column of the incoming record. New entries get 10, which the short
            /// query layout prints as 0, because kuerzen(10, 10) keeps only the last digit.
            /// </summary>
            public int Credit;
            /// <summary>
            /// New entries get 1; only the long query layout prints it.
            /// </summary>
            public int ZiZiwahl;
        }

        /// <summary>
        /// Chooses the layout of the line NachCil returns for a PS record, unless the VirtualCOM
        /// setting selects its own layout first.
        /// </summary>
        public enum CilType
        {
            CIL1,
            CIL2,
            CIL3
        }; 

        private CilType myCilType;
        /// <summary>
        /// Running number written into each returned line. It is incremented before use and then
        /// reduced modulo 999. Starting from 1, the first line carries 002, and after 998 comes 0,
        /// so 999 never appears. Head prints it before incrementing.
        /// </summary>
        private int LfNr = 1;
        /// <summary>
        /// Configuration entries. The first two characters name a record type, and from index 5 on
        /// each pair of characters names one parameter code. PrPara and the RE and PS loops in
        /// NachCil read them this way. An entry shorter than two characters, or with an odd count
        /// of characters after index 5, makes Substring throw.
        /// </summary>
        private List<string> Befehlsliste;
        /// <summary>
        /// Scratch buffer for the pipe record being built; each builder resets it before appending.
        /// </summary>
        private string sendstring = "";
        /// <summary>
        /// D_S, D_M and D_s hold the last parsed duration, split by decimal digits; the cost lookup
        /// weights them as 3600, 60 and 1 seconds. They are static and keep their previous values
        /// when a PS record is read without a configured DU code.
        /// </summary>
        private static int D_S;
        private static int D_M;
        private static int D_s;

        /// <summary>
        /// Kind passed with the Meldung event. This class raises MELDUNG for problems and AUFTRAG
        /// for the result text of ClassUMC calls.
        /// </summary>
        public enum MeldungsTye
        { 
            STATUS,
            MELDUNG,
            AUFTRAG,
            EMPFANG
        }

        /// <summary>
        /// The field holds the same list object as the caller, so entries added to it later are
        /// seen by PrPara. Assigning a new list to the caller's variable afterwards does not reach
        /// this field. Nstn starts empty.
        /// </summary>
        public CilVonNach(ref List<string> inBefehlsliste, CilType typ)
        {
            myCilType = typ;
            Befehlsliste = inBefehlsliste;
            Nstn = new List<TlnDat>();
        }

        /// <summary>
        /// Converts one pipe record into a fixed-width line. AuchEinheiten derives units from an
        /// amount, AuchKosten derives an amount from units, KostenPerPulse is the price of one
        /// unit, and TA_Geteilt divides the raw TA amount. Instead of a numbered line, the result
        /// can be the text "DR" or one of the ERROR strings.
        /// </summary>
        public string NachCil(string indata, bool AuchEinheiten, bool AuchKosten, double KostenPerPulse, 
            int TA_Geteilt)
        {
            // Drops the last character, which in a complete record is the closing '|', before
            // splitting. Example: "WR|RN101|TI063000|" gives WR, RN101 and TI063000. An empty
            // indata makes Substring throw out of this method.
            string[] part = indata.Substring(0, indata.Length - 1).Split(new char[] { '|' });
            // One timestamp serves the whole record, so the date and time columns of a line come
            // from the same moment.
            System.DateTime myDatetime = System.DateTime.Now;
            string datum = "";
            string zeit = "";
            string nst = "";
            string rfnr = "";
            // When their codes are not configured for PS, betrag, eCount and dauer keep the start
            // value 0 and sPosting stays empty.
            double betrag = 0;
            int eCount = 0;
            int dauer = 0;
            string sPosting = "";
            // Field 0 is the record type and selects the branch below.
            string myType = part[0];
            int index;
            string sPara;
            int i;


            switch (myType)
            {
                // DR is passed back unchanged as the literal text "DR", without a running number.
                case "DR":
                    {
                        return "DR";
                    }
                case "WA":
                    {
                        string cilStatus = "0";
                        // AS becomes a one-character status: OK gives 0, NR gives 2, and anything
                        // else, including a missing AS, gives 1.
                        string Status = getParameter(part, "AS");
                        if (Status == "OK")
                            cilStatus = "0";
                        else if (Status == "NR")
                            cilStatus = "2";
                        else
                            cilStatus = "1";
                        // Only HHMM of the time is kept. A missing TI yields "" from getParameter,
                        // and Substring then throws out of NachCil.
                        zeit = getParameter(part, "TI").Substring(0, 4);
                        nst = getParameter(part, "RN");
                        LfNr++;
                        LfNr %= 999;
                        // WA, WR and WC share one layout: code, running number, today's date and
                        // time, room, 62 blank columns, the requested time and, for WA and WR, a
                        // status digit. The room is left-aligned in four columns and is not cut
                        // when it is longer.
                        return String.Format("{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} {5,62} {6,4} {7,1} ",
                            41, LfNr, myDatetime.ToString("yyMMdd"), myDatetime.ToString("HHmm"), nst, " ", zeit, cilStatus);
                    }
                case "WR":
                    {
                        zeit = getParameter(part, "TI").Substring(0, 4);
                        nst = getParameter(part, "RN");
                        LfNr++;
                        LfNr %= 999;
                        // WR uses code 40 and always writes status 0.
                        return String.Format("{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} {5,62} {6,4} {7,1} ",
                            40, LfNr, myDatetime.ToString("yyMMdd"), myDatetime.ToString("HHmm"), nst, " ", zeit, 0);
                    }
                case "WC":
                    {
                        zeit = getParameter(part, "TI").Substring(0, 4);
                        nst = getParameter(part, "RN");
                        LfNr++;
                        LfNr %= 999;
                        // WC uses code 42 and has no status column.
                        return String.Format("{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} {5,62} {6,4} ",
                            42, LfNr, myDatetime.ToString("yyMMdd"), myDatetime.ToString("HHmm"), nst, " ", zeit);
                    }
                // Room status record. Only the RN and RS codes configured for RE are used; ML, VM,
                // CT and PP are looked up and their values discarded.
                case "RE":
                    // Declared before the block so it is in scope for the whole RE case. Date and
                    // time are always the current ones, never taken from the record.
                    string sStatus = "";
                    datum = myDatetime.ToString("yyMMdd");
                    zeit = myDatetime.ToString("HHmm");
                    {
                        // Every RE entry of Befehlsliste is scanned, so a code listed in two
                        // entries is read twice and the last read wins.
                        for (index = 0; index < Befehlsliste.Count; index++)
                        {
                            if (Befehlsliste[index].Substring(0, 2) == "RE")
                            {
                                for (i = 5; i < Befehlsliste[index].Length; i += 2)
                                {
                                    sPara = Befehlsliste[index].Substring(i, 2);
                                    switch (sPara)
                                    {
                                        case "RN":
                                            {
                                                try
                                                {
                                                    nst = getParameter(part, "RN");
                                                }
                                                catch
                                                {
                                                    nst = "";
                                                }
                                            }
                                            break;
                                        case "ML":
                                            {
                                                getParameter(part, "ML");
                                                break;
                                            }
                                        case "RS":
                                            {
                                                // RS stays text here and is converted to a number
                                                // only inside SetNstRoomStatus.
                                                sStatus = getParameter(part, "RS");
                                                break;
                                            }
                                        case "VM":
                                            {
                                                getParameter(part, "VM");
                                                break;
                                            }
                                        case "CT":
                                            {
                                                getParameter(part, "CT");
                                                break;
                                            }
                                        case "PP":
                                            {
                                                getParameter(part, "PP");
                                                break;
                                            }
                                    }
                                }
                            }
                        }
                        // Code 50 line: the status text follows 57 blank columns and is
                        // left-aligned in four.
                        const string RESPONSE2 = "{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} {5,57} {6,-4} ";
                        // A line is built only when RS was both configured and present in the
                        // record. Otherwise the result is "ERROR" and the running number is not
                        // advanced.
                        if (sStatus != "")
                        {
                            LfNr++;
                            LfNr %= 999;
                            // The room table is updated before the line is formatted. A
                            // non-numeric room or status is caught and logged inside
                            // SetNstRoomStatus, and the line is still returned.
                            SetNstRoomStatus(nst, sStatus);
                            return String.Format(RESPONSE2, 50, LfNr, datum, zeit, nst, " ", sStatus);
                        }
                        else
                            return "ERROR";
                    }
                // Call charge record. The first Befehlsliste entry of type PS decides which codes
                // are read. The method returns from inside that entry's loop, so later PS entries
                // are never reached; with no PS entry at all the result is "ERROR 2".
                case "PS":
                    {
                        for (index = 0; index < Befehlsliste.Count; index++)
                        {
                            if (Befehlsliste[index].Substring(0, 2) == "PS")
                            {
                                for (i = 5; i < Befehlsliste[index].Length; i += 2)
                                {
                                    sPara = Befehlsliste[index].Substring(i, 2);
                                    switch (sPara)
                                    {
                                        case "DA":
                                            {
                                                try
                                                {
                                                    // A missing DA gives "" here without throwing, so
                                                    // today's date is taken for it as well.
                                                    datum = getParameter(part, "DA");
                                                    if (datum == "") datum = myDatetime.ToString("yyMMdd");
                                                }
                                                catch
                                                {
                                                    datum = myDatetime.ToString("yyMMdd");
                                                }
                                                break;
                                            }
                                        case "TI":
                                            {
                                                try
                                                {
                                                    // Keeps HHMM. A missing TI, or one shorter than four
                                                    // characters, falls back to the current time.
                                                    zeit = getParameter(part, "TI").Substring(0, 4);
                                                }
                                                catch
                                                {
                                                    zeit = myDatetime.ToString("HHmm");
                                                }
                                                break;
                                            }
                                        case "RN":
                                            {
                                                try
                                                {
                                                    nst = getParameter(part, "RN");
                                                }
                                                catch
                                                {
                                                    nst = "";
                                                }
                                                break;
                                            }
                                        case "TA":
                                            {
                                                try
                                                {
                                                    betrag = Convert.ToDouble(getParameter(part, "TA")) / TA_Geteilt;  //PBX B1-E
                                                }
                                                catch
                                                {
                                                    betrag = 0;
                                                }
                                                break;
                                            }
                                        case "DD":
                                            {
                                                try
                                                {
                                                    rfnr = getParameter(part, "DD");
                                                }
                                                catch
                                                {
                                                    rfnr = "";
                                                }
                                                break;
                                            }
                                        case "DU":
                                            {
                                                try
                                                {
                                                    // A DU that is missing or not a whole number becomes
                                                    // 1, which after the split below means one second.
                                                    dauer = Convert.ToInt32(getParameter(part, "DU"));
                                                }
                                                catch
                                                {
                                                    dauer = 1;
                                                }
                                                // Splits the number by decimal digits. Example:
                                                // 13045 gives D_S 1, D_M 30 and D_s 45, which the
                                                // cost lookup below turns into 3600 + 1800 + 45 =
                                                // 5445 seconds.
                                                D_S = (dauer / 10000);
                                                D_M = ((dauer % 10000) / 100);
                                                D_s = (dauer % 100);
                                                break;
                                            }
                                        case "MA":
                                            {
                                                try
                                                {
                                                    getParameter(part, "MA");
                                                }
                                                catch
                                                {
                                                }
                                                break;
                                            }
                                        case "M#":
                                            {
                                                try
                                                {
                                                    getParameter(part, "M#");
                                                }
                                                catch
                                                {
                                                }
                                                break;
                                            }
                                        case "MP":
                                            {
                                                try
                                                {
                                                    // MP is a unit count. When it is above 0 and
                                                    // AuchKosten is set, it replaces the amount below.
                                                    eCount = Convert.ToInt32(getParameter(part, "MP"));
                                                }
                                                catch
                                                {
                                                    eCount = 0;
                                                }
                                                break;
                                            }
                                        case "PT":
                                            {
                                                try
                                                {
                                                    getParameter(part, "PT");
                                                }
                                                catch
                                                {
                                                }
                                                break;
                                            }
                                        case "P#":
                                            {
                                                try
                                                {
                                                    // Passed on to PaAnTelAnl as the P# field of the PA
                                                    // record.
                                                    sPosting = getParameter(part, "P#");
                                                }
                                                catch
                                                {
                                                    sPosting = "0"; 
                                                }
                                                break;
                                            }
                                        case "SO":
                                            {
                                                try
                                                {
                                                    getParameter(part, "SO");
                                                }
                                                catch
                                                {
                                                }
                                                break;
                                            }
                                        default:
                                            {
                                                // Any configured code not handled above is reported
                                                // through Meldung once per occurrence and otherwise
                                                // ignored.
                                                if (Meldung != null)
                                                {
                                                    Meldung(this, MeldungsTye.MELDUNG, "falscher Parameter in PS" );
                                                }
                                                break;
                                            }

                                    }

                                }

                                // Rounds any fraction below a cent upward. Example: 1.231 gives
                                // 12310 % 100 = 10, so 0.005 is added and Math.Round gives 1.24;
                                // an amount without such a fraction is only rounded.
                                if ((int)(betrag * 10000) % 100 > 0)
                                    betrag = betrag + 0.005;

                                betrag = Math.Round(betrag, 2);

                                // Units take precedence. With MP units and AuchKosten set, the
                                // amount becomes units times KostenPerPulse, e.g. 11 units at 0.12
                                // give 1.32, even when TA carried a different amount.
                                if (eCount > 0 && AuchKosten == true)
                                {
                                    betrag = eCount * KostenPerPulse;
                                }
                                else if (betrag > 0)
                                {
                                    if (AuchEinheiten == true)
                                    {
                                        // Derives units from the amount in whole cents, rounding
                                        // up. Example: 1.24 at 0.12 gives 124 / 12 = 10 with
                                        // remainder 4, so 11 units. This also runs when MP gave
                                        // units but AuchKosten is off, and then replaces them.
                                        // KostenPerPulse must be at least 0.01, since 0 cents
                                        // would make the integer division throw.
                                        int mod = (int)((betrag) * 100) % (int)((KostenPerPulse) * 100);
                                        eCount = (int)((betrag) * 100) / (int)((KostenPerPulse) * 100);
                                        if (mod > 0)
                                            eCount++;
                                    }
                                }

                                // With no amount from TA or units, the charge is looked up from
                                // rfnr and the duration in seconds. The D_ fields may still hold
                                // an earlier record's duration when DU is not configured.
                                if (betrag == 0)
                                {
                                    int sekunden = 0;
                                    try
                                    {
                                        sekunden = D_S * 3600;
                                        sekunden = sekunden + D_M * 60;
                                        sekunden += D_s;
                                    }
                                    catch{}

                                    // GetKosten returns an amount and a remark. Both are logged
                                    // through MainForm.Meldung together with room, rfnr and the
                                    // raw DU value.
                                    RechneKosten.kosten_austrag kosten = MainForm.kostenrechner.GetKosten(rfnr, sekunden);
                                    betrag = kosten.kosten;
                                    MainForm.Meldung("Nst." + nst + " Rfn." + rfnr + " Dauer." + dauer.ToString() + " Geb. " + betrag.ToString() + " " + kosten.bemerkung);
                                }

                                // The VirtualCOM setting with VComNr "0" selects a '$'-prefixed
                                // layout and is checked before CilType.
                                if (MainForm.Conf.VirtualCOM == true && MainForm.Conf.VComNr == "0")
                                {
                                    if (rfnr.Length > 20)
                                    {
                                        rfnr = rfnr.Substring(0, 20);
                                    }
                                    // Date and time are split into two-digit pieces joined by
                                    // colons, so datum needs six and zeit four characters; a
                                    // shorter DA value makes Substring throw out of NachCil. The
                                    // running number appears twice, and the duration is printed
                                    // from the D_S, D_M and D_s parts.
                                    const string RESPONSE = "${0,1:0} {1,4:0000} {1,4:0000} a    {2,-4} {3,2}:{4,2}:{5,2} {6,2}:{7,2} {8,9:#####0.00} {9,-20} {10,2:00}:{11,2:00}:{12,2:00} ";
                                    LfNr++;
                                    LfNr %= 999;
                                    // The PA record, if PA is configured, goes out on the
                                    // sendComand event before this line is returned. The same
                                    // order holds in the three CilType branches below.
                                    PaAnTelAnl(nst, sPosting);

                                    return String.Format(RESPONSE, 0, LfNr, nst, datum.Substring(0, 2), datum.Substring(2, 2),
                                        datum.Substring(4, 2), zeit.Substring(0, 2), zeit.Substring(2, 2), betrag, rfnr, D_S, D_M, D_s);
                                }
                                else
                                {
                                    switch (myCilType)
                                    {
                                        case CilType.CIL1:
                                            {
                                                if (rfnr.Length > 20)
                                                {
                                                    rfnr = rfnr.Substring(0, 20);
                                                }
                                                // CIL1 carries the raw DU value in five digits and
                                                // the units in four, but no amount; rfnr is
                                                // right-aligned in 20 columns. A value wider than
                                                // its field widens the line instead of being cut,
                                                // e.g. a DU of 123456 takes six columns.
                                                const string RESPONSE = "{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} {5,5:00000} {6,4:0000} {7,20} a {8,26: } ";
                                                LfNr++;
                                                LfNr %= 999;
                                                PaAnTelAnl(nst, sPosting);
                                                return String.Format(RESPONSE, 0, LfNr, datum, zeit, nst, dauer, eCount, rfnr, " ");
                                            }
                                        case CilType.CIL2:
                                            {
                                                if (rfnr.Length > 20)
                                                {
                                                    rfnr = rfnr.Substring(0, 20);
                                                }
                                                // CIL2 adds the amount with two decimals in 11
                                                // columns, repeats rfnr left-aligned in two places,
                                                // and ends in CR, a space and LF.
                                                const string RESPONSE1 = "{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} {5,5:00000} {6,4:0000} 0    {7,-20} a                      0000 a {8,11:#######0.00} E 701  0    {9,-20} \r \n";
                                                LfNr++;
                                                LfNr %= 999;
                                                PaAnTelAnl(nst, sPosting);
                                                return String.Format(RESPONSE1, 0, LfNr, datum, zeit, nst, dauer, eCount, rfnr, betrag, rfnr);
                                            }
                                        case CilType.CIL3:
                                            {
                                                // CIL3 keeps up to 24 characters of rfnr instead of
                                                // 20.
                                                if (rfnr.Length > 24)
                                                {
                                                    rfnr = rfnr.Substring(0, 24);
                                                }
                                                // CIL3 prints the amount after 27 blank columns and
                                                // pads the end with 52 blanks before CR LF.
                                                const string RESPONSE2 = "{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} {5,5:00000} {6,4:0000} 0    {7,-24} a {8,27: } {9,11:#######0.00} E 701 {10,52: }\r\n";
                                                LfNr++;
                                                LfNr %= 999;
                                                PaAnTelAnl(nst, sPosting);

                                                return String.Format(RESPONSE2, 0, LfNr, datum, zeit, nst, dauer, eCount, rfnr, " ", betrag, " ");
                                            }
                                        default:
                                            {
                                                // Reached only by a CilType value outside CIL1 to
                                                // CIL3, which can come only from a cast integer.
                                                return "ERROR 1";

                                            }
                                    }
                                }
                            }
                        }
                        return "ERROR 2";
                    }
                default:
                    // Any other record type gives "ERROR 3" without advancing the running number.
                    return "ERROR 3"; 
            }
        }

        /// <summary>
        /// Sends a PA record for the room and posting number when a PA entry exists. The fields go
        /// out in the fixed order DA, TI, RN, AS, P#, CT, SO, whatever order Befehlsliste lists
        /// them in. Example with DA, RN and P# configured: "PA|DAyyMMdd|RN101|P#7|". Returns false,
        /// sending nothing, when there is no PA entry.
        /// </summary>
        private bool PaAnTelAnl(string inRoomNummer, string inPostingSequence)
        {
            sendstring = "";
            if (PrPara("PA", null) == true)
            {
                sendstring = "PA";
                if (PrPara("PA", "DA"))
                {
                    sendstring += "|DA" + System.DateTime.Now.ToString("yyMMdd");
                }
                if (PrPara("PA", "TI"))
                {
                    sendstring += "|TI" + System.DateTime.Now.ToString("HHmmss");
                }
                if (PrPara("PA", "RN"))
                {
                    sendstring += "|RN" + inRoomNummer.ToString();
                }
                if (PrPara("PA", "AS"))
                {
                    sendstring += "|ASOK";
                }
                if (PrPara("PA", "P#"))
                {
                    sendstring += "|P#" + inPostingSequence;
                }
                if (PrPara("PA", "CT"))
                {
                    sendstring += "|CT" ;
                }
                if (PrPara("PA", "SO"))
                {
                    sendstring += "|SO" ;
                }
                sendstring +="|";
                sendCommand(sendstring);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Handles one incoming fixed-width record. The command code is in columns 0-1 and the room
        /// in columns 19-22. For the guest-data codes, the name (24, 35 characters), arrival and
        /// departure (60 and 67, six each), language (74, three), credit (78) and class (80)
        /// follow. Returns the echo line, or "" for empty input, unknown codes and any exception.
        /// </summary>
        public string vonCilNachFias(string vomHotel)
        {
            string nst;
            string zeit;
            string name;
            string myIndat;
            string myOutdat;

            int myroom;
            int mylanguage;
            int myclass;
            int myCredit ;

            string fiasText;
            string fwdText;

            TlnDat myDatensatz;


            // Any exception in the parsing below, such as a record too short for a Substring or a
            // non-numeric room, is reported and gives "" through the outer catch.
            if (vomHotel.Length > 0)
            {
                myIndat = "";
                myOutdat = "";
                mylanguage = 0;
                myCredit = 0;
                myclass = 0;
                try
                {
                    // Convert.ToInt16 accepts -32768 to 32767 and fails on non-digits. The
                    // builders throw above 9999, and that exception also ends in the outer catch.
                    nst = vomHotel.Substring(19, 4).Trim();
                    myroom = System.Convert.ToInt16(nst);
                    // There are two dispatch tables. For any telanl setting but the one tested
                    // here, the record is applied to the room table and sent on as pipe records
                    // through the builders. For that one setting, it becomes ClassUMC calls or
                    // queued text commands instead.
                    if (MainForm.Conf.telanl != Fias.Fias.TELANL.UCM62XX)
                    {
                        switch (vomHotel.Substring(0, 2))
                        {
                            // Check out 
                            case "60":
                                {
                                    // The name is trimmed, and its listed non-ASCII letters are
                                    // replaced by Umlaute before it is stored and echoed.
                                    name = vomHotel.Substring(24, 35).Trim();
                                    Umlaute(ref name);
                                    myIndat = vomHotel.Substring(60, 6);
                                    myOutdat = vomHotel.Substring(67, 6);
                                    try
                                    {
                                        // Each numeric column falls back to 0 on its own, so a
                                        // blank language field does not stop credit or class from
                                        // being read.
                                        mylanguage = System.Convert.ToInt32(vomHotel.Substring(74, 3));
                                    }
                                    catch
                                    {
                                        mylanguage = 0;
                                    }
                                    try
                                    {
                                        myCredit = System.Convert.ToInt32(vomHotel.Substring(78, 1));
                                    }
                                    catch
                                    {
                                        myCredit = 0;
                                    }
                                    try
                                    {
                                        myclass = System.Convert.ToInt32(vomHotel.Substring(80, 1));
                                    }
                                    catch
                                    {
                                        myclass = 0;
                                    }
                                    // kuerzen keeps only the low digits that fit the field width.
                                    // Example: language 1234 is printed as 234, and credit 12 as
                                    // 2.
                                    fwdText = String.Format(name.PadRight(35, ' ') + " " + myIndat + " " +
                                        myOutdat + " {0,3:000} {1,1:0} ",
                                        kuerzen(1000, mylanguage), kuerzen(10, myCredit));
                                    // Head is exactly 24 characters for rooms below 10000, so the
                                    // guest fields start at column 24, as in the input layout.
                                    fiasText = Head(20, myroom).PadRight(24) + fwdText;

                                    // Check-out stores the guest data with A_ber 0 and R_Stat 0
                                    // before GO is sent. The Credit and Sprache arguments reach
                                    // only an existing entry; a new one gets 10 and 6.
                                    SetNst(true, myroom, name, myIndat, myOutdat, "", 0, 0, myCredit, 1, 0, myclass, mylanguage);

                                    // Turns six digits into dotted pairs, e.g. 123456 into
                                    // 12.34.56. Inserting at 4 first keeps index 2 pointing at the
                                    // right place.
                                    myIndat = myIndat.Insert(4, ".");
                                    myIndat = myIndat.Insert(2, ".");
                                    myOutdat = myOutdat.Insert(4, ".");
                                    myOutdat = myOutdat.Insert(2, ".");
                                    // The GO builder's own line is discarded and only the echo
                                    // above is returned; the running number has advanced once in
                                    // Head and once more in CheckOut.
                                    CheckOut(myroom);
                                    return fiasText;
                                }

                            // Check in 
                            case "61":
                                {
                                    name = vomHotel.Substring(24, 35).Trim();
                                    Umlaute(ref name);
                                    myIndat = vomHotel.Substring(60, 6);
                                    myOutdat = vomHotel.Substring(67, 6);
                                    try
                                    {
                                        mylanguage = System.Convert.ToInt32(vomHotel.Substring(74, 3));
                                    }
                                    catch
                                    {
                                        mylanguage = 0;
                                    }
                                    try
                                    {
                                        myCredit = System.Convert.ToInt32(vomHotel.Substring(78, 1));
                                    }
                                    catch
                                    {
                                        myCredit = 0;
                                    }
                                    try
                                    {
                                        myclass = System.Convert.ToInt32(vomHotel.Substring(80, 1));
                                    }
                                    catch
                                    {
                                        myclass = 0;
                                    }
                                    // Unlike check-out, the language is cut to two digits before
                                    // the three-digit field, so 123 is printed as 023.
                                    fwdText = String.Format(name.PadRight(35, ' ') + " " + myIndat + " " +
                                        myOutdat + " {0,3:000} {1,1:0} ", kuerzen(100, mylanguage), kuerzen(10, myCredit));
                                    fiasText = Head(10, myroom).PadRight(24) + fwdText;
                                    // Check-in stores A_ber 1, which check-out sets back to 0.
                                    SetNst(true, myroom, name, myIndat, myOutdat, "", 0, 1, myCredit, 1, 0, myclass, mylanguage);

                                    myIndat = myIndat.Insert(4, ".");
                                    myIndat = myIndat.Insert(2, ".");
                                    myOutdat = myOutdat.Insert(4, ".");
                                    myOutdat = myOutdat.Insert(2, ".");
                                    try
                                    {
                                        // Convert.ToDateTime reads the dotted text in the current
                                        // culture. If that fails, or CheckIn itself throws, the
                                        // catch calls CheckIn again with today as both arrival and
                                        // departure; a second failure reaches the outer catch.
                                        CheckIn(myroom, 0, false, System.Convert.ToDateTime(myIndat), System.Convert.ToDateTime(myOutdat), name, mylanguage, 0);
                                    }
                                    catch
                                    {
                                        CheckIn(myroom, 0, false, System.DateTime.Now, System.DateTime.Now, name, mylanguage, 0);
                                    }
                                    return fiasText;
                                }

                            // Guestdata update
                            case "62":
                                {
                                    name = vomHotel.Substring(24, 35).Trim();
                                    Umlaute(ref name);
                                    myIndat = vomHotel.Substring(60, 6);
                                    myOutdat = vomHotel.Substring(67, 6);
                                    try
                                    {
                                        mylanguage = System.Convert.ToInt32(vomHotel.Substring(74, 3));
                                    }
                                    catch
                                    {
                                        mylanguage = 0;
                                    }
                                    try
                                    {
                                        myCredit = System.Convert.ToInt32(vomHotel.Substring(78, 1));
                                    }
                                    catch
                                    {
                                        myCredit = 0;
                                    }
                                    try
                                    {
                                        myclass = System.Convert.ToInt32(vomHotel.Substring(80, 1));
                                    }
                                    catch
                                    {
                                        myclass = 0;
                                    }
                                    // The echo copies the language and class columns from the
                                    // input as they are, not the parsed numbers. The name column
                                    // is 36 wide, one more than the 35 characters read.
                                    fiasText = Head(30, myroom).PadRight(24,' ') + name.PadRight(36,' ') + myIndat.PadRight(7,' ') +
                                        myOutdat.PadRight(7,' ') + vomHotel.Substring(74, 3) + " " + vomHotel.Substring(80, 1) + " ";
                                    // Stores the same values as check-in, then DataChange sends
                                    // GC, with the same fallback to today when the dates cannot be
                                    // read.
                                    SetNst(true, myroom, name, myIndat, myOutdat, "", 0, 1, myCredit, 1, 0, myclass, mylanguage);

                                    myIndat = myIndat.Insert(4, ".");
                                    myIndat = myIndat.Insert(2, ".");
                                    myOutdat = myOutdat.Insert(4, ".");
                                    myOutdat = myOutdat.Insert(2, ".");
                                    try
                                    {
                                        DataChange(myroom, 0, false, System.Convert.ToDateTime(myIndat), System.Convert.ToDateTime(myOutdat), name, mylanguage, 0);
                                    }
                                    catch
                                    {
                                        DataChange(myroom, 0, false, System.DateTime.Now, System.DateTime.Now, name, mylanguage, 0);
                                    }
                                    return fiasText;
                                }

                            // MWI on 
                            case "63":
                                {
                                    // The echo is only the padded header. SetMessage sends an RE
                                    // record with MLY when RE lists ML.
                                    fiasText = Head(31, myroom).PadRight(24, ' ');
                                    SetMessage(myroom);
                                    return fiasText;
                                }

                            // MWI off 
                            case "64":
                                {
                                    // Mirrors code 63: LoescheMessage sends MLN, and the header
                                    // carries code 32.
                                    fiasText = Head(32, myroom).PadRight(24, ' ');
                                    LoescheMessage(myroom);
                                    return fiasText;
                                }

                            // Wake up set 
                            case "65":
                                {
                                    // Four digits at column 87, e.g. "0630"; the echo repeats them
                                    // at the same column.
                                    zeit = vomHotel.Substring(87, 4);
                                    // The room table is updated before the time is parsed, so an
                                    // unreadable time still leaves the new W_Zeit stored while the
                                    // outer catch returns "".
                                    SetNstWeckzeit(nst, zeit);

                                    fiasText = Head(40, myroom).PadRight(87, ' ') + zeit + " 1 ";
                                    // The colon gives "06:30", which Convert.ToDateTime reads as
                                    // that time today. SetWeckruf then moves the call to the next
                                    // day if that minute has already passed.
                                    zeit = zeit.Insert(2, ":");
                                    SetWeckruf(myroom, System.Convert.ToDateTime(zeit));
                                    return fiasText;
                                }

                            // Wake up clear 
                            case "66":
                                {
                                    // Four spaces mark the wake time as cleared and set W_Stat to
                                    // 0.
                                    SetNstWeckzeit(nst, "    ");
                                    // A cleared time is echoed as 0000 at column 87.
                                    fiasText = Head(42, myroom).PadRight(87, ' ') + "0000 ";
                                    LoescheWeckruf(myroom);
                                    return fiasText;
                                }

                            // Amtsberechtigung sperren 
                            case "67":
                                {
                                    // A_ber 0 here and 1 in code 68. The echo is the bare
                                    // 24-character header, without padding.
                                    SetNstBarUnbar(nst, 0);
                                    fiasText = Head(43, myroom);
                                    return fiasText;
                                }

                            // Amtsberechtigung freigeben
                            case "68":
                                {
                                    SetNstBarUnbar(nst, 1);
                                    fiasText = Head(44, myroom);
                                    return fiasText;
                                }

                            // Zimmer Abmelden
                            case "69":
                                {
                                    // Code 69 is accepted but produces neither an action nor an
                                    // echo.
                                    return "";
                                }

                            // Doorstatus
                            case "70":
                                {
                                    // Three characters at column 82. SetNstRoomStatus parses them
                                    // as a number and logs a non-numeric value without changing
                                    // the table; the echo repeats them either way.
                                    string status = vomHotel.Substring(82, 3);
                                    SetNstRoomStatus(nst, status);

                                    fiasText = Head(50, myroom).PadRight(82, ' ') + status + " ";
                                    return fiasText;
                                }

                            // Power fail
                            case "71":
                                {
                                    // Code 71 changes nothing and only echoes, with a 1 at column
                                    // 96.
                                    fiasText = Head(51, myroom).PadRight(96, ' ') + "1 ";
                                    return fiasText;
                                }

                            // Query room
                            case "72":
                                {
                                    // getNst returns a copy of the stored entry, or a default one
                                    // named "Zimmer" that is not added to the table.
                                    myDatensatz = getNst(nst);
                                    // There are two reply layouts. The short one prints credit as
                                    // one digit; the long one, chosen by GuestDataLong, prints it
                                    // as up to two digits left-aligned in three columns and adds
                                    // ZiZiwahl. In both, stored values are cut by kuerzen, e.g.
                                    // R_Stat 12345 prints as 2345.
                                    if (MainForm.Conf.GuestDataLong == false)
                                    {
                                        // Name, dates and W_Zeit are concatenated into the format
                                        // string itself. A brace in a stored name therefore makes
                                        // String.Format throw, and the record ends in the outer
                                        // catch.
                                        fwdText = String.Format(myDatensatz.Name.PadRight(35, ' ') + " " +
                                            myDatensatz.InDat + " " + myDatensatz.OutDat + " {0,3:000} {1,1:0}" +
                                            "   {2,-4} " + myDatensatz.W_Zeit + " {3,1:0} {4,1:0} ",
                                            kuerzen(1000, myDatensatz.Sprache), kuerzen(10, myDatensatz.Credit), kuerzen(10000, myDatensatz.R_Stat),
                                            kuerzen(10, myDatensatz.W_Stat), kuerzen(10, myDatensatz.A_ber));
                                    }
                                    else
                                    {
                                        fwdText = String.Format(myDatensatz.Name.PadRight(35, ' ') + " " +
                                            myDatensatz.InDat + " " + myDatensatz.OutDat + " {0,3:000} {1,-3}" +
                                            " {2,-4} " + myDatensatz.W_Zeit + " {3,1:0} {4,1:0} {5,1:0}" + "1 ",
                                            kuerzen(1000, myDatensatz.Sprache), kuerzen(100, myDatensatz.Credit), kuerzen(10000, myDatensatz.R_Stat),
                                            kuerzen(10, myDatensatz.W_Stat), kuerzen(10, myDatensatz.A_ber), kuerzen(10, myDatensatz.ZiZiwahl));
                                    }
                                    // Head uses the entry's Nst, which equals the queried room for
                                    // both found and default entries.
                                    fiasText = Head(52, myDatensatz.Nst).PadRight(24) + fwdText;
                                    return fiasText;
                                }
                            default:
                                {
                                    return "";
                                }

                        }
                    }
                    else if (MainForm.Conf.telanl == Fias.Fias.TELANL.UCM62XX)
                    {
                        // This branch counts with MainForm.LfNr, kept modulo 1000, and advances it
                        // for every record that gets here, including those that produce no echo.
                        // The Head calls below still advance this instance's LfNr as well.
                        MainForm.LfNr++;
                        MainForm.LfNr %= 1000;
                        string befehl;
                        switch (vomHotel.Substring(0, 2))
                        {
                            // Check out 
                            case "60":
                                {
                                    string alles;
                                    // With Kunde "API" in any letter case, the action goes to
                                    // ClassUMC over HTTPS at port 8089 of the configured address,
                                    // and the result text is reported as AUFTRAG. Otherwise text
                                    // commands are queued on the zurMitel list.
                                    if (MainForm.Conf.Kunde.ToUpper() == "API")
                                    {
                                        alles = ClassUMC.checkOut("https://" + MainForm.Conf.FIAS_ADRESS + @":8089/api", MainForm.Conf.Login, MainForm.Conf.Passwort, nst);
                                        // Meldung is raised here without a null check. Without a
                                        // subscriber this throws after the ClassUMC request, and
                                        // the outer catch returns "".
                                        Meldung(this, MeldungsTye.AUFTRAG, "CheckOut Nst " + nst + " " + alles);
                                    }
                                    else
                                    {
                                        // The room is right-aligned in five columns, so "101"
                                        // gives "CHK0   101". The check-out command is followed by
                                        // RST2, the same command used for code 67.
                                        befehl = String.Format("CHK0 {0,5}", nst);
                                        Mitel.zurMitel.Add(befehl);
                                        befehl = String.Format("RST2 {0,5}", nst);
                                        Mitel.zurMitel.Add(befehl);
                                    }
                                    // The remaining fields are parsed only to build the echo; in
                                    // this branch neither the room table nor the sendComand event
                                    // is touched.
                                    name = vomHotel.Substring(24, 35).Trim();
                                    Umlaute(ref name);
                                    myIndat = vomHotel.Substring(60, 6);
                                    myOutdat = vomHotel.Substring(67, 6);
                                    try
                                    {
                                        mylanguage = System.Convert.ToInt32(vomHotel.Substring(74, 3));
                                    }
                                    catch
                                    {
                                        mylanguage = 0;
                                    }
                                    try
                                    {
                                        myCredit = System.Convert.ToInt32(vomHotel.Substring(78, 1));
                                    }
                                    catch
                                    {
                                        myCredit = 0;
                                    }
                                    try
                                    {
                                        myclass = System.Convert.ToInt32(vomHotel.Substring(80, 1));
                                    }
                                    catch
                                    {
                                        myclass = 0;
                                    }
                                    fwdText = String.Format(name.PadRight(35, ' ') + " " + myIndat + " " +
                                        myOutdat + " {0,3:000} {1,1:0} ",
                                        kuerzen(1000, mylanguage), kuerzen(10, myCredit));
                                    fiasText = Head(20, myroom).PadRight(24) + fwdText;
                                    return fiasText;
                                }

                            // Check in 
                            case "61":
                                {
                                    name = vomHotel.Substring(24, 35).Trim();
                                    // A blank name is replaced by "Zimmer" before it is sent.
                                    // Unlike codes 60 and 62, this name does not pass through
                                    // Umlaute.
                                    if (name == "")
                                    {
                                        name = "Zimmer";
                                    }
                                    if (MainForm.Conf.Kunde.ToUpper() == "API")
                                    {
                                        string alles;

                                        alles = ClassUMC.checkIn("https://" + MainForm.Conf.FIAS_ADRESS + @":8089/api", MainForm.Conf.Login, MainForm.Conf.Passwort, nst, name);
                                        Meldung(this, MeldungsTye.AUFTRAG, "CheckIn Nst " + nst + " (" + name + ") " + alles);
                                    }
                                    else
                                    {
                                        befehl = String.Format("CHK1 {0,5}", nst);
                                        Mitel.zurMitel.Add(befehl);
                                        // The name is left-aligned in 20 columns before the room
                                        // and is not cut when longer.
                                        befehl = String.Format("NAM2 {1,-20} {0,5}", nst, name);
                                        Mitel.zurMitel.Add(befehl);
                                        // The three queued commands go in this order: check-in,
                                        // name, then RST3, the command that code 68 also uses.
                                        befehl = String.Format("RST3 {0,5}", nst);
                                        Mitel.zurMitel.Add(befehl);
                                    }
                                    myIndat = vomHotel.Substring(60, 6);
                                    myOutdat = vomHotel.Substring(67, 6);
                                    try
                                    {
                                        mylanguage = System.Convert.ToInt32(vomHotel.Substring(74, 3));
                                    }
                                    catch
                                    {
                                        mylanguage = 0;
                                    }
                                    try
                                    {
                                        myCredit = System.Convert.ToInt32(vomHotel.Substring(78, 1));
                                    }
                                    catch
                                    {
                                        myCredit = 0;
                                    }
                                    try
                                    {
                                        myclass = System.Convert.ToInt32(vomHotel.Substring(80, 1));
                                    }
                                    catch
                                    {
                                        myclass = 0;
                                    }
                                    fwdText = String.Format(name.PadRight(35, ' ') + " " + myIndat + " " +
                                        myOutdat + " {0,3:000} {1,1:0} ", kuerzen(100, mylanguage), kuerzen(10, myCredit));
                                    fiasText = Head(10, myroom).PadRight(24) + fwdText;
                                    return fiasText;
                                }
                            // Guestdata update
                            case "62":
                                {
                                    name = vomHotel.Substring(24, 35).Trim();
                                    // Here the name passes through Umlaute before the blank check,
                                    // so a blank field still ends up as "Zimmer".
                                    Umlaute(ref name);
                                    if (name == "")
                                    {
                                        name = "Zimmer";
                                    }
                                    if (MainForm.Conf.Kunde.ToUpper() == "API")
                                    {
                                        string alles;

                                        alles = ClassUMC.update("https://" + MainForm.Conf.FIAS_ADRESS + @":8089/api", MainForm.Conf.Login, MainForm.Conf.Passwort, nst, name);
                                        Meldung(this, MeldungsTye.AUFTRAG, "UpDate Nst " + nst + " (" + name + ") " + alles);
                                    }
                                    else
                                    {
                                        // Without the API, a guest-data update only renames the
                                        // room.
                                        befehl = String.Format("NAM2 {1,-20} {0,5}", nst, name);
                                        Mitel.zurMitel.Add(befehl);
                                    }
                                    myIndat = vomHotel.Substring(60, 6);
                                    myOutdat = vomHotel.Substring(67, 6);
                                    try
                                    {
                                        mylanguage = System.Convert.ToInt32(vomHotel.Substring(74, 3));
                                    }
                                    catch
                                    {
                                        mylanguage = 0;
                                    }
                                    try
                                    {
                                        myCredit = System.Convert.ToInt32(vomHotel.Substring(78, 1));
                                    }
                                    catch
                                    {
                                        myCredit = 0;
                                    }
                                    try
                                    {
                                        myclass = System.Convert.ToInt32(vomHotel.Substring(80, 1));
                                    }
                                    catch
                                    {
                                        myclass = 0;
                                    }
                                    fiasText = Head(30, myroom).PadRight(24, ' ') + name.PadRight(36, ' ') + myIndat.PadRight(7, ' ') +
                                        myOutdat.PadRight(7, ' ') + vomHotel.Substring(74, 3) + " " + vomHotel.Substring(80, 1) + " ";

                                    return fiasText;
                                }

                            // MWI on 
                            case "63":
                                {
                                    // With Kunde "API" the message lamp is not handled: nothing is
                                    // sent, and "" means no echo.
                                    if (MainForm.Conf.Kunde.ToUpper() != "API")
                                    {
                                        befehl = String.Format("MW 1 {0,5}", nst);
                                        Mitel.zurMitel.Add(befehl);
                                    }
                                    else
                                    {
                                        return "";
                                    }
                                    fiasText = Head(31, myroom).PadRight(24, ' ');
                                    return fiasText;
                                }

                            // MWI off 
                            case "64":
                                {
                                    if (MainForm.Conf.Kunde.ToUpper() != "API")
                                    {
                                        befehl = String.Format("MW 0 {0,5}", nst);
                                        Mitel.zurMitel.Add(befehl);
                                    }
                                    else
                                    {
                                        return "";
                                    }
                                    fiasText = Head(32, myroom).PadRight(24, ' ');
                                    return fiasText;
                                }

                            // Wake up set 
                            case "65":
                                {
                                    zeit = vomHotel.Substring(87, 4);
                                    if (MainForm.Conf.Kunde.ToUpper() == "API")
                                    {
                                        string alles;
                                        DateTime weckdatum;
                                        int jetztmin;
                                        int nachtmin;

                                        // Picks the date for the API call: a wake time earlier in
                                        // the day than now means tomorrow. Example: at 22:15 (1335
                                        // minutes), 0630 (390) is earlier, so tomorrow's date is
                                        // sent; a time equal to the current minute stays today.
                                        jetztmin = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
                                        // Hours and minutes are parsed separately from columns
                                        // 87-88 and 89-90. Non-digits throw to the outer catch
                                        // before anything is sent.
                                        nachtmin = System.Convert.ToInt32(vomHotel.Substring(87, 2)) * 60 + System.Convert.ToInt32(vomHotel.Substring(89, 2));
                                        weckdatum = System.DateTime.Now;
                                        if (nachtmin < jetztmin)
                                        {
                                            weckdatum = weckdatum.AddDays(1);
                                        }

                                        // The API gets the date as yyyyMMdd, the four-digit time
                                        // and "1" to set the call.
                                        alles = ClassUMC.setzeWeckruf("https://" + MainForm.Conf.FIAS_ADRESS + @":8089/api", MainForm.Conf.Login, MainForm.Conf.Passwort, nst, weckdatum.ToString("yyyyMMdd"), zeit, "1");
                                        Meldung(this, MeldungsTye.AUFTRAG, "Weckruf Nst " + nst + " um " + zeit + " " + alles);
                                    }
                                    else
                                    {
                                        // Wake time in four columns, directly followed by the room
                                        // in five: "0630" and "101" give "WKP0630  101".
                                        befehl = String.Format("WKP{1,4}{0,5}", nst, zeit);
                                        Mitel.zurMitel.Add(befehl);
                                    } 
                                    // On both paths, the wake time is also stored in the room
                                    // table, which sets W_Stat to 1.
                                    SetNstWeckzeit(nst, zeit);

                                    fiasText = Head(40, myroom).PadRight(87, ' ') + zeit + " 1 ";
                                    return fiasText;
                                }

                            // Wake up clear 
                            case "66":
                                {
                                    zeit = vomHotel.Substring(87, 4);
                                    if (MainForm.Conf.Kunde.ToUpper() == "API")
                                    {
                                        string alles;
                                        // Clearing sends today's date, the current time formatted
                                        // with "hhmm" (the 12-hour clock) and "0".
                                        alles = ClassUMC.setzeWeckruf("https://" + MainForm.Conf.FIAS_ADRESS + @":8089/api", MainForm.Conf.Login, MainForm.Conf.Passwort, nst, DateTime.Now.ToString("yyyyMMdd"), DateTime.Now.ToString("hhmm"), "0");
                                        Meldung(this, MeldungsTye.AUFTRAG, "Weckruf gelöscht Nst "+nst+" "+alles);
                                    }
                                    else
                                    {
                                        // Four blanks in the time field: room 101 gives "WKP
                                        // 101".
                                        befehl = String.Format("WKP{1,4}{0,5}", nst, "    ");
                                        Mitel.zurMitel.Add(befehl);
                                    }
                                    // In this branch the room table keeps its stored wake time.
                                    fiasText = Head(42, myroom).PadRight(87, ' ') + "0000 ";
                                    return fiasText;
                                }

                            // Amtsberechtigung sperren 
                            case "67":
                                {
                                    if (MainForm.Conf.Kunde.ToUpper() == "API")
                                    {
                                        string alles;
                                        // Blocking passes "0" and releasing (code 68) passes "3";
                                        // on the API path neither produces an echo.
                                        alles = ClassUMC.barunbar("https://" + MainForm.Conf.FIAS_ADRESS + @":8089/api", MainForm.Conf.Login, MainForm.Conf.Passwort, nst, "0");
                                        Meldung(this, MeldungsTye.AUFTRAG, "Amtsberechtigung gesperrt Nst "+nst+" "+alles);
                                        return "";
                                    }
                                    else
                                    {
                                        befehl = String.Format("RST2 {0,5}", nst);
                                        Mitel.zurMitel.Add(befehl);
                                    }
                                    // Header only, without padding, as in the other branch.
                                    fiasText = Head(43, myroom);
                                    return fiasText;
                                }

                            // Amtsberechtigung freigeben
                            case "68":
                                {
                                    if (MainForm.Conf.Kunde.ToUpper() == "API")
                                    {
                                        string alles;
                                        alles = ClassUMC.barunbar("https://" + MainForm.Conf.FIAS_ADRESS + @":8089/api", MainForm.Conf.Login, MainForm.Conf.Passwort, nst, "3");
                                        Meldung(this, MeldungsTye.AUFTRAG, "Amtsberechtigung für Nst "+nst+" "+alles);
                                        return "";
                                    }
                                    else
                                    {
                                        befehl = String.Format("RST3 {0,5}", nst);
                                        Mitel.zurMitel.Add(befehl);
                                    }
                                    fiasText = Head(44, myroom);
                                    return fiasText;
                                }

                            // Zimmer Abmelden
                            case "69":
                                {
                                    return "";
                                }

                            // Power fail
                            case "71":
                                {
                                    fiasText = Head(51, myroom).PadRight(96, ' ') + "1 ";
                                    return fiasText;
                                }
                            // Also covers codes 70 and 72, which this branch does not handle.
                            default:
                                {
                                    return "";
                                }

                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends with "", reported through Meldung when there is a
                    // subscriber. Actions already taken before the failure are not undone.
                    if (Meldung != null) Meldung(this, MeldungsTye.MELDUNG, ex.Message);
                    return "";
                }
            }
            // Empty input returns "" without touching any state.
            return "";

        }

        /// <summary>
        /// Builds the 24-character header shared by all echo lines: code, running number, date and
        /// time, and room. Example: code 10, LfNr 5 and room 101 give "10 005 yyMMdd HHmm 101  ".
        /// LfNr is printed first and advanced afterwards, while the builders advance it before
        /// printing.
        /// </summary>
        public string Head(int Auftrag, int Nst)
        {
            DateTime myDatetime = System.DateTime.Now;

            // kuerzen keeps the running number under 1000 and the room under 10000, so neither field
            // can grow wider than its column.
            string tmp = String.Format("{0,2:00} {1,3:000} {2,11:yyMMdd HHmm} {3,-4} ",
                                                Auftrag, kuerzen(1000, LfNr), myDatetime, kuerzen(10000, Nst));

            LfNr++;
            LfNr %= 999;
            return tmp;
        }

        /// <summary>
        /// Returns the remainder: the value is cut to the digits below maxwert so it fits a fixed
        /// column. Example: kuerzen(100, 1234) = 34.
        /// </summary>
        private int kuerzen(int maxwert, int wert)
        {
            // The C# remainder keeps the sign of wert, so a negative value stays negative:
            // kuerzen(10, -12) is -2.
            return wert % maxwert;
        }

        /// <summary>
        /// Replaces each character above code 127 in place. Each of twelve listed codes becomes one
        /// of the ASCII letters o, O, u, U, a, A (two codes per letter), and any other becomes '?';
        /// characters up to 127 are copied. The string is reassigned only when a replacement
        /// happened, and its length stays the same.
        /// </summary>
        private void Umlaute(ref string inString)
        {
            int toBearbeiten = 0;
            // A fixed 512-byte buffer: input longer than 512 characters throws
            // IndexOutOfRangeException. The callers here pass names of at most 35 characters.
            byte[] ergebnis = new byte[512];
            Boolean kenn = false;
            int myLength = inString.Length;
            int ii = 0;
            int j = 0;

            while (ii < inString.Length)
            {
                // Compared as a UTF-16 code unit, so a character outside the basic plane counts as
                // two units, each becoming '?'.
                toBearbeiten = inString[ii];
                if (toBearbeiten > 127)
                {
                    kenn = true;
                    if (toBearbeiten == 8221 || toBearbeiten == 246)
                    {
                        ergebnis[j] = (byte)'o';
                    }
                    else if (toBearbeiten == 8482 || toBearbeiten == 214)
                    {
                        ergebnis[j] = (byte)'O';
                    }
                    else if (toBearbeiten == 129 || toBearbeiten == 252)
                    {
                        ergebnis[j] = (byte)'u';
                    }
                    else if (toBearbeiten == 353 || toBearbeiten == 220)
                    {
                        ergebnis[j] = (byte)'U';
                    }
                    else if (toBearbeiten == 8222 || toBearbeiten == 228)
                    {
                        ergebnis[j] = (byte)'a';
                    }
                    else if (toBearbeiten == 381 || toBearbeiten == 196)
                    {
                        ergebnis[j] = (byte)'A';
                    }
                    else
                        ergebnis[j] = (byte)'?';
                }
                else
                {
                    ergebnis[j] = (byte)toBearbeiten;
                }
                ii++;
                j++;
            }
            // kenn records whether anything was replaced; pure ASCII input keeps the original
            // string object.
            if (kenn == true)
            {
                // Every byte written is below 128, so decoding with the system default encoding
                // gives back the same ASCII text, myLength characters long.
                inString = ASCIIEncoding.Default.GetString(ergebnis, 0, myLength);
            }
        }

        /// <summary>
        /// Returns the text after the two-character code of the first field that starts with
        /// welche, or "" when none does. Matching is case-sensitive and also covers field 0, the
        /// record type. A field shorter than two characters, such as the empty one from "||",
        /// throws inside the loop and makes the whole search return "", even if a later field would
        /// match.
        /// </summary>
        public string getParameter(string[] zeilen, string welche)
        {
            try
            {
                for (int i = 0; i < zeilen.Length; i++)
                {
                    if (zeilen[i].Substring(0, 2) == welche)
                    {
                        return zeilen[i].Substring(2);
                    }
                }
                return "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// With Para null, tells whether any Befehlsliste entry has record type Rec; otherwise,
        /// whether any such entry lists Para among its code pairs. Entries of other types are
        /// skipped.
        /// </summary>
        private bool PrPara(string Rec, string Para)
        {
            int i;
            int j;
            for (i = 0; i < Befehlsliste.Count; i++)
            {
                if (Befehlsliste[i].Substring(0, 2) == Rec)
                {
                    // A matching entry is enough when no code is asked for.
                    if (Para == null)
                        return true;
                    // Only aligned pairs from index 5 are compared. Example: with AB and CD
                    // listed, "BC" does not match although those letters stand next to each other.
                    for (j = 5; j < Befehlsliste[i].Length; j += 2)
                    {
                        if (Befehlsliste[i].Substring(j, 2) == Para)
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Sends a GI record for the room and returns a code 10 line, or an error text when GI is
        /// not configured. Throws ArgumentException for rooms above 9999.
        /// </summary>
        public string CheckIn(int RoomNr, int ResNr, bool Shareflag, DateTime inDate, DateTime outDate, string Name, int Sprache, int ClassOffService)
        {
            if (RoomNr > 9999)
            {
                throw (new ArgumentException(" Zimmernummer > 9999"));
            }
            string mySprache = "EA";
            // Maps the language number to the GL code: 4 IT, 5 FR, 6 GE, 11 SP, anything else EA.
            // Example: the default 6 of a new room entry gives GLGE.
            switch (Sprache)
            {
                case 5:
                    {
                        mySprache = "FR";
                        break;
                    }
                case 6:
                    {
                        mySprache = "GE";
                        break;
                    }
                case 4:
                    {
                        mySprache = "IT";
                        break;
                    }
                case 11:
                    {
                        mySprache = "SP";
                        break;
                    }
                default:
                    {
                        mySprache = "EA";
                        break;
                    }
            }

            // One timestamp serves the DA and TI fields and the returned line.
            DateTime myDatetime = System.DateTime.Now;
            sendstring = "";
            // Nothing is sent unless a GI entry exists. Each field is then added only if GI lists
            // its code, always in this fixed order, and CS, GS, G#, GV, GG and NP carry the
            // constant values 3, N, 1, 0, 0 and N.
            if (PrPara("GI", null) == true)
            {
                sendstring = "GI";
                if (PrPara("GI", "DA"))
                {
                    sendstring += "|DA" + myDatetime.ToString("yyMMdd");
                    
                }
                if (PrPara("GI", "TI"))
                {
                    sendstring += "|TI" + myDatetime.ToString("HHmmss");
                }
                if (PrPara("GI", "RN"))
                {
                    sendstring += "|RN" + RoomNr.ToString();
                }
                if (PrPara("GI", "GN"))
                    {
                        sendstring += "|GN" + Name;
                    }
                if (PrPara("GI", "CS"))
                {
                    sendstring += "|CS3";
                }
                if (PrPara("GI", "GS"))
                {
                    sendstring += "|GSN";
                }
                if (PrPara("GI", "GA"))
                {
                    sendstring += "|GA" + inDate.ToString("yyMMdd");
                }
                if (PrPara("GI", "GD"))
                {
                    sendstring += "|GD" + outDate.ToString("yyMMdd");
                }
                if (PrPara("GI", "GL"))
                {
                    sendstring = sendstring + "|GL" + mySprache;
                }
                if (PrPara("GI", "GF"))
                {
                    sendstring += "|GF";
                }
                if (PrPara("GI", "GT"))
                {
                    sendstring += "|GT";
                }
                if (PrPara("GI", "G#"))
                {
                    sendstring += "|G#1";
                }
                if (PrPara("GI", "GV"))
                {
                    sendstring += "|GV0";
                }
                if (PrPara("GI", "GG"))
                {
                    sendstring += "|GG0";
                }
                if (PrPara("GI", "NP"))
                {
                    sendstring += "|NPN";
                }
                if (PrPara("GI", "TV"))
                {
                    sendstring += "|TV";
                }
                if (PrPara("GI", "VR"))
                {
                    sendstring += "|VR";
                }
                if (PrPara("GI", "A0"))
                {
                    sendstring += "|A0";
                }
                if (PrPara("GI", "A1"))
                {
                    sendstring += "|A1";
                }
                sendstring +="|";
                // sendCommand raises the sendComand event; the line is numbered only after that
                // call returns.
                if (sendCommand(sendstring) == true)
                {
                    LfNr++;
                    LfNr %= 999;
                    return String.Format("{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} {5,-35} {6,6} {7,6} {8,3:000} 0 ",
                    10, LfNr, myDatetime.ToString("yyMMdd"), myDatetime.ToString("HHmm"), RoomNr, Name, inDate, outDate, Sprache);
                }
                else
                {
                    return "ERROR beim senden CheckIn";
                }
            }
            else
            {
                // Without a GI entry, the problem is reported through Meldung and an error text is
                // returned; nothing is sent and the running number stays as it is.
                Meldung(this, MeldungsTye.MELDUNG, "GI dieser Recordtype wird nicht unterstüzt.");
                return "ERROR beim senden CheckIn";
            }
        }

        /// <summary>
        /// Works like CheckIn but sends a GC record and returns a code 30 line with both dates as
        /// yyMMdd. Throws ArgumentException for rooms above 9999.
        /// </summary>
        public string DataChange(int RoomNr, int ResNr, bool Shareflag, DateTime inDate, DateTime outDate, 
            string Name, int Sprache, int ClassOffService)
        {
            if (RoomNr > 9999)
            {
                throw (new ArgumentException(" Zimmernummer > 9999"));
            }
            string mySprache = "EA";
            switch (Sprache)
            {
                case 5:
                    {
                        mySprache = "FR";
                        break;
                    }
                case 6:
                    {
                        mySprache = "GE";
                        break;
                    }
                case 4:
                    {
                        mySprache = "IT";
                        break;
                    }
                case 11:
                    {
                        mySprache = "SP";
                        break;
                    }
                default:
                    {
                        mySprache = "EA";
                        break;
                    }
            }
            DateTime myDatetime = System.DateTime.Now;
            sendstring = "";
            // DA, TI, RN, CS, GS, GA, GD and GL are enabled by the GC entry. GN and the fields
            // from GF on are enabled by the GI entry, so they follow the check-in configuration.
            if (PrPara("GC", null) == true)
            {
                sendstring = "GC";
                if (PrPara("GC", "DA"))
                {
                    sendstring += "|DA" + myDatetime.ToString("yyMMdd");
                }
                if (PrPara("GC", "TI"))
                {
                    sendstring += "|TI" + myDatetime.ToString("HHmmss");
                }
                if (PrPara("GC", "RN"))
                {
                    sendstring += "|RN" + RoomNr.ToString();
                }
                if (PrPara("GI", "GN"))
                {
                    sendstring += "|GN" + Name;
                }
                if (PrPara("GC", "CS"))
                {
                    sendstring += "|CS3";
                }
                if (PrPara("GC", "GS"))
                {
                    sendstring += "|GSN";
                }
                if (PrPara("GC", "GA"))
                {
                    sendstring += "|GA" + inDate.ToString("yyMMdd");
                }
                if (PrPara("GC", "GD"))
                {
                    sendstring += "|GD" + outDate.ToString("yyMMdd");
                }
                if (PrPara("GC", "GL"))
                {
                    sendstring = sendstring + "|GL" + mySprache;
                }
                if (PrPara("GI", "GF"))
                {
                    sendstring += "|GF";
                }
                if (PrPara("GI", "GT"))
                {
                    sendstring += "|GT";
                }
                if (PrPara("GI", "G#"))
                {
                    sendstring += "|G#1";
                }
                if (PrPara("GI", "GV"))
                {
                    sendstring += "|GV0";
                }
                if (PrPara("GI", "GG"))
                {
                    sendstring += "|GG0";
                }
                if (PrPara("GI", "NP"))
                {
                    sendstring += "|NPN";
                }
                if (PrPara("GI", "TV"))
                {
                    sendstring += "|TV";
                }
                if (PrPara("GI", "VR"))
                {
                    sendstring += "|VR";
                }
                if (PrPara("GI", "A0"))
                {
                    sendstring += "|A0";
                }
                if (PrPara("GI", "A1"))
                {
                    sendstring += "|A1";
                }
                sendstring +="|";
                if (sendCommand(sendstring) == true)
                {
                    LfNr++;
                    LfNr %= 999;
                    return String.Format("{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} {5,-35} {6,6} {7,6} {8,3:000} 0 ",
                    30, LfNr, myDatetime.ToString("yyMMdd"), myDatetime.ToString("HHmm"), RoomNr, Name, inDate.ToString("yyMMdd"),
                    outDate.ToString("yyMMdd"), Sprache);
                }
                else
                {
                    return "ERROR beim senden Update Guest data";
                }
            }
            else
            {
                Meldung(this, MeldungsTye.MELDUNG, "GC dieser Recordtype wird nicht unterstüzt.");
                return "ERROR beim Update Guest data";
            }
        }

        /// <summary>
        /// Sends a GO record with date, time and room as configured, and returns a code 20 line
        /// with the name "Zimmer", language 000 and today's date in both date columns.
        /// </summary>
        public string CheckOut(int RoomNr)
        {
            if (RoomNr > 9999)
            {
                throw (new ArgumentException(" Zimmernummer > 9999"));
            }
            DateTime myDatetime = System.DateTime.Now;
            sendstring = "";
            if (PrPara("GO", null) == true)
            {
                sendstring = "GO";
                if (PrPara("GO", "DA"))
                {
                    sendstring += "|DA" + myDatetime.ToString("yyMMdd");
                }
                if (PrPara("GO", "TI"))
                {
                    sendstring += "|TI" + myDatetime.ToString("HHmmss");
                }
                if (PrPara("GO", "RN"))
                {
                    sendstring += "|RN" + RoomNr.ToString();
                }
                sendstring +="|";
                if (sendCommand(sendstring) == true)
                {
                    LfNr++;
                    LfNr %= 999;
                    return String.Format("{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} {5,-35} {6,6} {7,6} 000 0 ",
                        20, LfNr, myDatetime.ToString("yyMMdd"), myDatetime.ToString("HHmm"), RoomNr, "Zimmer",
                        myDatetime.ToString("yyMMdd"), myDatetime.ToString("yyMMdd"));
                }
                else
                {
                    return "ERROR beim senden CheckOut";
                }
            }
            else
            {
                Meldung(this, MeldungsTye.MELDUNG, "GO dieser Recordtype wird nicht unterstüzt.");
                return "ERROR beim Check Out";
            }
        }

        /// <param name="RoomNr">Zimmernummer</param>
        /// <param name="Zeit">Uhrzeit</param>
        /// <returns>Fertiger String für CIL</returns>
        public string SetWeckruf(int RoomNr, DateTime Zeit)
        {
            if (RoomNr > 9999)
            {
                throw (new ArgumentException(" Zimmernummer > 9999"));
            }
            // Only the clock time of Zeit counts. A time earlier than the current minute is booked
            // for tomorrow, so at 22:15 a 06:30 call gets tomorrow's date in DA, while 22:15
            // itself stays today.
            int realtime = Zeit.Hour * 60 + Zeit.Minute;
            int jetztminuten = DateTime.Now.Hour * 60 + DateTime.Now.Minute;
            DateTime myDatetime;
            if (realtime < jetztminuten)
            {
                myDatetime = System.DateTime.Now.AddDays(1);
            }
            else
            {
                myDatetime = System.DateTime.Now;
            }

            sendstring = "";
            // WR carries the date chosen above and Zeit as HHmmss; the returned line uses code 40
            // and status 1.
            if (PrPara("WR", null) == true)
            {
                sendstring = "WR";
                if (PrPara("WR", "DA"))
                {
                    sendstring += "|DA" + myDatetime.ToString("yyMMdd");
                }
                if (PrPara("WR", "TI"))
                {
                    sendstring += "|TI" + Zeit.ToString("HHmmss");
                }
                if (PrPara("WR", "RN"))
                {
                    sendstring += "|RN" + RoomNr.ToString();
                }
                sendstring +="|";
                if (sendCommand(sendstring) == true)
                {
                    LfNr++;
                    LfNr %= 999;
                    return String.Format("{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} {5,4} 1 ", 40, LfNr,
                                                                                    myDatetime.ToString("yyMMdd"),
                                                                                    myDatetime.ToString("HHmm"),
                                                                                    RoomNr, Zeit);
                }
                else
                {
                    return "ERROR beim senden SetWeckruf";
                }
            }
            else
            {
                Meldung(this, MeldungsTye.MELDUNG, "WR dieser Recordtype wird nicht unterstüzt.");
                return "ERROR beim WeckAuftrag";
            }
        }

        /// <param name="RoomNr">Zimmernummer</param>
        /// <returns>Fertiger String für CIL</returns>
        public string LoescheWeckruf(int RoomNr)
        {
            if (RoomNr > 9999)
            {
                throw (new ArgumentException(" Zimmernummer > 9999"));
            }
            // WC is stamped with the current date and time; the returned line uses code 42 and
            // puts the current time where the wake time would stand.
            DateTime myDatetime = System.DateTime.Now;
            sendstring = "";
            if (PrPara("WC", null) == true)
            {
                sendstring = "WC";
                if (PrPara("WC", "DA"))
                {
                    sendstring += "|DA" + myDatetime.ToString("yyMMdd");
                }
                if (PrPara("WC", "TI"))
                {
                    sendstring += "|TI" + myDatetime.ToString("HHmmss");
                }
                if (PrPara("WC", "RN"))
                {
                    sendstring += "|RN" + RoomNr.ToString();
                }
                sendstring +="|";
                if (sendCommand(sendstring) == true)
                {
                    LfNr++;
                    LfNr %= 999;
                    return String.Format("{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} {5,4} ",
                                                42, LfNr, myDatetime.ToString("yyMMdd"),
                                                myDatetime.ToString("HHmm"), RoomNr, myDatetime.ToString("HHmm"));
                }
                else
                {
                    return "ERROR beim senden Cacel Weckruf";
                }
            }
            else
            {
                Meldung(this, MeldungsTye.MELDUNG, "WC dieser Recordtype wird nicht unterstüzt.");
                return "ERROR beim Weckruf Storno";
            }
        }

        /// <param name="RoomNr">Zimmernummer</param>
        /// <returns>Fertiger String für CIL</returns>
        public string SetMessage(int RoomNr)
        {
            if (RoomNr > 9999)
            {
                throw (new ArgumentException(" Zimmernummer > 9999"));
            }
            DateTime myDatetime = System.DateTime.Now;
            sendstring = "";
            // Needs both an RE entry and ML among its codes. RE is the same record type NachCil
            // reads room status from, and here it switches the lamp on by sending MLY.
            if (PrPara("RE", null) == true)
            {
                if (PrPara("RE", "ML"))
                {
                    sendstring = "RE";
                    if (PrPara("RE", "DA"))
                    {
                        sendstring += "|DA" + myDatetime.ToString("yyMMdd");
                    }
                    if (PrPara("RE", "TI"))
                    {
                        sendstring += "|TI" + myDatetime.ToString("HHmmss");
                    }
                    if (PrPara("RE", "RN"))
                    {
                        sendstring += "|RN" + RoomNr.ToString();
                    }
                    if (PrPara("RE", "ML"))
                    {
                        sendstring += "|MLY|";
                    }
                    sendstring += "|";
                    if (sendCommand(sendstring) == true)
                    {
                        LfNr++;
                        LfNr %= 999;
                        return String.Format("{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} ",
                                                    31, LfNr, myDatetime.ToString("yyMMdd"),
                                                    myDatetime.ToString("HHmmss"), RoomNr);
                    }
                    else
                    {
                        return "ERROR beim senden set Message";
                    }
                }
                else
                {
                    Meldung(this, MeldungsTye.MELDUNG, "RE MLY dieser Recordtype wird nicht unterstüzt.");
                    return "ERROR beim set Message";
                }
            }
            else
            {
                Meldung(this, MeldungsTye.MELDUNG, "RE MLY dieser Recordtype wird nicht unterstüzt.");
                return "ERROR beim set Message";
            }
        }

        /// <param name="RoomNr">Zimmernummer</param>
        /// <returns>Fertiger String für CIL</returns>
        public string LoescheMessage(int RoomNr)
        {
            if (RoomNr > 9999)
            {
                throw (new ArgumentException(" Zimmernummer > 9999"));
            }
            DateTime myDatetime = System.DateTime.Now;
            sendstring = "";
            // Same conditions as SetMessage, but sends MLN and returns a code 32 line.
            if (PrPara("RE", null) == true)
            {
                if (PrPara("RE", "ML"))
                {
                    sendstring = "RE";
                    if (PrPara("RE", "DA"))
                    {
                        sendstring += "|DA" + myDatetime.ToString("yyMMdd");
                    }
                    if (PrPara("RE", "TI"))
                    {
                        sendstring += "|TI" + myDatetime.ToString("HHmmss");
                    }
                    if (PrPara("RE", "RN"))
                    {
                        sendstring += "|RN" + RoomNr.ToString();
                    }
                    if (PrPara("RE", "ML"))
                    {
                        sendstring += "|MLN|";
                    }
                    sendstring +="|";
                    if (sendCommand(sendstring) == true)
                    {
                        LfNr++;
                        LfNr %= 999;
                        return String.Format("{0,2:00} {1,3:000} {2,-6} {3,-4} {4,-4} ",
                                                    32, LfNr, myDatetime.ToString("ddMMyy"),
                                                    myDatetime.ToString("HHmmss"), RoomNr.ToString());
                    }
                    else
                    {
                        return "ERROR beim senden reset Message";
                    }
                }
                else
                {
                    Meldung(this, MeldungsTye.MELDUNG, "RE MLN dieser Recordtype wird nicht unterstüzt.");
                    return "ERROR beim reset Message";
                }
            }
            else
            {
                Meldung(this, MeldungsTye.MELDUNG, "RE MLN dieser Recordtype wird nicht unterstüzt.");
                return "ERROR beim reset Message";
            }
        }

        /// <summary>
        /// Checks a bare string of code pairs, starting at index 0, for Parameter; an odd length
        /// makes the last Substring throw.
        /// </summary>
        private bool ParaOK(string Parameterliste, string Parameter)
        {
            for (int i = 0; i < Parameterliste.Length; i += 2)
            {
                if (Parameterliste.Substring(i, 2) == Parameter)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the text from index 3 of the first entry of wo whose type matches was, ignoring
        /// case, or "". The loop is bounded by Befehlsliste.Count, so wo needs at least that many
        /// entries.
        /// </summary>
        private string getParameterListe(List<String> wo, string was)
        {
            for (int i = 0; i < Befehlsliste.Count; i++)
            {

                if (wo[i].Substring(0, 2).ToUpper() == was.ToUpper())
                {
                    return wo[i].Substring(3);
                }
            }
            return "";
        }

        /// <summary>
        /// Case-insensitive counterpart of getParameter without its catch, so a field shorter than
        /// two characters throws to the caller.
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

        /// <summary>
        /// Raises sendComand with the finished record and returns true once the handlers return.
        /// With no subscriber the event field is null and the call throws NullReferenceException;
        /// handler exceptions also reach the caller.
        /// </summary>
        private bool sendCommand(string e)
        {
            sendComand(this, e);
            return true;
        }

        /// <summary>
        /// Room table. The Set methods below search it linearly by room number and append an entry
        /// when none matches; being public, it can also be changed from outside.
        /// </summary>
        public List<TlnDat> Nstn;

        public delegate void sendComandEventHandler(object sender, string e);

        /// <summary>
        /// Receives every pipe record built here, each ending with '|'.
        /// </summary>
        public event sendComandEventHandler sendComand;

        public delegate void errorHandler(object sender, MeldungsTye Typ, string e);

        /// <summary>
        /// Raised for unsupported record types, unknown PS codes, ClassUMC results and exceptions
        /// in vonCilNachFias; some raise points check for a subscriber and some do not.
        /// </summary>
        public event errorHandler Meldung;

        //Zimmer/////
        public TlnDat getNst(string inNst)
        {
            // Returns a copy of the stored entry for the room, or a default entry (name "Zimmer",
            // language 6, credit 10) that is not added to Nstn. If inNst is not an Int16 number,
            // the error is logged through MainForm.Meldung and an entry with Nst 0 and null
            // strings comes back.
            int i = 0;
            TlnDat datensatz = new TlnDat { };
            try
            {
                datensatz.Nst = 0;
                // Text such as "0101" matches room 101. Values outside -32768..32767 or
                // non-numeric text go to the catch.
                int iNST = Convert.ToInt16(inNst);
                for (; i < Nstn.Count; i++)
                {
                    if (Nstn[i].Nst == iNST)
                    {
                        try
                        {
                            datensatz = Nstn[i];
                        }
                        catch { }
                        return datensatz;
                    }
                }

                datensatz.Nst = iNST;
                datensatz.Name = "Zimmer";
                datensatz.W_Stat = 0;
                datensatz.R_Stat = 0;
                datensatz.Sprache = 6;
                datensatz.A_ber = 0;
                datensatz.Credit = 10;
                datensatz.ZiZiwahl = 1;
                datensatz.R_Stat = 0;
                datensatz.G_Stat = 0;
                datensatz.OutDat = "      ";
                datensatz.InDat = "      ";
                datensatz.W_Zeit = "    ";
                return datensatz;
            }
            catch (Exception e)
            {
                MainForm.Meldung("H Protel_getNst " + e.StackTrace.ToString());
                return datensatz;
            }
        }

        /// <summary>
        /// Sets A_ber for the room and appends a blank default entry when the room is new. A
        /// non-numeric or out-of-range inNst is logged and changes nothing.
        /// </summary>
        public void SetNstBarUnbar(string inNst, int bar)
        {
            try
            {
                int iNST = Convert.ToInt16(inNst);
                TlnDat datensatz;
                for (int i = 0; i < Nstn.Count; i++)
                {
                    if (Nstn[i].Nst == iNST)
                    {
                        {
                            // TlnDat is a struct, so the entry is copied out, changed and written
                            // back; setting a field on Nstn[i] directly would not compile.
                            datensatz = Nstn[i];
                            datensatz.A_ber = bar;
                            Nstn[i] = datensatz;
                            return;
                        }
                    }
                }
                // New rooms get fixed-width blank fields, so query replies keep their columns.
                datensatz = new TlnDat { };
                datensatz.Nst = iNST;
                datensatz.Name = " ";
                datensatz.InDat = "      ";
                datensatz.OutDat = "      ";
                datensatz.W_Zeit = "    ";
                datensatz.W_Stat = 0;
                datensatz.R_Stat = 0;
                datensatz.Sprache = 6;
                datensatz.A_ber = bar;
                datensatz.Credit = 10;
                datensatz.ZiZiwahl = 1;
                datensatz.R_Stat = 0;
                datensatz.G_Stat = 0;
                Nstn.Add(datensatz);
            }
            catch (Exception e)
            {
                MainForm.Meldung("H Protel_set BarUnbar " + e.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Sets R_Stat from the numeric status text and creates the room entry when needed. Both
        /// strings must be Int16 numbers, e.g. "005" gives 5; otherwise the call is logged and the
        /// table stays unchanged.
        /// </summary>
        public void SetNstRoomStatus(string inNst, string inStatus)
        {
            try
            {
                int iNST = Convert.ToInt16(inNst);
                int iStatus = Convert.ToInt16(inStatus);

                for (int i = 0; i < Nstn.Count; i++)
                {
                    if (Nstn[i].Nst == iNST)
                    {
                        TlnDat vorhanden;
                        {
                            vorhanden = Nstn[i];
                            vorhanden.R_Stat = iStatus;
                            Nstn[i] = vorhanden;
                            return;
                        }
                    }
                }
                TlnDat datensatz = new TlnDat { };
                datensatz.Nst = iNST;
                datensatz.Name = " ";
                datensatz.InDat = "      ";
                datensatz.OutDat = "      ";
                datensatz.W_Zeit = "    ";
                datensatz.W_Stat = 0;
                datensatz.R_Stat = iStatus;
                datensatz.Sprache = 6;
                datensatz.A_ber = 0;
                datensatz.Credit = 10;
                datensatz.ZiZiwahl = 1;
                datensatz.G_Stat = 0;
                Nstn.Add(datensatz);
            }
            catch (Exception e)
            {
                MainForm.Meldung("H Protel_Roomstatus " + e.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Stores the wake time and derives W_Stat: exactly four spaces gives 0, and anything else
        /// gives 1, including "" or three spaces.
        /// </summary>
        public void SetNstWeckzeit(string inNst, string zeit)
        {
            try
            {
                int iNST = Convert.ToInt16(inNst);
                TlnDat datensatz;
                for (int i = 0; i < Nstn.Count; i++)
                {
                    if (Nstn[i].Nst == iNST)
                    {
                        {
                            datensatz = Nstn[i];
                            datensatz.W_Zeit = zeit;
                            if (zeit == "    ")
                                datensatz.W_Stat = 0;
                            else
                                datensatz.W_Stat = 1;
                            Nstn[i] = datensatz;
                            return;
                        }
                    }
                }
                datensatz = new TlnDat { };
                datensatz.Nst = iNST;
                datensatz.Name = " ";
                datensatz.InDat = "      ";
                datensatz.OutDat = "      ";
                datensatz.W_Zeit = zeit;
                if (zeit == "    ")
                    datensatz.W_Stat = 0;
                else
                    datensatz.W_Stat = 1;
                datensatz.R_Stat = 0;
                datensatz.Sprache = 6;
                datensatz.A_ber = 0;
                datensatz.Credit = 10;
                datensatz.ZiZiwahl = 1;
                datensatz.R_Stat = 0;
                datensatz.G_Stat = 0;
                Nstn.Add(datensatz);
            }
            catch (Exception e)
            {
                MainForm.Meldung("H Protel_setWeckzeit " + e.StackTrace.ToString());
            }
        }

        /// <summary>
        /// Updates the room's entry, or appends a new one when Anlegen is true, and returns the
        /// resulting entry. When the room is missing and Anlegen is false, the result has Nst 0. A
        /// Name of "keinName" leaves the stored name unchanged.
        /// </summary>
        public TlnDat SetNst(bool Anlegen, int Nst, String Name, String ChIn, String ChOut, String Weckzeit,
            int WeckSta, int Amtber, int Credit ,int ZiZi ,int RoomStat, int GuestStat, int Sprache)
        {
            int i = 0;
            TlnDat datensatz = new TlnDat { };
            datensatz.Nst = 0;
            try
            {
                // Linear search by room number; the first matching entry is the one changed.
                for (; i < Nstn.Count; i++)
                {
                    if (Nstn[i].Nst == Nst)
                    {
                        try
                        {
                            datensatz = Nstn[i];
                            if (Name != "keinName")
                                datensatz.Name = Name;
                            datensatz.W_Stat = WeckSta;
                            // Values of 3 and above leave A_ber unchanged.
                            if (Amtber < 3)
                                datensatz.A_ber = Amtber;
                            if (ChIn.Length > 0)
                            {
                                datensatz.InDat = ChIn.PadRight(6, ' ');
                            }
                            else
                            {
                                datensatz.InDat = "      ";
                            }
                            if (ChOut.Length > 0)
                            {
                                datensatz.OutDat = ChOut.PadRight(6, ' ');
                            }
                            else
                            {
                                datensatz.OutDat = "      ";
                            }
                            // An empty Weckzeit becomes "0000" on update but four spaces on
                            // creation, because the two paths pad with different characters.
                            // W_Stat comes from WeckSta, not from the time.
                            datensatz.W_Zeit = Weckzeit.PadRight(4, '0');
                            datensatz.Credit = Credit;
                            datensatz.ZiZiwahl = ZiZi;
                            datensatz.R_Stat = RoomStat;
                            datensatz.Sprache = Sprache;
                            Nstn[i] = datensatz;
                        }
                        catch { }
                        return Nstn[i];
                    }
                }
                // With Anlegen false, an unknown room leaves the table unchanged.
                if (Anlegen == true)
                {
                    {
                        datensatz.Nst = Nst;
                        if (Name != "keinName")
                            datensatz.Name = Name;
                        else
                            datensatz.Name = " ";
                        if (ChIn.Length > 0)
                        {
                            datensatz.InDat = ChIn.PadRight(6, ' ');
                        }
                        else
                        {
                            datensatz.InDat = "      ";
                        }
                        if (ChOut.Length > 0)
                        {
                            datensatz.OutDat = ChOut.PadRight(6, ' ');
                        }
                        else
                        {
                            datensatz.OutDat = "      ";
                        }
                        // A new entry takes only name, dates, wake time, WeckSta and Amtber from
                        // the arguments. Credit, language, ZiZiwahl and the statuses get the
                        // defaults 10, 6, 1 and 0.
                        datensatz.W_Zeit = Weckzeit.PadRight(4, ' ');
                        datensatz.W_Stat = WeckSta;
                        datensatz.R_Stat = 0;
                        datensatz.Sprache = 6;
                        datensatz.A_ber = Amtber;
                        datensatz.Credit = 10;
                        datensatz.ZiZiwahl = 1;
                        datensatz.R_Stat = 0;
                        datensatz.G_Stat = 0;
                        Nstn.Add(datensatz);
                    }
                }
                return datensatz;
            }
            catch (Exception e)
            {
                // A failure outside the update path, such as a null ChIn, is logged, and the
                // partly filled copy is returned without being stored.
                MainForm.Meldung("H Protel_getNst "  + e.StackTrace.ToString());
                return datensatz;
            }
        }
    }
}
