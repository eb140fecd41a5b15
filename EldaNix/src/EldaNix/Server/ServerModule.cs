using EldaNix.Client;
using EldaNix.Hashing;
using EldaNix.MessageHandler;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace EldaNix.Server
{
    public class ServerModule : IDisposable
    {
        #region Constructor
        public ServerModule()
        {
            try
            {
                DefaultHandler defaultHandler = new DefaultHandler();
                defaultHandler.Parent = this;
                this.msgHandlers.Add(defaultHandler);
            }
            catch (Exception exception1)
            {
                AsyncListener.Logger.Error("ServerModule(), ");
                AsyncListener.Logger.Error(string.Concat(new string[] { "Error:\r\n", exception1.Message, "\r\nStack Trace:\r\n", exception1.StackTrace }));
            }
        }
        #endregion

        #region Public Methods
        public void HandShakeOver(HandShake handShake)
        {
            try
            {
                this.ClientName = handShake.ClientName;
                this.ClientType = handShake.ClientType;
                this.ClientIP = handShake.ClientIP;
                this.ClientID = int.Parse(handShake.ClientID);
            }
            catch (Exception exception1)
            {
                AsyncListener.Logger.Error("HandShakeOver, ");
                AsyncListener.Logger.Error(string.Concat(new string[] { "Error:\r\n", exception1.Message, "\r\nStack Trace:\r\n", exception1.StackTrace }));
            }
        }

        public void Send(string message)
        {
            try
            {
                string originalMessage = message;
                AsyncListener.Logger.Info("(SEND)" + originalMessage);
                MemoryStream baseOutputStream = new MemoryStream();
                ICSharpCode.SharpZipLib.GZip.GZipOutputStream stream2 = new ICSharpCode.SharpZipLib.GZip.GZipOutputStream(baseOutputStream);
                stream2.Write(Encoding.ASCII.GetBytes(message), 0, message.Length);
                stream2.Flush();
                stream2.Finish();
                byte[] buffer3 = baseOutputStream.GetBuffer();
                byte[] data = new byte[checked((int)stream2.Length)];
                Buffer.BlockCopy(buffer3, 0, data, 0, checked((int)stream2.Length));
                Hashing.Crc32 crc = new Hashing.Crc32();
                byte[] buffer = crc.ComputeHash(data);
                byte[] dst = new byte[checked(8 + unchecked(buffer.Length))];
                int num = dst.Length;
                int num2 = checked((int)stream2.Length);
                int num3 = checked(num + num2 + 20);
                byte[] src = Encoding.ASCII.GetBytes(buffer.Length.ToString());
                byte[] buffer6 = Encoding.ASCII.GetBytes(num3.ToString());
                Buffer.BlockCopy(buffer6, 0, dst, 0, buffer6.Length);
                Buffer.BlockCopy(src, 0, dst, 6, src.Length);
                Buffer.BlockCopy(buffer, 0, dst, 8, buffer.Length);
                byte[] buffer7 = Encoding.ASCII.GetBytes(message.Length.ToString());
                byte[] buffer8 = new byte[checked((int)((stream2.Length + unchecked(dst.Length)) + 20L))];
                Buffer.BlockCopy(dst, 0, buffer8, 0, dst.Length);
                Buffer.BlockCopy(buffer7, 0, buffer8, dst.Length, buffer7.Length);
                Buffer.BlockCopy(data, 0, buffer8, checked(unchecked(dst.Length) + 20), data.Length);
                testobject state = new testobject();
                state.compressedSize = data.Length;
                state.msg = message;
                state.stream = this.workStream;
                state.xml = originalMessage;
                state.originalSize = originalMessage.Length;
                // an SslStream takes one write at a time, and several threads may send to one client
                lock (this.workStream)
                {
                    this.workStream.BeginWrite(buffer8, 0, buffer8.Length, new AsyncCallback(this.SendCallback), state).AsyncWaitHandle.WaitOne();
                }
            }
            catch (Exception exception1)
            {
                AsyncListener.Logger.Error("Send, ");
                AsyncListener.Logger.Error(string.Concat(new string[] { "Error:\r\n", exception1.Message, "\r\nStack Trace:\r\n", exception1.StackTrace }));
                if (exception1.Message == "An existing connection was forcibly closed by the remote host")
                {
                    this.Dispose();
                    AsyncListener.clients.Remove(this);
                    AsyncListener.Logger.Info(string.Concat(new object[] { "Client Disconnected ID:", this.ClientID, ", IP:", this.ClientIP, ", Type:", this.ClientType }));
                    AsyncListener.reUsedID.Add(this.ClientID);
                    AsyncListener.Logger.Info("Client Count : " + AsyncListener.clients.Count.ToString());
                }
            }
        }

        public void SendACK(string msgType, string msgAction, string msgID, string toSystem, string msgProcessedBy)
        {
            try
            {
                Header header = new Header();
                header.MessageTo = toSystem;
                header.MessageID = msgID;
                header.MessageAction = msgAction;
                header.MessageType = msgType;
                string message = header.ToString();
                message = message.Replace("/H-", "/ACK-");
                this.Send(message + "Message Processed By: " + msgProcessedBy);
            }
            catch (Exception exception1)
            {
                AsyncListener.Logger.Error("SendACK, ");
                AsyncListener.Logger.Error(string.Concat(new string[] { "Error:\r\n", exception1.Message, "\r\nStack Trace:\r\n", exception1.StackTrace }));
            }
        }

        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                testobject asyncState = (testobject) ar.AsyncState;
                Stream stream = asyncState.stream;
                stream.EndWrite(ar);
                Console.WriteLine("Sent {3} Kb : ({4} Kb) to {2}.", new object[] { asyncState.originalSize, asyncState.compressedSize, this.ClientIP + ":" + this.ClientID.ToString() + ", " + this.ClientName, (asyncState.originalSize / 1024f).ToString("#0.00"), (asyncState.compressedSize / 1024f).ToString("#0.00") });
            }
            catch (Exception exception1)
            {
                AsyncListener.Logger.Error("SendACK, ");
                AsyncListener.Logger.Error(string.Concat(new string[] { "Error:\r\n", exception1.Message, "\r\nStack Trace:\r\n", exception1.StackTrace }));
                AsyncListener.Logger.Error(string.Concat(new object[] { "ID:", this.ClientID, ", IP:", this.ClientIP, ", Type:", this.ClientType }));
                if (exception1.Message == "An existing connection was forcibly closed by the remote host")
                {
                    this.Dispose();
                    AsyncListener.clients.Remove(this);
                    AsyncListener.Logger.Info(string.Concat(new object[] { "Client Disconnected ID:", this.ClientID, ", IP:", this.ClientIP, ", Type:", this.ClientType }));
                    AsyncListener.reUsedID.Add(this.ClientID);
                    AsyncListener.Logger.Info("Client Count : " + AsyncListener.clients.Count.ToString());
                }
            }
        }

        public virtual void MessageHandler(string Message)
        {
            try
            {
                string messageAction = Header.Parse(Message).MessageAction;
                if (string.IsNullOrEmpty(messageAction))
                {
                    this.msgHandlers[0].HandleMessage(Message);
                }
                else
                {
                    foreach (MessageHandlerModule module1 in this.msgHandlers)
                    {
                        if (module1.msgType == Header.Parse(Message).MessageType)
                        {
                            module1.HandleMessage(Message);
                            break;
                        }
                    }
                }
            }
            catch (Exception exception1)
            {
                AsyncListener.Logger.Error("MessageHandler, ServerModule.cs Line:280, Message:\r\n" + Message);
                AsyncListener.Logger.Error(string.Concat(new string[] { "Error:\r\n", exception1.Message, "\r\nStack Trace:\r\n", exception1.StackTrace }));
            }
        }

        public void AddMsgHandler(string moduleName)
        {
            try
            {
                ModuleInfo info1 = null;
                foreach (ModuleInfo info2 in AsyncListener.Modules)
                {
                    if (info2.ModuleType == moduleName)
                    {
                        info1 = info2;
                        break;
                    }
                }
                if (info1 != null)
                {
                    object target = info1.Module.CreateInstance(info1.ClassName);
                    MessageHandlerModule item = (MessageHandlerModule) target;
                    item.Parent = this;
                    this.msgHandlers.Add(item);
                }
            }
            catch (Exception exception1)
            {
                AsyncListener.Logger.Error("AddMsgHandler, Modules.dll");
                AsyncListener.Logger.Error(string.Concat(new string[] { "Error:\r\n", exception1.Message, "\r\nStack Trace:\r\n", exception1.StackTrace }));
            }
        }

        public void AddMsgHandler(MessageHandlerModule mhm)
        {
            try
            {
                mhm.Parent = this;
                this.msgHandlers.Add(mhm);
            }
            catch (Exception exception1)
            {
                AsyncListener.Logger.Error("AddMsgHandler, MessageHandlers");
                AsyncListener.Logger.Error(string.Concat(new string[] { "Error:\r\n", exception1.Message, "\r\nStack Trace:\r\n", exception1.StackTrace }));
            }
        }
        #endregion

        #region Receive Methods
        public void StartReceive(byte[] received = null)
        {
            try
            {
                this.SendACK("handShake", "Handshake Complete", "0", this.ClientIP, "ListeningServer");
                if (received != null && received.Length > 0)
                {
                    // what the client sent right after its handshake, in the same read
                    Buffer.BlockCopy(received, 0, this.buffer, 0, received.Length);
                    this.Receive(received.Length);
                }
                Thread thread1 = new Thread(new ThreadStart(this.ReceiveThreadWork));
                thread1.IsBackground = true;
                thread1.Start();
            }
            catch (Exception exception1)
            {
                AsyncListener.Logger.Error("StartReceive, ServerModule.cs Line:337");
                AsyncListener.Logger.Error(string.Concat(new string[] { "Error:\r\n", exception1.Message, "\r\nStack Trace:\r\n", exception1.StackTrace }));
            }
        }

        private void ReceiveThreadWork()
        {
            try
            {
                // Dispose closes the socket, and the thread ends
                while (this.workSocket.Connected)
                {
                    this.allDone.Reset();
                    this.workStream.BeginRead(this.buffer, 0, bufferSize, new AsyncCallback(this.ReadCallback), this.workStream);
                    this.allDone.WaitOne();
                }
            }
            catch (Exception exception1)
            {
                AsyncListener.Logger.Error("ReceiveThreadWork, ServerModule.cs Line:359");
                AsyncListener.Logger.Error(string.Concat(new string[] { "Error:\r\n", exception1.Message, "\r\nStack Trace:\r\n", exception1.StackTrace }));
                if (exception1.Message == "An existing connection was forcibly closed by the remote host")
                {
                    AsyncListener.clients.Remove(this);
                    AsyncListener.Logger.Info(string.Concat(new object[] { "Client Disconnected ID:", this.ClientID, ", IP:", this.ClientIP, ", Type:", this.ClientType }));
                    AsyncListener.reUsedID.Add(this.ClientID);
                    AsyncListener.Logger.Info("Client Count : " + AsyncListener.clients.Count.ToString());
                    this.Dispose();
                }
            }
        }

        private void ReadCallback(IAsyncResult ar)
        {
            try
            {
                Stream asyncState = (Stream) ar.AsyncState;
                int bytesRead = 0;
                try
                {
                    bytesRead = asyncState.EndRead(ar);
                }
                catch
                {
                }
                if (bytesRead == 0)
                {
                    AsyncListener.Logger.Info(string.Concat(new object[] { "Client Disconnected ID:", this.ClientID, ", IP:", this.ClientIP, ", Type:", this.ClientType }));
                    AsyncListener.reUsedID.Add(this.ClientID);
                    AsyncListener.clients.Remove(this);
                    AsyncListener.Logger.Info("Client Count : " + AsyncListener.clients.Count.ToString());
                    this.Dispose();
                    this.allDone.Set();
                    return;
                }
                if (bytesRead > 0)
                {
                    this.Receive(bytesRead);
                    Thread.Sleep(50);
                    this.allDone.Set();
                }
            }
            catch (Exception exception1)
            {
                AsyncListener.Logger.Error("ReadCallback, ServerModule.cs Line:514");
                AsyncListener.Logger.Error(string.Concat(new string[] { "Error:\r\n", exception1.Message, "\r\nStack Trace:\r\n", exception1.StackTrace }));
                if (exception1.Message == "An existing connection was forcibly closed by the remote host")
                {
                    AsyncListener.clients.Remove(this);
                    AsyncListener.Logger.Info(string.Concat(new object[] { "Client Disconnected ID:", this.ClientID, ", IP:", this.ClientIP, ", Type:", this.ClientType }));
                    AsyncListener.reUsedID.Add(this.ClientID);
                    AsyncListener.Logger.Info("Client Count : " + AsyncListener.clients.Count.ToString());
                    this.Dispose();
                }
                this.allDone.Set();
            }
        }

        /// <summary>
        /// Takes the frames out of the bytesRead bytes in buffer and hands each message to MessageHandler.
        /// </summary>
        private void Receive(int bytesRead)
        {
            string str2 = string.Empty;
            try
            {
                this.bbmsgSize = int.Parse(Encoding.ASCII.GetString(this.buffer, 0, 6));
            }
            catch
            {
                if (this.backBufferCount > 6)
                {
                    this.bbmsgSize = int.Parse(Encoding.ASCII.GetString(this.backBuffer, 0, 6));
                }
                else
                {
                    byte[] initialValue = new byte[checked(this.backBufferCount + bytesRead)];
                    Buffer.BlockCopy(this.backBuffer, 0, initialValue, 0, this.backBufferCount);
                    Buffer.BlockCopy(this.buffer, 0, initialValue, this.backBufferCount, bytesRead);
                    this.bbmsgSize = int.Parse(Encoding.ASCII.GetString(initialValue, 0, 6));
                    initialValue = null;
                }
            }
            if (this.bbmsgSize > (this.backBufferCount + bytesRead))
            {
                this.EnsureBackBufferCapacity(this.backBufferCount + bytesRead);
                Buffer.BlockCopy(this.buffer, 0, this.backBuffer, this.backBufferCount, bytesRead);
                this.backBufferCount += bytesRead;
            }
            else if (this.bbmsgSize == (this.backBufferCount + bytesRead))
            {
                this.EnsureBackBufferCapacity(this.backBufferCount + bytesRead);
                Buffer.BlockCopy(this.buffer, 0, this.backBuffer, this.backBufferCount, bytesRead);
                this.backBufferCount += bytesRead;
                str2 = deflateBytes(this.backBuffer);
                this.backBuffer = new byte[0x2800];
                this.backBufferCount = 0;
                this.bbmsgSize = 0;
            }
            else if (this.bbmsgSize < (this.backBufferCount + bytesRead))
            {
                this.EnsureBackBufferCapacity(this.backBufferCount + bytesRead);
                Buffer.BlockCopy(this.buffer, 0, this.backBuffer, this.backBufferCount, bytesRead);
                this.backBufferCount += bytesRead;
                while (true)
                {
                    int count = 0;
                    if (this.backBufferCount <= 6)
                    {
                        break;
                    }
                    count = int.Parse(Encoding.ASCII.GetString(this.backBuffer, 0, 6));
                    if (count <= 0)
                    {
                        this.backBuffer = new byte[0x2800];
                        this.backBufferCount = 0;
                        this.bbmsgSize = 0;
                        throw new InvalidDataException("Invalid frame size: " + count.ToString());
                    }
                    if (this.backBufferCount < count)
                    {
                        this.bbmsgSize = count;
                        break;
                    }
                    byte[] dst = new byte[count];
                    Buffer.BlockCopy(this.backBuffer, 0, dst, 0, count);
                    string str3 = deflateBytes(dst);
                    str2 = str2 + str3.Trim() + "<delem>";
                    this.backBufferCount -= count;
                    if (this.backBufferCount == 0)
                    {
                        this.bbmsgSize = 0;
                        this.backBuffer = new byte[0x2800];
                        break;
                    }
                    byte[] buffer3 = new byte[this.backBufferCount];
                    Buffer.BlockCopy(this.backBuffer, count, buffer3, 0, buffer3.Length);
                    this.backBuffer = new byte[Math.Max(0x2800, this.backBufferCount)];
                    Buffer.BlockCopy(buffer3, 0, this.backBuffer, 0, this.backBufferCount);
                }
            }
            this.buffer = new byte[bufferSize];
            if (str2 != string.Empty)
            {
                string[] strArray = str2.Split(new string[] { "<delem>" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < strArray.Length; i++)
                {
                    AsyncListener.Logger.Info("(RECEIVE)" + strArray[i]);
                    this.MessageHandler(strArray[i]);
                }
            }
        }

        private void EnsureBackBufferCapacity(int required)
        {
            if (required > this.backBuffer.Length)
            {
                Array.Resize(ref this.backBuffer, required);
            }
        }

        private static string deflateBytes(byte[] wBuffer)
        {
            try
            {
                int num = int.Parse(Encoding.ASCII.GetString(wBuffer, 0, 6));
                int num2 = int.Parse(Encoding.ASCII.GetString(wBuffer, 6, 2));
                byte[] dst = new byte[num2];
                Buffer.BlockCopy(wBuffer, 8, dst, 0, num2);
                byte[] buffer2 = new byte[0x14];
                Buffer.BlockCopy(wBuffer, checked(8 + num2), buffer2, 0, 20);
                byte[] data = new byte[checked((num - (8 + num2)) - 20)];
                checked {
                    Buffer.BlockCopy(wBuffer, (8 + num2) + 20, data, 0, num - ((8 + num2) + 20));
                }
                int count = int.Parse(Encoding.ASCII.GetString(buffer2));
                if (count < 0)
                {
                    throw new InvalidDataException("Invalid message size: " + count.ToString());
                }
                byte[] buffer4 = new byte[Math.Min(count, 0x1000)];
                MemoryStream output = new MemoryStream();
                MemoryStream stream = new MemoryStream(data);
                stream.Seek(0L, SeekOrigin.Begin);
                ICSharpCode.SharpZipLib.GZip.GZipInputStream stream2 = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(stream);
                int num5 = count;
                int num3;
                while ((num5 > 0) && ((num3 = stream2.Read(buffer4, 0, Math.Min(buffer4.Length, num5))) > 0))
                {
                    output.Write(buffer4, 0, num3);
                    num5 -= num3;
                }
                return Encoding.ASCII.GetString(output.GetBuffer(), 0, checked((int)output.Length));
            }
            catch (Exception exception1)
            {
                AsyncListener.Logger.Error("deflateBytes, ServerModule.cs Line:562");
                AsyncListener.Logger.Error(string.Concat(new string[] { "Error:\r\n", exception1.Message, "\r\nStack Trace:\r\n", exception1.StackTrace }));
                return "";
            }
        }
        #endregion

        #region Properties
        public Socket WorkSocket
        {
            get {
                return this.workSocket;
            }
            set {
                this.workSocket = value;
            }
        }

        /// <summary>
        /// What is read and written: the socket's NetworkStream, or an SslStream over it
        /// </summary>
        public Stream WorkStream
        {
            get {
                return this.workStream;
            }
            set {
                this.workStream = value;
            }
        }
        #endregion

        #region Dispose
        public void Dispose()
        {
            foreach (MessageHandlerModule module1 in this.msgHandlers)
            {
                module1.Dispose();
            }
            this.msgHandlers = new List<MessageHandlerModule>();
            if (this.workStream != null) this.workStream.Close();
            if (this.workSocket != null) this.workSocket.Close();
        }
        #endregion

        #region Variables
        public List<MessageHandlerModule> msgHandlers = new List<MessageHandlerModule>();
        private ManualResetEvent allDone = new ManualResetEvent(false);
        public string ClientName = "Test Name";
        public string ClientType = "Default Server Module";
        private const int bufferSize = 0x400;
        public string ClientIP = string.Empty;
        public int ClientID = -1;
        private Socket workSocket = null;
        private Stream workStream = null;
        private byte[] buffer = new byte[0x400];
        private byte[] backBuffer = new byte[0x2800];
        private int backBufferCount = 0;
        private int bbmsgSize = 0;
        private StringBuilder sb = new StringBuilder();

        public class testobject
        {
            public string msg;
            public Stream stream;
            public string xml;
            public int originalSize;
            public int compressedSize;
        }
        #endregion
    }
}
