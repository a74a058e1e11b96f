/*
 * Runs the service from a console. Each typed line is split into words, and the first word picks a
 * request that is queued to the server thread. For some requests the loop waits up to 30 seconds
 * for a reply on a private response queue. The log command reads the server thread's log buffer
 * directly. End of input or "quit" leaves the loop and stops the service.
 */
using System;
using System.Threading;
using UnifiedAutomation.UaBase;
using static LANTAVIA.Background.CBackgroundThreads;
using static LANTAVIA.Background.CBackgroundThreads.CThreadMessage;

namespace ServerService
{
    /// <summary>
    /// Runs the service in the console; typed lines are the foreground's requests to the server thread
    /// </summary>
    static class Program
    {
        static void Main()
        {
            var service = new CHFBOPCUAServerService();
            service.Start();

            string line;
            // Ends on end of input as well as on "quit", so piped input also stops the service
            // cleanly.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Runs of spaces produce no empty words, so "symbol  a  b" still has three words.
                var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    switch (words.Length > 0 ? words[0] : "")
                    {
                        // An empty or all-space line does nothing.
                        case "":
                            break;
                        case "reload":
                            Request(service, new CServerThreadMessage(EMessageType.Request, EMessageID.serverReload), true);
                            break;
                        case "stop":
                            // Stop, like load, waits for no response.
                            Request(service, new CServerThreadMessage(EMessageType.Request, EMessageID.serverStop), false);
                            break;
                        // A command with the wrong number of words fails its guard and falls
                        // through to the help text.
                        case "load" when words.Length == 2:
                            Request(service, new CServerThreadMessage(EMessageType.Request, EMessageID.configLoad) { configFile = words[1] }, false);
                            break;
                        case "channels":
                            Request(service, new CServerThreadMessageChannelReload(EMessageType.Request, EMessageID.reloadChannels), true);
                            break;
                        case "symbols" when words.Length == 2:
                            // A malformed node ID throws a FormatException, which is printed
                            // below, and the loop goes on.
                            Request(service, new CServerThreadMessageSymbolReload(EMessageType.Request, EMessageID.reloadSymbolsFolder) { ParentNodeId = NodeId.Parse(words[1]) }, true);
                            break;
                        case "symbol" when words.Length == 3:
                            Request(service, new CServerThreadMessageSymbolReload(EMessageType.Request, EMessageID.reloadSingleSymbol) { ParentNodeId = NodeId.Parse(words[1]), SymbolNodeId = NodeId.Parse(words[2]) }, true);
                            break;
                        case "log":
                            // The message type is stored as a ushort and printed here as an
                            // ELOG_ENTRY_TYPES value.
                            foreach (var element in service.BackgroundThreads.GetAllLogViewerMessages())
                            {
                                Console.WriteLine("log: {0}: {1}", (ELOG_ENTRY_TYPES)element.MessageType, element.Message);
                            }
                            break;
                        default:
                            Console.WriteLine("Commands: reload, stop, load FILE, channels, symbols OBJECTID, symbol OBJECTID SYMBOLID, log, quit (OBJECTID: a data block's ns=INDEX;s=IDENTIFIER, SYMBOLID: OBJECTID.Symbols.NAME)");
                            break;
                    }
                }
                catch (FormatException e)
                {
                    // Only format errors are caught, and any other exception ends Main without
                    // calling Stop.
                    Console.WriteLine(e.Message);
                }
            }

            service.Stop();
        }

        /// <summary>
        /// Sends a request to the server thread; with a response queue it waits (at most 30 s) for the response and prints its error code
        /// </summary>
        private static void Request(CHFBOPCUAServerService service, CThreadMessage request, bool withResponse)
        {
            request.MsgSource = EMessageSrcDestThread.Foreground;
            request.MsgDest = EMessageSrcDestThread.ServerThread;
            // Each waiting request gets its own new queue; without one, nothing waits for a reply.
            request.ResponseQueue = withResponse ? new CThreadMessageQueue() : null;
            service.BackgroundThreads.serverThreadMessageQueue.Add(request);
            if (withResponse)
            {
                CThreadMessage response = null;
                var waitEndTime = DateTime.Now.AddSeconds(30);
                // Polls every 15 ms until a response arrives or 30 s pass; a later reply lands in
                // a queue nothing reads.
                while ((response = request.ResponseQueue.Remove()) == null && DateTime.Now < waitEndTime)
                {
                    Thread.Sleep(15);
                }
                // For example, "reloadChannels: no response" uses the request's ID, while a reply
                // prints the response's own ID and error code.
                Console.WriteLine(response == null ? string.Format("{0}: no response", request.MsgId) : string.Format("{0}: {1}", response.MsgId, response.BG_ErrorCode));
            }
        }
    }
}
