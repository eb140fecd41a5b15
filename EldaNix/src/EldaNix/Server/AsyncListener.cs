using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Collections;
using EldaNix.MessageHandler;
using EldaNix.Hashing;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;


namespace EldaNix.Server
{
    public class AsyncListener
    {
        /// <summary>
        /// AddMsgHandler(string) looks module types up here. Each new client gets one handler per
        /// entry.
        /// </summary>
        public static List<ModuleInfo> Modules = new List<ModuleInfo>();
        #region Variable declaration and Delegate

        public static string ServerIP = string.Empty;
        /// <summary>
        /// The next fresh client ID.
        /// </summary>
        public static int IDCount = 0;
        /// <summary>
        /// IDs freed at disconnect. They are handed out before fresh ones, oldest first.
        /// </summary>
        public static List<int> reUsedID = new List<int>();
        public static Logging.Logger Logger;
        // Thread signal.
        public static ManualResetEvent allDone = new ManualResetEvent(false);

        /// <summary>
        /// Every ServerModule past its handshake. !ANNOUNCE sends to each of them.
        /// </summary>
        public static List<ServerModule> clients = new List<ServerModule>();

        // The server certificate; null: plain connections
        public static X509Certificate2 Certificate = null;
        // How long a secure connection's client has for each step of its TLS handshake, in milliseconds
        private const int AuthenticateTimeout = 1000;
        #endregion

        #region Constructors
        public AsyncListener()
        {
        }


        #endregion

        #region Functionality
        public static void StartListening(int portNumber)
        {
            //Getting IP of the Host
            Console.WriteLine("Initializing EldaNix");
            // Logger stays null until this line runs, and every class here logs through it.
            Logger = new Logging.Logger("EldaNixr.Net.log", 1024);
            Logger.LogLvl = Logging.LogType.INFO;
            try
            {
                Logger.Info("EldaNix Startup");
                Console.WriteLine("EldaNix Startup");
                string strHostName = Dns.GetHostName();
                Console.WriteLine(strHostName);
                IPHostEntry host = Dns.GetHostEntry(strHostName);
                // Binds on every IPv4 interface.
                IPAddress ipAddress = IPAddress.Parse("0.0.0.0");

                ServerIP = ipAddress.ToString();
                Console.WriteLine("Listening on - " + ServerIP + ":" + portNumber);
                IPEndPoint localEndPoint = new IPEndPoint(ipAddress, portNumber);

                // Create a TCP/IP socket.
                Socket listener = new Socket(AddressFamily.InterNetwork,
                    SocketType.Stream, ProtocolType.Tcp);

                // Bind the socket to the local endpoint and listen for incoming connections.
                listener.Bind(localEndPoint);
                // Up to 10 pending connections wait in the backlog.
                listener.Listen(10);



                // Only one BeginAccept is outstanding at a time. The next starts only after
                // AcceptCallback sets allDone.
                while (true)
                {
                    // Set the event to nonsignaled state.
                    allDone.Reset();

                    // Start an asynchronous socket to listen for connections.
                    listener.BeginAccept(
                        new AsyncCallback(AcceptCallback),
                        listener);

                    // Wait until a connection is made before continuing.
                    allDone.WaitOne();
                }
            }
            catch (Exception e)
            {
                Logger.Error("StartListenning, ");
                Logger.Error("Error:" + Environment.NewLine + e.Message + Environment.NewLine + "Stack Trace:" + Environment.NewLine + e.StackTrace);

            }

        }

