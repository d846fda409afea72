// Stand-in for the Poly device and the serial port it sits on. No device is attached here, and Mono's
// System.IO.Ports.SerialPort never raises DataReceived, the only way ClassPoly reads answers. It is compiled
// into the example and the tests, never into src/ClassPoly.csproj, and holds only the members that ClassPoly
// calls; Parity, StopBits and the event types stay System's. Of the two ports it lists, the device answers
// on COM2 and COM1 stays silent. Every command and answer is printed, marked "stand-in".
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialPort
    {
        const string DevicePort = "COM2";
        static readonly string[] deviceInfo = { "POLY-S1", "SN0001", "500-510" };    // INFO 0, 1, 2
        static readonly int[] wheels = new int[6];  // f1, f2, f3, f1w, f2w, f4w: the device's state
        public static int Status = (int)RalleRia.Polysta.STA_READY;   // what STA ? reports; a test may set another

        readonly Queue<byte> received = new Queue<byte>();
        readonly StringBuilder command = new StringBuilder();
        readonly object eventLock = new object();

        public static string[] GetPortNames()
        {
            return new string[] { "COM1", DevicePort };
        }

        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public bool IsOpen { get; private set; }

        public event SerialDataReceivedEventHandler DataReceived;

        public void Open()
        {
            if (IsOpen)
                throw new InvalidOperationException("The port is already open.");
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
            lock (received)
            {
                received.Clear();
            }
        }

        public void Dispose()
        {
            Close();
        }

        public int BytesToRead
        {
            get
            {
                lock (received)
                {
                    return received.Count;
                }
            }
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            lock (received)
            {
                int n = 0;
                while (n < count && received.Count > 0)
                    buffer[offset + n++] = received.Dequeue();
                return n;
            }
        }

        public void Write(string text)
        {
            if (!IsOpen)
                throw new InvalidOperationException("The port is closed.");

            foreach (char c in text)
            {
                if (c != '\r')
                {
                    command.Append(c);
                    continue;
                }
                string cmd = command.ToString();
                command.Clear();
                Console.WriteLine("[stand-in {0}] <- {1}", PortName, cmd);
                if (PortName != DevicePort)
                    continue;

                string answer = Answer(cmd);
                if (answer == null)
                    continue;
                Console.WriteLine("[stand-in {0}] -> {1}", PortName, answer);
                lock (received)
                {
                    foreach (byte b in Encoding.ASCII.GetBytes(answer + "\r"))
                        received.Enqueue(b);
                }
                ThreadPool.QueueUserWorkItem(Announce);
            }
        }

        // A real port raises DataReceived on a thread of its own, one event at a time. The event's
        // arguments have no public constructor, and ClassPoly does not read them: null stands for them.
        void Announce(object state)
        {
            lock (eventLock)
            {
                SerialDataReceivedEventHandler handler = DataReceived;
                if (IsOpen && handler != null)
                    handler(this, null);
            }
        }

        static string Answer(string cmd)
        {
            string[] p = cmd.Split(' ');
            int n;
            lock (wheels)
            {
                if (cmd == "?")
                    return "BrareLix_POLY_VER 1.0";
                if (p.Length == 2 && p[0] == "INFO" && int.TryParse(p[1], out n) && n >= 0 && n < deviceInfo.Length)
                    return cmd + " " + deviceInfo[n];
                if (cmd == "STA ?")
                    return "STA " + Status;
                if (p.Length == 3 && p[0] == "GO" && p[1] == "6")
                {
                    string[] pos = p[2].Split(',');
                    int[] to = new int[wheels.Length];
                    bool ok = pos.Length == wheels.Length;
                    for (int i = 0; ok && i < to.Length; i++)
                        ok = int.TryParse(pos[i], out to[i]);
                    if (ok)
                    {
                        Array.Copy(to, wheels, wheels.Length);
                        return "GO 6 " + string.Join(",", wheels);
                    }
                }
                if (cmd == "RST*")
                {
                    Array.Clear(wheels, 0, wheels.Length);
                    return null;
                }
                return "NG";
            }
        }
    }
}
