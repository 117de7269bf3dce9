/*
 * Sends one outgoing message over HTTP. Put loads the body from disk when needed and runs the
 * writer inside doQuery; the value doQuery returns becomes the result's Msg.
 */
using System.IO;

using obveza.Logs;
using obveza.Transport.Properties;
using obveza.Transport.SvkMqInteraction;

namespace obveza.Transport
{
    public sealed class SvkHttpOutput : ASvkMessageSender
    {
        private readonly ISvkWriter _writer;

        public override string UriSource => _writer.UriSource;

        public SvkHttpOutput(string uri, GateParameters gate_parameters) : base(uri, gate_parameters)
        {
            _writer = new SvkHttpWriter(uri, gatePrm.SvkParameters);
        }
        public SvkHttpOutput(string uri, GateParameters gate_parameters, SvkHttpWriter writer) : base(uri, gate_parameters)
        {
            _writer = writer;
        }

        public override ASendResult Put(AOutcomingMessage item)
        {
            SvkSendResult result = new SvkSendResult();

            // For file-backed messages item.Id is used as the file path, and the whole file is
            // read into Data before sending.
            if (item.DataInFile)
            {
                item.Data = File.ReadAllBytes(item.Id);
            }

            result.Msg = doQuery("http.put", isLastAttempt =>
                                                    {
                                                        _writer.write(item, result);

                                                        // Reached only when write returns without throwing;
                                                        // the server status itself is logged by the writer.
                                                        result.Processed = true;
                                                    });

            return result;
        }
    }
}
