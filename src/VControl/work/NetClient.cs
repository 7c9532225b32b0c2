/*
 * A TCP client that connects in a background thread, sends ASCII commands and raises RecHandle for
 * each received chunk and for status text. connectServer only checks arguments and starts
 * doConnectServer, which opens the socket, starts the receive thread if none is alive and sends a
 * device scan command. Send and receive failures report a status string and call connectServer
 * again, so reconnects come from both paths; Close stops the receive loop and closes the socket.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VControl.work
{
    class NetClient
    {
        public delegate void EventHandle(string serverHost, int serverPort, string recStr);//声明委托
        public event EventHandle RecHandle;//声明事件

        private string serverHost;
        private int serverPort;
        private Socket mSocket;
        private Thread mThread;
        /// <summary>
        /// Each Receive reads at most 60 bytes, so longer data reaches handlers over several
        /// events.
        /// </summary>
        private byte[] mRecByte = new byte[60];
        private bool is_running = true;

        /// <summary>
        /// 连接服务器
        /// </summary>
        public void connectServer(string serverHost, int serverPort)
        {
            // RecHandle is called without a null check, so a handler must be attached before this
            // runs.
            this.RecHandle(serverHost, serverPort, "connectServer...");
            if (serverHost != null && serverHost.Length > 0 && serverPort > 0)
            {
                this.serverHost = serverHost;
                this.serverPort = serverPort;

                //启动线程
                Thread connectThread = new Thread(new ThreadStart(doConnectServer));
                connectThread.Start();
            }
        }

        /// <summary>
        /// 连接服务器
        /// </summary>
        private void doConnectServer()
        {
            // serverHost must be an IPv4 literal for IPAddress.Parse; a failed connect is
            // swallowed and the next send or receive error retries.
            if (serverHost != null && serverHost.Length > 0 && serverPort > 0)
            {
                try
                {
                    //实例化socket变量
                    mSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    //与远程主机建立连接
                    mSocket.Connect(IPAddress.Parse(serverHost), serverPort);

                    //重连时沿用仍在运行的接收线程，只在没有时启动
                    if (mThread == null || !mThread.IsAlive)
                    {
                        mThread = new Thread(new ThreadStart(recData));
                        mThread.Start();
                    }

                    //发送扫描设备指令
                    string str_send = "RELAY-SCAN_DEVICE-NOW";
                    // Writes to the window's queue directly, so MainWindow must already be built.
                    Common.mainWindow.listTig.Add("send：" + str_send);
                    this.sendData(str_send);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// 发送数据
        /// </summary>
        public void sendData(string strContent)
        {
            // With no socket the content is dropped and only a connection attempt starts.
            if (mSocket != null && strContent != null)
            {
                try
                {
                    mSocket.Send(Encoding.ASCII.GetBytes(strContent));
                }
                catch (Exception)
                {
                    // The failed content is not resent after reconnecting.
                    this.RecHandle(serverHost, serverPort, "net error");

                    //连接服务器
                    connectServer(this.serverHost, this.serverPort);
                }
            }
            else
            {
                this.connectServer(serverHost, serverPort);//建立连接连接
            }
        }

        /// <summary>
        /// 接收数据
        /// </summary>
        public void recData()
        {
            while (is_running)
            {
                // 50 ms between receives normally, 3000 ms after an error so the reconnect thread
                // can replace mSocket before the next try.
                int sleepWaitTime = 50;
                if (mSocket != null)
                {
                    try
                    {
                        int recLength = mSocket.Receive(mRecByte, mRecByte.Length, SocketFlags.None);
                        // Zero bytes means the peer closed, handled like any error so the catch
                        // reconnects.
                        if (recLength == 0) throw new SocketException((int)SocketError.ConnectionReset);//服务器已关闭连接
                        string recDataStr = Encoding.ASCII.GetString(mRecByte, 0, recLength).TrimEnd('\0');
                        if (RecHandle != null)
                        {
                            RecHandle(serverHost, serverPort, recDataStr);//触发事件
                        }
                    }
                    catch (Exception)
                    {
                        // Close makes Receive throw; this exits the loop without reconnecting.
                        if (!is_running) break;//已关闭连接，不再重连

                        if (RecHandle != null)
                        {
                            RecHandle(serverHost, serverPort, "recData error");//触发事件
                        }

                        connectServer(this.serverHost, this.serverPort);
                        sleepWaitTime = 3000;
                    }
                }
                Thread.Sleep(sleepWaitTime);
            }
        }

        /// <summary>
        /// 关闭连接
        /// </summary>
        public void Close()
        {
            // Cleared before closing the socket so recData's catch sees it and stops.
            is_running = false;
            if (mSocket != null)
                mSocket.Close();
        }
    }
}
