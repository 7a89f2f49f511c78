// Stand-in for the Vortice.MediaFoundation binding: IMFTransform and its structures, each
// method called through its vtable slot as mftransform.h orders them.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

/// <summary>MFT_MESSAGE_TYPE, the messages H264Decoder sends.</summary>
public enum TMessageType
{
    /// <summary>
    /// Only three MFT_MESSAGE_TYPE values exist in this stub; the real enum and Vortice's binding
    /// also define others, such as the flush and drain commands.
    /// </summary>
    NotifyBeginStreaming = 0x10000000,
    NotifyEndOfStream = 0x10000002,
    NotifyStartOfStream = 0x10000003,
}

/// <summary>MFT_OUTPUT_STREAM_INFO.</summary>
[StructLayout(LayoutKind.Sequential)]
public struct OutputStreamInfo
{
    public int Flags;
    public int Size;
    public int Alignment;
}

/// <summary>MFT_OUTPUT_DATA_BUFFER, with managed wrappers for its sample and events.</summary>
public struct OutputDataBuffer
{
    public int StreamID;
    public IMFSample? Sample;
    public int Status;
    public IMFCollection? Events;

    [StructLayout(LayoutKind.Sequential)]
    internal struct Native
    {
        public int StreamID;
        public IntPtr Sample;
        public int Status;
        public IntPtr Events;
    }
}

[Guid("bf94c121-5b05-4e6f-8000-ba598961414d")]
public unsafe class IMFTransform : ComObject
{
    public IMFTransform(IntPtr nativePtr) : base(nativePtr) { }

    public OutputStreamInfo GetOutputStreamInfo(int outputStreamId)
    {
        OutputStreamInfo info;
        ((Result)((delegate* unmanaged[Stdcall]<IntPtr, int, OutputStreamInfo*, int>)this[7])(NativePointer, outputStreamId, &info)).CheckError();
        return info;
    }

    public IMFAttributes Attributes
    {
        get
        {
            IntPtr p;
            ((Result)((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[8])(NativePointer, &p)).CheckError();
            return new IMFAttributes(p);
        }
    }

    public IMFMediaType GetOutputAvailableType(int outputStreamId, int typeIndex)
    {
        IntPtr p;
        ((Result)((delegate* unmanaged[Stdcall]<IntPtr, int, int, IntPtr*, int>)this[14])(NativePointer, outputStreamId, typeIndex, &p)).CheckError();
        return new IMFMediaType(p);
    }

    public void SetInputType(int inputStreamId, IMFMediaType? type, int flags)
        => ((Result)((delegate* unmanaged[Stdcall]<IntPtr, int, IntPtr, int, int>)this[15])(NativePointer, inputStreamId, type?.NativePointer ?? IntPtr.Zero, flags)).CheckError();

    public void SetOutputType(int outputStreamId, IMFMediaType? type, int flags)
        => ((Result)((delegate* unmanaged[Stdcall]<IntPtr, int, IntPtr, int, int>)this[16])(NativePointer, outputStreamId, type?.NativePointer ?? IntPtr.Zero, flags)).CheckError();

    public void ProcessMessage(TMessageType message, UIntPtr param)
        => ((Result)((delegate* unmanaged[Stdcall]<IntPtr, int, UIntPtr, int>)this[23])(NativePointer, (int)message, param)).CheckError();

    public void ProcessInput(int inputStreamId, IMFSample sample, int flags)
        => ((Result)((delegate* unmanaged[Stdcall]<IntPtr, int, IntPtr, int, int>)this[24])(NativePointer, inputStreamId, sample.NativePointer, flags)).CheckError();

    /// <summary>
    /// Hands its result back rather than throwing: needing more input and a stream change are
    /// expected answers. A sample the transform supplied, or its events, come back as new
    /// wrappers that the caller releases.
    /// </summary>
    public Result ProcessOutput(int flags, int outputBufferCount, ref OutputDataBuffer outputSamples, out int status)
    {
        var n = new OutputDataBuffer.Native
        {
            StreamID = outputSamples.StreamID,
            Sample = outputSamples.Sample?.NativePointer ?? IntPtr.Zero,
            Status = outputSamples.Status,
        };
        int st;
        Result r = ((delegate* unmanaged[Stdcall]<IntPtr, int, int, OutputDataBuffer.Native*, int*, int>)this[25])(NativePointer, flags, outputBufferCount, &n, &st);
        status = st;
        outputSamples.Status = n.Status;
        if (n.Sample != (outputSamples.Sample?.NativePointer ?? IntPtr.Zero))
            outputSamples.Sample = n.Sample == IntPtr.Zero ? null : new IMFSample(n.Sample);
        outputSamples.Events = n.Events == IntPtr.Zero ? null : new IMFCollection(n.Events);
        return r;
    }
}