        public static void AcceptCallback(IAsyncResult ar)
        {
            Socket handler = null;
            try
            {
                // Get the socket that handles the client request.
                Socket listener = (Socket)ar.AsyncState;
                // Runs on a pool thread, and the accept loop stays blocked until allDone is set
                // below.
                handler = listener.EndAccept(ar);

                // Create the state object.
                StateObject state = new StateObject();
                state.workSocket = handler;
                state.workStream = new NetworkStream(handler);
                if (Certificate != null)
                {
                    SslStream sslStream = new SslStream(state.workStream);
                    // ReceiveTimeout covers the synchronous reads of AuthenticateAsServer. A
                    // client that stalls its TLS handshake fails here after 1000 ms and no longer
                    // holds up further accepts. 0 then restores reads without a time limit.
                    handler.ReceiveTimeout = AuthenticateTimeout;
                    sslStream.AuthenticateAsServer(Certificate);
                    handler.ReceiveTimeout = 0;
                    state.workStream = sslStream;
                }

                HandShake handShake = new HandShake( );
                // Freed IDs go first, so with 3 and 5 freed in that order the next client gets 3.
                if (reUsedID.Count > 0)
                {
                    handShake.ClientID = reUsedID[0].ToString( );
                    reUsedID.RemoveAt(0);
                }
                else
                    handShake.ClientID = (IDCount++).ToString( );

                Header handShakeHeader = new Header( );
                handShakeHeader.MessageAction = "Hand Shaking";
                handShakeHeader.MessageType = "handShake";

                // The client answers with its own handshake frame, which ReceiveCallback turns
                // into a ServerModule.
                Send(state.workStream, handShakeHeader.ToString() + handShake.ToString());

                // The handshake answer is read through workStream, so through TLS when it is used.
                state.workStream.BeginRead(state.buffer, 0, StateObject.BufferSize, new AsyncCallback(ReceiveCallback), state);
                // the handshake comes in on its own: go on accepting
                allDone.Set();
            }
            catch (Exception ex)
            {
                Logger.Error("AcceptCallback, Listner");
                Logger.Error("Error:" + Environment.NewLine + ex.Message + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                // drop the connection, as if refused, and go on accepting
                if (handler != null) handler.Close();
                allDone.Set();
            }
        }

        private static void ReceiveCallback(IAsyncResult ar)
        {
            try
            {
                StateObject state = (StateObject)ar.AsyncState;
                Socket handler = state.workSocket;
                int iRx = 0;
                try
                {
                    // A failed read leaves iRx at 0 and is treated as a closed connection.
                    iRx = state.workStream.EndRead(ar);
                }
                catch
                { }

                if (iRx > 0)
                {
                    #region buffer and deBuffer Massage
                    byte[] buffer = state.backBuffer;
                    int bufferCount = state.backBufferCount;
                    int bufferSize = 0;
                    string outString = string.Empty;
                    try
                    {
                        // The first 6 bytes of a frame are its size in ASCII digits. When the new
                        // read does not start with digits, it continues a frame and the size comes
                        // from the bytes kept earlier.
                        bufferSize = int.Parse(Encoding.ASCII.GetString(state.buffer, 0, 6));
                    }
                    catch
                    {
                        // More than 6 kept bytes hold the whole size field.
                        if (bufferCount > 6)
                        {
                            bufferSize = int.Parse(Encoding.ASCII.GetString(buffer, 0, 6));
                        }
                        else
                        {
                            // Otherwise the size field is split: with 4 bytes kept, 2 more come
                            // from this read.
                            byte[] tmpBuffer = new byte[iRx + bufferCount];
                            System.Buffer.BlockCopy(buffer, 0, tmpBuffer, 0, bufferCount);
                            System.Buffer.BlockCopy(state.buffer, 0, tmpBuffer, bufferCount, iRx);
                            bufferSize = int.Parse(Encoding.ASCII.GetString(tmpBuffer, 0, 6));

                            tmpBuffer = null;
                        }
                    }
                    // Not a whole frame yet: append and wait for more.
                    if (bufferSize > iRx + bufferCount)
                    {
                        System.Buffer.BlockCopy(state.buffer, 0, buffer, bufferCount, iRx);
                        bufferCount = bufferCount + iRx;
                    }
                    else if (bufferSize == iRx + bufferCount)
                    {
                        System.Buffer.BlockCopy(state.buffer, 0, buffer, bufferCount, iRx);
                        bufferCount = bufferCount + iRx;

                        // Exactly one frame: decode it and start the back buffer over.
                        outString = deflateBytes(buffer);
                        buffer = new byte[1024];
                        bufferCount = 0;
                        bufferSize = 0;
                    }
                    else if (bufferSize < iRx + bufferCount)
                    {
                        System.Buffer.BlockCopy(state.buffer, 0, buffer, bufferCount, iRx);
                        bufferCount = bufferCount + iRx;
                        // More than one frame is here. Only the first, the handshake, is taken,
                        // and the rest is moved to the start of buffer.
                        while (true)
                        {
                            int tmpSize = 0;
                            if (bufferCount > 6)
                            {
                                tmpSize = int.Parse(Encoding.ASCII.GetString(buffer, 0, 6));
                            }
                            else
                            {
                                break;
                            }

                            if (bufferCount < tmpSize)
                            {
                                bufferSize = tmpSize;
                                break;
                            }

                            byte[] deBuffer = new byte[tmpSize];
                            System.Buffer.BlockCopy(buffer, 0, deBuffer, 0, tmpSize);
                            string tmpDeBufferString = deflateBytes(deBuffer);
                            outString += tmpDeBufferString.Trim() + "<delem>";
                            tmpDeBufferString = null;

                            bufferCount = bufferCount - tmpSize;

                            if (bufferCount == 0)
                            {
                                bufferSize = 0;
                                buffer = new byte[1024];
                                break;
                            }

                            byte[] tmpBuffer = new byte[bufferCount];
                            System.Buffer.BlockCopy(buffer, tmpSize, tmpBuffer, 0, tmpBuffer.Length);
                            buffer = new byte[1024];
                            System.Buffer.BlockCopy(tmpBuffer, 0, buffer, 0, bufferCount);
                            // the handshake is the first frame: what follows is for the new client's ServerModule
                            break;
                        }
                    }
                    // A fresh read buffer.
                    state.buffer = new byte[1024];
                    #endregion

                    if (outString != string.Empty)
                    {
                        // Decoded frames are joined with "<delem>". RemoveEmptyEntries drops
                        // frames that decoded to "", which is what deflateBytes returns on error.
                        string[] outStrings = outString.Split(new string[] { "<delem>" }, StringSplitOptions.RemoveEmptyEntries);
                        for (int stringNo = 0; stringNo < outStrings.Length; stringNo++)
                        {
                            Logger.Info("(RECEIVE)" + outStrings[stringNo]);
                            #region Parse Meassge Strings

                            string tmpString = outStrings[stringNo];

                            HandShake clientHandShake = HandShake.Parse(tmpString);// The handShake info and client ID

                            Logger.Info("Client Connect : " + handler.RemoteEndPoint.Serialize().ToString());
                            Logger.Info("Client Count : " + clients.Count);

                            Console.WriteLine("Client Connect : " + handler.RemoteEndPoint.Serialize().ToString());
                            Console.WriteLine("Client Count : " + clients.Count);

                            // The ServerModule constructor already adds a DefaultHandler, and
                            // routing tries handlers in the order they were added.
                            ServerModule nowClient = new ServerModule();
                            nowClient.HandShakeOver(clientHandShake);
                            nowClient.WorkSocket = handler;
                            nowClient.WorkStream = state.workStream;
                            MessageHandlerModule MsgHandler = new DefaultHandler();
                            nowClient.AddMsgHandler(MsgHandler);
                            // One handler per loaded module, in Modules order.
                            foreach (ModuleInfo module in Modules)
                                nowClient.AddMsgHandler(module.ModuleType);
                            clients.Add(nowClient);

                            // bufferCount is 0 unless bytes followed the handshake frame in the
                            // same read. ServerModule handles those before starting its own reads.
                            byte[] received = new byte[bufferCount];
                            System.Buffer.BlockCopy(buffer, 0, received, 0, bufferCount);
                            nowClient.StartReceive(received);
                            #endregion
                        }
                    }
                    else
                    {
                        // the handshake is not whole yet: keep what came of it
                        state.backBuffer = buffer;
                        // No new read starts once the handshake has been taken. From then on, the
                        // ServerModule reads this stream.
                        state.backBufferCount = bufferCount;
                        state.workStream.BeginRead(state.buffer, 0, StateObject.BufferSize, new AsyncCallback(ReceiveCallback), state);
                    }
                }
                else
                {
                    // closed before its handshake
                    handler.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("ReceiveCallBack, Listner");
                Logger.Error("Error:" + Environment.NewLine + ex.Message + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        private static string deflateBytes(byte[] wBuffer)
        {
            try
            {
                string outString = string.Empty;
                // Frame layout: size (6 ASCII digits, zero-padded), checksum length (2), checksum,
                // message length (20 ASCII digits, zero-padded), gzip data. int.Parse accepts the
                // trailing zero bytes.
                int tmpBUfferSize = int.Parse(Encoding.ASCII.GetString(wBuffer, 0, 6));
                int CRCsize = int.Parse(Encoding.ASCII.GetString(wBuffer, 6, 2));
                byte[] rBufferCRC = new byte[CRCsize];
                Buffer.BlockCopy(wBuffer, 8, rBufferCRC, 0, CRCsize);

                byte[] rBufferLen = new byte[20];
                System.Buffer.BlockCopy(wBuffer, 8 + CRCsize, rBufferLen, 0, 20);

                // With a 4-byte checksum the header is 8 + 4 + 20 = 32 bytes, so a 112-byte frame
                // holds 80 gzip bytes.
                byte[] rBuffer = new byte[tmpBUfferSize - (8 + CRCsize + 20)];
                System.Buffer.BlockCopy(wBuffer, 8 + CRCsize + 20, rBuffer, 0, tmpBUfferSize - (8 + CRCsize + 20));

                Crc32 crc32 = new Crc32();
                byte[] rCrcCode = crc32.ComputeHash(rBuffer);

                int DBuffersize = int.Parse(Encoding.ASCII.GetString(rBufferLen));
                // The declared message length sizes the output, and bytes past it are not read.
                byte[] nowBytes = new byte[DBuffersize];

                MemoryStream nowStrream = new MemoryStream(rBuffer);
                nowStrream.Seek(0, SeekOrigin.Begin);

                GZipInputStream gzipinput = new GZipInputStream(nowStrream);
                int numRead = 0;
                int numRemain = nowBytes.Length;
                while (true)
                {
                    int b = gzipinput.Read(nowBytes, numRead, numRemain);
                    if (b > 0)
                    {
                        numRead = numRead + b;
                        numRemain = numRemain - b;
                    }
                    else
                    {
                        break;
                    }
                }
                outString = Encoding.ASCII.GetString(nowBytes);
                return outString;
            }
            catch (Exception ex)
            {
                Logger.Error("deflateBytes, ServerModule.cs Line:562");
                Logger.Error("Error:" + Environment.NewLine + ex.Message + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
                // "" on any error. Callers treat an empty result as no message.
                return "";
            }
        }

        public static void Send(Stream workStream, String message)
        {
            try
            {
                Logger.Info("(SEND)" + message);
                MemoryStream nowStream = new MemoryStream();
                GZipOutputStream gzipout = new GZipOutputStream(nowStream);
                // ASCII gives one byte per char, so message.Length is the byte count. Chars
                // outside ASCII become '?'.
                gzipout.Write(Encoding.ASCII.GetBytes(message), 0, message.Length);
                gzipout.Flush();

                // Finish writes the gzip trailer. Without it the receiver cannot complete the
                // stream.
                gzipout.Finish();

                // GetBuffer may be longer than the data, so only gzipout.Length bytes are copied.
                byte[] tmpBytes = nowStream.GetBuffer();
                byte[] zipBytes = new byte[gzipout.Length];
                Buffer.BlockCopy(tmpBytes, 0, zipBytes, 0, (int)gzipout.Length);

                Crc32 crc32 = new Crc32();
                byte[] Hash = crc32.ComputeHash(zipBytes);

                byte[] wBufferCRC = new byte[8 + Hash.Length];
                int CRClen = wBufferCRC.Length;
                int zipBytesLen = (int)gzipout.Length;
                // A 100-char message that compresses to 80 bytes gives 12 + 80 + 20 = 112. The
                // size must fit the 6-digit field.
                int wBufferSize = (CRClen + zipBytesLen + 20);

                byte[] wBufferPadSize = new byte[2];
                wBufferPadSize = Encoding.ASCII.GetBytes(Hash.Length.ToString());
                byte[] wBufferSizeBytes = new byte[6];
                // GetBytes replaces the preset arrays. The field widths come from the copy
                // offsets, and the unwritten bytes of the new arrays stay zero.
                wBufferSizeBytes = Encoding.ASCII.GetBytes(wBufferSize.ToString());
                Buffer.BlockCopy(wBufferSizeBytes, 0, wBufferCRC, 0, wBufferSizeBytes.Length);
                Buffer.BlockCopy(wBufferPadSize, 0, wBufferCRC, 6, wBufferPadSize.Length);

                Buffer.BlockCopy(Hash, 0, wBufferCRC, 8, Hash.Length);

                byte[] wBufferLen = new byte[20];
                wBufferLen = Encoding.ASCII.GetBytes(message.Length.ToString());
                byte[] sendBytes = new byte[gzipout.Length + wBufferCRC.Length + 20];
                Buffer.BlockCopy(wBufferCRC, 0, sendBytes, 0, wBufferCRC.Length);
                Buffer.BlockCopy(wBufferLen, 0, sendBytes, wBufferCRC.Length, wBufferLen.Length);
                Buffer.BlockCopy(zipBytes, 0, sendBytes, wBufferCRC.Length + 20, zipBytes.Length);
                // Begin sending the data to the remote device.
                workStream.BeginWrite(sendBytes, 0, sendBytes.Length, new AsyncCallback(SendCallback), workStream);
            }
            catch (Exception ex)
            {
                Logger.Error("Send, Listner, Message: " + Environment.NewLine + message);
                Logger.Error("Error:" + Environment.NewLine + ex.Message + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }

        private static void SendCallback(IAsyncResult ar)
        {
            try
            {
                // Retrieve the stream from the state object.
                Stream handler = (Stream)ar.AsyncState;

                // Complete sending the data to the remote device.
                handler.EndWrite(ar);
            }
            catch (Exception ex)
            {
                Logger.Error("SendCallback, Listner");
                Logger.Error("Error:" + Environment.NewLine + ex.Message + Environment.NewLine + "Stack Trace:" + Environment.NewLine + ex.StackTrace);
            }
        }


        #endregion
    }
}
