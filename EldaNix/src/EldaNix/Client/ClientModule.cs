using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Text;
using System.Threading;

using System.IO;

using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;

using Logging;
using EldaNix.MessageHandler;
using EldaNix.Hashing;
using EldaNix.Server;

namespace EldaNix.Client
{
    /// <summary>
    /// The entry point of a client library to allow clients
    /// to interact with an EldaNix.Server system.
    /// </summary>
    public class ClientModule
    {
        #region Fields and Properties
        /// <summary>
        /// These events are raised from socket callback and worker threads, not from the thread
        /// that called Connect or Send.
        /// </summary>
        public event StringDelegate OnAckTimedOut;    
        public event StringDelegate OnDataReceived;
        public event StringDelegate OnConnect;
        public event StringDelegate OnDisconnect;
        public event StringDelegate OnConnectionTimeOut;

        /// <summary>
        /// Milliseconds each AckTimeout thread waits before it checks for an ack. The field is
        /// static, so all instances share it.
        /// </summary>
        public static int AckTimeoutCount = 200;
        private bool _reconnect = false;
        private bool disconnectIt = false;
        private EndPoint pvtEndPoint;
        /// <summary>
        /// if true, the framework will use it's own reconnection logic
        /// </summary>
        public bool Reconnect
        {
            set { _reconnect = value; }
            get { return _reconnect; }
        }
        private bool _secure = false;
        /// <summary>
        /// if true, the connection is made over TLS
        /// </summary>
        public bool Secure
        {
            set { _secure = value; }
            get { return _secure; }
        }
        private int _connectTimeout = 2000;
        /// <summary>
        /// number of milliseonds to run connection cycle
        /// </summary>
        public int ConnectTimeout
        {
            get { return _connectTimeout; }
            set { _connectTimeout = value; }
        }

        private int _isAliveTimeOut = 500;
        /// <summary>
        /// number of milliseconds to wait between is alive puts
        /// lower values with impact system performance
        /// </summary>
        public int IsAliveTimeOut
        {
            get { return _isAliveTimeOut; }
            set { _isAliveTimeOut = value; }
        }

        private bool useIsAlive = true;
        /// <summary>
        /// if set to false, then all IsAlive functionality is disabled
        /// this is useful if you are sharing a one connection with a program that
        /// is already using this functionality
        /// </summary>
        public bool UseIsAlive
        {
            set { useIsAlive = value; }
            get { return useIsAlive; }
        }

        /// <summary>
        /// used to verify that the underlying socket is properly connected
        /// to the remote system
        /// </summary>
        public bool isConnected { get { return this.Client.Connected; } }
        /// <summary>
        /// Collects the bytes of a frame that spans reads. It starts at 102400 bytes, grows as
        /// needed, and goes back to 102400 after each whole frame.
        /// </summary>
        private byte[] backBuffer = new byte[102400];
        private int backBufferCount = 0;
        /// <summary>
        /// Total length declared by the frame being assembled, taken from its 6-digit prefix. It is
        /// 0 when no frame is pending.
        /// </summary>
        private int bbmsgSize = 0;

        /// <summary>
        /// ackNeed and backLog are parallel: index i of both belongs to the same message, so every
        /// removal must use the same index in both. Both are guarded by locking ackNeed.
        /// </summary>
        public List<string> ackNeed = new List<string>();
        public List<string> backLog = new List<string>();

        /// <summary>
        /// Stays -1 until the server's handshake supplies an ID.
        /// </summary>
        public int ClientID = -1;
        public string ClientName = string.Empty;
        public string ClientType = string.Empty;
        public string ClientIP = string.Empty;

        private int msgID = 0;
        private bool _isCancel = false;
        public bool IsCancel
        {
            get { return _isCancel; }
            set { _isCancel = value; }
        }

        /// <summary>
        /// Set by the first handshake; until then Send drops every message.
        /// </summary>
        private bool _isReady = false;
        public bool isReady
        {
            get { return _isReady; }
        }

