/*
 * Builds and wraps the HTTP requests used by the transport. AWebRequestMaker turns a URI into a
 * configured HttpWebRequest with timeout, proxy and digest credentials, and lets a subclass wrap
 * it. Each AWebRequest subclass creates one request at construction and adjusts method, headers
 * and body for list, download, delete or send. execute returns the response wrapped in an
 * SvkHttpResponse, which the caller disposes.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using obveza.Logs;
using obveza.Tools;
using obveza.Transport.Properties;
using System.Security.Cryptography.X509Certificates;
using obveza.Transport.SvkMqInteraction;
using System.Net.Configuration;

namespace obveza.Transport
{
    public abstract class AWebRequestMaker
    {
        private readonly SvkConfig _svkConfiguration;
        /// <summary>
        /// Replaced by replaceCredentials after a host switch; only requests created after that see
        /// the new cache.
        /// </summary>
        private CredentialCache _credentials;

        protected abstract IHttpWebRequest createRequest(HttpWebRequest request);

        protected AWebRequestMaker(SvkConfig svkConfig, CredentialCache credentials)
        {
            _svkConfiguration = svkConfig;
            _credentials = credentials;
        }

        /// <summary>
        /// Every request starts as a pipelined keep-alive HTTP/1.1 GET; the AWebRequest subclasses
        /// change Method or Accept afterwards.
        /// </summary>
        public IHttpWebRequest createRequest(Uri uri)
        {
            HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(uri);

            request.Accept = "application/soap+xml";
            request.ProtocolVersion = HttpVersion.Version11;
            request.KeepAlive = true;
            request.Pipelined = true;
            request.Method = "GET";
            request.Timeout = _svkConfiguration.TimeOut * 1000;

            #region Proxy
            if (_svkConfiguration.ProxyUse)
            {
                if (_svkConfiguration.ProxyDefault)
                {
                    request.Proxy = WebRequest.DefaultWebProxy;
                }
                else
                {
                    request.Proxy = new WebProxy(_svkConfiguration.ProxyAddr, Convert.ToInt32(_svkConfiguration.ProxyPort));
                    request.Proxy.Credentials = new NetworkCredential(_svkConfiguration.DecryptedProxyUser, _svkConfiguration.SecureStringProxyPassword, _svkConfiguration.ProxyDomain);
                }
            }
            else
            {
                // Null turns off any proxy, the system default one included.
                request.Proxy = null;
            }
            #endregion

            request.UserAgent = ComputerInformation.FullSoftwareVersion;
            // The cache holds Digest credentials keyed by the current base URI, so requests to
            // other URIs get no credentials from it.
            request.Credentials = _credentials;
            return createRequest(request);
        }
        /// <summary>
        /// Called by SvkHttpTransport.changeBaseUri so that the next request authenticates against
        /// the new host.
        /// </summary>
        public void replaceCredentials(CredentialCache new_credentials)
        {
            _credentials = new_credentials;
        }
    }

    public class WebRequestMaker : AWebRequestMaker
    {
        public WebRequestMaker(SvkConfig svk_config, CredentialCache credentials) : base(svk_config, credentials) { }
        protected override IHttpWebRequest createRequest(HttpWebRequest request)
        {
            return new SvkHttpRequest(request);
        }
    }

    public abstract class ASvkHttpResponse : IHttpWebResponse
    {
        #region IDisposable Support
        private bool disposedValue = false; // Для определения избыточных вызовов

        public abstract HttpWebResponse HttpResponse { get; protected set; }

        public abstract HttpStatusCode StatusCode { get; }

        public abstract WebHeaderCollection Headers { get; }

        public abstract long ContentLength { get; }

        public abstract Stream getResponseStream();

        /// <summary>
        /// Closes the wrapped HttpWebResponse, which releases its connection, at most once; later
        /// calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    HttpResponse?.Dispose();
                }

                disposedValue = true;
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
    public class SvkHttpResponse : ASvkHttpResponse
    {
        public override HttpWebResponse HttpResponse { get; protected set; }
        public override HttpStatusCode StatusCode => HttpResponse.StatusCode;
        public override WebHeaderCollection Headers => HttpResponse.Headers;
        public override long ContentLength => HttpResponse.ContentLength;

        /// <summary>
        /// The cast expects an HTTP response; any other WebResponse type throws
        /// InvalidCastException.
        /// </summary>
        public SvkHttpResponse(WebResponse response)
        {
            HttpResponse = (HttpWebResponse)response;
        }

        public override Stream getResponseStream()
        {
            return HttpResponse.GetResponseStream();
        }
    }
    public class SvkHttpRequest : IHttpWebRequest
    {
        public HttpWebRequest HttpRequest { get; protected set; }

        public SvkHttpRequest(HttpWebRequest request)
        {
            HttpRequest = request;
        }

        /// <summary>
        /// HttpWebRequest.GetResponse throws WebException for error statuses such as 401 or 500,
        /// and SvkHttpTransport catches that exception to decide whether to switch hosts.
        /// </summary>
        public IHttpWebResponse GetResponse()
        {
            return new SvkHttpResponse(HttpRequest.GetResponse());
        }

        public System.IO.Stream GetRequestStream()
        {
            return HttpRequest.GetRequestStream();
        }
    }

    public abstract class AWebRequest : IWebRequest
    {
        protected IHttpWebRequest Request;

        /// <summary>
        /// The request is built here, so it keeps the URI and credentials current at construction;
        /// callers create a new request object for each attempt.
        /// </summary>
        protected AWebRequest(AWebRequestMaker web_request_maker, Uri uri)
        {
            Request = web_request_maker.createRequest(uri);

            ObvezaLog.Print(LogMsgTypes.Trace, "create request", uri.ToString());
        }

        public virtual IHttpWebResponse execute()
        {
            return Request.GetResponse();
        }
    }
    public sealed class BrowseMessagesWebRequest : AWebRequest
    {
        public BrowseMessagesWebRequest(AWebRequestMaker web_request_maker, Uri uri) : base(web_request_maker, uri) { }
    }
    public sealed class ReadMessageWebRequest : AWebRequest
    {
        public ReadMessageWebRequest(AWebRequestMaker web_request_maker, Uri uri) : base(web_request_maker, uri) { }
    }
    public sealed class DeleteMessageWebRequest : AWebRequest
    {
        public DeleteMessageWebRequest(AWebRequestMaker web_request_maker, Uri uri) : base(web_request_maker, uri)
        {
            // Clears the application/soap+xml Accept value that the maker sets on every request.
            Request.HttpRequest.Accept = "";
        }
    }

    public sealed class WriteMessageWebRequest : AWebRequest
    {
        /// <summary>
        /// The body is written during construction, before execute sends it; e.g. Format XMLEPD
        /// yields Content-Type application/xmlepd.
        /// </summary>
        public WriteMessageWebRequest(AWebRequestMaker web_request_maker, Uri uri, AOutcomingMessage item) : base(web_request_maker, uri)
        {
            Request.HttpRequest.Method = "POST";
            Request.HttpRequest.ContentType = "application/" + item.Format.ToLower();
            InfoToSvkMessage info = item as InfoToSvkMessage;

            if (info != null)
            {
                // The file name is sent as Base64 of its UTF-8 bytes so that non-ASCII names fit
                // in a header; SvkHttpReader.Read decodes it the same way.
                Request.HttpRequest.Headers.Add("LegacyTransport-FileName", Convert.ToBase64String(Encoding.UTF8.GetBytes(info.Filename)));
                Request.HttpRequest.Headers.Add("To", info.AddrTo);
                Request.HttpRequest.Headers.Add("Priority", info.Priority);
                if (info.AckRequest) Request.HttpRequest.Headers.Add("Ack-Request", "true");
            }

            // An empty body throws before the request stream is opened, so no request is started
            // for that message and no connection is left waiting for it.
            if (item.Data == null || item.Data.Length == 0)
            {
                throw new SvkTransportException(string.Format(Resources.trnsEmptyMessageException, item.Id));
            }
            using (Stream request = Request.GetRequestStream())
            {
                request.Write(item.Data, 0, item.Data.Length);
            }
        }
    }
}
