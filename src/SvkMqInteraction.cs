/*
 * What the gates and the HTTP transport share: the request, response, reader and writer
 * interfaces, the SVK message and send result, the transport's exception, the svk-http address
 * and the list of a main host and its reserve hosts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace obveza.Transport.SvkMqInteraction
{
    public interface IWebRequest
    {
        IHttpWebResponse execute();
    }

    public interface IHttpWebRequest
    {
        HttpWebRequest HttpRequest { get; }

        IHttpWebResponse GetResponse();

        Stream GetRequestStream();
    }

    public interface IHttpWebResponse : IDisposable
    {
        HttpStatusCode StatusCode { get; }

        WebHeaderCollection Headers { get; }

        long ContentLength { get; }

        Stream getResponseStream();
    }

    public interface IReader
    {
        string UriSource { get; }

        List<SourceItem> BrowseAll();

        bool Read(SourceItem item, GetMessageDataResult result);

        bool Delete(SourceItem item);
    }

    public interface IReaderBase
    {
        string UriSource { get; }

        SourceItem ReadFirst(GetMessageDataResult result);

        bool Delete(SourceItem item);
    }

    public interface ISvkWriter
    {
        string UriSource { get; }

        bool write(AOutcomingMessage item, SvkSendResult result);
    }

    public class SvkSendResult : ASendResult
    {
        public TimeSpan TimeOfOperation { get; set; }

        public int Length { get; set; }
    }

    public class InfoToSvkMessage : AOutcomingMessage
    {
        public string Filename { get; set; }

        public string AddrTo { get; set; }

        public string Priority { get; set; }

        public bool AckRequest { get; set; }
    }

    public class SvkTransportException : Exception
    {
        public SvkTransportException(string message) : base(message)
        {
        }
    }

    public class HttpParameters
    {
        private const string SvkPrefix = "svk-";

        /// <summary>
        /// svk-http://host:port/path as SvkConfig builds it, given as http://host:port/path.
        /// </summary>
        public string Address { get; }

        public HttpParameters(string uri)
        {
            Address = uri.StartsWith(SvkPrefix) ? uri.Substring(SvkPrefix.Length) : uri;
        }
    }

    /// <summary>
    /// A main host and its reserve hosts. ReservedHostIndex -1 is the main host, 0..n-1 a reserved
    /// one; every change of the current host raises HostChangedEvent with the new host.
    /// </summary>
    public abstract class AHostReserveList
    {
        protected readonly object HostIndexLock = new object();

        public string MainAddress { get; }

        public string[] ReservedAddresses { get; }

        public int ReservedHostIndex { get; protected set; } = -1;

        public int Length => ReservedAddresses.Length + 1;

        public event Action<string> HostChangedEvent;

        /// <summary>
        /// reserved_addresses holds the reserve hosts separated by ';'.
        /// </summary>
        protected AHostReserveList(string main_address, string reserved_addresses)
        {
            MainAddress = main_address;
            ReservedAddresses = (reserved_addresses ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string GetCurrentHost()
        {
            lock (HostIndexLock)
            {
                return ReservedHostIndex < 0 ? MainAddress : ReservedAddresses[ReservedHostIndex];
            }
        }

        /// <summary>
        /// Moves to the next reserved host, and after the last one back to the main host.
        /// </summary>
        public string ChooseNextHost()
        {
            lock (HostIndexLock)
            {
                ReservedHostIndex = ReservedHostIndex + 1 < ReservedAddresses.Length ? ReservedHostIndex + 1 : -1;
                hostChanged();
                return GetCurrentHost();
            }
        }

        public string ChooseMainHost()
        {
            lock (HostIndexLock)
            {
                ReservedHostIndex = -1;
                hostChanged();
                return MainAddress;
            }
        }

        protected void hostChanged()
        {
            HostChangedEvent?.Invoke(GetCurrentHost());
        }
    }
}
