/*
 * Opens a local MP4 with the Media Foundation Source Reader, asks it to convert the first video
 * stream to RGB32, and passes sampled frames to a callback as packed RGBA byte arrays. Read checks
 * the path and file size, initializes COM and Media Foundation, and calls Decode. Decode
 * configures the reader, ReadLayout works out the frame geometry and crop area, and ReadSamples
 * pulls samples until end of stream. Frames are delivered at most once per period. All COM methods
 * are called through vtable slots fetched by GetMethod, and every interface pointer is released in
 * a finally block.
 */
using System.Runtime.InteropServices;

namespace NewAssistant;

/// <summary>
/// Reads frames from a short local MP4 using Microsoft's Source Reader.
/// </summary>
internal static class VideoFrameReader
{
    /// <summary>
    /// Input limits: file size in bytes, clip length in milliseconds, total pixels per frame, and
    /// the number of ReadSample calls allowed before giving up.
    /// </summary>
    private const long MaximumLength = 512L * 1024 * 1024;
    private const long MaximumDurationMs = 5L * 60 * 1000;
    private const int MaximumPixels = 8_847_360;
    private const int MaximumSourceReads = 60_000;

    /// <summary>
    /// Stream indices passed to the reader in place of a real stream number: the first video
    /// stream, all streams, and the media source itself.
    /// </summary>
    private const uint VideoStream = 0xFFFFFFFC;
    private const uint AllStreams = 0xFFFFFFFE;
    private const uint MediaSource = 0xFFFFFFFF;
    /// <summary>
    /// Bit flags tested in the flags value returned by ReadSample.
    /// </summary>
    private const uint ReadError = 0x00000001;
    private const uint EndOfStream = 0x00000002;
    private const uint MediaTypeChanged = 0x00000020;
    /// <summary>
    /// CoInitializeEx status that Read tolerates instead of throwing; since it is negative, Read
    /// also skips CoUninitialize afterwards.
    /// </summary>
    private const int ChangedApartment = unchecked((int)0x80010106);
    private const uint MfVersion = 0x00020070;
    private const uint MfStartupNoSocket = 0x00000001;
    private const uint Rgb32Format = 22;

    /// <summary>
    /// Attribute keys and type identifiers passed to Media Foundation; ReadLayout also compares the
    /// Rgb32 value against the subtype the reader actually produces.
    /// </summary>
    private static readonly Guid EnableVideoProcessing = new("FB394F3D-CCF1-42EE-BBB3-F9B845D5681D");
    private static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    private static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    private static readonly Guid VideoType = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00AA00389B71");
    private static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    private static readonly Guid DisplayAperture = new("d7388766-18fe-48c6-a177-ee894867c8c4");
    private static readonly Guid GeometricAperture = new("66758743-7e5f-400d-980a-aa8596c85696");
    private static readonly Guid PresentationDuration = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
    private static readonly Guid Buffer2D = new("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb");

