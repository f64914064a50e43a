// Stand-in for Windows' pipe server with a PipeSecurity, which Mono on Unix refuses: it makes
// Mono's own NamedPipeServerStream without the PipeSecurity (the ACLs are Windows' part) and hands
// on WaitForConnection, reading and Dispose.
using System;
using System.IO;
using System.IO.Pipes;

namespace windows_exporter_controller
{
    /// <summary>
    /// Write always throws and CanWrite is false in this stub, unlike the real server stream, which
    /// writes whenever its direction allows it.
    /// </summary>
    public class NamedPipeServerStream : Stream
    {
        private readonly System.IO.Pipes.NamedPipeServerStream pipe;

        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize,
            PipeSecurity pipeSecurity)
        {
            pipe = new System.IO.Pipes.NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances,
                transmissionMode, options, inBufferSize, outBufferSize);
        }

        public void WaitForConnection() => pipe.WaitForConnection();

        public override int Read(byte[] buffer, int offset, int count) => pipe.Read(buffer, offset, count);

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                pipe.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => pipe.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
