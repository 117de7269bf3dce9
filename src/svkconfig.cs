/*
 * Holds the transport settings for one gate: protocol, send pacing, timeouts, MQ queue names, HTTP
 * server addresses, reserve hosts and proxy options. Credentials for the application and the proxy
 * are stored only as encrypted strings. The Decrypted* and SecureString* members convert them on
 * each access and are excluded from XML serialization, so only the encrypted text is written. The
 * address helpers build svk-mq and svk-http URIs from the stored fields. LoadPropertyValue fills
 * the two HTTP addresses from fallback keys when the current ones are empty.
 */
using System.Reflection;
using System.Security;
using System.Xml.Serialization;

using obveza.Crypto;

using obveza.Tools;

namespace obveza.Transport
{
    public class SvkConfig : ConfigSection
    {
        /// <summary>
        /// Returned by GetSubSectionPrefix for the ConfigSection base, and also put in front of the
        /// fallback keys read in LoadPropertyValue.
        /// </summary>
        public const string subSectionPrefix = "svk-";
        protected override string GetSubSectionPrefix()
        {
            return subSectionPrefix;
        }

        public Protocol Protocol { get; set; }

        public string Interval { get; set; } //interval between sends in seconds

        public int SendCountCycle { get; set; } //count of messages for one send cycle

        public bool StopSendOnError { get; set; } //stop sending if error is happened
        public int Attempt
        {
            get; set;
        }

        /// <summary>
        /// Multiplied by 1000 in AWebRequestMaker to give each HttpWebRequest its timeout in
        /// milliseconds, e.g. 30 becomes 30000.
        /// </summary>
        public int TimeOut
        {
            get; set;
        } // in seconds

        public bool ReceiptByPiece
        {
            get; set;
        }

        public string FormatMarker
        {
            get; set;
        }

        public string ReservedHosts { get; set; }

        public string Server { get; set; }

        public string Port { get; set; }

        public string Channel { get; set; }

        public string Manager { get; set; }

        public string QueueTo { get; set; }

        public string ManagerReply { get; set; }
        public string QueueReply { get; set; }

        public string QueueFrom { get; set; }

        public bool RequestCOATickets { get; set; }
        public bool RequestCODTickets { get; set; }

        public bool UseAppAuth { get; set; }

        public string httpServerTo { get; set; }
        public string httpServerFrom { get; set; }

        public string httpServer { get; set; }

        public bool Segmentation { get; set; }

        public string SegmentSize { get; set; }

        public string AppUser { get; set; }

        /// <summary>
        /// Decrypts AppUser on every read, passing the matching resource entry as the second
        /// argument, and stores the EncryptAes result on write; XmlIgnore keeps the plain value out
        /// of the serialized settings.
        /// </summary>
        [XmlIgnore]
        public virtual string DecryptedAppUser
        {
            get
            {
                return CryptoHelper.DecryptAes(AppUser, Properties.Resources.AppUser);
            }
            set
            {
                AppUser = CryptoHelper.EncryptAes(value);
            }
        }

        /// <summary>
        /// Builds a new SecureString from the same encrypted AppUser on every access; nothing is
        /// cached.
        /// </summary>
        [XmlIgnore]
        public virtual SecureString SecureStringAppUser => CryptoHelper.GetSecureString(AppUser, Properties.Resources.AppUser);

        public string appPsw { get; set; }

        /// <summary>
        /// Same scheme as DecryptedAppUser, applied to appPsw; SvkHttpTransport reads
        /// SecureStringAppPassword rather than this value.
        /// </summary>
        [XmlIgnore]
        public virtual string DecryptedAppPassword
        {
            get
            {
                return CryptoHelper.DecryptAes(appPsw, Properties.Resources.AppPassword);
            }
            set
            {
                appPsw = CryptoHelper.EncryptAes(value);
            }
        }

        [XmlIgnore]
        public virtual SecureString SecureStringAppPassword =>
            CryptoHelper.GetSecureString(appPsw, Properties.Resources.AppPassword);

        /// <summary>
        /// When false, AWebRequestMaker sets request.Proxy to null so requests go direct; when
        /// true, ProxyDefault selects the system proxy, otherwise ProxyAddr, ProxyPort and the
        /// decrypted proxy credentials are used.
        /// </summary>
        public bool ProxyUse
        {
            get; set;
        }

        public bool ProxyDefault
        {
            get; set;
        }

        public string ProxyAddr
        {
            get; set;
        }

        /// <summary>
        /// Kept as text and converted with Convert.ToInt32 each time a request is built, so a
        /// non-numeric value throws FormatException at that point.
        /// </summary>
        public string ProxyPort
        {
            get; set;
        }

        public string ProxyUser
        {
            get; set;
        }

        [XmlIgnore]
        public virtual string DecryptedProxyUser
        {
            get
            {
                return CryptoHelper.DecryptAes(ProxyUser, Properties.Resources.ProxyUser);
            }
            set
            {
                ProxyUser = CryptoHelper.EncryptAes(value);
            }
        }

        public string proxyPsw { get; set; }

        [XmlIgnore]
        public virtual string DecryptedProxyPassword
        {
            get
            {
                return CryptoHelper.DecryptAes(proxyPsw, Properties.Resources.ProxyPassword);
            }
            set
            {
                proxyPsw = CryptoHelper.EncryptAes(value);
            }
        }

        public string ProxyDomain
        {
            get; set;
        }

        [XmlIgnore]
        public SecureString SecureStringProxyPassword =>
            CryptoHelper.GetSecureString(proxyPsw, Properties.Resources.ProxyPassword);

        public string mqAdrTo()
        {
            return string.Format("svk-mq://{0}:{1}/{2}/{3}/{4}/{5}/{6}",
                                        Server, Port, Channel, Manager, QueueTo, ManagerReply, QueueReply);
        }

        public string mqAdrFrom()
        {
            return string.Format("svk-mq://{0}:{1}/{2}/{3}/{4}",
                                        Server, Port, Channel, Manager, QueueFrom);
        }

        public string httpAdrTo()
        {
            return "svk-http://" + httpServerTo;
        }

        public string httpAdrFrom()
        {
            return "svk-http://" + httpServerFrom;
        }

        /// <summary>
        /// Runs after the base loader has set each property; an empty HTTP address falls back to a
        /// second key built from the prefix, e.g. svk-_httpAdrTo, so settings stored under that key
        /// still load.
        /// </summary>
        protected override void LoadPropertyValue(CfgData cfgData, PropertyInfo fi, string sectionName)
        {
            base.LoadPropertyValue(cfgData, fi, sectionName);

            if (fi.Name == "httpServerTo" && string.IsNullOrEmpty(httpServerTo))
            {
                httpServerTo = cfgData.Get(sectionName, GetSubSectionPrefix() + "_httpAdrTo");
            }

            if (fi.Name == "httpServerFrom" && string.IsNullOrEmpty(httpServerFrom))
            {
                httpServerFrom = cfgData.Get(sectionName, GetSubSectionPrefix() + "_httpAdrFrom");
            }
        }
    }
}
