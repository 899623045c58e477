/*
 * Sends HTTP requests and returns each response body as a string. SendRequest issues a GET with
 * the pairs as a query string, and SendRequestPost posts the same text as a form body. Both build
 * that text with GetKeylist and turn any SystemException into string.Empty. UploadFilesToRemoteUrl
 * posts form fields and files on disk as multipart/form-data and lets its exceptions reach the
 * caller. Every method is static and keeps no state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;
using System.IO;
using System.Collections.Specialized;
using System.Reflection;

namespace U.Program
{
    public class HttpWebInterface
    {
        /// <summary>
        /// The address becomes url + "?" + the encoded pairs, so a non-null empty list still leaves
        /// a bare "?". The default credentials and a fixed User-Agent are sent, and the body is
        /// decoded as UTF-8 whatever charset the server declares. WebException is a
        /// SystemException, so an unreachable server yields string.Empty, which GetHardwar treats
        /// as failure.
        /// </summary>
        public static string SendRequest(List<KeyValuePair<string, string>> key, string url)
        {
            try
            {
                if (key != null)
                {
                    url = url + "?" + GetKeylist(key);
                }
                WebClient c = new WebClient();

                c.Credentials = CredentialCache.DefaultCredentials;
                c.Headers.Set("User-Agent", "Microsoft Internet Explorer");
                byte[] data = c.DownloadData(url);
                return Encoding.UTF8.GetString(data);
            }
            catch (SystemException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The body is assembled in a MemoryStream because ContentLength must be set before
        /// GetRequestStream is opened. Each field is written as "--boundary", its
        /// Content-Disposition line, a blank line, the value and CRLF. Then comes one boundary
        /// line, and then each file as header, raw bytes, CRLF, boundary and CRLF.
        /// </summary>
        public static string UploadFilesToRemoteUrl(string url, Dictionary<string, string> files, string logpath, Dictionary<string, string> fields)
        {
            string boundary = DateTime.Now.Ticks.ToString("x");
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.UserAgent = "Microsoft Internet Explorer";
            request.Method = "POST";
            request.KeepAlive = true;
            request.Credentials = CredentialCache.DefaultCredentials;
            Stream memStream = new MemoryStream();

            var boundarybytes = System.Text.Encoding.ASCII.GetBytes("--" + boundary);
            string formdataTemplate = "--" + boundary + "\r\n" + "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}\r\n";
            foreach (string key in fields.Keys)
            {
                string formitem = string.Format(formdataTemplate, key, fields[key]);
                byte[] formitembytes = System.Text.Encoding.UTF8.GetBytes(formitem);
                memStream.Write(formitembytes, 0, formitembytes.Length);
            }
            memStream.Write(boundarybytes, 0, boundarybytes.Length);
            byte[] newline = System.Text.Encoding.ASCII.GetBytes("\r\n");
            memStream.Write(newline, 0, newline.Length);

            string headerTemplate = "Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"\r\n" + "Content-Type: application/octet-stream\r\n\r\n";
            foreach (KeyValuePair<string, string> vaule in files)
            {
                // Only the filename in the header has '/' turned into '\'; the file is still
                // opened with the path as given.
                string header = string.Format(headerTemplate, vaule.Key, vaule.Value.Replace("/", "\\"));

                byte[] headerbytes = System.Text.Encoding.UTF8.GetBytes(header);
                memStream.Write(headerbytes, 0, headerbytes.Length);
                FileStream fileStream = new FileStream(vaule.Value, FileMode.Open, FileAccess.Read);
                byte[] buffer = new byte[1024];
                int bytesRead = 0;
                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    memStream.Write(buffer, 0, bytesRead);
                }
                newline = System.Text.Encoding.ASCII.GetBytes("\r\n");
                memStream.Write(newline, 0, newline.Length);
                memStream.Write(boundarybytes, 0, boundarybytes.Length);

                memStream.Write(newline, 0, newline.Length);
                fileStream.Close();
            }
            // The last boundary closes the body: "--" in place of its line end.
            memStream.SetLength(memStream.Length - 2);
            byte[] endbytes = System.Text.Encoding.ASCII.GetBytes("--\r\n");
            memStream.Write(endbytes, 0, endbytes.Length);
            request.ContentLength = memStream.Length;
            // Timeout is in milliseconds, so this allows a little under 28 hours.
            request.Timeout = 100000000;

            Stream requestStream = request.GetRequestStream();
            memStream.Position = 0;
            byte[] tempBuffer = new byte[memStream.Length];
            memStream.Read(tempBuffer, 0, tempBuffer.Length);
            memStream.Close();

            requestStream.Write(tempBuffer, 0, tempBuffer.Length);
            requestStream.Close();
            // Only a 200 response returns its body, and any other status that doesn't throw gives
            // string.Empty. HttpWebRequest throws WebException for error statuses, and nothing
            // here catches it.
            HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            if (response.StatusCode == HttpStatusCode.OK)
            {
                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                string backstr = reader.ReadToEnd();
                response.Close();
                request = null;
                response = null;
                return backstr;
            }

            return string.Empty;
        }


        /// <summary>
        /// Posts the "k=v&amp;" text from GetKeylist as a UTF-8 form-urlencoded body, which is
        /// empty for a null or empty list. Errors become string.Empty as in SendRequest.
        /// </summary>
        public static string SendRequestPost(List<KeyValuePair<string, string>> key, string url)
        {
            try
            {
                string parament = string.Empty;
                if (key != null && key.Count > 0)
                {
                    parament = GetKeylist(key);
                }
                WebClient c = new WebClient();
                c.Credentials = CredentialCache.DefaultCredentials;
                c.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                byte[] postData = Encoding.UTF8.GetBytes(parament);
                byte[] responseData = c.UploadData(url, "POST", postData);
                return Encoding.UTF8.GetString(responseData);
            }
            catch (SystemException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Reads the non-public InnerCollection through reflection and writes the value straight
        /// into that NameValueCollection, replacing any existing value without going through the
        /// public Add/Set methods. If the runtime has no such property, the call does nothing.
        /// </summary>
        public static void SetHeaderValue(WebHeaderCollection header, string name, string value)
        {
            var property = typeof(WebHeaderCollection).GetProperty("InnerCollection", BindingFlags.NonPublic | BindingFlags.Instance);
            if (property != null)
            {
                var collection = property.GetValue(header, null) as NameValueCollection;
                collection[name] = value;
            }
        }

        /// <summary>
        /// Joins the pairs as key=value&amp; and leaves a trailing '&amp;'. Only values are
        /// URL-encoded; keys go in as given. Example: ("action","getHardware"), ("q","a b") gives
        /// "action=getHardware&amp;q=a+b&amp;". An empty list gives "".
        /// </summary>
        private static string GetKeylist(List<KeyValuePair<string, string>> key)
        {

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < key.Count; i++)
            {
                sb.Append(string.Format("{0}={1}&", key[i].Key, WebUtility.UrlEncode(key[i].Value)));
            }
            return sb.ToString();
        }
    }
}
