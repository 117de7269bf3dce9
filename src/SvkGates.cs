/*
 * Base classes of the gates. ASvkGate holds the gate's parameters and runs each operation through
 * doQuery, which repeats it up to SvkParameters.Attempt times and gives the last error's message
 * instead of an exception. The receivers and the sender add the operations their gates offer.
 */
using System;
using System.Collections.Generic;

using obveza.Logs;
using obveza.Transport.SvkMqInteraction;

namespace obveza.Transport
{
    public abstract class ASvkGate
    {
        protected readonly GateParameters gatePrm;

        /// <summary>
        /// The gate's Name; null when the gate has no parameters.
        /// </summary>
        protected readonly string gateName;

        protected ASvkGate(string uri, GateParameters gate_parameters)
        {
            gatePrm = gate_parameters;
            gateName = gate_parameters?.Name;
        }

        /// <summary>
        /// Runs action at least once and up to SvkParameters.Attempt times, passing true on the last
        /// attempt, and stops at the first one that throws nothing. Each failure is logged with the
        /// gate name and label. Returns an empty string on success, otherwise the last error's
        /// message.
        /// </summary>
        protected string doQuery(string label, Action<bool> action)
        {
            int attempts = Math.Max(1, gatePrm?.SvkParameters?.Attempt ?? 1);
            string error = string.Empty;

            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    action(attempt == attempts);
                    return string.Empty;
                }
                catch (Exception exc)
                {
                    error = exc.Message;
                    ObvezaLog.PrintArgs(LogMsgTypes.Error, $"{gateName} - {label}", "Попытка {0} из {1}: {2}", attempt, attempts, exc.Message);
                }
            }

            return error;
        }
    }

    public abstract class ABufferedSvkMessageReceiver : ASvkGate
    {
        public abstract string UriSource { get; }

        protected ABufferedSvkMessageReceiver(string uri, GateParameters gate_parameters) : base(uri, gate_parameters)
        {
        }

        public abstract List<SourceItem> browse();

        public abstract GetMessageDataResult getData(SourceItem item);

        public abstract void Delete(SourceItem item);
    }

    public abstract class ASvkMessageReceiver : ASvkGate
    {
        protected abstract string ProtocolName { get; }

        protected IReaderBase Reader { get; }

        protected ASvkMessageReceiver(string uri, GateParameters gate_parameters, IReaderBase reader) : base(uri, gate_parameters)
        {
            Reader = reader;
        }

        /// <summary>
        /// Takes the next waiting message from the server; null when none waits or every attempt
        /// failed. DataRead tells whether a message was taken.
        /// </summary>
        public SourceItem receive(GetMessageDataResult result)
        {
            SourceItem item = null;

            doQuery(ProtocolName + ".receive", isLastAttempt => item = Reader.ReadFirst(result));
            result.DataRead = item != null;

            return item;
        }

        public abstract void Delete(SourceItem item);
    }

    public abstract class ASvkMessageSender : ASvkGate
    {
        public abstract string UriSource { get; }

        protected ASvkMessageSender(string uri, GateParameters gate_parameters) : base(uri, gate_parameters)
        {
        }

        public abstract ASendResult Put(AOutcomingMessage item);
    }
}
