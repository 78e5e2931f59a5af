using System;
using System.IO.Pipes;

namespace BrinoZo
{
    // Per-client read state handed through BeginRead: the pipe, the partial frame
    // (a MemoryStream on the server side) and the read buffer.
    public class IpcPipeData
    {
        public PipeStream pipe;
        public Object state;
        public byte[] data;
    }
}
