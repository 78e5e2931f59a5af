/*
 * Accepts clients on a message-mode named pipe and turns their newline-terminated UTF-8 text into
 * Message events. Each accepted connection immediately gets a fresh listener for the next client,
 * raises Connected, and then loops BeginRead to OnAsyncMessage and back, buffering bytes in a
 * per-client MemoryStream until a newline byte completes a frame. Each frame is decoded, checked
 * by IpcSecurityPolicy using its first four characters and the caller's elevation and first-party
 * status, then raised; an oversized, undecodable or unauthorized frame closes that client.
 * mCurrentPipe remembers the latest client for the one-argument IpcSendMessage, and mWriteGate
 * serializes writes.
 */
using System;
using System.Text;
using System.Security.Principal;
using System.Security.AccessControl;
using System.IO.Pipes;
using CyleTix.Telemetry;
using CyleTix.Ipc;

namespace BrinoZo
{
    /// <summary>
    /// The constructor already builds the pipe ACL and the first listener, so the server is
    /// listening as soon as it exists.
    /// </summary>
    public class CSIpcServer
    {
        // EventHandler class for event: onConnect
        public delegate void IpcOnConnectEventHaldler(object sender, IpcOnConnectEventArgs e);
        public event IpcOnConnectEventHaldler Connected;

        // EventHandler class for event: onDisconnect
        public delegate void IpcOnDisconnectEventHaldler(object sender, IpcOnDisconnectEventArgs e);
        public event IpcOnDisconnectEventHaldler Disconnected;

        // EventHandler class for event: onMessage
        public delegate void IpcOnMessageEventHaldler(object sender, IpcOnMessageEventArgs e);
        public event IpcOnMessageEventHaldler Message;

        // EventHandler class for event: onError
        public delegate void IpcOnErrorEventHaldler(object sender, IpcOnErrorEventArgs e);
        public event IpcOnErrorEventHaldler Error;

        /// <summary>
        /// Also caps one incoming frame, newline excluded.
        /// </summary>
        public const int SERVER_IN_BUFFER_SIZE = 4096;
        public const int SERVER_OUT_BUFFER_SIZE = 4096;
        private string m_pipename;
        private PipeSecurity m_ps;
        /// <summary>
        /// Shared by both IpcSendMessage overloads so bytes of messages written from different
        /// threads are not interleaved on a pipe.
        /// </summary>
        private readonly object mWriteGate = new object();

        /// <summary>
        /// Checked before creating replacement listeners and when a client connects; once false,
        /// newly connected clients are closed.
        /// </summary>
        public bool Running;

        /// <summary>
        /// Written from the async callbacks of each connection and read by IpcSendMessage without a
        /// lock, so it refers to the client that last connected or started a read, not necessarily
        /// the one that sent the latest message.
        /// </summary>
        private PipeStream mCurrentPipe;

        public CSIpcServer(string pipename)
        {
            createServerInstances(pipename);
        }

        /// <summary>
        /// Grants the current account full control and authenticated users read/write on each pipe
        /// instance, then starts listening; each call builds a new ACL and listener.
        /// </summary>
        private void createServerInstances(string pipename)
        {
            Running = true;
            m_pipename = pipename;
            m_ps = new PipeSecurity();
            m_ps.AddAccessRule(new PipeAccessRule(System.Security.Principal.WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            m_ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));


            IpcServerPipeCreate();
        }

        /// <summary>
        /// Only the current client's pipe is closed; listeners already waiting stay open until a
        /// client connects, and that client is then closed because Running is false.
        /// </summary>
        public void IpcServerStop()
        {
            Running = false;
            if (mCurrentPipe != null)
            {
                mCurrentPipe.Close();
            }
        }

        /// <summary>
        /// Sets Running again and adds a new listener alongside any still pending.
        /// </summary>
        public void IpcServerStart()
        {
            createServerInstances(m_pipename);
        }

        /// <summary>
        /// MaxAllowedServerInstances lets a new instance be created for each connection while
        /// earlier ones stay in use, and the Asynchronous option is what BeginWaitForConnection and
        /// BeginRead need. The pipe travels as the callback state.
        /// </summary>
        private void IpcServerPipeCreate()
        {
            NamedPipeServerStream pipe = new NamedPipeServerStream(
                m_pipename, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Message, PipeOptions.WriteThrough | PipeOptions.Asynchronous, SERVER_IN_BUFFER_SIZE, SERVER_OUT_BUFFER_SIZE, m_ps);

            pipe.BeginWaitForConnection(new AsyncCallback(OnClientConnected), pipe);
        }

