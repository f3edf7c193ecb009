// The vpcd side of the card stand-ins (stubs/PolicyCard, stubs/SecurityModule, stubs/TatCard),
// compiled into each of them: a virtual ISO 7816 card that connects to Debian's vsmartcard-vpcd
// reader of pcscd on 127.0.0.1:port (and again whenever it goes away), speaks vpcd's protocol
// and parses short command APDUs (cases 1-4) for the card, which answers them from its own logic.
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace Vpcd
{
    abstract class VpcdCard
    {
        public byte[] Atr { get; set; }

        /// <summary>Power off, on or reset (and a new connection to vpcd).</summary>
        public abstract void Reset();

        /// <summary>A command of CLA 00, its body and Le (-1 when absent, 256 for 00).</summary>
        protected abstract byte[] Command(byte ins, byte p1, byte p2, byte[] data, int le);

        /// <summary>A command of another CLA: a card that knows none answers 6E00.</summary>
        protected virtual byte[] OtherClass(byte cla, byte ins, byte p1, byte p2, byte[] data, int le)
        {
            return SW(0x6E00);
        }

        protected static byte[] SW(int sw, byte[] data = null)
        {
            return (data ?? new byte[0]).Concat(new[] { (byte)(sw >> 8), (byte)sw }).ToArray();
        }

        /// <summary>Answers one command APDU (short form, ISO 7816-3 cases 1-4).</summary>
        public byte[] Process(byte[] apdu)
        {
            if (apdu.Length < 4) return SW(0x6700);
            byte cla = apdu[0], ins = apdu[1], p1 = apdu[2], p2 = apdu[3];
            // Short APDU cases: 1 (header), 2 (Le), 3 (Lc data), 4 (Lc data Le).
            byte[] data = new byte[0];
            int le = -1;
            if (apdu.Length == 5) le = apdu[4] == 0 ? 256 : apdu[4];
            else if (apdu.Length > 5)
            {
                int lc = apdu[4];
                if (lc == 0 || apdu.Length < 5 + lc || apdu.Length > 6 + lc) return SW(0x6700);
                data = apdu.Skip(5).Take(lc).ToArray();
                if (apdu.Length == 6 + lc) le = apdu[5 + lc] == 0 ? 256 : apdu[5 + lc];
            }
            if (cla != 0x00) return OtherClass(cla, ins, p1, p2, data, le);
            return Command(ins, p1, p2, data, le);
        }

        /// <summary>vpcd listens; the card connects, and connects again whenever pcscd drops it.</summary>
        public void Run(int port)
        {
            while (true)
            {
                try
                {
                    using (var client = new TcpClient("127.0.0.1", port))
                    {
                        client.NoDelay = true;
                        Reset();
                        Serve(client.Client);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("vpcd: " + ex.Message);
                }
                Thread.Sleep(1000); // pcscd is not (yet) listening, or it went away: come back
            }
        }

        /// <summary>vpcd's protocol: each message is a 2-byte big-endian length and its bytes. A
        /// 1-byte message is a control code (0 power off, 1 power on, 2 reset, 4 ATR request);
        /// anything longer is a command APDU, answered with the response APDU.</summary>
        void Serve(Socket socket)
        {
            var s = new NetworkStream(socket);
            while (true)
            {
                // vpcd sends the length and the APDU in two writes; a quick ACK keeps Nagle on its
                // side from holding the second one for our delayed ACK (TCP_QUICKACK = 12, Linux).
                int on = 1;
                setsockopt(socket.Handle, 6, 12, ref on, 4);
                var head = ReadExactly(s, 2);
                if (head == null) return;
                var msg = ReadExactly(s, (head[0] << 8) | head[1]);
                if (msg == null) return;
                byte[] answer = null;
                if (msg.Length == 1)
                {
                    if (msg[0] == 4) answer = Atr;
                    else Reset();
                }
                else
                    answer = Process(msg);
                if (answer != null)
                {
                    var frame = new byte[answer.Length + 2];
                    frame[0] = (byte)(answer.Length >> 8);
                    frame[1] = (byte)answer.Length;
                    Array.Copy(answer, 0, frame, 2, answer.Length);
                    s.Write(frame, 0, frame.Length);
                }
            }
        }

        [DllImport("libc", SetLastError = true)]
        static extern int setsockopt(IntPtr socket, int level, int name, ref int value, int length);

        static byte[] ReadExactly(Stream s, int n)
        {
            var buf = new byte[n];
            int got = 0;
            while (got < n)
            {
                int r = s.Read(buf, got, n - got);
                if (r <= 0) return null;
                got += r;
            }
            return buf;
        }
    }
}
