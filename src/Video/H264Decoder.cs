/*
 * Wraps the Media Foundation H.264 decoder transform. The constructor creates it by CLSID, sets an
 * H.264 input type, picks an NV12 output type and starts streaming. Each Decode call wraps the
 * bytes in a sample and feeds it in, then Drain pulls output until the decoder asks for more input
 * and raises Frame once per decoded picture. A stream change re-runs output selection, which
 * updates the width, height and stride passed to handlers. Dispose signals end of stream and
 * releases the transform.
 */
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.MediaFoundation;

namespace MirrorDesk.Video;

/// <summary>
/// 基于 Media Foundation 微软 H.264 解码 MFT 的解码器：输入 H.264 数据，经 <see cref="Frame"/> 交出 NV12 帧。
/// 回调里的 span 只在回调期间有效，要跨线程保留就必须复制。
/// </summary>
public sealed unsafe class H264Decoder : IDisposable
{
    private const int NeedMoreInput   = unchecked((int)0xC00D6D72); // MF_E_TRANSFORM_NEED_MORE_INPUT
    private const int StreamChange    = unchecked((int)0xC00D6D61); // MF_E_TRANSFORM_STREAM_CHANGE
    private const int NotAccepting    = unchecked((int)0xC00D36B5); // MF_E_NOTACCEPTING

    private static readonly Guid ClsidMsH264Decoder = new("62CE7E72-4C71-4D20-B15D-452831A87D9D");
    private static readonly Guid SubtypeH264 = new("34363248-0000-0010-8000-00AA00389B71");
    private static readonly Guid SubtypeNv12 = new("3231564E-0000-0010-8000-00AA00389B71");
    private static readonly Guid CodecLowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");

    private readonly IMFTransform _t;
    private int _w, _h;
    private int _stride; // MF_MT_DEFAULT_STRIDE，取不到或非正时退回 w
    private bool _providesSamples;
    private int _outSize;

    /// <summary>
    /// This flag is static and shared across the process, so only the first decoder instance calls
    /// MFStartup and later instances skip it.
    /// </summary>
    private static bool _started;

    public delegate void FrameHandler(ReadOnlySpan<byte> nv12, int width, int height, int stride);
    public event FrameHandler? Frame;

    public H264Decoder(int width, int height)
    {
        if (!_started) { MediaFactory.MFStartup(); _started = true; }

        // 直接按 CLSID 创建。
        IntPtr u = Marshal.GetIUnknownForObject(Activator.CreateInstance(Type.GetTypeFromCLSID(ClsidMsH264Decoder, true))!);
        // The QueryInterface result holds its own reference, so the reference from
        // GetIUnknownForObject is released whether or not the call succeeds.
        try { _t = new ComObject(u).QueryInterface<IMFTransform>(); }
        finally { Marshal.Release(u); }

        // 尝试打开低延迟模式；解码器不支持时忽略。
        try { _t.Attributes.Set(CodecLowLatency, 1u); } catch { }

        using (IMFMediaType inType = MediaFactory.MFCreateMediaType())
        {
            inType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            inType.Set(MediaTypeAttributeKeys.Subtype, SubtypeH264);
            inType.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
            inType.Set(MediaTypeAttributeKeys.FrameRate, Pack(60, 1));
            inType.Set(MediaTypeAttributeKeys.InterlaceMode, 2u); // Progressive
            // The input type is set before PickNv12Output so that the output types it enumerates
            // match this stream's format.
            _t.SetInputType(0, inType, 0);
        }

        PickNv12Output();

        _t.ProcessMessage(TMessageType.NotifyBeginStreaming, UIntPtr.Zero);
        _t.ProcessMessage(TMessageType.NotifyStartOfStream, UIntPtr.Zero);
    }

    /// <summary>
    /// The first argument goes into the upper 32 bits and the second into the lower 32 bits; for
    /// example, Pack(60, 1) encodes a 60/1 frame rate.
    /// </summary>
    private static ulong Pack(int hi, int lo) => ((ulong)(uint)hi << 32) | (uint)lo;

