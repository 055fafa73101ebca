// Stands in for a bank's card terminal (PC-POS) on 127.0.0.1: the base of the NewMellat, AsanPardakht, Pasargad and
// Parsian stand-ins. Each request is answered the way the customer at the terminal ends it (approve, decline with 51 =
// insufficient funds, or cancel on the terminal), after Delay; RRN and trace come from a running number and the date.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace StandIns.Banks
{
    public enum CustomerAction { Approve, Decline, Cancel }

    public abstract class LoopbackTerminal : IDisposable
    {
        private TcpListener _listener;
        private int _number;
        private volatile bool _disposed;

        protected LoopbackTerminal(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Accept(_listener);
        }

        public int Port { get; }
        public CustomerAction Action { get; set; }
        /// <summary>How long the customer takes at the terminal.</summary>
        public TimeSpan Delay { get; set; }
        /// <summary>Flips one bit in the middle of every answer, as line noise would: the client's check must catch it.</summary>
        public bool LineNoise { get; set; }
        /// <summary>Sends every answer in two pieces a moment apart (the first shorter than a header), as TCP may deliver it.</summary>
        public bool InPieces { get; set; }
        public string TerminalId { get; set; } = "61005423";
        public string MerchantId { get; set; } = "000000141256789";

        protected abstract Task ServeAsync(TcpClient client);

        /// <summary>Answers over a connection of its own to the PC, which listens on the terminal's port number
        /// (AsanPardakht): the terminal stops listening as soon as the PC is connected, and listens again after answering.</summary>
        protected virtual bool DialsBack => false;

        /// <summary>Next running number and the RRN made from it (date + number, 12 digits).</summary>
        protected (string trace, string rrn) NextNumbers()
        {
            int n = Interlocked.Increment(ref _number);
            return (n.ToString("D6"), DateTime.Now.ToString("yyMMdd") + n.ToString("D6"));
        }

        protected string ResponseCode(string approved, string declined, string cancelled) =>
            Action == CustomerAction.Approve ? approved : Action == CustomerAction.Decline ? declined : cancelled;

        protected async Task WriteAsync(Stream stream, byte[] answer)
        {
            if (LineNoise)
                answer[answer.Length / 2] ^= 1;
            int first = InPieces ? 10 : answer.Length;
            await stream.WriteAsync(answer, 0, first);
            if (first < answer.Length)
            {
                await Task.Delay(200);
                await stream.WriteAsync(answer, first, answer.Length - first);
            }
        }

        protected async Task ListenAgainAsync()
        {
            for (int i = 0; i < 100 && !_disposed; i++)
            {
                try
                {
                    var listener = new TcpListener(IPAddress.Loopback, Port);
                    listener.Start();
                    _listener = listener;
                    Accept(listener);
                    return;
                }
                catch (SocketException)
                {
                    await Task.Delay(100);
                }
            }
        }

        private void Accept(TcpListener listener)
        {
            new Thread(() => AcceptLoop(listener)) { IsBackground = true }.Start();
        }

        private void AcceptLoop(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                if (DialsBack)
                    listener.Stop();
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        try
                        {
                            await ServeAsync(client);
                        }
                        catch (Exception ex) when (ex is IOException || ex is SocketException || ex is ObjectDisposedException)
                        {
                            Console.WriteLine($"{GetType().Name}: connection closed ({ex.Message})");
                        }
                    }
                });
            }
        }

        public void Dispose()
        {
            _disposed = true;
            _listener.Stop();
        }

        /// <summary>Console start: StandIns &lt;bank&gt; [port] [approve|decline|cancel] [delay seconds].</summary>
        public static int Run(string[] args, int defaultPort, Func<int, LoopbackTerminal> create)
        {
            using (var terminal = create(args.Length > 1 ? int.Parse(args[1]) : defaultPort))
            {
                terminal.Action = args.Length > 2 ? Enum.Parse<CustomerAction>(args[2], true) : CustomerAction.Approve;
                terminal.Delay = TimeSpan.FromSeconds(args.Length > 3 ? double.Parse(args[3]) : 3);
                Console.WriteLine($"{terminal.GetType().Name} on 127.0.0.1:{terminal.Port}, customer: {terminal.Action} after {terminal.Delay.TotalSeconds} s; Ctrl+C ends");
                var ended = new ManualResetEventSlim();
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; ended.Set(); };
                ended.Wait();
            }
            return 0;
        }
    }
}
