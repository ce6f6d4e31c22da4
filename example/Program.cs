// The loading program's part: hands the stand-in clipboard to ClipboardServer.Init, opens
// connections over TCP on loopback, and applies each command from standard input to all of them.
using Proxy.Mono.Common.PrxClipboard;
using Proxy.Mono.Common.PrxDataObject;
using Proxy.Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Proxy.Example
{
    public static class Program
    {
        /// <summary>
        /// Returns 1 on unrecognized arguments, and 0 after "quit" or the end of standard input.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            var services = new StandInClipboardServices();
            ClipboardServer.Instance.Init(services);
            // The accept loop below adds to this list from another thread. Every access there and
            // in the command loop takes a lock on it.
            var servers = new List<ClipboardMessageServer>();

            if (args.Length >= 2 && args[0] == "listen")
            {
                // RIGHTS is hexadecimal: "listen 5000 1F" gives 0x1F. Without it the mask is 0xC0.
                // A non-hex value throws before the listener starts.
                uint rights = args.Length > 2 ? Convert.ToUInt32(args[2], 16) : 0xC0u;
                // Bound to loopback only, so only local clients can connect.
                var listener = new TcpListener(IPAddress.Loopback, Int32.Parse(args[1]));
                listener.Start();
                // Keeps accepting for the life of the process. Each client gets its own server
                // with the same rights mask.
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        var server = new ClipboardMessageServer { RightsMask = rights };
                        // Accept starts the connection before it joins the list, so a command run
                        // in between does not reach it.
                        server.Accept(await listener.AcceptTcpClientAsync());
                        lock (servers)
                            servers.Add(server);
                        Console.WriteLine("accepted a connection");
                    }
                });
            }
            else if (args.Length >= 3 && args[0] == "connect")
            {
                // "connect localhost 5000 auto" turns on AutoShareClipboard. Any other fourth word
                // leaves it off.
                var server = new ClipboardMessageServer { AutoShareClipboard = args.Length > 3 && args[3] == "auto" };
                // A failed connect throws out of Main.
                await server.ConnectAsync(args[1], Int32.Parse(args[2]));
                servers.Add(server);
            }
            else
            {
                Console.Error.WriteLine("usage: listen PORT [RIGHTS] | connect HOST PORT [auto]");
                return 1;
            }

            string line;
            // ReadLine gives null at the end of input, so piped commands run and then every
            // connection is disconnected.
            while ((line = Console.ReadLine()) != null && line != "quit")
            {
                // "copy hello world" splits into "copy" and "hello world". An empty line gives "",
                // which falls to the help text.
                var words = line.Split(' ', 2);
                var rest = words.Length > 1 ? words[1] : "";
                ClipboardMessageServer[] all;
                // Takes a snapshot under the lock, so the accept loop can add connections while a
                // command awaits.
                lock (servers)
                    all = servers.ToArray();
                try
                {
                    switch (words[0])
                    {
                        case "copy":
                            var text = new ProxyDataObject();
                            // Format 1 with no name and index -1. Show decodes format 1 as UTF-8
                            // in the same way.
                            text.SetData(1, "", -1, Encoding.UTF8.GetBytes(rest));
                            services.Copy(text);
                            break;
                        case "file":
                            var files = new ProxyDataObject();
                            // Paths are split on spaces, so none can contain a space. Each file is
                            // read whole and stored under FileContents with its position as index.
                            var paths = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                            for (int i = 0; i < paths.Length; i++)
                                files.SetData(files.RegisterFormat("FileContents"), "FileContents", i, File.ReadAllBytes(paths[i]));
                            services.Copy(files);
                            break;
                        case "get":
                            // Connections are asked one after another. Each result is printed as
                            // eight hex digits.
                            foreach (var server in all)
                                Console.WriteLine("get: {0:X8}", await server.GetClipboard());
                            break;
                        case "put":
                            foreach (var server in all)
                                Console.WriteLine("put: {0:X8}", await server.PutClipboard());
                            break;
                        case "enable":
                        case "disable":
                            foreach (var server in all)
                                server.EnableClipboard(words[0] == "enable");
                            Console.WriteLine("{0}d {1} connection(s)", words[0], all.Length);
                            break;
                        case "show":
                            Show(services.Clipboard);
                            break;
                        default:
                            Console.WriteLine("commands: copy TEXT, file PATH..., get, put, enable, disable, show, quit");
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any failure, such as a missing file or a bad response, is printed, and the
                    // loop goes on.
                    Console.WriteLine("{0}: {1}", words[0], e.Message);
                }
            }

            foreach (var server in servers)
                server.Disconnect();
            return 0;
        }

        /// <summary>
        /// Prints every format of the clipboard with its name, index and size. Format 1 is also
        /// decoded as UTF-8 text.
        /// </summary>
        private static void Show(ProxyDataObject clipboard)
        {
            FormatEtc formatetc;
            clipboard.BeginEnumFormats();
            while (clipboard.EnumNext(out formatetc))
            {
                Console.WriteLine("format {0} {1} index {2}: {3} bytes",
                    formatetc.format_, formatetc.name_, formatetc.index_, formatetc.size_);
                if (formatetc.format_ == 1)
                    Console.WriteLine("text: {0}", Encoding.UTF8.GetString(clipboard.RetrieveData(formatetc)));
            }
        }
    }
}