        #region Threads
        private ManualResetEvent receiveDone = new ManualResetEvent(false);
        public ManualResetEvent clientDone = new ManualResetEvent(false);
        private Socket Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        // What is read and written: the socket's NetworkStream, or an SslStream over it
        private Stream workStream = null;

        #endregion

        protected Logger logger = new Logger("clientModule.log", 5);
        #endregion

        #region Constructors
        public ClientModule()
        {
            // Initialize IP Address
            try
            {
                string HostName = Dns.GetHostName();
                IPHostEntry ipHostInfo = Dns.GetHostEntry(HostName);
                // First address of the local host's entry, which may be IPv6. It is used only as
                // text, in the handshake and as the header's sender.
                IPAddress ipAddress = ipHostInfo.AddressList[0];
                this.ClientIP = ipAddress.ToString();
                // These sizes are set only if the DNS lookup above succeeded, since both share one
                // try.
                this.Client.SendBufferSize = 51200;
                this.Client.ReceiveBufferSize = 51200;
            }
            catch (Exception ex)
            {
                logger.Error("ClientModule(), ");
                logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
            }
        }
        #endregion

        #region synchronous Connection Functions
        /// <summary>
        /// Establishes a connection to a remote system to
        /// send and recieve data without blocking
        /// the thread of execution.
        /// </summary>
        /// <param name="remoteEP"></param>
        public void Connect(EndPoint remoteEP)
        {
            try
            {
                // Reset first so that only this attempt's outcome releases the wait below.
                clientDone.Reset();
                pvtEndPoint = remoteEP;
                // start timer to test connection
                Thread ConnectTimer = new Thread(conTimeOut);
                // The timer thread releases Connect when the connection has not come up within
                // ConnectTimeout.
                ConnectTimer.Start();

                Client.BeginConnect(remoteEP, new AsyncCallback(ConnectCallback), Client);
                
                // Released by conTimeOut on timeout, or by MessageHandler when the first message
                // (the handshake) arrives. A connected socket alone does not release it.
                clientDone.WaitOne();
            }
            catch (Exception ex)
            {
                logger.Error("Connect(EndPoint), " + remoteEP.ToString());
                logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
            }
        }

        // test to see if we connected
        private void conTimeOut()
        {
            // After Disconnect, Connect is released at once instead of waiting out the timeout.
            if (!disconnectIt)
            {
                Thread.Sleep(_connectTimeout);
                if (!Client.Connected)
                {
                    if (OnConnectionTimeOut != null) OnConnectionTimeOut(this, "Connection timed out.");
                    clientDone.Set();
                }
            }
            else
            {
                clientDone.Set();
            }
        }

        private void ConnectCallback(IAsyncResult ar)
        {
            try
            {
                Socket client = (Socket)ar.AsyncState;

                client.EndConnect(ar);
                workStream = new NetworkStream(client);
                if (_secure)
                {
                    // the server's certificate is self-signed: it is taken as it comes
                    SslStream sslStream = new SslStream(workStream, false, (sender, certificate, chain, errors) => certificate != null);
                    sslStream.AuthenticateAsClient(((IPEndPoint)client.RemoteEndPoint).Address.ToString());
                    workStream = sslStream;
                }

                // start is alive
                Thread aliveThread = new Thread(isAliveThread);
                // One alive thread runs per successful connection, and it also drives
                // reconnecting.
                aliveThread.Start();

                StateObject state = new StateObject();
                state.workSocket = client;
                workStream.BeginRead(state.buffer, 0, StateObject.BufferSize, new AsyncCallback(ReceiveCallback), state);

                clientDone.WaitOne();
            }
            catch (Exception ex)
            {
                logger.Error("ConnectCallback, ");
                logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
                // not connected: Connect ends in OnConnectionTimeOut
                ((Socket)ar.AsyncState).Close();
            }
        }
        #endregion

