// Stand-in for the Brotli.NET package's BrotliStream, which no registry here serves. It keeps
// only the members that the agent calls and compresses for real by handing on to the framework's
// System.IO.Compression.BrotliEncoder at the quality set with SetQuality.
using System;
using System.Buffers;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;

namespace Brotli
{
    public class BrotliStream : Stream
    {
        private const int Window = 22;
        private readonly Stream stream;
        private readonly bool leaveOpen;
        private readonly byte[] buffer = new byte[65536];
        private uint quality = 11;
        private BrotliEncoder encoder;
        private bool started;
        private bool disposed;

        public BrotliStream(Stream stream, CompressionMode mode, bool leaveOpen)
        {
            // Only CompressionMode.Compress is accepted here, and Read throws; the Brotli.NET
            // BrotliStream also decompresses.
            if (mode != CompressionMode.Compress)
            {
                throw new NotSupportedException("This stand-in only compresses.");
            }
            this.stream = stream;
            this.leaveOpen = leaveOpen;
        }

        public void SetQuality(uint quality)
        {
            this.quality = quality;
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count)
        {
            this.Write(new ReadOnlySpan<byte>(buffer, offset, count));
        }

        public override void Write(ReadOnlySpan<byte> source)
        {
            this.EnsureEncoder();
            while (true)
            {
                var status = this.encoder.Compress(source, this.buffer, out int consumed, out int written, false);
                this.stream.Write(this.buffer, 0, written);
                source = source.Slice(consumed);
                if (status != OperationStatus.DestinationTooSmall && source.IsEmpty)
                {
                    return;
                }
            }
        }

        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            this.Write(buffer, offset, count);
            return Task.CompletedTask;
        }

        public override ValueTask WriteAsync(ReadOnlyMemory<byte> source, CancellationToken cancellationToken = default)
        {
            this.Write(source.Span);
            return ValueTask.CompletedTask;
        }

        public override void Flush()
        {
            if (this.started)
            {
                OperationStatus status;
                do
                {
                    status = this.encoder.Flush(this.buffer, out int written);
                    this.stream.Write(this.buffer, 0, written);
                }
                while (status == OperationStatus.DestinationTooSmall);
            }
            this.stream.Flush();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !this.disposed)
            {
                this.disposed = true;
                this.EnsureEncoder();
                OperationStatus status;
                do
                {
                    status = this.encoder.Compress(ReadOnlySpan<byte>.Empty, this.buffer, out _, out int written, true);
                    this.stream.Write(this.buffer, 0, written);
                }
                while (status == OperationStatus.DestinationTooSmall);
                this.encoder.Dispose();
                if (!this.leaveOpen)
                {
                    this.stream.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        private void EnsureEncoder()
        {
            if (!this.started)
            {
                // Created on first write, so that a SetQuality after the constructor still applies.
                this.encoder = new BrotliEncoder((int)this.quality, Window);
                this.started = true;
            }
        }
    }
}