    /// <summary>枚举解码器的可用输出类型，选第一个 NV12；必须在每次 STREAM_CHANGE 后重做。</summary>
    private void PickNv12Output()
    {
        for (int i = 0; ; i++)
        {
            IMFMediaType mt;
            // When no NV12 type exists, the index runs past the decoder's list, and that error
            // becomes an InvalidOperationException.
            try { mt = _t.GetOutputAvailableType(0, i); } catch { throw new InvalidOperationException("H.264 decoder has no NV12 output"); }
            using (mt)
            {
                if (mt.GetGUID(MediaTypeAttributeKeys.Subtype) != SubtypeNv12) continue;
                _t.SetOutputType(0, mt, 0);
                ulong sz = mt.GetUInt64(MediaTypeAttributeKeys.FrameSize);
                _w = (int)(sz >> 32); _h = (int)sz;
                try { _stride = (int)mt.GetUInt32(MediaTypeAttributeKeys.DefaultStride); }
                catch { _stride = _w; }
                if (_stride <= 0) _stride = _w;
            }
            break;
        }
        var info = _t.GetOutputStreamInfo(0);
        _providesSamples = (info.Flags & 0x00000100 /* MFT_OUTPUT_STREAM_PROVIDES_SAMPLES */) != 0;
        // NV12 needs a full luma plane plus a half-size chroma plane; for example, stride 1920 and
        // height 1088 give 1920*1088*3/2 = 3,133,440 bytes, and the larger of this and the
        // decoder's own size is used.
        _outSize = Math.Max(info.Size, _stride * _h * 3 / 2);
    }

    /// <summary>送入一段 H.264 数据（时间戳单位微秒），随后取出所有已就绪的帧。</summary>
    public void Decode(ReadOnlySpan<byte> data, long ptsMicros)
    {
        using var input = MakeSample(data, ptsMicros);
        // There are at most two tries: if the decoder refuses with NotAccepting, pending output is
        // drained to make room before the retry.
        for (int attempt = 0; attempt < 2; attempt++)
        {
            try { _t.ProcessInput(0, input, 0); break; }
            catch (SharpGenException ex) when (ex.ResultCode.Code == NotAccepting) { Drain(); }
        }
        Drain();
    }

    private static IMFSample MakeSample(ReadOnlySpan<byte> data, long ptsMicros)
    {
        var buf = MediaFactory.MFCreateMemoryBuffer(data.Length);
        buf.Lock(out IntPtr p, out _, out _);
        data.CopyTo(new Span<byte>((void*)p, data.Length));
        buf.Unlock();
        // CurrentLength marks how many bytes are valid; the sample keeps its own reference to the
        // buffer, so the local wrapper can be released.
        buf.CurrentLength = data.Length;
        var sample = MediaFactory.MFCreateSample();
        sample.AddBuffer(buf);
        buf.Dispose();
        // Converts microseconds to 100 ns units; for example, 16,667 µs becomes 166,670.
        sample.SampleTime = ptsMicros * 10; // 100 ns 单位
        return sample;
    }

    private void Drain()
    {
        while (true)
        {
            IMFSample? own = null;
            // When the decoder does not allocate output itself, each iteration supplies a
            // caller-owned sample holding a buffer of _outSize bytes.
            if (!_providesSamples)
            {
                own = MediaFactory.MFCreateSample();
                using var buf = MediaFactory.MFCreateMemoryBuffer(_outSize);
                own.AddBuffer(buf);
            }

            var odb = new OutputDataBuffer { StreamID = 0, Sample = own };
            // Status comes back in the return value here, so the expected codes are compared first
            // and CheckError throws only for the rest.
            var r = _t.ProcessOutput(0, 1, ref odb, out _);
            try
            {
                if (r.Code == NeedMoreInput) break;
                // The continue still runs the finally block, so this iteration's samples are
                // released before the loop retries with the new output type.
                if (r.Code == StreamChange) { PickNv12Output(); continue; }
                r.CheckError();

                // 解码器可能自己分配 sample 并通过 Sample 返回。
                var sample = odb.Sample ?? own;
                if (sample == null) break;

                using var contig = sample.ConvertToContiguousBuffer();
                contig.Lock(out IntPtr p, out _, out int len);
                try { Frame?.Invoke(new ReadOnlySpan<byte>((void*)p, len), _w, _h, _stride); }
                finally { contig.Unlock(); }
            }
            finally
            {
                // A sample the decoder allocated is disposed here, but when it is the same native
                // object as own, own's disposal below covers it, which avoids releasing it twice.
                if (odb.Sample != null && (own == null || odb.Sample.NativePointer != own.NativePointer)) odb.Sample.Dispose();
                odb.Events?.Dispose();
                own?.Dispose();
            }
        }
    }

    public void Dispose()
    {
        try { _t.ProcessMessage(TMessageType.NotifyEndOfStream, UIntPtr.Zero); } catch { }
        _t.Dispose();
    }
}
