/*
 * Carries out the HTTP exchange and switches between a main host and reserve hosts.
 * SvkHttpTransport takes the path and digest credentials from the configured address and user. It
 * subscribes to the host list so that a host change rebuilds BaseUri and the credential cache.
 * Each operation runs through doReconnectableRequest, which retries on another host after a failed
 * status or a WebException. SvkHttpReader lists, downloads and deletes messages with query-string
 * methods on BaseUri, SvkHttpWriter posts a message, and HttpUrlReserveList can pick a host by
 * exact address when the server answers with a 301.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Text;
using System.Xml;

using obveza.Logs;
using obveza.Transport.Properties;
using obveza.Transport.SvkMqInteraction;

namespace obveza.Transport
{
    public class HttpUrlReserveList : AHostReserveList
    {
        private const string Schema = "http://";
        private static readonly int SchemaLength = Schema.Length;

        public static string GetHostFromAddress(string address)
        {
            int p = address.IndexOf('/', SchemaLength);

            if (p == -1)
            {
                return address;
            }

            return address.Substring(SchemaLength, p - SchemaLength);
        }

        public HttpUrlReserveList(string main_address, string reserved_addresses) : base(main_address, reserved_addresses)
        {

        }
        /// <summary>
        /// Under HostIndexLock, index -1 selects the main address and 0..n-1 a reserved one. The
        /// match must be exact, and hostChanged runs only when a host is chosen. An unknown host
        /// returns false and leaves the current host unchanged.
        /// </summary>
        public bool ChooseHost(string newHost)
        {
            lock (HostIndexLock)
            {
                if (newHost == MainAddress)
                {
                    ReservedHostIndex = -1;
                    hostChanged();
                    return true;
                }

                for (int i = 0; i < ReservedAddresses.Length; i++)
                {
                    if (ReservedAddresses[i] == newHost)
                    {
                        ReservedHostIndex = i;
                        hostChanged();
                        return true;
                    }
                }

                return false;
            }
        }
    }

    public abstract class SvkHttpTransport
    {
        private const string Schema = "http://";
        private static readonly int SchemaLength = Schema.Length;

        /// <summary>
        /// Path after the host, kept so that a host switch reuses the same page, e.g. /a/b stays
        /// when the host changes.
        /// </summary>
        protected string BaseUriPage;

        protected readonly AWebRequestMaker WebRequestMaker;

        public Uri BaseUri { get; protected set; }

        public HttpUrlReserveList HostReserveList { get; private set; }

        /// <summary>
        /// Kept for the lifetime of the transport and registered again under each new BaseUri by
        /// changeBaseUri.
        /// </summary>
        protected readonly NetworkCredential AppAuthenticationCredential;

        public string UriSource => BaseUri.ToString();

        protected SvkHttpTransport(string pUri, SvkConfig svk_config, HttpUrlReserveList host_reserve_list)
        {
            // A user of the form DOMAIN\name is split at the first backslash into domain DOMAIN
            // and login name; without a backslash the domain is empty. With no user configured,
            // the default network credentials of the current Windows identity are used.
            if (!string.IsNullOrEmpty(svk_config.DecryptedAppUser))
            {
                int p = svk_config.DecryptedAppUser.IndexOf("\\");  //logindomain
                string login = p >= 0 ? svk_config.DecryptedAppUser.Substring(p + 1) : svk_config.DecryptedAppUser;

                AppAuthenticationCredential = new NetworkCredential(login, svk_config.SecureStringAppPassword);
                AppAuthenticationCredential.Domain = p >= 0 ? svk_config.DecryptedAppUser.Substring(0, p) : string.Empty;
            }
            else
            {
                AppAuthenticationCredential = CredentialCache.DefaultNetworkCredentials;
            }

            HttpParameters httpParameters = new HttpParameters(pUri);
            string address = httpParameters.Address;
            int index = address.IndexOf('/', SchemaLength);
            BaseUriPage = index > 0 ? address.Substring(index) : string.Empty;

            HostReserveList = host_reserve_list;

            // With a reserve list the host comes from the list's current host rather than from the
            // address, and the subscription keeps BaseUri in step with later switches.
            if (HostReserveList != null)
            {
                HostReserveList.HostChangedEvent += host => changeBaseUri(host);
                BaseUri = new Uri(Schema + HostReserveList.GetCurrentHost() + BaseUriPage);
            }
            else
            {
                BaseUri = new Uri(address);
            }

            // CredentialCache offers these credentials only to Digest challenges on URIs under
            // BaseUri, which is why changeBaseUri must build a fresh cache.
            CredentialCache credentialCache = new CredentialCache();
            credentialCache.Add(BaseUri, "Digest", AppAuthenticationCredential);

            WebRequestMaker = new WebRequestMaker(svk_config, credentialCache);

            var webRequestConfigSection = new HttpWebRequestElement();
            webRequestConfigSection.UseUnsafeHeaderParsing = true;
        }
        /// <summary>
        /// Rebuilds BaseUri from the new host plus BaseUriPage and swaps in a credential cache for
        /// it; requests already created keep their old URI.
        /// </summary>
        protected void changeBaseUri(string newHost)
        {
            BaseUri = new Uri(Schema + newHost + BaseUriPage);

            CredentialCache newCredentialCache = new CredentialCache();
            newCredentialCache.Add(BaseUri, "Digest", AppAuthenticationCredential);
            WebRequestMaker.replaceCredentials(newCredentialCache);
        }
        protected delegate bool WebRequestLogic();

        /// <summary>
        /// Runs requestLogic once per attempt, at most HostReserveList.Length times, and stops as
        /// soon as an attempt reports done; without a reserve list there is a single attempt.
        /// Example with a main and two reserve hosts where every attempt throws WebException:
        /// attempts 1 and 2 each move to the next host. Attempt 3 equals Length, so
        /// connectToReserve selects the main host and returns false, and the exception is rethrown
        /// to the caller.
        /// </summary>
        protected void doReconnectableRequest(string methodName, WebRequestLogic requestLogic)
        {
            int attempts_count = 0;

            do
            {
                ++attempts_count;
            }
            while (!doAttemptToRequest(methodName, requestLogic, attempts_count) && HostReserveList != null && attempts_count < HostReserveList.Length);
        }

        /// <summary>
        /// Returns true to stop the loop and false to try again. A false from requestLogic leads to
        /// a retry only when at least two hosts are listed and connectToReserve moved to another
        /// one. Otherwise the loop ends without an exception, keeping whatever the lambda set.
        /// WebException is caught only when two or more hosts are listed, so with fewer it reaches
        /// the caller unchanged.
        /// </summary>
        private bool doAttemptToRequest(string methodName, WebRequestLogic requestLogic, int attempts)
        {
            try
            {
                bool is_ok = requestLogic();

                if (is_ok)
                {
                    return true;
                }
                if (HostReserveList == null || HostReserveList.Length < 2 || !connectToReserve(null, attempts))
                {
                    return true;
                }
            }
            catch (System.Net.WebException exc) when (HostReserveList != null && HostReserveList.Length >= 2)
            {
                ObvezaLog.Print(LogMsgTypes.Warning, methodName, exc.Message);
                ObvezaLog.Print(LogMsgTypes.Trace, methodName, exc.ToString());
                ObvezaLog.Print(LogMsgTypes.Trace, methodName, Enum.GetName(typeof(WebExceptionStatus), exc.Status));

                // A 401 is rethrown without switching host, so an authentication failure is not
                // retried on other hosts.
                if (exc.Status == WebExceptionStatus.ProtocolError)
                {
                    if (exc.Response is HttpWebResponse response && response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        throw;
                    }
                }
                if (!connectToReserve(exc, attempts))
                {
                    throw;
                }
            }

            return false;
        }
        /// <summary>
        /// Returns false once attempts has reached the list length, after moving back to the main
        /// host so the next operation starts there. Otherwise a 301 with a known Location is
        /// followed, and failing that the next host in the list is chosen. A true result tells the
        /// caller to retry.
        /// </summary>
        private bool connectToReserve(WebException error, int attempts)
        {
            if (attempts == HostReserveList.Length)
            {
                string main_host = HostReserveList.ChooseMainHost();

                ObvezaLog.PrintArgs(LogMsgTypes.Warning, "reconnect", Resources.trnsRedirectedToMainHostAfterAttemptsOuts, main_host);

                return false;
            }
            if (error != null && redirectBy(error.Response as HttpWebResponse))
            {
                return true;
            }

            string old_host = HostReserveList.GetCurrentHost();
            string new_host = HostReserveList.ChooseNextHost();

            ObvezaLog.PrintArgs(LogMsgTypes.Warning, "reconnect", Resources.trnsRedirectedAfterConnectionFailed, new_host, old_host);

            return true;
        }
        /// <summary>
        /// Only a 301 whose Location header names the main or a reserved address, bare or as a
        /// full address, is followed. Any other status, a missing header or an unknown address
        /// returns false, and the next host is used instead.
        /// </summary>
        private bool redirectBy(HttpWebResponse response)
        {
            if (response == null || response.StatusCode != HttpStatusCode.MovedPermanently)
            {
                return false;
            }

            string newLocation = response.Headers["Location"];

            if (string.IsNullOrEmpty(newLocation))
            {
                return false;
            }

            if (HostReserveList.ChooseHost(HttpUrlReserveList.GetHostFromAddress(newLocation)))
            {
                ObvezaLog.PrintArgs(LogMsgTypes.Warning, "redirect", Resources.trnsRedirectedAfterHTTP301, newLocation);

                return true;
            }

            return false;
        }
    }

    public class SvkHttpReader : SvkHttpTransport, IReader, IReaderBase
    {
        public SvkHttpReader(string pUri, SvkConfig svk_config, HttpUrlReserveList host_reserve_list = null) : base(pUri, svk_config, host_reserve_list)
        {
        }

        /// <summary>
        /// Requests the list with Count=50. A 200 parses the list and a 204 counts as success with
        /// an empty list. Any other status is logged and reported as failure, which lets
        /// doReconnectableRequest try another host.
        /// </summary>
        public List<SourceItem> BrowseAll()
        {
            List<SourceItem> received_items = new List<SourceItem>();

            doReconnectableRequest("SvkHttpReader.browseAll",
                                    () =>
                                    {
                                        using (IHttpWebResponse response = new BrowseMessagesWebRequest(WebRequestMaker, new Uri(BaseUri?.ToString() + "?Method=List&Count=50")).execute())
                                        {
                                            if (response.StatusCode == HttpStatusCode.OK)
                                            {
                                                received_items = processGoodResponse(response);
                                            }
                                            else if (response.StatusCode != HttpStatusCode.NoContent)
                                            {
                                                ObvezaLog.PrintArgs(LogMsgTypes.Error, "browseAll", Resources.trnsHTTPRequestError, response.StatusCode);

                                                return false;
                                            }
                                            return true;
                                        }
                                    });

            return received_items;
        }
        /// <summary>
        /// Reads the whole body as text, then selects MessageItem elements in the list namespace
        /// that are children of the root element, and hands each one to Read(item, fragment).
        /// XmlResolver is null, so no external resources are fetched while parsing.
        /// </summary>
        private List<SourceItem> processGoodResponse(IHttpWebResponse response)
        {
            List<SourceItem> received_items = new List<SourceItem>();
            string xml = "";
            using (StreamReader sr = new StreamReader(response.getResponseStream()))
            {
                xml = sr.ReadToEnd();
            }

            XmlNamespaceManager nsMgr = new XmlNamespaceManager(new NameTable());
            nsMgr.AddNamespace("msglist", "urn:cbr-ru:msg:list:v1.0");

            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.XmlResolver = null;
            xmlDocument.LoadXml(xml);

            XmlNodeList xmlNodeList = xmlDocument.SelectNodes("*/msglist:MessageItem", nsMgr);

            foreach (XmlNode node in xmlNodeList)
            {
                if (node.OuterXml != null)
                {
                    SourceItem item = new SourceItem();
                    Read(item, node.OuterXml);
                    received_items.Add(item);
                }
            }
            return received_items;
        }

        /// <summary>
        /// Downloads the next message without naming an id. It returns null on a 204 or any other
        /// non-OK status. TimeOfOperation is measured from before the first attempt, so it includes
        /// time spent on failed hosts.
        /// </summary>
        public SourceItem ReadFirst(GetMessageDataResult result)
        {
            if (result == null)
            {
                throw new ArgumentNullException(nameof(result));
            }

            DateTime startTime = DateTime.Now;
            SourceItem item = null;

            doReconnectableRequest("SvkHttpReader.readFirst",
                                    () =>
                                    {
                                        using (IHttpWebResponse response = new ReadMessageWebRequest(WebRequestMaker, new Uri(BaseUri?.ToString() + "?Method=Download")).execute())
                                        {
                                            item = parseReadFirstResponse(response);
                                            result.TimeOfOperation = DateTime.Now - startTime;
                                            return response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.NoContent;
                                        }
                                    });

            return item;
        }
        private SourceItem parseReadFirstResponse(IHttpWebResponse response)
        {
            SourceItem msg = null;
            if (response.StatusCode == HttpStatusCode.OK)
            {
                msg = new SourceItem();

                string Filename = response.Headers.Get("LegacyTransport-FileName");

                if (!string.IsNullOrEmpty(Filename))
                {
                    msg.Filename = Encoding.UTF8.GetString(Convert.FromBase64String(Filename));
                }

                // Content-Type is matched by substring after lowering its case, e.g.
                // application/xmlepd gives XMLEPD; any other type leaves Format unset.
                string ContentType = response.Headers.Get("Content-Type")?.ToLower();

                if (!string.IsNullOrEmpty(ContentType))
                {
                    if (ContentType.Contains("info"))
                    {
                        msg.Format = "INFO";
                    }
                    else if (ContentType.Contains("xmlepd"))
                    {
                        msg.Format = "XMLEPD";
                    }
                }

                string InstanceID = response.Headers.Get("InstanceID");

                if (!string.IsNullOrEmpty(InstanceID))
                {
                    msg.Id = InstanceID;
                }

                msg.Data = readItemData(response);
            }
            else if (response.StatusCode != HttpStatusCode.NoContent)
            {
                ObvezaLog.PrintArgs(LogMsgTypes.Error, "read", Resources.trnsHTTPRequestError, response.StatusCode);
            }

            return msg;
        }
        /// <summary>
        /// Makes a single request with no host switching, so a WebException reaches the caller, for
        /// example doQuery. Filename is taken from the header only when the list did not supply
        /// one, and is Base64-decoded as UTF-8. Returns true only on 200; on other statuses Data is
        /// left as it was.
        /// </summary>
        public bool Read(SourceItem item, GetMessageDataResult result)
        {
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            DateTime startTime = DateTime.Now;

            using (IHttpWebResponse response = new ReadMessageWebRequest(WebRequestMaker, new Uri(BaseUri?.ToString() + "?Method=Download&InstanceID=" + item.Id)).execute())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    if (string.IsNullOrEmpty(item.Filename))
                    {
                        string Filename = response.Headers.Get("LegacyTransport-FileName");

                        if (!string.IsNullOrEmpty(Filename))
                        {
                            item.Filename = Encoding.UTF8.GetString(Convert.FromBase64String(Filename));
                        }
                    }

                    item.Data = readItemData(response);
                }
                else
                {
                    ObvezaLog.PrintArgs(LogMsgTypes.Error, "read", Resources.trnsHTTPRequestError, response.StatusCode);
                }

                result.TimeOfOperation = DateTime.Now - startTime;
                return response.StatusCode == HttpStatusCode.OK;
            }
        }
        /// <summary>
        /// Copies the body in 2048-byte chunks into a memory stream, preallocated to ContentLength
        /// when the server sent one (ContentLength is -1 when it is absent). It then copies the
        /// stream into an array of exact size, so an empty body yields a zero-length array.
        /// </summary>
        private byte[] readItemData(IHttpWebResponse response)
        {
            byte[] data = null;

            using (Stream responseStream = response.getResponseStream())
            {
                MemoryStream stream;

                if (response.ContentLength > 0)
                {
                    stream = new MemoryStream((int)response.ContentLength);
                }
                else
                {
                    stream = new MemoryStream();
                }

                byte[] buffer = new byte[2048];

                while (true)
                {
                    int read = responseStream.Read(buffer, 0, buffer.Length);

                    if (read == 0)
                    {
                        break;
                    }
                    stream.Write(buffer, 0, read);
                }

                data = new byte[stream.Length];
                stream.Seek(0, SeekOrigin.Begin);
                stream.Read(data, 0, (int)stream.Length);
            }

            return data;
        }
        /// <summary>
        /// Makes a single attempt with no host switching; it returns true only on 200 and logs any
        /// other status.
        /// </summary>
        public bool Delete(SourceItem item)
        {
            using (IHttpWebResponse response = new DeleteMessageWebRequest(WebRequestMaker, new Uri(BaseUri?.ToString() + "?Method=Delete&InstanceID=" + item.Id)).execute())
            {
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    return true;
                }

                ObvezaLog.PrintArgs(LogMsgTypes.Error, "delete", Resources.trnsHTTPRequestError, response.StatusCode);

                return false;
            }
        }
        /// <summary>
        /// Walks every node of one MessageItem fragment and picks values by local name, ignoring
        /// namespaces. A repeated element overwrites the earlier value, and a missing one leaves
        /// that field unchanged. DTDs are prohibited and no resolver is set.
        /// </summary>
        protected void Read(SourceItem item, string XmlNodeFragment)
        {
            using (XmlTextReader nodesReader = new XmlTextReader(XmlNodeFragment, XmlNodeType.Element, null))
            {
                nodesReader.XmlResolver = null;
                nodesReader.DtdProcessing = DtdProcessing.Prohibit;

                while (nodesReader.Read())
                {
                    if (nodesReader.LocalName == "InstanceID")
                    {
                        item.Id = nodesReader.ReadString().Trim();
                    }
                    if (nodesReader.LocalName == "MessageFormat")
                    {
                        item.Format = nodesReader.ReadString().Trim();
                    }
                    if (nodesReader.LocalName == "LegacyTransportFileName")
                    {
                        item.Filename = nodesReader.ReadString().Trim();
                    }
                }
            }
        }
    }

    public class SvkHttpWriter : SvkHttpTransport, ISvkWriter
    {
        public SvkHttpWriter(string pUri, SvkConfig svk_config, HttpUrlReserveList host_reserve_list = null) : base(pUri, svk_config, host_reserve_list)
        {
        }

        /// <summary>
        /// 200 and 202 count as sent; any other status is logged and returns false, which lets the
        /// reconnect loop try another host. The stopwatch is started once, so the time it records
        /// covers all attempts up to the latest response.
        /// </summary>
        public bool write(AOutcomingMessage item, SvkSendResult result)
        {
            System.Diagnostics.Stopwatch stopwatch = System.Diagnostics.Stopwatch.StartNew();

            bool write_result = false;

            doReconnectableRequest("SvkHttpWriter.write",
                                    () =>
                                    {
                                        // A fresh request is built on every attempt, so a retry
                                        // posts the body again to the BaseUri current after the
                                        // host switch.
                                        using (IHttpWebResponse response = createWriteMessageWebRequest(item).execute())
                                        {
                                            result.TimeOfOperation = stopwatch.Elapsed;
                                            // Length records the response's ContentLength, which
                                            // is -1 when the server sends no length.
                                            result.Length = (int)response.ContentLength;

                                            if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Accepted)
                                            {
                                                write_result = true;
                                            }
                                            else
                                            {
                                                ObvezaLog.PrintArgs(LogMsgTypes.Error, "write", Resources.trnsHTTPRequestError, response.StatusCode);
                                            }

                                            return write_result;
                                        }
                                    });

            return write_result;
        }

        /// <summary>
        /// Virtual so that a subclass can supply the request; the default posts to the BaseUri
        /// current at the time of the call.
        /// </summary>
        protected virtual WriteMessageWebRequest createWriteMessageWebRequest(AOutcomingMessage item)
        {
            return new WriteMessageWebRequest(WebRequestMaker, BaseUri, item);
        }
    }
}
