/*
 * Receives messages over HTTP through an SvkHttpReader handed to the base receiver. It adds a
 * Delete that runs the reader's delete inside doQuery and logs whether the server confirmed it.
 */
using obveza.Logs;
using obveza.Transport.SvkMqInteraction;

namespace obveza.Transport
{
    public sealed class SvkHttpInput : ASvkMessageReceiver
    {
        protected override string ProtocolName => "http";

        /// <summary>
        /// A null gate_parameters passes a null reader to the base instead of failing on
        /// SvkParameters.
        /// </summary>
        public SvkHttpInput(string uri, GateParameters gate_parameters) : base(uri, gate_parameters, gate_parameters == null ? null : new SvkHttpReader(uri, gate_parameters.SvkParameters))
        {
        }
        public SvkHttpInput(string uri, GateParameters gate_parameters, SvkHttpReader reader) : base(uri, gate_parameters, reader)
        {
        }

        public override void Delete(SourceItem item)
        {
            bool isAck = false;

            // isAck stays false unless the reader reports a 200, so the log line reports failure
            // otherwise.
            doQuery("http.delete", isLastAttempt => isAck = Reader.Delete(item));

            ObvezaLog.PrintArgs(LogMsgTypes.Trace, $"{gateName} - http.delete", "Удаление сообщения с id {0} на сервере {1}",
                                                                                                        item.Id, isAck ? "выполнено" : "не выполнено");
        }
    }
}
