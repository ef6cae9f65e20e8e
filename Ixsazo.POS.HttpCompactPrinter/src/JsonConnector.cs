/*
 * Posts a JSON string to one terminal endpoint and returns the HTTP status and response text.
 * SendRecv joins Url and the endpoint name with a slash, adds the mac-address header and, when
 * credentials are set, Basic authorization, then writes the body and reads the reply. HTTP error
 * replies return their own status and body. Any other failure returns -1 with a small JSON error
 * object.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;

namespace Ixsazo.POS.HttpCompactPrinter
{
    public class JsonConnector
    {
        private readonly string _macAddress;

        /// <summary>
        /// Leaves Url empty and the MAC address null, so Url must be set before SendRecv can reach
        /// a terminal.
        /// </summary>
        public JsonConnector() { }

        public JsonConnector(string url, string macAddress)
        {
            this.url = url;
            _macAddress = macAddress;
        }

        string url = "";
        NetworkCredential networkCredential = null;

        public string Url { get => url; set => url = value; }
        public NetworkCredential NetworkCredential { get => networkCredential; set => networkCredential = value; }

        /// <returns>returns http code and http response</returns>
        public (int, string) SendRecv(string api, string content)
        {
            string responce = "";
            string url = this.url + "/" + api;
            try
            {

                HttpWebRequest myReq;
                myReq = (HttpWebRequest)WebRequest.Create(url);
                myReq.ContentType = @"application/json";
                myReq.Method = "POST";
                myReq.Headers.Add("mac-address", _macAddress);


                if (networkCredential != null)
                {
                    // User and password are joined as user:password, turned into ISO-8859-1 bytes
                    // and Base64-encoded, so "user" with "pass" gives "Basic dXNlcjpwYXNz".
                    string encoded = networkCredential.UserName + ":" + networkCredential.Password;
                    Encoding encoding = Encoding.GetEncoding("iso-8859-1");
                    string encType = System.Convert.ToBase64String(encoding.GetBytes(encoded));
                    myReq.Headers.Add("Authorization", "Basic " + encType);
                }

                // The body must be fully written and the stream closed before GetResponse is
                // called.
                using (StreamWriter streamWriter = new StreamWriter(myReq.GetRequestStream()))
                {
                    streamWriter.Write(content);
                    streamWriter.Flush();
                    streamWriter.Close();
                }
                // A non-success status makes GetResponse throw, so such responses arrive through
                // the catch block, which returns their status and body.
                var httpResponse = (HttpWebResponse)myReq.GetResponse();
                using (var sr = new StreamReader(httpResponse.GetResponseStream()))
                {
                    responce = sr.ReadToEnd();
                }

                Console.WriteLine("Response:");
                Console.Write(responce + "\n");
                return ((int)httpResponse.StatusCode, responce);
            }
            catch (WebException ex) when (ex.Response is HttpWebResponse)
            {
                // The terminal answered with an error status: its code and body are returned, and
                // the response is closed.
                using (var errorResponse = (HttpWebResponse)ex.Response)
                using (var sr = new StreamReader(errorResponse.GetResponseStream()))
                {
                    responce = sr.ReadToEnd();
                    return ((int)errorResponse.StatusCode, responce);
                }
            }
            catch (Exception ex)
            {
                // Catches failures with no HTTP reply, such as a refused connection or an unusable
                // Url, and writes the full exception to the console.
                Console.WriteLine("Error Occured : " + ex.ToString());
                string nex = ex.ToString();
                // Only the first 100 characters are kept, so a 250-character exception text
                // returns its first 100.
                if (nex.Length > 100)
                {
                    nex = nex.Substring(0, 100);
                }
                // The error text is serialized, so quotes or newlines in it keep the body valid JSON.
                responce = JsonConvert.SerializeObject(new { Error = nex });
                // -1 is never a real HTTP status, so callers can tell these failures from terminal
                // replies.
                return (-1, responce);
            }
        }
    }
}
