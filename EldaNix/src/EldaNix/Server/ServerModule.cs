/*
 * Serves one connected client: it sends and receives gzip-compressed, size-prefixed frames over
 * WorkStream and routes each received message to a handler chosen by the type named in its header.
 * StartReceive acknowledges the handshake, handles any bytes that came with it, then starts a
 * background thread that keeps one read at a time outstanding, waiting on allDone until
 * ReadCallback has passed the bytes to Receive. Receive collects partial reads in backBuffer until
 * whole frames are present, unpacks them with deflateBytes and calls MessageHandler for each one.
 * On a disconnect the module removes itself from AsyncListener.clients, returns its ID to
 * AsyncListener.reUsedID and closes its stream and socket.
 */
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
    /// <summary>
    /// Holds one client's connection and receive state; the receive fields below are shared by
    /// StartReceive, the receive thread, ReadCallback and Receive, which take turns through
    /// allDone.
    /// </summary>
    public class ServerModule : IDisposable
    {
        #region Constructor
        /// <summary>
        /// Puts a DefaultHandler first in msgHandlers; MessageHandler relies on index 0 being this
        /// handler for messages that carry no action.
        /// </summary>
        public ServerModule()
        {
            try
            {
                DefaultHandler defaultHandler = new DefaultHandler();
                defaultHandler.Parent = this;
                this.msgHandlers.Add(defaultHandler);
            }
            catch (Exception ex)
            {
                AsyncListener.Logger.Error("ServerModule(), ");
                AsyncListener.Logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Copies the client's identity from a completed handshake. ClientID is parsed last, so if
        /// it is not a number, the name, type and IP are already set, ClientID keeps its previous
        /// value, and the error is only logged.
        /// </summary>
        public void HandShakeOver(HandShake handShake)
        {
            try
            {
                this.ClientName = handShake.ClientName;
                this.ClientType = handShake.ClientType;
                this.ClientIP = handShake.ClientIP;
                this.ClientID = int.Parse(handShake.ClientID);
            }
            catch (Exception ex)
            {
                AsyncListener.Logger.Error("HandShakeOver, ");
                AsyncListener.Logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Sends message as one frame and blocks until the write completes. Frame layout: bytes 0-5
        /// hold the whole frame size as ASCII decimal, bytes 6-7 the checksum length, then the
        /// checksum, then a 20-byte field with the uncompressed length in ASCII decimal, then the
        /// gzip data; unused bytes in these fields stay zero. For example, with a 4-byte checksum
        /// and 100 compressed bytes, the header is 12 bytes, frameSize is 12 + 100 + 20 = 132, and
        /// the gzip data starts at byte 32.
        /// </summary>
        public void Send(string message)
        {
            try
            {
                AsyncListener.Logger.Info("(SEND)" + message);
                MemoryStream baseOutputStream = new MemoryStream();
                ICSharpCode.SharpZipLib.GZip.GZipOutputStream gzipStream = new ICSharpCode.SharpZipLib.GZip.GZipOutputStream(baseOutputStream);
                // ASCII gives one byte per character, so message.Length is also the byte count;
                // characters outside ASCII are sent as '?'.
                gzipStream.Write(Encoding.ASCII.GetBytes(message), 0, message.Length);
                gzipStream.Flush();
                // Finish completes the gzip stream, trailer included, so every compressed byte is
                // in baseOutputStream before its length is taken.
                gzipStream.Finish();
                byte[] compressed = new byte[(int)gzipStream.Length];
                // GetBuffer returns the stream's whole internal array, which can be longer than
                // the data, so only compressed.Length bytes are copied.
                Buffer.BlockCopy(baseOutputStream.GetBuffer(), 0, compressed, 0, compressed.Length);
                Hashing.Crc32 crc = new Hashing.Crc32();
                byte[] checksum = crc.ComputeHash(compressed);
                byte[] frameHeader = new byte[8 + checksum.Length];
                // The extra 20 is the message-length field between the header and the gzip data;
                // deflateBytes subtracts the same 8 + checksum length + 20.
                int frameSize = frameHeader.Length + compressed.Length + 20;
                byte[] checksumLength = Encoding.ASCII.GetBytes(checksum.Length.ToString());
                byte[] frameSizeBytes = Encoding.ASCII.GetBytes(frameSize.ToString());
                // The receiver parses the size from the first six bytes, ahead of the checksum
                // length written at offset 6.
                Buffer.BlockCopy(frameSizeBytes, 0, frameHeader, 0, frameSizeBytes.Length);
                Buffer.BlockCopy(checksumLength, 0, frameHeader, 6, checksumLength.Length);
                Buffer.BlockCopy(checksum, 0, frameHeader, 8, checksum.Length);
                byte[] messageLength = Encoding.ASCII.GetBytes(message.Length.ToString());
                byte[] frame = new byte[frameSize];
                Buffer.BlockCopy(frameHeader, 0, frame, 0, frameHeader.Length);
                Buffer.BlockCopy(messageLength, 0, frame, frameHeader.Length, messageLength.Length);
                Buffer.BlockCopy(compressed, 0, frame, frameHeader.Length + 20, compressed.Length);
                // State for SendCallback: the stream on which to finish the write, and the sizes
                // it reports.
                testobject state = new testobject();
                state.compressedSize = compressed.Length;
                state.msg = message;
                state.stream = this.workStream;
                state.xml = message;
                state.originalSize = message.Length;
                // an SslStream takes one write at a time, and several threads may send to one client
                lock (this.workStream)
                {
                    // WaitOne blocks until the write has completed, so Send returns only after
                    // that, and the lock keeps other senders out until then.
                    this.workStream.BeginWrite(frame, 0, frame.Length, new AsyncCallback(this.SendCallback), state).AsyncWaitHandle.WaitOne();
                }
            }
            catch (Exception ex)
            {
                AsyncListener.Logger.Error("Send, ");
                AsyncListener.Logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
                // Only this exact exception text counts as a disconnect: the module closes itself,
                // leaves AsyncListener.clients and returns its ID for reuse; any other failure is
                // only logged.
                if (ex.Message == "An existing connection was forcibly closed by the remote host")
                {
                    this.Dispose();
                    AsyncListener.clients.Remove(this);
                    AsyncListener.Logger.Info("Client Disconnected ID:" + this.ClientID + ", IP:" + this.ClientIP + ", Type:" + this.ClientType);
                    AsyncListener.reUsedID.Add(this.ClientID);
                    AsyncListener.Logger.Info("Client Count : " + AsyncListener.clients.Count.ToString());
                }
            }
        }

        /// <summary>
        /// Sends an acknowledgement built from a Header for the given type, action, ID and target,
        /// with each "/H-" in the header text turned into "/ACK-" and the processing system's name
        /// appended. Failures inside Send are handled there, not here.
        /// </summary>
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
            catch (Exception ex)
            {
                AsyncListener.Logger.Error("SendACK, ");
                AsyncListener.Logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Completes the write started in Send and prints the original and compressed sizes in KB
        /// with two decimals; for example, 2048 and 512 bytes print as 2.00 and 0.50. The format
        /// string uses only arguments 2 to 4.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                testobject asyncState = (testobject)ar.AsyncState;
                asyncState.stream.EndWrite(ar);
                Console.WriteLine("Sent {3} Kb : ({4} Kb) to {2}.", new object[] { asyncState.originalSize, asyncState.compressedSize, this.ClientIP + ":" + this.ClientID.ToString() + ", " + this.ClientName, (asyncState.originalSize / 1024f).ToString("#0.00"), (asyncState.compressedSize / 1024f).ToString("#0.00") });
            }
            catch (Exception ex)
            {
                AsyncListener.Logger.Error("SendACK, ");
                AsyncListener.Logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
                AsyncListener.Logger.Error("ID:" + this.ClientID + ", IP:" + this.ClientIP + ", Type:" + this.ClientType);
                // Same disconnect rule as in Send.
                if (ex.Message == "An existing connection was forcibly closed by the remote host")
                {
                    this.Dispose();
                    AsyncListener.clients.Remove(this);
                    AsyncListener.Logger.Info("Client Disconnected ID:" + this.ClientID + ", IP:" + this.ClientIP + ", Type:" + this.ClientType);
                    AsyncListener.reUsedID.Add(this.ClientID);
                    AsyncListener.Logger.Info("Client Count : " + AsyncListener.clients.Count.ToString());
                }
            }
        }

        /// <summary>
        /// Routes one message: with no MessageAction in its header it goes to msgHandlers[0];
        /// otherwise it goes to the first handler whose msgType equals the header's MessageType.
        /// Only one handler gets it, and a message whose type matches none is dropped without a log
        /// entry.
        /// </summary>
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
                    foreach (MessageHandlerModule handler in this.msgHandlers)
                    {
                        if (handler.msgType == Header.Parse(Message).MessageType)
                        {
                            handler.HandleMessage(Message);
                            // Stopping at the first match means a handler added earlier wins over
                            // later ones with the same msgType.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AsyncListener.Logger.Error("MessageHandler, ServerModule.cs Line:280, Message:\r\n" + Message);
                AsyncListener.Logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Looks up the first entry in AsyncListener.Modules whose ModuleType equals moduleName,
        /// creates its ClassName through found.Module, and appends the result as a handler of this
        /// module. An unknown name adds nothing and logs nothing.
        /// </summary>
        public void AddMsgHandler(string moduleName)
        {
            try
            {
                ModuleInfo found = null;
                foreach (ModuleInfo info in AsyncListener.Modules)
                {
                    if (info.ModuleType == moduleName)
                    {
                        found = info;
                        break;
                    }
                }
                if (found != null)
                {
                    // A result that is null, or that is not a MessageHandlerModule, ends in an
                    // exception here, which the catch logs.
                    MessageHandlerModule item = (MessageHandlerModule)found.Module.CreateInstance(found.ClassName);
                    item.Parent = this;
                    this.msgHandlers.Add(item);
                }
            }
            catch (Exception ex)
            {
                AsyncListener.Logger.Error("AddMsgHandler, Modules.dll");
                AsyncListener.Logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Appends an already created handler and makes this module its Parent; a null argument
        /// throws on the Parent assignment and is only logged.
        /// </summary>
        public void AddMsgHandler(MessageHandlerModule mhm)
        {
            try
            {
                mhm.Parent = this;
                this.msgHandlers.Add(mhm);
            }
            catch (Exception ex)
            {
                AsyncListener.Logger.Error("AddMsgHandler, MessageHandlers");
                AsyncListener.Logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
            }
        }
        #endregion

        #region Receive Methods
        /// <summary>
        /// First acknowledges the handshake to the client, then handles bytes that came with it,
        /// then starts the receive thread. Handling those bytes before the thread starts keeps the
        /// two from using buffer at the same time. received must fit in the 1024-byte buffer; a
        /// longer array makes BlockCopy throw, which is logged and leaves the thread unstarted.
        /// </summary>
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
                // A background thread does not keep the process alive once the foreground threads
                // end.
                Thread receiveThread = new Thread(new ThreadStart(this.ReceiveThreadWork));
                receiveThread.IsBackground = true;
                receiveThread.Start();
            }
            catch (Exception ex)
            {
                AsyncListener.Logger.Error("StartReceive, ServerModule.cs Line:337");
                AsyncListener.Logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Keeps one read at a time: allDone is reset, a read of up to bufferSize bytes is started,
        /// and the thread waits until ReadCallback sets allDone, so buffer is never filled by two
        /// reads at once.
        /// </summary>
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
            catch (Exception ex)
            {
                AsyncListener.Logger.Error("ReceiveThreadWork, ServerModule.cs Line:359");
                AsyncListener.Logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
                // On a forced close the thread ends after unregistering and closing the module; on
                // any other exception the thread ends too, but the module stays in
                // AsyncListener.clients.
                if (ex.Message == "An existing connection was forcibly closed by the remote host")
                {
                    AsyncListener.clients.Remove(this);
                    AsyncListener.Logger.Info("Client Disconnected ID:" + this.ClientID + ", IP:" + this.ClientIP + ", Type:" + this.ClientType);
                    AsyncListener.reUsedID.Add(this.ClientID);
                    AsyncListener.Logger.Info("Client Count : " + AsyncListener.clients.Count.ToString());
                    this.Dispose();
                }
            }
        }

        /// <summary>
        /// Finishes one read and wakes the receive thread through allDone on each path (data,
        /// disconnect or error); without that Set, the thread would stay blocked in WaitOne.
        /// </summary>
        private void ReadCallback(IAsyncResult ar)
        {
            try
            {
                Stream stream = (Stream)ar.AsyncState;
                int bytesRead = 0;
                try
                {
                    bytesRead = stream.EndRead(ar);
                }
                catch
                {
                }
                // Zero bytes means the client closed the connection; Dispose runs before Set, so
                // the socket is already closed when the woken loop checks it.
                if (bytesRead == 0)
                {
                    AsyncListener.Logger.Info("Client Disconnected ID:" + this.ClientID + ", IP:" + this.ClientIP + ", Type:" + this.ClientType);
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
            catch (Exception ex)
            {
                AsyncListener.Logger.Error("ReadCallback, ServerModule.cs Line:514");
                AsyncListener.Logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
                if (ex.Message == "An existing connection was forcibly closed by the remote host")
                {
                    AsyncListener.clients.Remove(this);
                    AsyncListener.Logger.Info("Client Disconnected ID:" + this.ClientID + ", IP:" + this.ClientIP + ", Type:" + this.ClientType);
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
            // Collects the trimmed text of each complete frame, joined with <delem>, for dispatch
            // once all frames have been cut.
            string decoded = string.Empty;
            // bbmsgSize is the declared size of the frame being collected. A read that starts a
            // frame carries that size in its first six bytes. When those bytes do not parse, the
            // read continues a frame, so the size is taken from backBuffer, or from backBuffer and
            // the new bytes joined when the size field itself was split between reads.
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
                    byte[] joined = new byte[this.backBufferCount + bytesRead];
                    Buffer.BlockCopy(this.backBuffer, 0, joined, 0, this.backBufferCount);
                    Buffer.BlockCopy(this.buffer, 0, joined, this.backBufferCount, bytesRead);
                    this.bbmsgSize = int.Parse(Encoding.ASCII.GetString(joined, 0, 6));
                    joined = null;
                }
            }
            // The frame size is compared with all bytes now held: larger means keep collecting,
            // equal means exactly one whole frame, and smaller means one or more whole frames,
            // possibly followed by the start of the next.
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
                // deflateBytes reads the size from the frame itself, so unused capacity at the end
                // of backBuffer is ignored; this single message gets no <delem>.
                decoded = deflateBytes(this.backBuffer);
                // Reset for the next frame; a grown backBuffer goes back to the starting 10240
                // bytes.
                this.backBuffer = new byte[10240];
                this.backBufferCount = 0;
                this.bbmsgSize = 0;
            }
            else if (this.bbmsgSize < (this.backBufferCount + bytesRead))
            {
                this.EnsureBackBufferCapacity(this.backBufferCount + bytesRead);
                Buffer.BlockCopy(this.buffer, 0, this.backBuffer, this.backBufferCount, bytesRead);
                this.backBufferCount += bytesRead;
                // Example: with nothing held and a 250-byte read holding frames of 132 and 80
                // bytes plus 38 bytes of a 500-byte frame, the loop cuts 132 (118 left), then 80
                // (38 left), then parses 500 from the remainder, sets bbmsgSize to 500 and stops.
                // A next read of 462 bytes whose first six bytes do not parse then meets the equal
                // case.
                while (true)
                {
                    int count = 0;
                    // Six or fewer bytes cannot yet be checked against a size, so they stay in
                    // backBuffer for the next read.
                    if (this.backBufferCount <= 6)
                    {
                        break;
                    }
                    count = int.Parse(Encoding.ASCII.GetString(this.backBuffer, 0, 6));
                    // A zero or negative size could never be consumed, so all collected data is
                    // dropped, and the exception ends this call before any message from this read
                    // is dispatched.
                    if (count <= 0)
                    {
                        this.backBuffer = new byte[10240];
                        this.backBufferCount = 0;
                        this.bbmsgSize = 0;
                        throw new InvalidDataException("Invalid frame size: " + count.ToString());
                    }
                    // Partial frame: its size is kept in bbmsgSize so the next read is compared
                    // against it.
                    if (this.backBufferCount < count)
                    {
                        this.bbmsgSize = count;
                        break;
                    }
                    byte[] frame = new byte[count];
                    Buffer.BlockCopy(this.backBuffer, 0, frame, 0, count);
                    string message = deflateBytes(frame);
                    // A frame that failed to decode adds an empty entry, which the split below
                    // drops.
                    decoded = decoded + message.Trim() + "<delem>";
                    this.backBufferCount -= count;
                    if (this.backBufferCount == 0)
                    {
                        this.bbmsgSize = 0;
                        this.backBuffer = new byte[10240];
                        break;
                    }
                    // Moves the remaining bytes to the front of a new backBuffer of at least 10240
                    // bytes, so the next size field is again at offset 0.
                    byte[] rest = new byte[this.backBufferCount];
                    Buffer.BlockCopy(this.backBuffer, count, rest, 0, rest.Length);
                    this.backBuffer = new byte[Math.Max(10240, this.backBufferCount)];
                    Buffer.BlockCopy(rest, 0, this.backBuffer, 0, this.backBufferCount);
                }
            }
            // A fresh zeroed buffer means bytes past a short read are zeros rather than data from
            // an earlier read.
            this.buffer = new byte[bufferSize];
            if (decoded != string.Empty)
            {
                // RemoveEmptyEntries drops empty pieces, including failed decodes; the rest are
                // logged and handled in arrival order on the calling thread.
                string[] messages = decoded.Split(new string[] { "<delem>" }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < messages.Length; i++)
                {
                    AsyncListener.Logger.Info("(RECEIVE)" + messages[i]);
                    this.MessageHandler(messages[i]);
                }
            }
        }

        /// <summary>
        /// Grows backBuffer to exactly the required number of bytes, keeping its contents; it never
        /// shrinks here.
        /// </summary>
        private void EnsureBackBufferCapacity(int required)
        {
            if (required > this.backBuffer.Length)
            {
                Array.Resize(ref this.backBuffer, required);
            }
        }

        /// <summary>
        /// Unpacks one frame in the layout Send writes and returns its text, or, after logging, an
        /// empty string if a field fails to parse or the data fails to decompress. For frameSize
        /// 132 and checksum length 4, the length field is bytes 12-31 and the 100 gzip bytes start
        /// at byte 32.
        /// </summary>
        private static string deflateBytes(byte[] wBuffer)
        {
            try
            {
                int frameSize = int.Parse(Encoding.ASCII.GetString(wBuffer, 0, 6));
                int checksumLength = int.Parse(Encoding.ASCII.GetString(wBuffer, 6, 2));
                byte[] checksum = new byte[checksumLength];
                Buffer.BlockCopy(wBuffer, 8, checksum, 0, checksumLength);
                byte[] messageLength = new byte[20];
                Buffer.BlockCopy(wBuffer, 8 + checksumLength, messageLength, 0, 20);
                byte[] compressed = new byte[frameSize - (8 + checksumLength + 20)];
                Buffer.BlockCopy(wBuffer, 8 + checksumLength + 20, compressed, 0, frameSize - (8 + checksumLength + 20));
                int count = int.Parse(Encoding.ASCII.GetString(messageLength));
                if (count < 0)
                {
                    throw new InvalidDataException("Invalid message size: " + count.ToString());
                }
                // Reads at most count bytes, in chunks of up to 4096, stopping early if the gzip
                // stream ends; a count of 0 gives an empty string.
                byte[] chunk = new byte[Math.Min(count, 4096)];
                MemoryStream output = new MemoryStream();
                MemoryStream input = new MemoryStream(compressed);
                input.Seek(0L, SeekOrigin.Begin);
                ICSharpCode.SharpZipLib.GZip.GZipInputStream gzipStream = new ICSharpCode.SharpZipLib.GZip.GZipInputStream(input);
                int remaining = count;
                int read;
                while ((remaining > 0) && ((read = gzipStream.Read(chunk, 0, Math.Min(chunk.Length, remaining))) > 0))
                {
                    output.Write(chunk, 0, read);
                    remaining -= read;
                }
                // GetBuffer may be longer than the data, so only output.Length bytes are decoded.
                return Encoding.ASCII.GetString(output.GetBuffer(), 0, (int)output.Length);
            }
            catch (Exception ex)
            {
                AsyncListener.Logger.Error("deflateBytes, ServerModule.cs Line:562");
                AsyncListener.Logger.Error("Error:\r\n" + ex.Message + "\r\nStack Trace:\r\n" + ex.StackTrace);
                return "";
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// The client's socket; Dispose closes it, and the receive loop runs only while it is
        /// connected.
        /// </summary>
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
            // Send and StartReceive use this stream, so it is set before them; Send locks on the
            // current object, so sends on a replaced stream no longer share a lock with sends on
            // the old one.
            set {
                this.workStream = value;
            }
        }
        #endregion

        #region Dispose
        /// <summary>
        /// Disposes every handler and empties the list, then closes the stream and the socket.
        /// Several disconnect paths can call it; once the list is empty, MessageHandler's
        /// msgHandlers[0] throws and is logged.
        /// </summary>
        public void Dispose()
        {
            foreach (MessageHandlerModule handler in this.msgHandlers)
            {
                handler.Dispose();
            }
            this.msgHandlers = new List<MessageHandlerModule>();
            if (this.workStream != null) this.workStream.Close();
            if (this.workSocket != null) this.workSocket.Close();
        }
        #endregion

        #region Variables
        /// <summary>
        /// Handlers in lookup order; index 0 is the DefaultHandler added by the constructor.
        /// </summary>
        public List<MessageHandlerModule> msgHandlers = new List<MessageHandlerModule>();
        /// <summary>
        /// Signals the receive thread that the current read has been handled; it is reset before
        /// each read.
        /// </summary>
        private ManualResetEvent allDone = new ManualResetEvent(false);
        public string ClientName = "Test Name";
        public string ClientType = "Default Server Module";
        /// <summary>
        /// Largest number of bytes one read can deliver, and the size of buffer.
        /// </summary>
        private const int bufferSize = 1024;
        public string ClientIP = string.Empty;
        /// <summary>
        /// -1 until HandShakeOver sets it; on disconnect this value is added to
        /// AsyncListener.reUsedID.
        /// </summary>
        public int ClientID = -1;
        private Socket workSocket = null;
        private Stream workStream = null;
        private byte[] buffer = new byte[bufferSize];
        /// <summary>
        /// Bytes of the frame or frames being collected, starting at offset 0; backBufferCount says
        /// how many are valid, and the array can grow past 10240.
        /// </summary>
        private byte[] backBuffer = new byte[10240];
        private int backBufferCount = 0;
        /// <summary>
        /// Declared size of the frame being collected, 0 when none is pending.
        /// </summary>
        private int bbmsgSize = 0;
        private StringBuilder sb = new StringBuilder();

        /// <summary>
        /// Async state passed from Send to SendCallback; msg and xml both receive the same message
        /// text.
        /// </summary>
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
