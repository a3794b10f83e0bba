// Members newer than net48 that the sources call and that the Polyfill package does not give.
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace NewAssistant
{
    /// <summary>
    /// Fills in members the code calls that net48 lacks. The extension blocks add static members to
    /// existing types, so callers keep writing Environment.TickCount64 or File.Move(a, b, true) as
    /// on newer runtimes.
    /// </summary>
    internal static class NetCompat
    {
        /// <summary>
        /// The weak table keeps a placeholder only as long as its TextBox is alive; the entry does
        /// not keep the box alive.
        /// </summary>
        private static readonly ConditionalWeakTable<TextBox, string> placeholders = new();

        extension(Environment)
        {
            /// <summary>Milliseconds of a monotonic clock, as on newer runtimes.</summary>
            public static long TickCount64 => (long)(Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency * 1000);
        }
        extension(double)
        {
            public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
        }
        extension(nint)
        {
            public static nint Zero => 0;
            public static int Size => IntPtr.Size;
        }
        extension(StringSplitOptions)
        {
            // Split below tests this flag itself, because net48's own Split does not accept it.
            public static StringSplitOptions TrimEntries => (StringSplitOptions)2;
        }
        extension(File)
        {
            public static void Move(string source, string destination, bool overwrite)
            {
                // When the destination exists, File.Replace swaps it in with no backup file;
                // otherwise a plain move is done.
                if (overwrite && File.Exists(destination)) File.Replace(source, destination, null);
                else File.Move(source, destination);
            }
        }
        extension(Convert)
        {
            public static string ToBase64String(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes.ToArray());
        }
        extension(Interlocked)
        {
            // net48's Interlocked.Read takes a ref, so Unsafe.AsRef turns the readonly reference
            // into one without copying the value.
            public static long Read(in long location) => Interlocked.Read(ref Unsafe.AsRef(in location));
        }
        extension(System.Runtime.InteropServices.Marshal)
        {
            public static int QueryInterface(nint unknown, in Guid id, out nint result)
            {
                // net48 takes the Guid by ref, so a local copy is passed and the caller's value
                // stays unchanged.
                var copy = id;
                return System.Runtime.InteropServices.Marshal.QueryInterface(unknown, ref copy, out result);
            }
        }
        extension(TextBox box)
        {
            /// <summary>Kept for the callers; net48's TextBox draws no placeholder.</summary>
            public string PlaceholderText
            {
                get => placeholders.TryGetValue(box, out var text) ? text : "";
                // Remove comes first because ConditionalWeakTable.Add throws when the key is
                // already present.
                set { placeholders.Remove(box); placeholders.Add(box, value ?? ""); }
            }
        }
        extension(FolderBrowserDialog dialog)
        {
            // This maps onto SelectedPath, so setting it also changes the selection the dialog
            // returns.
            public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
        }

        /// <summary>Split with TrimEntries as newer runtimes do it; net48 refuses that flag.</summary>
        public static string[] Split(this string text, char separator, StringSplitOptions options)
        {
            // Trimming happens before empty entries are removed, so "a, ,b" split on ',' with both
            // flags gives ["a", "b"].
            var parts = text.Split(new[] { separator });
            if ((options & StringSplitOptions.TrimEntries) != 0) parts = parts.Select(part => part.Trim()).ToArray();
            return (options & StringSplitOptions.RemoveEmptyEntries) != 0 ? parts.Where(part => part.Length > 0).ToArray() : parts;
        }

        public static void AddRange(this TabControl.TabPageCollection pages, params TabPage[] values)
        {
            // Adds pages one by one in the given order.
            foreach (var page in values) pages.Add(page);
        }
    }
}

namespace System.Collections.Generic
{
    /// <summary>net48 has no IReadOnlySet; this read-only view of a HashSet serves its callers.</summary>
    internal sealed class IReadOnlySet<T>(HashSet<T> set) : IReadOnlyCollection<T>
    {
        /// <summary>
        /// Wraps the HashSet it is given, so later changes to that set show through this view.
        /// </summary>
        public int Count => set.Count;
        public bool Contains(T item) => set.Contains(item);
        public bool IsSubsetOf(IEnumerable<T> other) => set.IsSubsetOf(other);
        public IEnumerator<T> GetEnumerator() => set.GetEnumerator();
        Collections.IEnumerator Collections.IEnumerable.GetEnumerator() => set.GetEnumerator();
        public static implicit operator IReadOnlySet<T>(HashSet<T> value) => new(value);
    }
}

