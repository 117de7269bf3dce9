/*
 * Buffered HTTP receiver over one IReader, normally an SvkHttpReader built from the gate's
 * SvkParameters. browse fetches the list of waiting messages, getData downloads one message body
 * and Delete removes it. Each call is wrapped in doQuery with a label that appears in the logs.
 */
using System;
using System.Collections.Generic;

using obveza.Logs;
using obveza.Transport.SvkMqInteraction;
using obveza.Transport.Properties;

namespace obveza.Transport
{
    public sealed class BufferedSvkHttpInput : ABufferedSvkMessageReceiver
    {
        private readonly IReader _reader;

        public override string UriSource => _reader.UriSource;

        public BufferedSvkHttpInput(string uri, GateParameters gate_parameters) : base(uri, gate_parameters)
        {
            _reader = new SvkHttpReader(uri, gatePrm.SvkParameters);
        }
        public BufferedSvkHttpInput(string uri, GateParameters gate_parameters, SvkHttpReader reader) : base(uri, gate_parameters)
        {
            _reader = reader;
        }

        public override List<SourceItem> browse()
        {
            List<SourceItem> received_items = new List<SourceItem>();

            // A null list from the reader leaves the empty list in place, so the count logged and
            // returned is zero rather than a null result.
            doQuery("http.browse", isLastAttempt =>
                                    {
                                        List<SourceItem> items = _reader.BrowseAll();

                                        if (items != null)
                                        {
                                            received_items = items;
                                        }
                                    });

            ObvezaLog.PrintArgs(LogMsgTypes.Trace, $"{gateName} - http.browse", "Получен список из {0} сообщений", received_items.Count);

            return received_items;
        }

        public override GetMessageDataResult getData(SourceItem item)
        {
            GetMessageDataResult result = new GetMessageDataResult();

            // Reset to an empty array first, so the length check below sees zero length when the
            // reader leaves Data untouched on a non-OK status.
            item.Data = new byte[0];
            doQuery("http.getData", isLastAttempt =>
            {
                _reader.Read(item, result);

                // Before the last attempt an empty body throws, so doQuery sees a failed attempt;
                // on the last attempt an empty body is accepted and DataRead is still set.
                if (!isLastAttempt)
                {
                    if (item.Data.Length == 0) //пытаемся получить сообщение повторно
                    {
                        throw new SvkTransportException(string.Format(Resources.trnsEmptyMessageException, item.Id));
                    }
                }
                result.DataRead = true;
            });

            return result;
        }

        public override void Delete(SourceItem item)
        {
            bool isDelete = false;

            // isDelete is false whenever the reader gets any status other than 200, and the log
            // then reports the deletion as not done.
            doQuery("http.delete", isLastAttempt => isDelete = _reader.Delete(item));

            ObvezaLog.PrintArgs(LogMsgTypes.Trace, $"{gateName} - http.delete", "Удаление сообщения с id {0} на сервере {1}",
                                                                                                        item.Id, isDelete ? "выполнено" : "не выполнено");
        }
    }
}
