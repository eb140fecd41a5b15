using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;


namespace EldaNix.Client
{
    /// <summary>
    /// Plain TCP client over IPv4. It has one socket per instance, an ASCII send, and a thread that
    /// starts asynchronous reads. All output goes to the console.
    /// </summary>
    public class AsynchronousSocketClient
    {

        #region Fields and Properties
        public ManualResetEvent allDone = new ManualResetEvent(false);
        private ManualResetEvent receiveDone = new ManualResetEvent(false);
        private Socket Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        private Thread receiveThread;
        #endregion

        public AsynchronousSocketClient() { }

        #region Connection Functions
        public void Connect(EndPoint remoteEP)
        {
            Client.BeginConnect(remoteEP, new AsyncCallback(ConnectCallback), Client);
            // Blocks until ConnectCallback sets allDone. It does so on success and on failure
            // alike.
            allDone.WaitOne();
            // The socket goes to the thread as its start argument, since Receive takes an object.
            receiveThread = new Thread(Receive);
            receiveThread.Start(Client);
        }

        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                Socket client = (Socket)ar.AsyncState;
                client.EndConnect(ar);

                Console.WriteLine("Socket connected to {0}", client.RemoteEndPoint.ToString());

                allDone.Set();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                // not connected: Connect returns all the same
                allDone.Set();
            }
        }
        #endregion

        #region Recieving Functions
        /// <summary>
        /// Starts the first read only; each later read is started from ReceiveCallback.
        /// </summary>
        private void Receive(Object objclient)
        {
            try
            {
                Socket client = (Socket)objclient;
                Console.WriteLine("client.Available " + client.Available.ToString());
                receiveDone.Set();

                StateObject state = new StateObject();
                state.workSocket = client;
                client.BeginReceive(
                    state.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);

                receiveDone.WaitOne();

            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }

        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the state object and the client socket from the asynchronous state object.
                string response = string.Empty;
                StateObject state = (StateObject)ar.AsyncState;
                Socket client = state.workSocket;

                // Read data from the remote device.
                int bytesRead = client.EndReceive(ar);

                if (bytesRead > 0)
                {
                    // ASCII decoding turns every byte above 127 into '?'.
                    state.sb.Append(Encoding.ASCII.GetString(state.buffer, 0, bytesRead));
                    response = state.sb.ToString();
                    if (response.IndexOf("") > -1)
                    {
                        Console.WriteLine("Read {0} bytes from socket. \n Data : {1}", response.Length, response);
                        state.sb.Clear();
                    }
                    else
                        client.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
                }
                // 0 bytes: the server closed the connection, so stop reading
                if (bytesRead > 0)
                    client.BeginReceive(state.buffer, 0, StateObject.BufferSize, SocketFlags.None, new AsyncCallback(ReceiveCallback), state);
                receiveDone.WaitOne();
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
        #endregion

        #region Sending Functions
        /// <summary>
        /// Returns as soon as the send is started; SendCallback prints the byte count later.
        /// Characters outside ASCII are sent as '?'.
        /// </summary>
        public void Send(string data)
        {
            // Convert the string data to byte data using ASCII encoding.
            byte[] byteData = Encoding.ASCII.GetBytes(data);

            Client.BeginSend(byteData, 0, byteData.Length, SocketFlags.None, new AsyncCallback(SendCallback), Client);
        }

        /// <summary>
        /// Shutdown comes before Close so both directions are ended before the socket is released.
        /// </summary>
        public void Shutdown()
        {
            Client.Shutdown(SocketShutdown.Both);
            Client.Close();
        }

        public void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the socket from the state object.
                Socket client = (Socket)ar.AsyncState;

                // Complete sending the data to the remote device.
                int bytesSent = client.EndSend(ar);
                Console.WriteLine("Sent {0} bytes to server.", bytesSent);
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }
        }
        #endregion
    }
}