namespace System.IO.Compression
{
    /// <summary>A zlib stream (RFC 1950) for reading: the 2-byte header, then raw deflate.</summary>
    internal sealed class ZLibStream : Stream
    {
        private readonly DeflateStream inner;
        internal ZLibStream(Stream stream, CompressionMode mode, bool leaveOpen = false)
        {
            if (mode != CompressionMode.Decompress) throw new NotSupportedException();
            int cmf = stream.ReadByte(), flags = stream.ReadByte();
            // Per RFC 1950: the low nibble of the first byte must be 8 (deflate), the two header
            // bytes read as a big-endian number must be a multiple of 31, and a preset dictionary
            // is refused. Both bytes are consumed before DeflateStream takes over.
            if (cmf < 0 || flags < 0 || (cmf & 0x0F) != 8 || ((cmf << 8) | flags) % 31 != 0 || (flags & 0x20) != 0)
                throw new InvalidDataException("zlib 数据头无效");
            inner = new DeflateStream(stream, mode, leaveOpen);
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        /// <summary>
        /// Reads go straight to the deflate stream, which starts after the two header bytes.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => inner.Read(buffer, offset, count);
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }
}

namespace System.Threading
{
    /// <summary>A timer whose ticks are awaited one at a time.</summary>
    internal sealed class PeriodicTimer : IDisposable
    {
        private readonly TimeSpan period;
        private readonly CancellationTokenSource disposed = new();
        public PeriodicTimer(TimeSpan period) => this.period = period;
        public async ValueTask<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
        {
            if (disposed.IsCancellationRequested) return false;
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(disposed.Token, cancellationToken);
            // Each wait delays a full period from the moment of the call.
            try { await Task.Delay(period, linked.Token).ConfigureAwait(false); return true; }
            catch (OperationCanceledException) when (disposed.IsCancellationRequested && !cancellationToken.IsCancellationRequested) { return false; }
        }
        /// <summary>
        /// After Dispose, later waits return false at once without delaying.
        /// </summary>
        public void Dispose() => disposed.Cancel();
    }
}

namespace System.Security.Cryptography
{
    internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }

    /// <summary>P-256 keys in SubjectPublicKeyInfo form, and signatures in IEEE P1363 form, on net48.</summary>
    internal static class EcdsaCompat
    {
        private static readonly byte[] P256Prefix = Convert.FromHexString("3059301306072A8648CE3D020106082A8648CE3D030107034200");

        public static void ImportSubjectPublicKeyInfo(this ECDsa key, byte[] data, out int bytesRead)
        {
            // Needs the fixed prefix, then the byte 4, then 32 bytes of X and 32 of Y. Anything
            // shorter or different throws.
            if (data.Length < P256Prefix.Length + 65 || !data.AsSpan(0, P256Prefix.Length).SequenceEqual(P256Prefix) || data[P256Prefix.Length] != 4)
                throw new CryptographicException("只支持 P-256 公钥");
            int at = P256Prefix.Length + 1;
            key.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = data.AsSpan(at, 32).ToArray(), Y = data.AsSpan(at + 32, 32).ToArray() }
            });
            // Reports only the bytes consumed, so any trailing data is left for the caller.
            bytesRead = P256Prefix.Length + 65;
        }

        public static byte[] ExportSubjectPublicKeyInfo(this ECDsa key)
        {
            var q = key.ExportParameters(false).Q;
            // Writes the same layout that ImportSubjectPublicKeyInfo reads back: prefix, byte 4,
            // X, then Y.
            return [.. P256Prefix, 4, .. q.X!, .. q.Y!];
        }

        // net48's ECDsa signs and verifies in the IEEE P1363 form; the other form is not used here.
        public static bool VerifyData(this ECDsa key, byte[] data, byte[] signature, HashAlgorithmName hash, DSASignatureFormat format)
            => format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation ? key.VerifyData(data, signature, hash) : throw new NotSupportedException();

        public static byte[] SignData(this ECDsa key, byte[] data, HashAlgorithmName hash, DSASignatureFormat format)
            => format == DSASignatureFormat.IeeeP1363FixedFieldConcatenation ? key.SignData(data, hash) : throw new NotSupportedException();
    }
}
