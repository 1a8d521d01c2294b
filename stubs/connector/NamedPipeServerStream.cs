// Stand-in for System.IO.Pipes.NamedPipeServerStream's constructor with PipeSecurity, which Mono
// refuses (PlatformNotSupportedException): it takes the same arguments and wraps a server stream
// made without the PipeSecurity, which works across processes under Mono. Compiled only when not
// building on Windows.
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace TalvoRa
{
    /// <summary>
    /// This derives from Stream and not from PipeStream, so members the real server stream has,
    /// such as IsConnected and Disconnect, are absent here.
    /// </summary>
    public sealed class NamedPipeServerStream : Stream
    {
        private readonly System.IO.Pipes.NamedPipeServerStream inner;

        /// <summary>
        /// The pipeSecurity argument is dropped and the inner pipe is made without it, so its
        /// access rules are not applied, unlike the real constructor, which applies them to the
        /// pipe.
        /// </summary>
        public NamedPipeServerStream(string pipeName, PipeDirection direction, int maxNumberOfServerInstances,
            PipeTransmissionMode transmissionMode, PipeOptions options, int inBufferSize, int outBufferSize, PipeSecurity pipeSecurity)
        {
            inner = new System.IO.Pipes.NamedPipeServerStream(pipeName, direction, maxNumberOfServerInstances, transmissionMode, options, inBufferSize, outBufferSize);
        }

        public Task WaitForConnectionAsync(CancellationToken cancellationToken) => inner.WaitForConnectionAsync(cancellationToken);

        public override bool CanRead => inner.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => inner.CanWrite;
        public override long Length => throw new System.NotSupportedException();
        public override long Position { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => inner.ReadAsync(buffer, offset, count, cancellationToken);
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => inner.WriteAsync(buffer, offset, count, cancellationToken);
        public override long Seek(long offset, SeekOrigin origin) => throw new System.NotSupportedException();
        public override void SetLength(long value) => throw new System.NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing) inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
