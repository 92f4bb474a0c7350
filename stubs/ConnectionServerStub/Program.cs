// Stands in for the connection server (LDConnectionServer), the helper program that
// LDProcessService starts with "<parent pid> <forwarded arguments>". It listens for TCP
// connections on a free port of 127.0.0.1 and answers the named pipe LDConnectionServer_singleton
// as the SDK expects: the client writes "parent:<pid>" and reads back "port <port>", or "closing"
// when every parent the server serves has ended, in which case the server ends too. It also ends
// on its own once all its parents have ended, so it never outlives the programs that use it.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BrireTo.SDK.Stubs.ConnectionServer
{
    public static class Program
    {
        private const string PipeName = "LDConnectionServer_singleton";

        private static readonly List<int> s_parents = new List<int>();

        public static int Main(string[] args)
        {
            if (args.Length == 0 || !int.TryParse(args[0], out int parent))
            {
                Console.Error.WriteLine("usage: LDConnectionServer <parent pid> [arguments]");
                return 2;
            }

            AddParent(parent);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            Task.Run(() => Serve(listener));

            Task.Run(async () =>
            {
                while (AnyParentAlive())
                {
                    await Task.Delay(250);
                }
                Environment.Exit(0);
            });

            while (true)
            {
                using (var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1))
                {
                    pipe.WaitForConnection();
                    try
                    {
                        var reader = new StreamReader(pipe);
                        var writer = new StreamWriter(pipe) { AutoFlush = true };
                        string line = reader.ReadLine() ?? string.Empty;

                        if (!AnyParentAlive())
                        {
                            writer.WriteLine("closing");
                            return 0;
                        }

                        if (line.StartsWith("parent:") && int.TryParse(line.Substring("parent:".Length), out int pid))
                        {
                            AddParent(pid);
                        }

                        writer.WriteLine($"port {port}");
                    }
                    catch (IOException)
                    {
                        // The client went away before the reply; wait for the next one.
                    }
                }
            }
        }

        private static void AddParent(int pid)
        {
            lock (s_parents)
            {
                if (!s_parents.Contains(pid))
                {
                    s_parents.Add(pid);
                }
            }
        }

        private static bool AnyParentAlive()
        {
            lock (s_parents)
            {
                return s_parents.Any(IsAlive);
            }
        }

        private static bool IsAlive(int pid)
        {
            try
            {
                using (var process = Process.GetProcessById(pid))
                {
                    return !process.HasExited;
                }
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Takes each connection on the listening port and closes it at once.
        /// </summary>
        private static async Task Serve(TcpListener listener)
        {
            while (true)
            {
                using (TcpClient client = await listener.AcceptTcpClientAsync())
                {
                }
            }
        }
    }
}
