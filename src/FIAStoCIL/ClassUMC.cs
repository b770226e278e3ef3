/*
 * Talks to a phone system's JSON web API over HTTP POST and hands the raw replies back to callers.
 * Each method that sends a request, apart from ucmauthenticate itself, first calls
 * ucmauthenticate, which runs a two-step challenge login to get a session cookie. It then writes
 * one request object by hand with a JsonTextWriter. getCDR fetches call records as CSV lines,
 * while the five "pmsapi" methods also send a token hashed from a fixed string. All HTTP goes
 * through APIPostCRest, which marks failures with a "FAILED - " prefix instead of throwing. No
 * state is kept between calls.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace FIAStoCIL
{
    /// <summary>
    /// Has no fields, so calls are independent and nothing, including the cookie, survives from one
    /// call to the next.
    /// </summary>
    static public class ClassUMC
    {
        /// <summary>
        /// Returns the session cookie, or "" when either step fails. A failed HTTP call yields a
        /// "FAILED - ..." string, which is not valid JSON, so ReturnJsonValue gives "". The method
        /// then skips the login step, or returns an empty cookie if the failure happens on the
        /// second step.
        /// </summary>
        static public string ucmauthenticate(string providerurl, string username, string passwort)
        {
            StringBuilder sb = new StringBuilder();
            JsonTextWriter writer = new JsonTextWriter(new StringWriter(sb));
            string cookie = "";

            writer.Formatting = Formatting.Indented;
            string md5pwhash = "";

            writer.WriteStartObject();                         //1.schritt get challenge - usernamen angeben
            writer.WritePropertyName("request");
            writer.WriteStartObject();
            writer.WritePropertyName("action");
            writer.WriteValue("challenge");
            writer.WritePropertyName("user");
            writer.WriteValue(username);
            writer.WriteEndObject();
            writer.WriteEndObject();

            // The challenge is read from the path response.challenge. A reply that parses but
            // lacks that path also gives "", so no login is attempted.
            String challenge = ReturnJsonValue(APIPostCRest(providerurl, sb.ToString()), "response", "challenge");
            if (challenge != "")
            {
                // A fresh builder and writer are needed because the first writer has already
                // closed its root object; writing into the old builder would append a second
                // object to the first request's text.
                sb = new StringBuilder();
                writer = new JsonTextWriter(new StringWriter(sb));
                // The token is the lowercase hex MD5 of the challenge followed directly by the
                // password, with no separator. For example, challenge "c1" and password "pw" hash
                // the text "c1pw". The password itself never goes over the wire.
                md5pwhash = GetMD5Hash(challenge + passwort);           //2.schritt  login - username und passwort senden
                writer.WriteStartObject();
                writer.WritePropertyName("request");
                writer.WriteStartObject();
                writer.WritePropertyName("action");
                writer.WriteValue("login");
                writer.WritePropertyName("token");
                writer.WriteValue(md5pwhash);
                writer.WritePropertyName("user");
                writer.WriteValue(username);
                writer.WriteEndObject();
                writer.WriteEndObject();
                // The cookie comes from response.cookie; a rejected login without that path
                // returns "".
                cookie = ReturnJsonValue(APIPostCRest(providerurl, sb.ToString()), "response", "cookie");
            }
            return cookie;
        }
        /// <summary>
        /// Logs in anew on every call; no cookie is kept between calls. Returns the call records as
        /// raw comma-separated lines, with the header line and an empty trailing piece removed.
        /// Returns an empty list if login fails.
        /// </summary>
        static public List<String> getCDR(string providerurl, string in_username, string in_passwort, DateTime startdatum)
        {
            string cookie = ucmauthenticate(providerurl, in_username, in_passwort);

            if (cookie == "") return new List<string>();    //Login erfolglos --> abbruch


            List<String> ret;
            StringBuilder sb = new StringBuilder();
            JsonTextWriter writer = new JsonTextWriter(new StringWriter(sb));
            writer.WriteStartObject();
            writer.WritePropertyName("request");
            writer.WriteStartObject();
            writer.WritePropertyName("action");
            writer.WriteValue("cdrapi");
            writer.WritePropertyName("cookie");
            writer.WriteValue(cookie);
            writer.WritePropertyName("format");
            writer.WriteValue("CSV");
            writer.WritePropertyName("startTime");
            // Json.NET writes a DateTime value as a JSON date string in its default ISO 8601 form,
            // not in the local display format.
            writer.WriteValue(startdatum);
            writer.WriteEndObject();
            writer.WriteEndObject();


            String cdrdata = APIPostCRest(providerurl, sb.ToString());
            // Split is on '\n' only, so if the reply uses CRLF line endings every record keeps a
            // trailing '\r'.
            ret = new List<string>(cdrdata.Split('\n'));

            if (ret.Count > 0) ret.RemoveAt(0);                 //Erste Zeile keine CDR, sondern Feldname
            // A reply ending in '\n' leaves an empty last element. Example: "h\na\nb\n" splits to
            // [h, a, b, ""]. After both removals this gives [a, b], and "h\n" gives []. With a
            // single-line reply, such as a "FAILED - ..." text, the first removal already empties
            // the list.
            if (ret.Count > 0 && ret[ret.Count - 1] == "") ret.RemoveAt(ret.Count - 1);     //letzte Zeile auch keine CDR...

            return ret;
        }
        /// <summary>
        /// Nst is sent as address, room and account alike. Datum and Zeit pass through unchecked as
        /// strings, w_mode is fixed to "1", and Aktion goes into w_action. Returns the raw reply,
        /// "Loginn ERROR" when login fails, or a "FAILED - " text from APIPostCRest.
        /// </summary>
        static public String setzeWeckruf(string providerurl, string in_username, string in_passwort, string Nst, string Datum, string Zeit, string Aktion)
        {
            string cookie = ucmauthenticate(providerurl, in_username, in_passwort);
            if (cookie == "") return "Loginn ERROR";

            StringBuilder sb = new StringBuilder();
            JsonTextWriter writer = new JsonTextWriter(new StringWriter(sb));
            writer.WriteStartObject();
            writer.WritePropertyName("request");
            writer.WriteStartObject();
            writer.WritePropertyName("action");
            writer.WriteValue("pmsapi");
            writer.WritePropertyName("token");
            // The pms token is the MD5 of a fixed string, so it is identical on every call and
            // independent of the login cookie; the same line is repeated in all five pms methods.
            writer.WriteValue(GetMD5Hash("PMS_API_PASSWORD_PLACEHOLDER"));
            writer.WritePropertyName("cookie");
            writer.WriteValue(cookie);
            writer.WritePropertyName("format");
            writer.WriteValue("json");
            writer.WritePropertyName("data");
            writer.WriteStartObject();
            writer.WritePropertyName("wakeup");
            writer.WriteStartObject();
            writer.WritePropertyName("address");
            writer.WriteValue(Nst);
            writer.WritePropertyName("room");
            writer.WriteValue(Nst);
            writer.WritePropertyName("account");
            writer.WriteValue(Nst);
            writer.WritePropertyName("w_action");
            writer.WriteValue(Aktion);
            writer.WritePropertyName("w_mode");
            writer.WriteValue("1");
            writer.WritePropertyName("w_date");
            writer.WriteValue(Datum);
            writer.WritePropertyName("w_time");
            writer.WriteValue(Zeit);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();

            return APIPostCRest(providerurl, sb.ToString());
        }
        /// <summary>
        /// Sends only address and room, both set to Nst, under the "checkout" key; returns the same
        /// three kinds of result as setzeWeckruf.
        /// </summary>
        static public String checkOut(string providerurl, string in_username, string in_passwort, string Nst)
        {
            string cookie = ucmauthenticate(providerurl, in_username, in_passwort);
            if (cookie == "") return "Loginn ERROR";

            StringBuilder sb = new StringBuilder();
            JsonTextWriter writer = new JsonTextWriter(new StringWriter(sb));
            writer.WriteStartObject();
            writer.WritePropertyName("request");
            writer.WriteStartObject();
            writer.WritePropertyName("action");
            writer.WriteValue("pmsapi");
            writer.WritePropertyName("token");
            writer.WriteValue(GetMD5Hash("PMS_API_PASSWORD_PLACEHOLDER"));
            writer.WritePropertyName("cookie");
            writer.WriteValue(cookie);
            writer.WritePropertyName("format");
            writer.WriteValue("json");
            writer.WritePropertyName("data");
            writer.WriteStartObject();
            writer.WritePropertyName("checkout");
            writer.WriteStartObject();
            writer.WritePropertyName("address");
            writer.WriteValue(Nst);
            writer.WritePropertyName("room");
            writer.WriteValue(Nst);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();

            return APIPostCRest(providerurl, sb.ToString());
        }
        /// <summary>
        /// Apart from Nst and Name, the fields go out as empty strings or as the fixed codes
        /// vipcode "3" and cos "4". Nst also fills account and cidnumber, and Name is sent only as
        /// firstname.
        /// </summary>
        static public String checkIn(string providerurl, string in_username, string in_passwort, string Nst, string Name)
        {
            string cookie = ucmauthenticate(providerurl, in_username, in_passwort);
            if (cookie == "") return "Loginn ERROR";

            StringBuilder sb = new StringBuilder();
            JsonTextWriter writer = new JsonTextWriter(new StringWriter(sb));
            writer.WriteStartObject();
            writer.WritePropertyName("request");
            writer.WriteStartObject();
            writer.WritePropertyName("action");
            writer.WriteValue("pmsapi");
            writer.WritePropertyName("token");
            writer.WriteValue(GetMD5Hash("PMS_API_PASSWORD_PLACEHOLDER"));
            writer.WritePropertyName("cookie");
            writer.WriteValue(cookie);
            writer.WritePropertyName("format");
            writer.WriteValue("json");
            writer.WritePropertyName("data");
            writer.WriteStartObject();
            writer.WritePropertyName("checkin");
            writer.WriteStartObject();
            writer.WritePropertyName("address");
            writer.WriteValue(Nst);
            writer.WritePropertyName("room");
            writer.WriteValue(Nst);
            writer.WritePropertyName("account");
            writer.WriteValue(Nst);
            writer.WritePropertyName("datein");
            writer.WriteValue("");
            writer.WritePropertyName("dateout");
            writer.WriteValue("");
            writer.WritePropertyName("language");
            writer.WriteValue("");
            writer.WritePropertyName("firstname");
            writer.WriteValue(Name);
            writer.WritePropertyName("vipcode");
            writer.WriteValue("3");
            writer.WritePropertyName("cos");
            writer.WriteValue("4");
            writer.WritePropertyName("credit");
            writer.WriteValue("");
            writer.WritePropertyName("cidnumber");
            writer.WriteValue(Nst);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();

            return APIPostCRest(providerurl, sb.ToString());
        }
        /// <summary>
        /// Sends exactly the same fields and fixed codes as checkIn, only under the "update" key
        /// instead of "checkin", so any change to checkIn's field set has to be mirrored here by
        /// hand.
        /// </summary>
        static public String update(string providerurl, string in_username, string in_passwort, string Nst, string Name)
        {
            string cookie = ucmauthenticate(providerurl, in_username, in_passwort);
            if (cookie == "") return "Loginn ERROR";

            StringBuilder sb = new StringBuilder();
            JsonTextWriter writer = new JsonTextWriter(new StringWriter(sb));
            writer.WriteStartObject();
            writer.WritePropertyName("request");
            writer.WriteStartObject();
            writer.WritePropertyName("action");
            writer.WriteValue("pmsapi");
            writer.WritePropertyName("token");
            writer.WriteValue(GetMD5Hash("PMS_API_PASSWORD_PLACEHOLDER"));
            writer.WritePropertyName("cookie");
            writer.WriteValue(cookie);
            writer.WritePropertyName("format");
            writer.WriteValue("json");
            writer.WritePropertyName("data");
            writer.WriteStartObject();
            writer.WritePropertyName("update");
            writer.WriteStartObject();
            writer.WritePropertyName("address");
            writer.WriteValue(Nst);
            writer.WritePropertyName("room");
            writer.WriteValue(Nst);
            writer.WritePropertyName("account");
            writer.WriteValue(Nst);
            writer.WritePropertyName("datein");
            writer.WriteValue("");
            writer.WritePropertyName("dateout");
            writer.WriteValue("");
            writer.WritePropertyName("language");
            writer.WriteValue("");
            writer.WritePropertyName("firstname");
            writer.WriteValue(Name);
            writer.WritePropertyName("vipcode");
            writer.WriteValue("3");
            writer.WritePropertyName("cos");
            writer.WriteValue("4");
            writer.WritePropertyName("credit");
            writer.WriteValue("");
            writer.WritePropertyName("cidnumber");
            writer.WriteValue(Nst);
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();

            return APIPostCRest(providerurl, sb.ToString());
        }
        /// <summary>
        /// Also writes under the "update" key, but leaves account empty, omits firstname and
        /// cidnumber, and takes cos from classofservice instead of the fixed "4".
        /// </summary>
        static public String barunbar(string providerurl, string in_username, string in_passwort, string Nst, string classofservice)
        {
            string cookie = ucmauthenticate(providerurl, in_username, in_passwort);
            if (cookie == "") return "Loginn ERROR";

            StringBuilder sb = new StringBuilder();
            JsonTextWriter writer = new JsonTextWriter(new StringWriter(sb));
            writer.WriteStartObject();
            writer.WritePropertyName("request");
            writer.WriteStartObject();
            writer.WritePropertyName("action");
            writer.WriteValue("pmsapi");
            writer.WritePropertyName("token");
            writer.WriteValue(GetMD5Hash("PMS_API_PASSWORD_PLACEHOLDER"));
            writer.WritePropertyName("cookie");
            writer.WriteValue(cookie);
            writer.WritePropertyName("format");
            writer.WriteValue("json");
            writer.WritePropertyName("data");
            writer.WriteStartObject();
            writer.WritePropertyName("update");
            writer.WriteStartObject();
            writer.WritePropertyName("address");
            writer.WriteValue(Nst);
            writer.WritePropertyName("room");
            writer.WriteValue(Nst);
            writer.WritePropertyName("account");
            writer.WriteValue("");
            writer.WritePropertyName("datein");
            writer.WriteValue("");
            writer.WritePropertyName("dateout");
            writer.WriteValue("");
            writer.WritePropertyName("language");
            writer.WriteValue("");
            writer.WritePropertyName("vipcode");
            writer.WriteValue("3");
            writer.WritePropertyName("cos");
            writer.WriteValue(classofservice);
            writer.WritePropertyName("credit");
            writer.WriteValue("");
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();
            writer.WriteEndObject();

            return APIPostCRest(providerurl, sb.ToString());
        }

        /// <summary>
        /// A negative months value moves forward. AddMonths clamps the day, so day 31 minus one
        /// month lands on the last day of a shorter month.
        /// </summary>
        public static DateTime SubtractMonths(DateTime dt, int months)
        {
            return dt.AddMonths(-months);
        }
        /// <summary>
        /// Sends jsonstring as the body of a POST to requrl. On a non-success status, or when the
        /// connection fails, it returns "FAILED - " followed by the body instead of the bare body.
        /// Every caller therefore receives a string, and "" means an empty reply body.
        /// </summary>
        private static string APIPostCRest(string requrl, String jsonstring)
        {
            String response = "";

            // A new client is built for every request. ThrowOnAnyError set to false makes
            // RestSharp report transport and status errors through the response object instead of
            // an exception, and the IsSuccessful check below depends on that.
            var client = new RestClient(requrl);
            client.Timeout = -1;
            client.ThrowOnAnyError = false;
            var request = new RestRequest(Method.POST);
            request.AddHeader("Content-type", "application/json");
            // With ParameterType.RequestBody the first argument is the content type, and
            // jsonstring is sent unchanged as the whole body.
            request.AddParameter("application/json", jsonstring, ParameterType.RequestBody);
            IRestResponse apiresponse = client.Execute(request);
            response = apiresponse.Content;
            // IsSuccessful is false both for a non-2xx status and for a request that never
            // completed. In the second case Content is usually empty, so the caller gets just
            // "FAILED - ".
            if (!apiresponse.IsSuccessful) //Wenn ein Fehlercode zurückkommt
            {
                response = "FAILED - " + apiresponse.Content;
            }

            return response;
        }


        /// <summary>
        /// Returns the text of one value from a JSON string, or "" if the string is not valid JSON,
        /// the value is absent, or the path lookup throws. String values come back without quotes;
        /// objects and arrays come back as their JSON text.
        /// </summary>
        public static String ReturnJsonValue(String jsonstringin, String tokenin, String keyin)
        {
            String returnvalue = "";

            try
            {
                JObject jsonobject = JObject.Parse(jsonstringin);

                // An empty tokenin means keyin is looked up directly on the root object.
                if (tokenin == "")
                {
                    if (jsonobject.ContainsKey(keyin))
                    {
                        returnvalue = jsonobject[keyin] + "";
                    }
                }
                else
                {
                    try
                    {
                        // Looks up the path "tokenin.keyin". For example,
                        // {"response":{"cookie":"abc"}} with "response" and "cookie" gives "abc".
                        // A missing path makes SelectToken return null, and null + "" is "". A key
                        // that itself contains dots is read as a longer path.
                        returnvalue = jsonobject.SelectToken(tokenin + "." + keyin) + "";
                    }
                    catch
                    {
                        return "";
                    }
                }
                if (returnvalue == null) returnvalue = "";
            }
            catch (Exception)
            {

                // Reached when JObject.Parse fails, such as on a "FAILED - ..." reply or on JSON
                // whose root is not an object.
                returnvalue = "";
            }
            return returnvalue;
        }
        
        /// <summary>
        /// Returns a 32-character lowercase hex digest, or String.Empty for null or empty input.
        /// That empty result is a plain "" and not the digest of an empty string.
        /// </summary>
        public static String GetMD5Hash(String TextToHash)
        {
            //Prüfen ob Daten übergeben wurden.
            if ((TextToHash == null) || (TextToHash.Length == 0))
            {
                return String.Empty;
            }

            //MD5 Hash aus dem String berechnen. Dazu muss der string in ein Byte[]
            //zerlegt werden. Danach muss das Resultat wieder zurück in ein string.
            MD5CryptoServiceProvider x = new MD5CryptoServiceProvider();
            // The bytes depend on the platform's default encoding, so text with non-ASCII
            // characters can hash differently from one system to another.
            byte[] bs = System.Text.Encoding.Default.GetBytes(TextToHash);
            // BitConverter gives dash-separated uppercase pairs such as "AB-01-..." for the 16
            // hash bytes. Removing the dashes and lowering the case turns that into "ab01..." with
            // 32 characters.
            return System.BitConverter.ToString(x.ComputeHash(bs)).Replace("-", "").ToLower();
        }
    }
}