        #region isAliveThread
        private void isAliveThread()
        {
            try
            {
                Thread.Sleep(1000);
                while (useIsAlive)
                {
                    Thread.Sleep(IsAliveTimeOut);
                    // A timeout of -1 makes Poll wait without limit until the socket is writable.
                    if (!Client.Poll(-1, SelectMode.SelectWrite) || !Client.Connected)
                    {
                        if (OnDisconnect != null) OnDisconnect(this, "IsAlive failed and the client is no longer connected to server.");
                        Client.Disconnect(true);
                        break;
                    }
                }
            }
            catch { }

            // reconnect on a fresh socket until connected or Disconnect() is called
            while (_reconnect && !disconnectIt && !Client.Connected)
            {
                // Each attempt gets a new socket. While the server cannot be reached, an attempt
                // lasts about ConnectTimeout, because conTimeOut releases Connect. With 2000 ms,
                // that is one attempt every 2 s.
                Client = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                Connect(pvtEndPoint);
            }
        }
        #endregion

        #region Recieving Functions
        private void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the state object and the client socket from the asynchronous state object.
                StateObject state = (StateObject)ar.AsyncState;
                Socket client = state.workSocket;


                // Read data from the remote device.
                int bytesRead = workStream.EndRead(ar);
                if (bytesRead == 0)
                {
                    // the server closed the connection: stop reading, and let IsAlive see it
                    client.Shutdown(SocketShutdown.Both);
                    return;
                }




                if (bytesRead > 0)
                {

                    string dmessage = string.Empty;

                    try
                    {
                        // The first 6 bytes of a new chunk are tried as the length prefix. When
                        // they are not digits, the chunk continues a frame and the prefix is read
                        // from the buffered bytes instead.
                        bbmsgSize = int.Parse(Encoding.ASCII.GetString(state.buffer, 0, 6));
                    }
                    catch
                    {
                        // More than 6 buffered bytes means the buffered prefix is whole.
                        if (backBufferCount > 6) bbmsgSize = int.Parse(Encoding.ASCII.GetString(backBuffer, 0, 6));
                        else
                        {
                            // The prefix is split between the buffered bytes and this read, so
                            // both are joined to read it.
                            byte[] temp = new byte[bytesRead + backBufferCount];
                            Buffer.BlockCopy(backBuffer, 0, temp, 0, backBufferCount);
                            Buffer.BlockCopy(state.buffer, 0, temp, backBufferCount, bytesRead);
                            bbmsgSize = int.Parse(Encoding.ASCII.GetString(temp, 0, 6));
                            temp = null;
                        }
                    }

                    // Declared length against all bytes on hand. Fewer means wait for more; equal
                    // means exactly one frame; more means at least one frame plus the start of
                    // another.
                    if (bbmsgSize > bytesRead + backBufferCount)
                    {
                        EnsureBackBufferCapacity(backBufferCount + bytesRead);
                        Buffer.BlockCopy(state.buffer, 0, backBuffer, backBufferCount, bytesRead);
                        backBufferCount = backBufferCount + bytesRead;

                    } // message not full length need more data
                    else if (bbmsgSize == bytesRead + backBufferCount)
                    {
                        EnsureBackBufferCapacity(backBufferCount + bytesRead);
                        Buffer.BlockCopy(state.buffer, 0, backBuffer, backBufferCount, bytesRead);
                        backBufferCount = backBufferCount + bytesRead;
                        // deflateBytes reads only the declared length, so unused room at the end
                        // of backBuffer is ignored.
                        dmessage = deflateBytes(backBuffer);
                        backBuffer = new byte[102400];
                        backBufferCount = 0;
                        bbmsgSize = 0;

                    } // message is full lenght. process message
                    else if (bbmsgSize < bytesRead + backBufferCount)
                    {
                        EnsureBackBufferCapacity(backBufferCount + bytesRead);
                        Buffer.BlockCopy(state.buffer, 0, backBuffer, backBufferCount, bytesRead);
                        backBufferCount = backBufferCount + bytesRead;

                        // Peels whole frames off the front until the buffer is empty or holds only
                        // part of a frame. Example: with 30 bytes buffered and frames of 20 and
                        // 25, the first frame is decoded and 10 bytes wait for the next read.
                        while (true)
                        {
                            int mlen = 0;
                            if (backBufferCount > 6) mlen = int.Parse(Encoding.ASCII.GetString(backBuffer, 0, 6));
                            else break;

                            // A prefix of 0 would never shrink the buffer and would repeat for
                            // ever, so the buffered data is dropped.
                            if (mlen <= 0)
                            {
                                // unusable length prefix, discard buffered data
                                bbmsgSize = 0;
                                backBufferCount = 0;
                                backBuffer = new byte[102400];
                                break;
                            }

                            // The rest is only part of a frame: its length is kept and more bytes
                            // are awaited.
                            if (backBufferCount < mlen)
                            {
                                bbmsgSize = mlen;
                                break;
                            }
                            byte[] mbuff = new byte[mlen];
                            Buffer.BlockCopy(backBuffer, 0, mbuff, 0, mlen);
                            string tempmessage = deflateBytes(mbuff);
                            // Frames are joined with "<delem>" and split apart again below.
                            // Message text that itself contains "<delem>" is split there too. Only
                            // this path trims each message.
                            dmessage = dmessage + tempmessage.Trim() + "<delem>";
                            tempmessage = null;

                            backBufferCount = backBufferCount - mlen;
                            if (backBufferCount == 0)
                            {
                                bbmsgSize = 0;
                                backBuffer = new byte[102400];
                                break;
                            }
                            else
                            {
                                // Moves the remaining bytes to the front, keeping at least 102400
                                // bytes of room.
                                byte[] newbb = new byte[backBufferCount];
                                Buffer.BlockCopy(backBuffer, mlen, newbb, 0, newbb.Length);
                                backBuffer = new byte[Math.Max(102400, backBufferCount)];
                                Buffer.BlockCopy(newbb, 0, backBuffer, 0, backBufferCount);
                            }
                        }


                    } // a partial of the first message was sent a full second.

                    // clear the state buffer
                    state.buffer = new byte[StateObject.BufferSize];

                    if (dmessage != string.Empty)
                    {
                        // RemoveEmptyEntries drops the empty piece after the last marker and any
                        // frame that decoded to "".
                        string[] messages = dmessage.Split(new string[] { "<delem>" }, StringSplitOptions.RemoveEmptyEntries);
                        for (int i = 0; i < messages.Length; i++)
                        {
                            MessageHandler(messages[i]);
                        }
                    }

                    // Signal that all bytes have been received.
                    receiveDone.Set();

                } // data was recieved

