/*
 * The data that the gates exchange with the larger program: a gate's parameters, a received
 * item with the result of reading it, and an outgoing message with the result of sending it.
 */
using System;

namespace obveza.Transport
{
    public enum Protocol
    {
        MQ,
        HTTP
    }

    public class GateParameters
    {
        public string Name { get; set; }

        public SvkConfig SvkParameters { get; set; }
    }

    public class SourceItem
    {
        public string Id { get; set; }

        public string Filename { get; set; }

        public string Format { get; set; }

        public byte[] Data { get; set; }
    }

    public class GetMessageDataResult
    {
        public bool DataRead { get; set; }

        public TimeSpan TimeOfOperation { get; set; }
    }

    public abstract class AOutcomingMessage
    {
        /// <summary>
        /// The file's path when DataInFile is set.
        /// </summary>
        public string Id { get; set; }

        public string Format { get; set; }

        public byte[] Data { get; set; }

        public bool DataInFile { get; set; }
    }

    public abstract class ASendResult
    {
        public bool Processed { get; set; }

        public string Msg { get; set; }
    }
}