        /// <summary>
        /// Targets the remembered current client. The field is copied first because callbacks may
        /// replace it, and it is cleared only while it still points at the pipe that proved
        /// disconnected, so a newer client is not forgotten. The text is written as raw UTF-8 with
        /// no newline added.
        /// </summary>
        public void IpcSendMessage(string message)
        {
            PipeStream mLocalPipe = mCurrentPipe;
            if (mLocalPipe == null)
                return;

            try
            {
                if (!mLocalPipe.IsConnected)
                {
                    if (mCurrentPipe == mLocalPipe)
                        mCurrentPipe = null;
                    return;
                }

                byte[] arrayByte = Encoding.UTF8.GetBytes(message);
                lock (mWriteGate)
                {
                    mLocalPipe.Write(arrayByte, 0, arrayByte.Length);
                }
            }
            catch (ObjectDisposedException)
            {
                if (mCurrentPipe == mLocalPipe)
                    mCurrentPipe = null;
            }
            catch (System.IO.IOException)
            {
                if (mCurrentPipe == mLocalPipe)
                    mCurrentPipe = null;
            }
            catch (Exception ex)
            {
                IpcOnErrorEventArgs mError = new IpcOnErrorEventArgs();
                mError.ex = ex;
                if (Error != null)
                    Error(this, mError);
            }
        }

        /// <summary>
        /// Targets one given client and never changes mCurrentPipe; disconnection errors are
        /// ignored and other exceptions raise Error.
        /// </summary>
        public void IpcSendMessage(string message, PipeStream mLocalPipe)
        {
            if (mLocalPipe == null)
                return;

            try
            {
                if (!mLocalPipe.IsConnected)
                    return;

                byte[] arrayByte = Encoding.UTF8.GetBytes(message);
                lock (mWriteGate)
                {
                    mLocalPipe.Write(arrayByte, 0, arrayByte.Length);
                }
            }
            catch (ObjectDisposedException)
            {
                // Client closed between caller's check and write — benign.
            }
            catch (System.IO.IOException)
            {
                // Broken pipe — client gone.
            }
            catch (Exception ex)
            {
                IpcOnErrorEventArgs mError = new IpcOnErrorEventArgs();
                mError.ex = ex;
                if (Error != null)
                    Error(this, mError);

            }
        }


        /// <summary>
        /// An ObjectDisposedException ends the wait silently; other connect failures raise Error
        /// and, while running, start a new listener.
        /// </summary>
        private void OnClientConnected(IAsyncResult result)
        {
            NamedPipeServerStream pipe = (NamedPipeServerStream)result.AsyncState;
            try
            {
                pipe.EndWaitForConnection(result);
            }
            catch (ObjectDisposedException)
            {
                // Shutdown closed the listener while a client was racing to
                // connect.  This is normal, not an operational fault.
                return;
            }
            catch (Exception ex)
            {
                IpcOnErrorEventArgs mError = new IpcOnErrorEventArgs();
                mError.ex = ex;
                if (Error != null)
                    Error(this, mError);

                // Recreate the listener so one bad pipe connect does not
                // permanently take down CyleTix.
                if (Running)
                {
                    try { IpcServerPipeCreate(); }
                    catch { /* listener may be shutting down */ }
                }
                return;
            }

            IpcPipeData mPd = new IpcPipeData();
            mPd.pipe = pipe;
            mPd.state = new System.IO.MemoryStream();
            mPd.data = new byte[SERVER_IN_BUFFER_SIZE];
            mCurrentPipe = mPd.pipe;

            // Validate that we haven't been asked to stop before we do anything
            if (Running)
            {
                // Created before Connected handlers run, so other clients can connect while this
                // one is being served.
                try { IpcServerPipeCreate(); }
                catch { /* listener may be shutting down */ }

                IpcOnConnectEventArgs mEvent = new IpcOnConnectEventArgs();
                mEvent.pipe = pipe;
                mEvent.state = mPd.state;
                if (Connected != null)
                    Connected(this, mEvent);

                BeginRead(mPd);
            }
            else
            {
                pipe.Close();
            }
        }

