/*
 * The caller that the library's jobs need, in place of the larger program. It loads a gate's
 * settings from an INI file and section, then sends files through SvkHttpOutput or receives
 * messages through BufferedSvkHttpInput (receive) or SvkHttpInput (next) into a folder.
 *
 *   mono SvkExample.exe <ini> <section> send <to> <file>...
 *   mono SvkExample.exe <ini> <section> receive <dir>
 *   mono SvkExample.exe <ini> <section> next <dir>
 */
using System;
using System.IO;
using System.Linq;

using obveza.Tools;
using obveza.Transport;
using obveza.Transport.SvkMqInteraction;

namespace obveza.Example
{
    /// <summary>
    /// Command-line driver that loads a gate's settings from the INI file and section named in the
    /// first two arguments, then sends, receives or drains messages. A host reserve list is built
    /// only when reserved hosts are configured, and the gate gets an explicit reader or writer that
    /// uses it. Received items are written to disk before being deleted on the server.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // At least four arguments are required, so "send" with only an address passes and,
            // sending nothing, returns 0.
            if (args.Length < 4 || !new[] { "send", "receive", "next" }.Contains(args[2]))
            {
                Console.Error.WriteLine("usage: SvkExample.exe <ini> <section> send <to> <file>... | receive <dir> | next <dir>");
                return 2;
            }

            SvkConfig config = new SvkConfig();
            config.Load(new CfgData(args[0]), args[1]);
            GateParameters gate = new GateParameters { Name = args[1], SvkParameters = config };
            HttpUrlReserveList reserveList = string.IsNullOrEmpty(config.ReservedHosts) ? null : new HttpUrlReserveList(config.httpServer, config.ReservedHosts);
            string from = config.httpAdrFrom();

            if (args[2] == "send")
            {
                string to = config.httpAdrTo();
                SvkHttpOutput output = reserveList == null ? new SvkHttpOutput(to, gate) : new SvkHttpOutput(to, gate, new SvkHttpWriter(to, config, reserveList));
                bool allSent = true;

                foreach (string file in args.Skip(4))
                {
                    // Id holds the file's path because DataInFile is set, while Filename keeps
                    // only the name, which the request carries as a header.
                    ASendResult result = output.Put(new InfoToSvkMessage { Id = file, DataInFile = true, Format = "INFO", AddrTo = args[3], Filename = Path.GetFileName(file) });

                    Console.WriteLine("{0}: Processed={1} Msg={2}", file, result.Processed, result.Msg);
                    // Once any file fails, allSent stays false, so the exit code is 1.
                    allSent &= result.Processed;
                }
                return allSent ? 0 : 1;
            }

            if (args[2] == "receive")
            {
                BufferedSvkHttpInput input = reserveList == null ? new BufferedSvkHttpInput(from, gate) : new BufferedSvkHttpInput(from, gate, new SvkHttpReader(from, config, reserveList));

                foreach (SourceItem item in input.browse())
                {
                    // Items whose data could not be read are neither saved nor deleted, so they
                    // stay on the server.
                    if (input.getData(item).DataRead)
                    {
                        // Saving first means that a failed write throws before Delete runs, so the
                        // message is not removed.
                        save(args[3], item);
                        input.Delete(item);
                    }
                }
                return 0;
            }

            SvkHttpInput nextInput = reserveList == null ? new SvkHttpInput(from, gate) : new SvkHttpInput(from, gate, new SvkHttpReader(from, config, reserveList));
            SourceItem next;

            // A null result ends the loop either when no message waits or when every attempt
            // failed.
            while ((next = nextInput.receive(new GetMessageDataResult())) != null)
            {
                save(args[3], next);
                nextInput.Delete(next);
            }
            return 0;
        }

        private static void save(string dir, SourceItem item)
        {
            // When the server supplied no file name, the message id becomes the file name.
            string path = Path.Combine(dir, item.Filename ?? item.Id);

            File.WriteAllBytes(path, item.Data);
            Console.WriteLine("{0} ({1}, {2} bytes): {3}", item.Id, item.Format, item.Data.Length, path);
        }
    }
}
