// 替身：网络继电器控制器（设备）的简易替身，不是真实设备，只供没有设备时试用 VControl。
// 在 127.0.0.1 上监听 TCP，回答 NetClient 发出的 RELAY- 指令。
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VControl.stubs
{
    /// <summary>
    /// Accepts loopback TCP connections on the port given as first argument or 9000, serving each
    /// on its own thread; every received chunk is split on the RELAY- prefix and each command
    /// answered, with SET_ALL mapping bits 0–7 of a value 0–255 onto the eight channels under a
    /// lock.
    /// </summary>
    class Program
    {
        private const string PREFIX = "RELAY-";
        private const string SET_ALL = "RELAY-SET_ALL-1,";

        //八个通道的状态，通道 1 在前
        private static bool[] channels = new bool[8];

        static void Main(string[] args)
        {
            //端口与 App.config 的 relay_port 一致
            int port = args.Length > 0 ? int.Parse(args[0]) : 9000;
            Socket listenSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            listenSocket.Bind(new IPEndPoint(IPAddress.Loopback, port));
            listenSocket.Listen(10);
            Console.WriteLine("继电器替身监听 127.0.0.1:" + port);

            while (true)
            {
                Socket client = listenSocket.Accept();
                Console.WriteLine("连接:" + client.RemoteEndPoint);
                new Thread(() => serveClient(client)).Start();
            }
        }

        /// <summary>
        /// 服务一个连接，直到对方关闭
        /// </summary>
        private static void serveClient(Socket client)
        {
            byte[] recByte = new byte[1024];
            try
            {
                int recLength;
                while ((recLength = client.Receive(recByte)) > 0)
                {
                    //一次读到的内容可能含多条指令，按 RELAY- 拆开
                    string recStr = Encoding.ASCII.GetString(recByte, 0, recLength);
                    foreach (string part in recStr.Split(new[] { PREFIX }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string cmd = PREFIX + part;
                        Console.WriteLine("收到:" + cmd);
                        client.Send(Encoding.ASCII.GetBytes(doCommand(cmd)));
                    }
                }
            }
            catch (SocketException) { }
            Console.WriteLine("断开");
            client.Close();
        }

        /// <summary>
        /// 执行一条指令，返回应答
        /// </summary>
        private static string doCommand(string cmd)
        {
            if (cmd == "RELAY-SCAN_DEVICE-NOW")
            {
                return "RELAY-SCAN_DEVICE-CHANNEL_8";
            }
            if (cmd == "RELAY-TEST-NOW")
            {
                Console.WriteLine("测试完成");
                return "RELAY-TEST-OK";
            }
            int value;
            if (cmd.StartsWith(SET_ALL) && int.TryParse(cmd.Substring(SET_ALL.Length), out value) && value >= 0 && value <= 255)
            {
                //第 i 位对应通道 i+1
                StringBuilder states = new StringBuilder();
                lock (channels)
                {
                    for (int i = 0; i < channels.Length; i++)
                    {
                        channels[i] = (value & (1 << i)) != 0;
                        states.Append(channels[i] ? '1' : '0');
                    }
                }
                Console.WriteLine("通道:" + states);
                return states.ToString();
            }
            return "ERROR";
        }
    }
}