    /// <summary>
    /// Validates the arguments and the file before loading any native library, so a bad path, a bad
    /// period or a cancelled token fails without starting COM; decoding runs synchronously on the
    /// calling thread and calls sample for each kept frame.
    /// </summary>
    internal static void Read(string path, int periodMs, Action<VideoFrame> sample, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(sample);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(periodMs);
        token.ThrowIfCancellationRequested();

        // Paths that begin with two backslashes after normalization (network shares and device
        // paths) are rejected along with any extension other than .mp4, compared without regard to
        // case.
        var full = Path.GetFullPath(path);
        if (full.StartsWith(@"\\", StringComparison.Ordinal) ||
            !string.Equals(Path.GetExtension(full), ".mp4", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("请选择本机的 MP4 录像。");

        var file = new FileInfo(full);
        if (!file.Exists)
            throw new FileNotFoundException("找不到录像文件。", full);
        // Accepts sizes from 1 byte up to exactly 512 MiB (536,870,912 bytes).
        if (file.Length <= 0 || file.Length > MaximumLength)
            throw new InvalidDataException("请选择不超过 512 MiB 的非空录像。");

        var coInitialized = CoInitializeEx(0, 0);
        if (coInitialized != ChangedApartment)
            Check(coInitialized, "无法初始化录像解码线程");

        try
        {
            // MFShutdown is only reached after MFStartup succeeded, because Check throws before
            // the inner try is entered.
            Check(MFStartup(MfVersion, MfStartupNoSocket), "无法启动 Windows 媒体解码");
            try
            {
                Decode(full, periodMs, sample, token);
            }
            finally
            {
                MFShutdown();
            }
        }
        catch (DllNotFoundException exception)
        {
            throw new InvalidDataException("此 Windows 缺少 Media Foundation，无法读取 MP4 录像。", exception);
        }
        finally
        {
            // Only a successful initialization is balanced here.
            if (coInitialized >= 0)
                CoUninitialize();
        }
    }

    /// <summary>
    /// Builds the reader in a fixed order: attributes, reader, duration check, stream selection,
    /// then the requested output type. Each pointer starts at zero, so the finally block releases
    /// only what was created, in reverse order.
    /// </summary>
    private static void Decode(
        string path, int periodMs, Action<VideoFrame> sample, CancellationToken token)
    {
        nint attributes = 0, reader = 0, outputType = 0;
        try
        {
            Check(MFCreateAttributes(out attributes, 1), "无法建立媒体读取参数");
            // Video processing has to be enabled on the attributes before the reader is created,
            // or the reader may refuse the RGB32 output type requested below.
            Check(GetMethod<SetUInt32>(attributes, 21)(attributes, EnableVideoProcessing, 1), "无法启用录像色彩转换");
            Check(MFCreateSourceReaderFromURL(path, attributes, out reader), "无法打开 MP4 录像");
            CheckDuration(reader);

            var selectStream = GetMethod<SetSelection>(reader, 4);
            var setMediaType = GetMethod<SetMediaType>(reader, 7);
            // All streams are deselected first so that ReadSample on the video stream is never
            // held up by audio or other streams.
            Check(selectStream(reader, AllStreams, 0), "无法关闭录像的其他串流");
            Check(selectStream(reader, VideoStream, 1), "录像中没有可读取的视频轨");

            Check(MFCreateMediaType(out outputType), "无法建立录像输出类型");
            var setType = GetMethod<SetGuid>(outputType, 24);
            Check(setType(outputType, MajorType, VideoType), "无法指定录像类型");
            Check(setType(outputType, Subtype, Rgb32), "无法指定 RGB 录像格式");
            // A failure here means the reader cannot convert this video to RGB32, which is
            // reported as an unsupported format.
            Check(setMediaType(reader, VideoStream, nint.Zero, outputType), "Windows 无法解码此 MP4 的视频格式");

            var layout = ReadLayout(reader);
            ReadSamples(reader, layout, periodMs, sample, token);
        }
        finally
        {
            Release(outputType);
            Release(reader);
            Release(attributes);
        }
    }

    /// <summary>
    /// Rejects clips whose container duration exceeds five minutes (3,000,000,000 units of 100 ns).
    /// </summary>
    private static void CheckDuration(nint reader)
    {
        var get = GetMethod<GetPresentationAttribute>(reader, 12);
        // If the query fails or the value is not a 64-bit integer, the check is skipped;
        // ReadSamples still limits each frame timestamp to the same five minutes.
        var status = get(reader, MediaSource, PresentationDuration, out var value);
        try
        {
            // This is the container duration in 100-nanosecond units.
            if (status >= 0 && value.Kind is 20 or 21 && value.Value > MaximumDurationMs * 10_000)
                throw new InvalidDataException("请截取不超过 5 分钟的录像片段。");
        }
        finally
        {
            PropVariantClear(ref value);
        }
    }

    /// <summary>
    /// Reads the negotiated output type of the video stream and returns the decoded buffer size,
    /// the row stride and the visible rectangle. It is called once before reading and again
    /// whenever the media type changes.
    /// </summary>
    private static Layout ReadLayout(nint reader)
    {
        nint mediaType = 0;
        try
        {
            var get = GetMethod<GetMediaType>(reader, 6);
            Check(get(reader, VideoStream, out mediaType), "无法取得录像画面格式");

            var getGuid = GetMethod<GetGuid>(mediaType, 10);
            Check(getGuid(mediaType, Subtype, out var decoded), "无法取得录像像素格式");
            // The reader may accept the request yet report another subtype, so the actual subtype
            // is checked before any bytes are read as 4-byte pixels.
            if (decoded != Rgb32)
                throw new InvalidDataException("Windows 未提供可读取的 RGB32 录像画面。");

            var getUInt64 = GetMethod<GetUInt64>(mediaType, 8);
            Check(getUInt64(mediaType, FrameSize, out var packed), "无法取得录像画面尺寸");
            // FrameSize packs width in the high 32 bits and height in the low 32, so
            // 0x0000078000000438 gives width 1920 and height 1080.
            var width = unchecked((uint)(packed >> 32));
            var height = unchecked((uint)packed);
            // The ulong multiply cannot overflow; each side is capped at 4096 and the product must
            // also stay within MaximumPixels.
            if (width is 0 or > 4096 || height is 0 or > 4096 || width * (ulong)height > MaximumPixels)
                throw new InvalidDataException("录像画面尺寸超过允许的像素上限（约 885 万像素）。");

            int stride;
            var getUInt32 = GetMethod<GetUInt32>(mediaType, 7);
            // DefaultStride is stored as a uint but holds a signed value; casting it to int keeps
            // a negative stride, which means rows are stored bottom-up. Without the attribute, the
            // stride is computed from the RGB32 format and the width.
            if (getUInt32(mediaType, DefaultStride, out var rowBytes) >= 0)
                stride = unchecked((int)rowBytes);
            else
                Check(MFGetStrideForBitmapInfoHeader(Rgb32Format, width, out stride), "无法确定录像画面行宽");

            var storageWidth = (int)width;
            var storageHeight = (int)height;
            // The display aperture is preferred, the geometric aperture is the fallback, and
            // otherwise the whole buffer is visible. For example, a 1920x1088 buffer with aperture
            // (0,0,1920,1080) yields 1920x1080 frames without the last 8 rows.
            if (TryReadAperture(mediaType, DisplayAperture, storageWidth, storageHeight, out var area) ||
                TryReadAperture(mediaType, GeometricAperture, storageWidth, storageHeight, out area))
            {
                return new Layout(storageWidth, storageHeight, stride,
                    area.Left, area.Top, area.Width, area.Height);
            }

            return new Layout(storageWidth, storageHeight, stride, 0, 0, storageWidth, storageHeight);
        }
        finally
        {
            Release(mediaType);
        }
    }

    /// <summary>
    /// Reads a 16-byte aperture blob and accepts it only if the offsets have no fractional part and
    /// are non-negative, and the rectangle is non-empty and fits inside the stored frame.
    /// </summary>
    private static bool TryReadAperture(
        nint mediaType, Guid key, int width, int height, out VideoArea area)
    {
        var getBlob = GetMethod<GetArea>(mediaType, 15);
        return getBlob(mediaType, key, out area, 16, out var length) >= 0 &&
            length == 16 && area.LeftFraction == 0 && area.TopFraction == 0 &&
            area.Left >= 0 && area.Top >= 0 &&
            area.Width > 0 && area.Height > 0 &&
            area.Width <= width - area.Left && area.Height <= height - area.Top;
    }

    /// <summary>
    /// Calls ReadSample up to MaximumSourceReads times, including reads that return no sample. A
    /// frame is kept when its time reaches nextTime, so at most one frame is delivered per period.
    /// </summary>
    private static void ReadSamples(
        nint reader, Layout layout, int periodMs,
        Action<VideoFrame> output, CancellationToken token)
    {
        var readSample = GetMethod<ReadSample>(reader, 9);
        long nextTime = 0;
        var delivered = false;

        for (var read = 0; read < MaximumSourceReads; read++)
        {
            token.ThrowIfCancellationRequested();

            nint sample = 0;
            try
            {
                Check(readSample(
                    reader, VideoStream, 0, out _, out var flags, out var ticks, out sample),
                    "读取录像画面失败");
                if ((flags & ReadError) != 0)
                    throw new InvalidDataException("录像视频轨解码失败。");
                // A type change before the first delivered frame just replaces the layout. After a
                // frame has been delivered, only a change in the visible width or height is an
                // error; a new stride or crop offset is accepted.
                if ((flags & MediaTypeChanged) != 0)
                {
                    var changed = ReadLayout(reader);
                    if (delivered && (changed.Width != layout.Width || changed.Height != layout.Height))
                        throw new InvalidDataException("录像中途改变了画面尺寸，请选取尺寸一致的片段。");
                    layout = changed;
                }

                // Timestamps are in 100-nanosecond units, the same as TimeSpan ticks, so dividing
                // by 10,000 gives milliseconds.
                var milliseconds = ticks / TimeSpan.TicksPerMillisecond;
                if (milliseconds > MaximumDurationMs)
                    throw new InvalidDataException("请截取不超过 5 分钟的录像片段。");
                // Reads can return flags with no sample, such as at end of stream, and a negative
                // timestamp cannot be placed on the timeline, so both cases are skipped without
                // error.
                if (sample != 0 && ticks >= 0 && milliseconds >= nextTime)
                {
                    output(new VideoFrame(milliseconds, layout.Width, layout.Height,
                        ReadPixels(sample, layout)));
                    delivered = true;
                    // Rounds up to the next period boundary. With periodMs 500, a frame at 1234 ms
                    // sets nextTime to 1500, so a frame at 1400 ms is skipped and one at 1520 ms
                    // is kept, which then sets nextTime to 2000.
                    nextTime = ((milliseconds / periodMs) + 1) * periodMs;
                }
                // End of stream is checked after any sample in the same read has been delivered,
                // so a final frame that arrives with this flag is not lost.
                if ((flags & EndOfStream) != 0)
                {
                    if (!delivered)
                        throw new InvalidDataException("录像中没有可读取的画面。");
                    return;
                }
            }
            finally
            {
                Release(sample);
            }
        }
        throw new InvalidDataException("该录像的画面数量过多，请选取短片段。");
    }

    /// <summary>
    /// Copies one sample's visible pixels. It first merges the sample into a single buffer, then
    /// uses the 2D surface lock when the buffer supports it, which reports the true pitch.
    /// Otherwise it locks the flat buffer and uses the stride from the layout.
    /// </summary>
    private static byte[] ReadPixels(nint sample, Layout layout)
    {
        nint buffer = 0;
        try
        {
            var convert = GetMethod<ConvertToBuffer>(sample, 41);
            Check(convert(sample, out buffer), "无法取得录像画面像素");
            // On this path the method returns from inside the nested try blocks; the finally
            // blocks unlock and release the surface, then release the buffer.
            if (Marshal.QueryInterface(buffer, in Buffer2D, out var surface) >= 0)
            {
                try
                {
                    var lockSurface = GetMethod<LockSurface>(surface, 3);
                    Check(lockSurface(surface, out var top, out var pitch), "无法读取录像画面像素");
                    try
                    {
                        return CopyRows(top, pitch, layout);
                    }
                    finally
                    {
                        GetMethod<UnlockBuffer>(surface, 4)(surface);
                    }
                }
                finally
                {
                    Release(surface);
                }
            }

            var lockBuffer = GetMethod<LockBuffer>(buffer, 3);
            Check(lockBuffer(buffer, out var data, out _, out var length), "无法读取录像画面缓冲区");
            try
            {
                // A flat buffer carries no pitch of its own, so the layout stride is checked and
                // the buffer length is tested before any copy.
                CheckStride(layout.Stride, layout.StorageWidth);
                // With a negative stride, the top row is the last one in memory. For stride -7680
                // and height 1080 it begins at 7680 × 1079 = 8,286,720, and its 7680 bytes must
                // end within length. With a positive stride, the same sum checks the bottom row.
                var firstRow = Math.Abs(layout.Stride) * (layout.StorageHeight - 1);
                if (firstRow + (long)layout.StorageWidth * 4 > length)
                    throw new InvalidDataException("录像画面像素不完整。");
                return CopyRows(layout.Stride < 0 ? data + firstRow : data, layout.Stride, layout);
            }
            finally
            {
                GetMethod<UnlockBuffer>(buffer, 4)(buffer);
            }
        }
        finally
        {
            Release(buffer);
        }
    }

    /// <summary>
    /// Copies the visible rectangle row by row into a tightly packed array of Width × 4 bytes per
    /// row. Stepping by pitch also walks bottom-up memory correctly when the pitch is negative.
    /// </summary>
    private static byte[] CopyRows(nint topRow, int pitch, Layout layout)
    {
        CheckStride(pitch, layout.StorageWidth);
        if (topRow == 0)
            throw new InvalidDataException("录像画面像素为空。");

        var width = layout.Width;
        var height = layout.Height;
        // checked makes an oversized result throw instead of allocating a wrapped-around length;
        // the layout limits keep normal frames well below that.
        var output = new byte[checked(width * 4 * height)];
        // For example, with Left 8, Top 4 and pitch 7680, copying starts 4 × 7680 + 8 × 4 = 30,752
        // bytes past the top row.
        var source = topRow + layout.Top * pitch + layout.Left * 4;
        for (var row = 0; row < height; row++)
            Marshal.Copy(source + row * pitch, output, row * width * 4, width * 4);

        // The fourth byte of RGB32 is undefined, so every pixel is made opaque.
        for (var channel = 3; channel < output.Length; channel += 4)
            output[channel] = byte.MaxValue;
        return output;
    }

    /// <summary>
    /// The absolute row pitch must hold at least one full row of 4-byte pixels and must not exceed
    /// 131,072 bytes; the sign is ignored.
    /// </summary>
    private static void CheckStride(int pitch, int width)
    {
        var magnitude = Math.Abs((long)pitch);
        if (magnitude < width * 4L || magnitude > 131072)
            throw new InvalidDataException("录像画面行宽无效。");
    }

    /// <summary>
    /// Negative status codes mean failure. The message appends the code as eight hex digits, and
    /// the matching .NET exception is kept as the inner exception.
    /// </summary>
    private static void Check(int status, string operation)
    {
        if (status >= 0)
            return;
        throw new InvalidDataException(
            $"{operation}（Windows 媒体错误 0x{status:X8}）。", Marshal.GetExceptionForHR(status));
    }

    private static void Release(nint value)
    {
        if (value != 0)
            Marshal.Release(value);
    }

    /// <summary>
    /// Reads the object's vtable pointer from its first word, then the function pointer at index
    /// slot, and wraps it as T. T must match the native method at that slot exactly, because a
    /// mismatch cannot be detected here.
    /// </summary>
    private static T GetMethod<T>(nint value, int slot) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(
            Marshal.ReadIntPtr(Marshal.ReadIntPtr(value), slot * nint.Size));

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int CoInitializeEx(nint reserved, uint apartments);

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern void CoUninitialize();

    [DllImport("ole32.dll", ExactSpelling = true)]
    private static extern int PropVariantClear(ref PropVariant value);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFShutdown();

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateAttributes(out nint attributes, uint capacity);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFCreateMediaType(out nint type);

    [DllImport("mfplat.dll", ExactSpelling = true)]
    private static extern int MFGetStrideForBitmapInfoHeader(uint format, uint width, out int stride);

    [DllImport("mfreadwrite.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int MFCreateSourceReaderFromURL(string path, nint attributes, out nint reader);

    /// <summary>
    /// Each delegate mirrors the native signature of the method it is bound to: in and out
    /// parameters are passed as pointers, and the int return is the status code passed to Check.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetGuid(nint self, in Guid key, in Guid value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetUInt32(nint self, in Guid key, uint value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetGuid(nint self, in Guid key, out Guid value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetUInt32(nint self, in Guid key, out uint value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetUInt64(nint self, in Guid key, out ulong value);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetArea(nint self, in Guid key, out VideoArea area, uint capacity, out uint written);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int LockBuffer(nint self, out nint data, out uint maximum, out uint length);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int LockSurface(nint self, out nint top, out int stride);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int UnlockBuffer(nint self);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ConvertToBuffer(nint self, out nint buffer);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetMediaType(nint self, uint stream, nint reserved, nint type);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetMediaType(nint self, uint stream, out nint type);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int SetSelection(nint self, uint stream, int selected);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ReadSample(
        nint self, uint stream, uint controlFlags,
        out uint actualStream, out uint flags, out long timestamp,
        out nint sample);

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetPresentationAttribute(
        nint self, uint stream, in Guid key, out PropVariant value);

    /// <summary>
    /// Only the kind tag at offset 0 and the 64-bit payload at offset 8 are read. The fixed size
    /// leaves room for the whole native value, which PropVariantClear then frees.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct PropVariant
    {
        [FieldOffset(0)] public ushort Kind;
        [FieldOffset(8)] public long Value;
    }

    /// <summary>
    /// Sequential fields matching the 16-byte aperture blob: a fractional and an integer part for
    /// each offset, then the width and height.
    /// </summary>
    private struct VideoArea
    {
        public ushort LeftFraction;
        public short Left;
        public ushort TopFraction;
        public short Top;
        public int Width;
        public int Height;
    }

    /// <summary>
    /// StorageWidth, StorageHeight and Stride describe the decoded buffer; Left, Top, Width and
    /// Height give the visible rectangle, and Width and Height are the size reported on each
    /// VideoFrame.
    /// </summary>
    private readonly record struct Layout(
        int StorageWidth, int StorageHeight, int Stride,
        int Left, int Top, int Width, int Height);
}
