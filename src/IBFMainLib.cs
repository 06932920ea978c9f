/*
 * Wraps HTTP calls to a remote banking REST service for COM callers: SendPost uploads a local file
 * to the import endpoint and turns the XML reply into an INI-like text of [section] headers and
 * name=value lines, while the GET methods fetch transactions for a period or since the last
 * download, or set the last-download date. Each public request method returns true with the reply
 * text in response, or false with an error message in response and, for HTTP protocol errors, the
 * numeric status in statusCode. All endpoint URLs are built once from one base address. Each
 * request sets the process-wide TLS setting to 1.2 first and disposes its own WebClient.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml;

namespace FIOSender
{
    /// <summary>
    /// A fixed GUID and an AutoDual class interface let COM clients bind to the public methods; the
    /// class has no instance fields, so one instance can serve any number of calls.
    /// </summary>
    [Guid("D1213118-5EB3-4619-B53D-A793C3C9C440")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    public class IBFMainLib
    {
        // The base address comes from the FIOAPI_URL environment variable when it is set.
        private static readonly string cUrlFioAPI = Environment.GetEnvironmentVariable("FIOAPI_URL") ?? "https://fioapi.fio.cz/v1/rest/";
        /// <summary>
        /// Endpoints are joined by plain concatenation, so a FIOAPI_URL value has to end with a
        /// slash, as the default does, for these to form valid paths.
        /// </summary>
        private static readonly string cUrlFioAPIImport = cUrlFioAPI + "import/";
        private static readonly string cUrlFioAPIPeriods = cUrlFioAPI + "periods/";
        private static readonly string cUrlFioAPILast = cUrlFioAPI + "last/";
        private static readonly string cUrlFioAPISetLastDate = cUrlFioAPI + "set-last-date/";
        /// <summary>
        /// The separator follows every collected message, the last one included, so messages A and
        /// B give "A||B||".
        /// </summary>
        private const string cMsgSeparator = "||";

        /// <summary>
        /// Produces a four-digit year, then two-digit month and day joined by hyphens, the form the
        /// period and set-last-date URLs expect; the time of day is dropped.
        /// </summary>
        private string GetDateAsText(DateTime date)
        {
            return date.ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Prida certain node result into the string builder
        /// </summary>
        /// <param name="nodes">nodes</param>
        /// <param name="nodeName">node type</param>
        /// <param name="sb">string builder</param>
        /// <param name="multi">is multi node</param>
        private static void AddNodeResultToSb(XmlNodeList nodes, string nodeName, StringBuilder sb, bool multi = false)
        {
            // Single mode reads only the first child named nodeName under the first node and
            // writes nothing if it is absent; callers must pass a non-empty list, which SendPost
            // checks before calling.
            if (!multi)
            {
                XmlNode nNode = nodes[0].SelectSingleNode(nodeName);
                if (nNode != null)
                    sb.Append(nodeName + "=" + nNode.InnerText + "\r\n");
            }
            else
            {
                var msgs = string.Empty;

                // Multi mode looks only at direct children of the first node, so two message
                // children with texts A and B yield "message=A||B||".
                foreach (XmlNode msg in nodes[0])
                {
                    if (msg.Name == nodeName)
                    {
                        msgs += msg.InnerText + cMsgSeparator;
                    }
                }
                // No line at all is written when no child matched.
                if (msgs.Length > 0)
                {
                    sb.Append(nodeName + "=" + msgs + "\r\n");
                }
            }
        }

        /// <summary>
        /// adds node orders into string builder
        /// </summary>
        /// <param name="nodes">nodes</param>
        /// <param name="nodeName">node name</param>
        /// <param name="sb">string builder</param>
        private static void AddNodeOrdersToSb(XmlNodeList nodes, string nodeName, StringBuilder sb)
        {
            // The empty check ends the recursion at nodes without children, such as text nodes.
            if (nodes.Count == 0)
                return;
            var nodeMessages = string.Empty;
            // Only the first entry of the list is scanned; further entries are never visited.
            foreach (XmlNode msg in nodes[0])
            {
                if (msg.Name == nodeName)
                {
                    // Matching elements are kept only when they carry an errorCode attribute whose
                    // value is not "0"; matches without errorCode are skipped.
                    if (msg.Attributes != null && (msg.Attributes["errorCode"] != null && !msg.Attributes["errorCode"].Value.Equals("0")))
                    {
                        nodeMessages += msg.InnerText + cMsgSeparator;
                    }
                }
                else
                {
                    // A child with another name is descended into: its child list is passed on,
                    // and that call scans the children of that list's first node.
                    AddNodeOrdersToSb(msg.ChildNodes, nodeName, sb);
                }
            }
            if (nodeMessages.Length > 0)
            {
                string idNode = string.Empty;
                // The key gets the id attribute of the scanned node's parent, so a parent with
                // id="5" gives a line starting "message5=".
                if (nodes[0].ParentNode.Attributes != null && nodes[0].ParentNode.Attributes["id"] != null)
                    idNode = nodes[0].ParentNode.Attributes["id"].Value;
                sb.Append(nodeName + idNode + "=" + nodeMessages + "\r\n");
            }
        }

        /// <summary>
        /// sends xml to web service
        /// </summary>
        /// <param name="pathToFile">path to xml file</param>
        /// <param name="fileFormat">xml</param>
        /// <param name="token">token</param>
        /// <param name="response">response</param>
        /// <param name="statusCode">statusCode</param>
        /// <returns>bool</returns>
        public bool SendPost(string pathToFile, string fileFormat, string token, out string response, out string statusCode)
        {
            // statusCode stays empty unless the server answered with an HTTP error status.
            statusCode = string.Empty;

            // The file is checked before any network work; a missing file returns false with a
            // fixed message and no status code.
            if (!File.Exists(pathToFile))
            {
                response = "Soubor s příkazem k úhradě nebyl nalezen";
                return false;
            }

            var client = new WebClient();
            try
            {
                var resultText = new StringBuilder();

                // This line is recquired due to recent servers' modification, forcing the TLS 1.2 protocol
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                
                // Proxy server is now chosen automatically for each http request
                client.Proxy = WebRequest.DefaultWebProxy;
                client.Proxy.Credentials = CredentialCache.DefaultCredentials;
                client.Headers.Add("Content-Type", "application/x-www-form-urlencoded");
                // Format and token travel as query parameters of the upload URL, unlike the GET
                // methods, which put the token in the path.
                var queryStrings = new NameValueCollection
                {
                    {"type", fileFormat},
                    {"token", token}
                };
                client.QueryString = queryStrings;
                // The file is sent as a POST; the reply bytes are decoded as UTF-8 both for
                // parsing here and for the raw copy written at the end.
                var responseArray = client.UploadFile(cUrlFioAPIImport, pathToFile);
                var reply = new XmlDocument();
                reply.LoadXml(Encoding.UTF8.GetString(responseArray));
                // Zapis vysledku
                var nodes = reply.SelectNodes("responseImport/result");
                // Throwing an XmlException routes this case to the XmlException handler, so a
                // reply without a result is returned like a reply that is not XML.
                if (nodes.Count == 0)
                    throw new XmlException("The reply has no responseImport/result element.");
                // The finished text has a [result] section, an [ordersDetails] section only when
                // the reply has one, and a [responseImport] section whose single xml= key holds
                // the whole raw reply.
                resultText.Append("[result]\r\n");
                AddNodeResultToSb(nodes, "errorCode", resultText);
                AddNodeResultToSb(nodes, "idInstruction", resultText);
                AddNodeResultToSb(nodes, "status", resultText);
                AddNodeResultToSb(nodes, "message", resultText, true);
                // Zapis podrobneho vysledku
                nodes = reply.SelectNodes("responseImport/ordersDetails");
                if (nodes.Count > 0)
                {
                    resultText.Append("[ordersDetails]\r\n");
                    AddNodeOrdersToSb(nodes, "message", resultText);
                }

                // Zapis puvodniho xml pro sp. ucely
                resultText.Append("[responseImport]\r\n");
                resultText.Append("xml=" + Encoding.UTF8.GetString(responseArray) + "\r\n");

                response = resultText.ToString();

                return true;
            }
            catch (WebException exception)
            {
                // Only protocol errors carry an HTTP status, so a 401 reply sets statusCode to
                // "401" while timeouts or name-resolution failures leave it empty.
                if (exception.Status == WebExceptionStatus.ProtocolError)
                {
                    var webResponse = exception.Response as HttpWebResponse;
                    if (webResponse != null)
                    {
                        statusCode = Convert.ToString(((int) webResponse.StatusCode));
                    }
                }
                // The error response is closed so its connection is released.
                if (exception.Response != null)
                    exception.Response.Close();
                // The inner exception's message is preferred because it usually names the
                // underlying cause.
                if (exception.InnerException != null)
                    response = exception.InnerException.Message;
                else
                    response = exception.Message;
                return false;
            }
            catch (XmlException exception)
            {
                // A reply that is not XML, or has no result, is reported like a failed request.
                response = exception.Message;
                return false;
            }
            finally
            {
                // Runs on every exit path, including the early returns inside the try block.
                client.Dispose();
            }
        }

        /// <summary>
        /// sends get request for any address
        /// </summary>
        /// <param name="address">address</param>
        /// <param name="response">response</param>
        /// <param name="statusCode">status code</param>
        /// <returns>bool</returns>
        public bool SendGetAddress(string address, out string response, out string statusCode)
        {
            // Only WebException is caught here; any other exception reaches the caller after the
            // client is disposed.
            statusCode = string.Empty;
            var client = new WebClient();
            try
            {
                // Protocol modification
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                var reply = client.DownloadString(address);
                // The downloaded text is encoded with Encoding.Default and decoded again, so the
                // returned string holds what that encoding can represent.
                var bytes = Encoding.Default.GetBytes(reply);
                response = Encoding.Default.GetString(bytes);
                return true;
            }
            catch (WebException exception)
            {
                if (exception.Status == WebExceptionStatus.ProtocolError)
                {
                    var webResponse = exception.Response as HttpWebResponse;
                    if (webResponse != null)
                    {
                        statusCode = Convert.ToString(((int)webResponse.StatusCode));
                    }
                }
                if (exception.Response != null)
                    exception.Response.Close();
                if (exception.InnerException != null)
                    response = exception.InnerException.Message;
                else
                    response = exception.Message;
                return false;
            }
            finally
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// Sends fio request for default address
        /// </summary>
        /// <param name="fileFormat">fileFormat</param>
        /// <param name="token">token</param>
        /// <param name="datumOd">date since</param>
        /// <param name="datumDo">date to</param>
        /// <param name="response">resonse</param>
        /// <param name="statusCode">statusCode</param>
        /// <returns></returns>
        public bool SendGet(string fileFormat, string token, DateTime datumOd, DateTime datumDo, out string response, out string statusCode)
        {
            // Builds the URL as base, "periods/", token, from-date, to-date and "transactions."
            // plus the format, so the format "xml" ends the path with "transactions.xml"; the
            // order of the two dates is not checked.
            statusCode = string.Empty;
            var client = new WebClient();
            try
            {
                // Protocol modification
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                // Download from online service
                var reply = client.DownloadString(cUrlFioAPIPeriods + token + "/" + GetDateAsText(datumOd) + "/" + GetDateAsText(datumDo) + "/transactions." + fileFormat);
                // Decode to default Encoding to save effects of problem with/without print option exceptions
                var bytes = Encoding.Default.GetBytes(reply);
                response = Encoding.Default.GetString(bytes);
                return true;
            }
            catch (WebException exception)
            {
                if (exception.Status == WebExceptionStatus.ProtocolError)
                {
                    var webResponse = exception.Response as HttpWebResponse;
                    if (webResponse != null)
                    {
                        statusCode = Convert.ToString(((int)webResponse.StatusCode));
                    }
                }
                if (exception.Response != null)
                    exception.Response.Close();
                if (exception.InnerException != null)
                    response = exception.InnerException.Message;
                else
                    response = exception.Message;
                return false;
            }
            finally
            {
                client.Dispose();
            }
        }

        /// <summary>
        /// Sends get request for last
        /// </summary>
        /// <param name="fileFormat">file format</param>
        /// <param name="token">token</param>
        /// <param name="response">response</param>
        /// <param name="statusCode">status code</param>
        /// <returns>bool</returns>
        public bool SendGetLast(string fileFormat, string token, out string response, out string statusCode)
        {
            // Requests the transactions since the last download through SendGetAddress, so the
            // result and error reporting are the same as there.
            return SendGetAddress(cUrlFioAPILast + token + "/transactions." + fileFormat, out response, out statusCode);
        }

        /// <summary>
        /// Sends get request to set last date
        /// </summary>
        /// <param name="lastDate">last date</param>
        /// <param name="token">token</param>
        /// <param name="response">response</param>
        /// <param name="statusCode">status code</param>
        /// <returns>bool</returns>
        public bool SendGetSetLastDate(DateTime lastDate, string token, out string response, out string statusCode)
        {
            // The date becomes a path segment followed by a closing slash; the body the server
            // returns is passed back unchanged in response.
            return SendGetAddress(cUrlFioAPISetLastDate + token + "/" + GetDateAsText(lastDate) + "/", out response, out statusCode);
        }

        /// <summary>
        /// Unless ToString is overridden, this returns the full type name, FIOSender.IBFMainLib,
        /// which lets COM callers check which object they hold.
        /// </summary>
        public string Name()
        {
            return ToString();
        }

    }
}