        /// <summary>
        /// Re-arms the read for one client. If the pipe is not connected or BeginRead throws, the
        /// pipe is closed, Disconnected is raised and, while running, another listener is created.
        /// </summary>
        private void BeginRead(IpcPipeData pd)
        {
            bool success = pd.pipe.IsConnected;

            // Start asynchronous read - this will place data into pd.data
            if (success)
            {
                try
                {
                    mCurrentPipe = pd.pipe;
                    pd.pipe.BeginRead(pd.data, 0, pd.data.Length, new AsyncCallback(OnAsyncMessage), pd);
                }
                catch (Exception)
                {
                    success = false;
                }
            }

            // Couldn't read pipe - disconnect
            if (!success)
            {
                // Disconnect from client and create a new instance of pipe to wait for connection

                pd.pipe.Close();

                IpcOnDisconnectEventArgs mEvent = new IpcOnDisconnectEventArgs();
                mEvent.pipe = pd.pipe;
                mEvent.state = pd.state;
                if (Disconnected != null)
                    Disconnected(this, mEvent);

                if (Running)
                    IpcServerPipeCreate();
            }

        }

        private void OnAsyncMessage(IAsyncResult result)
        {
            IpcPipeData asyncData = (IpcPipeData)result.AsyncState;

            // Get the amount of data in the pipe
            int iRead = 0;
            try
            {
                // Completes the pending read; the byte count tells how much of asyncData.data is
                // valid.
                iRead = asyncData.pipe.EndRead(result);
            }
            catch (Exception ex)
            {
                IpcOnErrorEventArgs mError = new IpcOnErrorEventArgs();
                mError.ex = ex;
                if (Error != null)
                    Error(this, mError);

                // A failed read ends this client with a Disconnected event. No new listener is
                // needed, since one was created on connect.
                asyncData.pipe.Dispose();
                IpcOnDisconnectEventArgs mReadFailEvent = new IpcOnDisconnectEventArgs();
                mReadFailEvent.pipe = asyncData.pipe;
                mReadFailEvent.state = asyncData.state;
                if (Disconnected != null)
                    Disconnected(this, mReadFailEvent);

                return;
            }

            // Zero bytes read means the client closed the pipe
            if (iRead == 0)
            {
                // Zero bytes means the client closed its end; the read is not re-armed.
                asyncData.pipe.Dispose();
                IpcOnDisconnectEventArgs mClosedEvent = new IpcOnDisconnectEventArgs();
                mClosedEvent.pipe = asyncData.pipe;
                mClosedEvent.state = asyncData.state;
                if (Disconnected != null)
                    Disconnected(this, mClosedEvent);
                return;
            }

            System.IO.MemoryStream mState = (System.IO.MemoryStream)asyncData.state;
            try
            {
                // Messages are delimited by a new line \n
                for (int i = 0; i < iRead; i++)
                {
                    if (asyncData.data[i] != 10)
                    {
                        // Checked before each write, so at most 4096 bytes are buffered: with 4096
                        // already held, the next non-newline byte throws and the client is
                        // dropped.
                        if (mState.Length >= SERVER_IN_BUFFER_SIZE)
                            throw new System.IO.InvalidDataException("IPC frame too large");
                        mState.WriteByte(asyncData.data[i]);
                    }
                    else
                    {
                        // The buffer is decoded and emptied for the next frame; bytes after the
                        // newline in the same read start a new frame, and an unterminated tail
                        // waits for the next read.
                        string message = IpcSecurityPolicy.Decode(mState.ToArray(), checked((int)mState.Length));
                        mState.SetLength(0);
                        // Frames shorter than four characters are rejected; otherwise the first
                        // four characters go to Authorize along with the client's elevation and
                        // first-party status.
                        if (message.Length < 4 || !IpcSecurityPolicy.Authorize(
                            message.Substring(0, 4), true,
                            IpcSecurityPolicy.IsElevatedClient((NamedPipeServerStream)asyncData.pipe),
                            WindowsCallerTrust.IsFirstPartyClient((NamedPipeServerStream)asyncData.pipe)))
                        {
                            throw new UnauthorizedAccessException(
                                "Privileged IPC requires an elevated administrator");
                        }
                        // Handlers get the decoded text re-encoded as UTF-8, not the raw buffered
                        // bytes.
                        byte[] arrayByte = Encoding.UTF8.GetBytes(message);
                        IpcOnMessageEventArgs mEvent = new IpcOnMessageEventArgs
                        {
                            pipe = asyncData.pipe,
                            data = arrayByte,
                            bytes = arrayByte.Length,
                            state = asyncData.state
                        };
                        if (Message != null)
                            Message(this, mEvent);
                    }
                }
            }
            catch (Exception ex) when (ex is System.IO.InvalidDataException ||
                                        ex is DecoderFallbackException ||
                                        ex is UnauthorizedAccessException)
            {
                // Drop one corrupt/oversized/unauthenticated client connection;
                // the service must remain responsive for other clients.
                asyncData.pipe.Dispose();
                return;
            }

            // Reached only when every byte of this read was handled; the loop continues for the
            // same client.
            BeginRead(asyncData);
        }
    }

}
