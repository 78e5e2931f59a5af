using System;
using System.IO.Pipes;
using System.Text;

namespace BrinoZo
{
   // Implements the client side of the pipe
   public class IpcClientPipe
   {
      // Event delegates
      public delegate void IpcOnDisconnectEventHaldler(object sender, IpcOnDisconnectEventArgs e);
      public delegate void IpcOnErrorEventHaldler(object sender, IpcOnErrorEventArgs e);
      public delegate void IpcOnMessageEventHaldler(object sender, IpcOnMessageEventArgs e);

      // Events
      public event EventHandler Connected;
      public event IpcOnErrorEventHaldler Error;
      public event IpcOnDisconnectEventHaldler Disconnected;    // when client disconnects
      public event IpcOnMessageEventHaldler Message;                 // when a message is received

      // members
      private readonly NamedPipeClientStream m_pipe;
      public const int SERVER_IN_BUFFER_SIZE = 4096;

      // Constructors
      public IpcClientPipe
      (
         string serverName                // server computer name
       , string pipename                  // pipe name
      )
      {
         // Create a new pipe client object
         this.m_pipe = new NamedPipeClientStream(serverName, pipename, PipeDirection.InOut, PipeOptions.WriteThrough | PipeOptions.Asynchronous);
      }

      // Connects to the server
      public PipeStream Connect(int timeout)
      {
         try
         {
            // Connect blocks until the server accepts or the timeout in milliseconds expires; a
            // timeout or any other failure is reported through Error only, so the caller must
            // check IsConnected on the returned stream.
            m_pipe.Connect(timeout);
            // Message read mode can only be set after the connection exists, so this must follow
            // Connect.
            m_pipe.ReadMode = PipeTransmissionMode.Message;

            // Create a new client state
            var state = new IpcPipeData();
            state.pipe = m_pipe;
            state.state = null;
            // One buffer is reused for every read, so a message longer than 4096 bytes arrives
            // split over several Message events.
            state.data = new byte[SERVER_IN_BUFFER_SIZE];

            // Raise client connected event
            if (Connected != null)
               Connected(this, new EventArgs());

            // Wait for data from the server.
            BeginRead(state);
         }
         catch (Exception ex)
         {
            IpcOnErrorEventArgs args = new IpcOnErrorEventArgs();
            args.ex = ex;
            if (Error != null)
               Error(this, args);
         }

         // The same stream is returned whether or not the connection succeeded.
         return m_pipe;
      }

      // Send a message
      public void sendMessage(string message)
      {
        // Sending while disconnected is silently dropped, with no Error raised.
        if (!m_pipe.IsConnected)
          return;
        try
        {
          byte[] data = System.Text.Encoding.UTF8.GetBytes(message);
          // Each call is written as one write, so in message mode the server receives each string
          // as a separate message.
          m_pipe.Write(data, 0, data.Length);
        }
        catch (Exception ex)
        {
          IpcOnErrorEventArgs args = new IpcOnErrorEventArgs();
          args.ex = ex;
          if (Error != null)
            Error(this, args);
        }
      }

      // Close current connection
      public void Close()
      {
         m_pipe.Close();
      }

      // Waits for data from the server
      private void BeginRead(IpcPipeData pd)
      {
         // Every read cycle ends here; once the pipe is no longer connected, the chain of reads
         // stops and Disconnected is raised once for that cycle.
         bool fConnected = pd.pipe.IsConnected;

         if (fConnected)
         {
            try
            {
               // Read data from the server.
               pd.pipe.BeginRead(pd.data, 0, pd.data.Length, OnAsyncMessage, pd);
            }
            catch (Exception)
            {
              // A failure to start a read is treated as a lost connection rather than reported
              // through Error.
              fConnected = false;
            }
         }

         // Disconnected or exception -> raise client disconnect event
         if (!fConnected)
         {
            // Close the client pipe and raise the client disconnected event.
            pd.pipe.Close();
            IpcOnDisconnectEventArgs args = new IpcOnDisconnectEventArgs();
            args.pipe = pd.pipe;
            args.state = pd.state;
            if (Disconnected != null)
               Disconnected(this, args);
         }
      }

      // Called when data from a server arrives at the client.
      private void OnAsyncMessage(IAsyncResult result)
      {
         IpcPipeData pd = (IpcPipeData)result.AsyncState;
         int bytesRead = 0;
         try
         {
            // Runs on a thread-pool thread, so all events raised from here reach handlers off the
            // caller's thread.
            bytesRead = pd.pipe.EndRead(result);
         }
         catch (Exception ex)
         {
            // Notify an error
            IpcOnErrorEventArgs efix = new IpcOnErrorEventArgs();
            efix.ex = ex;
            if (Error != null)
               Error(this, efix);

            // retry reading events
            BeginRead(pd);
            // After a failed EndRead the read is restarted; if the pipe has dropped, BeginRead
            // then raises Disconnected.
            return;
         }

         // Read the data from the server
         if (bytesRead != 0)
         {
            // Raise message event
            IpcOnMessageEventArgs args = new IpcOnMessageEventArgs();
            args.pipe = pd.pipe;
            // Handlers get the shared buffer itself, not a copy, and must consume the first bytes
            // entries before returning, since the next read overwrites it.
            args.data = pd.data;
            args.bytes = bytesRead;
            args.state = pd.state;
            if (Message != null)
               Message(this, args);
         }

         // Wait for the server to write more lines
         BeginRead(pd);
      }
   }

   // Data for the connect event
   public class IpcOnConnectEventArgs : EventArgs
   {
      private PipeStream m_pipe;                   // client pipe
      private Object m_state;                      // client state (if set when accepted connection)

      public PipeStream pipe
      {
         get { return m_pipe; }
         set { m_pipe = value; }
      }
      public object state
      {
         get { return m_state; }
         set { m_state = value; }
      }
   } // IpcOnConnectEventArgs

   // Data for the disconnect event
   public class IpcOnDisconnectEventArgs : EventArgs
   {
      private PipeStream m_pipe;                   // client pipe
      private Object m_state;                      // client state (if set when accepted connection)

      public PipeStream pipe
      {
         get { return m_pipe; }
         set { m_pipe = value; }
      }
      public object state
      {
         get { return m_state; }
         set { m_state = value; }
      }
   } // IpcOnDisconnectEventArgs

   // Data for the message event
   public class IpcOnMessageEventArgs : EventArgs
   {
      private PipeStream m_pipe;                   // client pipe
      private byte[] m_data;                       // data buffer
      private int m_bytes;                         // number of bytes
      private Object m_state;                      // client state (if set when accepted connection)

      public PipeStream pipe
      {
         get { return m_pipe; }
         set { m_pipe = value; }
      }
      public byte[] data
      {
         get { return m_data; }
         set { m_data = value; }
      }
      public int bytes
      {
         get { return m_bytes; }
         set { m_bytes = value; }
      }
      public object state
      {
         get { return m_state; }
         set { m_state = value; }
      }
   } // IpcOnMessageEventArgs

   // Exception
   public class IpcOnErrorEventArgs : EventArgs
   {
      private Exception m_ex;

      public Exception ex
      {
         get { return m_ex; }
         set { m_ex = value; }
      }
   } // IpcOnErrorEventArgs
} // namespace BrinoZo
