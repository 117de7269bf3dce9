/*
 * Stand-in for the SVK HTTP message server, which can't be had here; it is not that server. It
 * listens on one prefix (http://127.0.0.1:PORT/) and keeps messages in memory, one mailbox for
 * every path: POST stores a message, GET ?Method=List, Download and Delete list, give and remove
 * them. Started with a user and a password, it asks every request for HTTP Digest authentication;
 * started with a host, it answers every request 301 with that host as Location.
 *
 *   mono SvkHttpServer.exe http://127.0.0.1:PORT/ [user password] [host]
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace obveza.Stubs
{
    public sealed class SvkHttpServer : IDisposable
    {
        private sealed class Message
        {
            public string Id;
            public string Format;
            public string FileName;
            public byte[] Data;
        }

        private const string Realm = "svk";
        private static readonly XNamespace ListNamespace = "urn:cbr-ru:msg:list:v1.0";

        private readonly string _nonce = Guid.NewGuid().ToString("N");
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, List<Message>> _mailboxes = new Dictionary<string, List<Message>>();
        private readonly string _user;
        private readonly string _password;
        private readonly string _redirectHost;

        public SvkHttpServer(string prefix, string user = null, string password = null, string redirectHost = null)
        {
            _user = user;
            _password = password;
            _redirectHost = redirectHost;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            new Thread(listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length < 1 || args.Length > 4)
            {
                Console.Error.WriteLine("usage: mono SvkHttpServer.exe http://127.0.0.1:PORT/ [user password] [host]");
                Environment.Exit(2);
            }

            using (new SvkHttpServer(args[0], args.Length >= 3 ? args[1] : null, args.Length >= 3 ? args[2] : null, args.Length % 2 == 0 ? args[args.Length - 1] : null))
            {
                Console.WriteLine("SVK HTTP server stand-in listening on {0}; Ctrl+C stops it", args[0]);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void listen()
        {
            while (true)
            {
                HttpListenerContext context;

                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return; // the listener is closed
                }

                try
                {
                    answer(context.Request, context.Response);
                }
                catch (Exception exc)
                {
                    Console.Error.WriteLine(exc);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        private void answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            if (_redirectHost != null)
            {
                response.StatusCode = 301;
                response.RedirectLocation = _redirectHost;
                return;
            }
            if (_user != null && !isAuthorized(request))
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", $"Digest realm=\"{Realm}\", nonce=\"{_nonce}\", qop=\"auth\", algorithm=MD5");
                return;
            }

            if (!_mailboxes.TryGetValue(request.Url.AbsolutePath, out List<Message> mailbox))
            {
                _mailboxes[request.Url.AbsolutePath] = mailbox = new List<Message>();
            }
            string id = request.QueryString["InstanceID"];
            Message message = id == null ? mailbox.FirstOrDefault() : mailbox.Find(m => m.Id == id);

            switch (request.HttpMethod == "POST" ? "Post" : request.QueryString["Method"])
            {
                case "Post":
                    MemoryStream body = new MemoryStream();
                    string fileName = request.Headers["LegacyTransport-FileName"];
                    string contentType = request.ContentType ?? string.Empty;

                    request.InputStream.CopyTo(body);
                    mailbox.Add(new Message
                    {
                        Id = Guid.NewGuid().ToString(),
                        Format = contentType.Substring(contentType.IndexOf('/') + 1).ToUpperInvariant(),
                        FileName = fileName == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(fileName)),
                        Data = body.ToArray()
                    });
                    break;
                case "List":
                    if (mailbox.Count == 0)
                    {
                        response.StatusCode = 204;
                        break;
                    }
                    XElement list = new XElement(ListNamespace + "MessageList",
                        mailbox.Take(int.Parse(request.QueryString["Count"] ?? "50")).Select(m => new XElement(ListNamespace + "MessageItem",
                            new XElement(ListNamespace + "InstanceID", m.Id),
                            new XElement(ListNamespace + "MessageFormat", m.Format),
                            new XElement(ListNamespace + "LegacyTransportFileName", m.FileName))));

                    write(response, Encoding.UTF8.GetBytes(list.ToString()));
                    break;
                case "Download":
                    if (message == null)
                    {
                        response.StatusCode = id == null ? 204 : 404;
                        break;
                    }
                    if (message.FileName != null)
                    {
                        response.AddHeader("LegacyTransport-FileName", Convert.ToBase64String(Encoding.UTF8.GetBytes(message.FileName)));
                    }
                    response.ContentType = "application/" + message.Format.ToLowerInvariant();
                    response.AddHeader("InstanceID", message.Id);
                    write(response, message.Data);
                    break;
                case "Delete":
                    response.StatusCode = id != null && mailbox.Remove(message) ? 200 : 404;
                    break;
                default:
                    response.StatusCode = 400;
                    break;
            }
        }

        private static void write(HttpListenerResponse response, byte[] data)
        {
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// Checks a Digest answer with qop=auth and MD5 against this server's user, password and nonce.
        /// </summary>
        private bool isAuthorized(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];

            if (header == null || !header.StartsWith("Digest "))
            {
                return false;
            }

            Dictionary<string, string> fields = new Dictionary<string, string>();

            foreach (Match m in Regex.Matches(header, "(\\w+)=(?:\"([^\"]*)\"|([^,\\s]*))"))
            {
                fields[m.Groups[1].Value] = m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Value;
            }
            string field(string name) => fields.TryGetValue(name, out string value) ? value : string.Empty;

            string ha1 = md5($"{_user}:{Realm}:{_password}");
            string ha2 = md5($"{request.HttpMethod}:{field("uri")}");

            return field("username") == _user && field("nonce") == _nonce
                && field("response") == md5($"{ha1}:{_nonce}:{field("nc")}:{field("cnonce")}:{field("qop")}:{ha2}");
        }

        private static string md5(string text)
        {
            using (MD5 md5 = MD5.Create())
            {
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
            }
        }
    }
}
