/*
 * Settings of a gate: a section loaded through ConfigSection and CfgData, the credentials kept
 * encrypted by CryptoHelper, and the order of the host list.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

using obveza.Tools;
using obveza.Transport;
using Xunit;

namespace obveza.Transport.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SectionLoadsWithFallbackAddressKeys()
        {
            // The [other] section also sets svk-TimeOut=99; the expected 30 shows that Load reads
            // only the section it is given.
            string ini = Path.GetTempFileName();
            File.WriteAllLines(ini, new[]
            {
                "[other]", "svk-TimeOut=99",
                "[gate]", "svk-Protocol=http", "svk-TimeOut=30", "svk-UseAppAuth=true",
                "svk-_httpAdrTo=host:81/to", "svk-httpServerFrom=host:81/from", "svk-_httpAdrFrom=old:82/from",
                "svk-Server=mq", "svk-Port=1414", "svk-Channel=ch", "svk-Manager=qm", "svk-QueueTo=out", "svk-ManagerReply=qmr", "svk-QueueReply=rep", "svk-QueueFrom=in"
            });
            // Attempt is not in the file, so the expected 3 shows that Load leaves fields without
            // a key as they were.
            SvkConfig config = new SvkConfig { Attempt = 3 };

            // The file sets both svk-httpServerFrom=host:81/from and svk-_httpAdrFrom=old:82/from,
            // and the expected from address uses host:81, so httpServerFrom wins.
            config.Load(new CfgData(ini), "gate");

            Assert.Equal(Protocol.HTTP, config.Protocol);
            Assert.Equal(30, config.TimeOut);
            Assert.True(config.UseAppAuth);
            Assert.Equal(3, config.Attempt);
            Assert.Equal("svk-http://host:81/to", config.httpAdrTo());
            Assert.Equal("svk-http://host:81/from", config.httpAdrFrom());
            // The to address joins Server, Port, Channel, Manager, QueueTo, ManagerReply and
            // QueueReply in that order; the from address below ends after Manager with QueueFrom.
            Assert.Equal("svk-mq://mq:1414/ch/qm/out/qmr/rep", config.mqAdrTo());
            Assert.Equal("svk-mq://mq:1414/ch/qm/in", config.mqAdrFrom());
        }

        [Fact]
        public void CredentialsRoundTripEncryptedAndSerializeOnlyEncrypted()
        {
            // A Cyrillic user name checks that non-ASCII text survives encryption and the XML
            // round trip.
            SvkConfig config = new SvkConfig { DecryptedAppUser = "пользователь", DecryptedAppPassword = "s3cret" };
            StringWriter xml = new StringWriter();

            new XmlSerializer(typeof(SvkConfig)).Serialize(xml, config);
            SvkConfig loaded = (SvkConfig)new XmlSerializer(typeof(SvkConfig)).Deserialize(new StringReader(xml.ToString()));

            // Setting the decrypted property stores an encrypted form in AppUser, and only that
            // form reaches the XML.
            Assert.NotEqual("пользователь", config.AppUser);
            Assert.Contains(config.AppUser, xml.ToString());
            Assert.DoesNotContain("пользователь", xml.ToString());
            Assert.DoesNotContain("s3cret", xml.ToString());
            Assert.Equal("пользователь", loaded.DecryptedAppUser);
            // The password comes back as a SecureString whose length matches the six characters of
            // "s3cret".
            Assert.Equal(6, loaded.SecureStringAppPassword.Length);
        }

        [Fact]
        public void UndecryptableCredentialGivesEmptyText()
        {
            // Values that were never encrypted by CryptoHelper give empty text and an empty
            // SecureString rather than an exception.
            SvkConfig config = new SvkConfig { AppUser = "not encrypted", appPsw = "bm90IGVuY3J5cHRlZA==" };

            Assert.Equal(string.Empty, config.DecryptedAppUser);
            Assert.Equal(0, config.SecureStringAppPassword.Length);
        }

        [Fact]
        public void HostListGoesThroughReservedHostsAndBackToMain()
        {
            // The main host plus two reserves separated by ';' give a list of three hosts.
            MqServerReserveList list = new MqServerReserveList("main", "r1;r2");
            List<string> changes = new List<string>();
            list.HostChangedEvent += changes.Add;

            Assert.Equal(3, list.Length);
            Assert.Equal("r1", list.ChooseNextHost());
            Assert.Equal("r2", list.ChooseNextHost());
            Assert.Equal("main", list.ChooseNextHost());
            // This fourth step wraps around to r1; its result is checked only through the recorded
            // changes.
            list.ChooseNextHost();
            Assert.Equal("main", list.ChooseMainHost());
            // Each switch, including the return to main, raises HostChangedEvent with the new
            // host, so five calls give five entries.
            Assert.Equal(new[] { "r1", "r2", "main", "r1", "main" }, changes);
            Assert.Equal("main", list.GetCurrentHost());
        }

        [Fact]
        public void HttpHostListChoosesOnlyAListedHost()
        {
            HttpUrlReserveList list = new HttpUrlReserveList("main:80", "r1:80;r2:80");

            Assert.True(list.ChooseHost("r2:80"));
            Assert.Equal("r2:80", list.GetCurrentHost());
            // "r2" without its port matches no entry, so ChooseHost returns false and the current
            // host stays "r2:80".
            Assert.False(list.ChooseHost("r2"));
            Assert.Equal("r2:80", list.GetCurrentHost());
            Assert.True(list.ChooseHost("main:80"));
            // A ReservedHostIndex of -1 marks the main host as current.
            Assert.Equal(-1, list.ReservedHostIndex);
        }
    }
}