                #region Original Calls
                // No further read is started once the socket no longer reports itself connected.
                if (client != null && client.Connected)
                {
                    workStream.BeginRead(state.buffer, 0, StateObject.BufferSize, new AsyncCallback(ReceiveCallback), state);
                    receiveDone.WaitOne();
                }
                #endregion

            }
            catch (Exception ex)
            {
                logger.Error("ReceiveCallback, ");
                logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);

                // bad so just restart
                StateObject state = (StateObject)ar.AsyncState;
                Socket client = state.workSocket;
                if (client != null && client.Connected)
                {
                    workStream.BeginRead(state.buffer, 0, StateObject.BufferSize, new AsyncCallback(ReceiveCallback), state);
                    receiveDone.WaitOne();
                }
            }
        }

        /// <summary>
        /// Array.Resize keeps the bytes already buffered; the new length is exactly the required
        /// size.
        /// </summary>
        private void EnsureBackBufferCapacity(int required)
        {
            if (required > backBuffer.Length)
                Array.Resize(ref backBuffer, required);
        }

        /// <summary>
        /// Converts A client message from a byte array to a string 
        /// and sends the string to the MessageHandler method for
        /// processing
        /// </summary>
        /// <param name="wBuffer">A client message in the EldaNix Message format</param>
        /// <returns>returns a client message in the EldaNix message format</returns>
        private static string deflateBytes(byte[] wBuffer)
        {
            // Frame layout: 6 ASCII digits of total length, 2 digits of checksum length, the
            // checksum, 20 bytes holding the uncompressed length in digits, then the gzip data.
            // With a 4-byte checksum, the data starts at 8 + 4 + 20 = 32.
            try
            {
                string msg = string.Empty;

                // get length
                int msgLen = int.Parse(Encoding.ASCII.GetString(wBuffer, 0, 6));
                // The buffer may be longer than the frame, as backBuffer is, so only msgLen bytes
                // count.
                if (msgLen < 0 || msgLen > wBuffer.Length)
                    throw new InvalidDataException("Invalid message length.");

                // Get Checksum
                int chksmLen = int.Parse(Encoding.ASCII.GetString(wBuffer, 6, 2));
                // The fixed 8 + 20 header bytes and the checksum must fit within the declared
                // length.
                if (chksmLen < 0 || 8 + chksmLen + 20 > msgLen)
                    throw new InvalidDataException("Invalid checksum length.");
                byte[] chksm = new byte[chksmLen];
                Buffer.BlockCopy(wBuffer, 8, chksm, 0, chksmLen);

                // Get uncompress msg lenght
                byte[] uMsgLen = new byte[20];
                Buffer.BlockCopy(wBuffer, 8 + chksmLen, uMsgLen, 0, 20);


                // get data bufffer
                byte[] dBuf = new byte[msgLen - (8 + chksmLen + 20)];
                Buffer.BlockCopy(wBuffer, 8 + chksmLen + 20, dBuf, 0, msgLen - (8 + chksmLen + 20));
                Crc32 crc32 = new Crc32();
                byte[] newChecksm = crc32.ComputeHash(dBuf);

                // The uncompressed length caps how much is read from the gzip stream.
                int umsgLen = int.Parse(Encoding.ASCII.GetString(uMsgLen));
                if (umsgLen < 0)
                    throw new InvalidDataException("Invalid uncompressed length.");

                // make tmpStream for unzipping compressed data
                MemoryStream tmpStream = new MemoryStream(dBuf);
                tmpStream.Seek(0, SeekOrigin.Begin);
                GZipInputStream gzStream = new GZipInputStream(tmpStream);

                // uncompress msg
                MemoryStream wk = new MemoryStream();
                byte[] chunk = new byte[4096];
                int remaining = umsgLen;
                while (remaining > 0)
                {
                    int n_bytes = gzStream.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    if (n_bytes <= 0)
                        break;

                    wk.Write(chunk, 0, n_bytes);
                    remaining = remaining - n_bytes;
                }
                // return message
                msg = Encoding.ASCII.GetString(wk.GetBuffer(), 0, (int)wk.Length);
                return msg;
            }
            catch (Exception ex)
            {
                // The method is static and has no instance logger, so the listener's static logger
                // is used.
                AsyncListener.Logger.Error("deflateBytes, ServerModule.cs Line:562");
                AsyncListener.Logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);

                // An empty result means the frame is dropped; ReceiveCallback passes no empty
                // message on.
                return "";
            }
        }

        /// <summary>
        /// entry point for connection initialization, 
        /// active connection monitoring, and message processing 
        /// within the EldaNix Messaging system. 
        /// Determines message type and informs pollers, 
        /// handles ACK messages, and returns the messages to client
        /// with a received handler. 
        /// Other messge handers are handled by the client code.
        /// </summary>
        /// <param name="msg">a client message in the EldaNix message format</param>
        public void MessageHandler(string msg)
        {
            try
            {

                switch (Header.Parse(msg).MessageType)
                {
                    case "handShake":

                        // Set before replying, because the reply goes through Send, which does
                        // nothing until the client is ready.
                        _isReady = true;

                        // send handshake response back
                        Header header = new Header();
                        header.MessageFrom = ClientIP;
                        header.MessageType = "handShake";
                        // Post-increment, so the first handshake reply carries ID "0".
                        header.MessageID = (msgID++).ToString();

                        // If the server's client ID is not a number, the error is logged, isReady
                        // stays true and no reply is sent.
                        ClientID = int.Parse(HandShake.Parse(msg).ClientID);

                        HandShake handShake = new HandShake();
                        handShake.ClientID = ClientID.ToString();
                        handShake.ClientIP = this.ClientIP;
                        handShake.ClientName = this.ClientName;
                        handShake.ClientType = this.ClientType;

                        Send(header.ToString() + handShake.ToString());
                        Thread.Sleep(25);
                        // OnConnect fires only after the handshake reply, not when the socket
                        // connects.
                        if (OnConnect != null) OnConnect(this, string.Format("Socket connected to {0}", Client.RemoteEndPoint.ToString()));
                        break;
                    default:
                        if (OnDataReceived != null) OnDataReceived(this, msg);
                        break;
                }
                // Checked after the switch, so an ACK has already gone to OnDataReceived.
                if (msg.StartsWith("/ACK-"))
                {
                    // the message this ACK answers waits for it no more
                    lock (ackNeed)
                    {
                        // The ACK header is turned back into a normal header so Header.Parse reads
                        // its message ID. The index found is used on both parallel lists.
                        int acked = ackNeed.IndexOf(Header.Parse(msg.Replace("/ACK-", "/H-")).MessageID);
                        if (acked >= 0)
                        {
                            ackNeed.RemoveAt(acked);
                            backLog.RemoveAt(acked);
                        }
                    }
                }
                // Releases a waiting Connect or Send, whatever message came in.
                clientDone.Set();
            }
            catch (Exception ex)
            {
                logger.Error("MessageHandler, ");
                logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);

            }
        }
        #endregion

        #region Sending Functions
        public void Send(string message)
        {
            try
            {
                if (_isReady)
                {
                    // Reset here and waited on after BeginWrite. Send returns only after
                    // SendCallback, or any incoming message, sets it.
                    clientDone.Reset();
                    //compressing bytes
                    MemoryStream tmpStream = new MemoryStream();
                    GZipOutputStream gzos = new GZipOutputStream(tmpStream);
                    gzos.Write(System.Text.Encoding.ASCII.GetBytes(message), 0, message.Length);
                    gzos.Flush();
                    gzos.Finish();

                    // Finish must come first so the gzip trailer is in tmpStream. GetBuffer can be
                    // longer than the data written, so only the compressed length is copied.
                    byte[] compressed = tmpStream.GetBuffer();
                    byte[] compBytes = new byte[gzos.Length];
                    Buffer.BlockCopy(compressed, 0, compBytes, 0, (int)gzos.Length);

                    Crc32 crc32 = new Crc32();
                    byte[] chksm = crc32.ComputeHash(compBytes);

                    byte[] msg = new byte[8 + chksm.Length];
                    int len1 = msg.Length;
                    int len2 = (int)gzos.Length;
                    // Example: with a 4-byte checksum and 100 compressed bytes, tlen = 8 + 4 + 20
                    // + 100 = 132.
                    int tlen = len1 + len2 + 20;

                    byte[] convert = new byte[2];
                    convert = System.Text.Encoding.ASCII.GetBytes(chksm.Length.ToString());
                    byte[] len = new byte[6];
                    len = System.Text.Encoding.ASCII.GetBytes(tlen.ToString());

                    // Digits are written from the start of each field. With tlen 132, the last 3
                    // of the 6 length bytes stay zero; the 2-byte and 20-byte fields work the same
                    // way.
                    Buffer.BlockCopy(len, 0, msg, 0, len.Length);
                    Buffer.BlockCopy(convert, 0, msg, 6, convert.Length);
                    Buffer.BlockCopy(chksm, 0, msg, 8, chksm.Length);

                    byte[] cStr = new byte[20];
                    cStr = System.Text.Encoding.ASCII.GetBytes(message.Length.ToString());

                    byte[] tmsg = new byte[(int)gzos.Length + msg.Length + 20];
                    Buffer.BlockCopy(msg, 0, tmsg, 0, msg.Length);
                    Buffer.BlockCopy(cStr, 0, tmsg, msg.Length, cStr.Length);
                    Buffer.BlockCopy(compBytes, 0, tmsg, msg.Length + 20, compBytes.Length);

                    workStream.BeginWrite(tmsg, 0, tmsg.Length, new AsyncCallback(SendCallback), tmsg);
                    clientDone.WaitOne();

                    // One background thread per sent message checks, after AckTimeoutCount
                    // milliseconds, whether its ID still waits for an ack.
                    AckTimeOutObject ato = new AckTimeOutObject();
                    ato.timeout = ClientModule.AckTimeoutCount;
                    ato.msgID = Header.Parse(message).MessageID;

                    Thread acktimeout = new Thread(AckTimeout);
                    acktimeout.IsBackground = true;
                    acktimeout.Start(ato);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Send, Message:\r\n" + message);
                logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// used by the framework for ack messages.
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="msgAction"></param>
        /// <param name="msgID"></param>
        /// <param name="toSystem"></param>
        /// <param name="msgProcessedBy"></param>
        public void SendACK(string msgType, string msgAction, string msgID, string toSystem, string msgProcessedBy)
        {
            try
            {
                Header myHeader = new Header();
                myHeader.MessageTo = toSystem;
                myHeader.MessageID = msgID;
                myHeader.MessageAction = msgAction;
                myHeader.MessageType = msgType;
                string st = myHeader.ToString();
                // The /ACK- marker in place of /H- is what MessageHandler looks for to recognise
                // an ack.
                st = st.Replace("/H-", "/ACK-");
                Send(st + "Message Processed By: " + msgProcessedBy);
            }
            catch (Exception ex)
            {
                logger.Error("SendACK, ");
                logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
            }
        }
        #endregion

        #region Ack Timeout
        /// <summary>
        /// Runs on its own thread. If the ID is still in ackNeed after the wait, it is taken out,
        /// and OnAckTimedOut gets the backLog entry at the same index.
        /// </summary>
        public void AckTimeout(object acktimeout)
        {
            AckTimeOutObject ato = (AckTimeOutObject)acktimeout;
            Thread.Sleep(ato.timeout);

            bool messageAcked = false;
            int ID = 0;
            try
            {
                lock (ackNeed)
                {
                    foreach (string s in ackNeed)
                    {
                        if (s == ato.msgID)
                        {
                            messageAcked = true;
                            ackNeed.Remove(s);
                            break;
                        }
                        ID++;
                    }

                    if (messageAcked)
                    {
                        if (OnAckTimedOut != null)
                        {
                            OnAckTimedOut(this, backLog[ID]);
                            backLog.RemoveAt(ID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string mesg = ex.Message;
                // If the lists changed during the scan, the check is repeated on a new thread
                // after 10 ms.
                if (mesg.Contains("Collection was modified;"))
                {
                    ato.timeout = 10;
                    Thread at = new Thread(AckTimeout);
                    at.IsBackground = true;
                    at.Start(ato);
                }
            }
        }
        #endregion

        #region Socket State Utilities
        public void SendCallback(IAsyncResult ar)
        {
            try
            {
                byte[] sent = (byte[])ar.AsyncState;
                workStream.EndWrite(ar);
                Console.WriteLine("Sent {0} bytes to server.", sent.Length);
                clientDone.Set();
            }
            catch (Exception ex)
            {
                logger.Error("SendCallback, ");
                logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
                // the send is over all the same: Send must not wait for it
                clientDone.Set();
            }
        }

        private void startKeepAlive()
        {
        }

        /// <summary>
        /// Ends both directions only; Disconnect is what closes the socket. Errors, such as from a
        /// closed socket, are logged.
        /// </summary>
        public void Shutdown()
        {
            try
            {
                Client.Shutdown(SocketShutdown.Both);
            }
            catch(Exception ex)
            {
                logger.Error("Shutdown(), ");
                logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
            }
        }

        public void Disconnect()
        {
            // Set first so conTimeOut and the reconnect loop stop trying. Errors from an already
            // closed socket are ignored.
            disconnectIt = true;
            try
            {
                Client.Shutdown(SocketShutdown.Both);
                Client.Disconnect(false);
                Client.Close();

            }
            catch { }
        }
        #endregion

    }
}
