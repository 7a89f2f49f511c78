// Stand-in for the Vortice.MediaFoundation binding, which no registry here serves: only what
// H264Decoder calls, each a real call into Media Foundation (mfplat.dll exports, COM methods
// through their vtable slots as mfobjects.h, mftransform.h and mfapi.h order them).
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    // MF_VERSION: MF_SDK_VERSION (2) in the high word, MF_API_VERSION (0x70) in the low word.
    private const int Version = 0x0002_0070;
    private const int StartupFull = 0; // MFSTARTUP_FULL

    [DllImport("mfplat.dll", EntryPoint = "MFStartup", ExactSpelling = true)]
    private static extern int Startup(int version, int flags);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateMediaType", ExactSpelling = true)]
    private static extern int CreateMediaType(out IntPtr type);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateMemoryBuffer", ExactSpelling = true)]
    private static extern int CreateMemoryBuffer(int maxLength, out IntPtr buffer);

    [DllImport("mfplat.dll", EntryPoint = "MFCreateSample", ExactSpelling = true)]
    private static extern int CreateSample(out IntPtr sample);

    public static void MFStartup() => ((Result)Startup(Version, StartupFull)).CheckError();

    public static IMFMediaType MFCreateMediaType()
    {
        ((Result)CreateMediaType(out var p)).CheckError();
        return new IMFMediaType(p);
    }

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength)
    {
        ((Result)CreateMemoryBuffer(maxLength, out var p)).CheckError();
        return new IMFMediaBuffer(p);
    }

    public static IMFSample MFCreateSample()
    {
        ((Result)CreateSample(out var p)).CheckError();
        return new IMFSample(p);
    }
}

/// <summary>Attribute keys of a media type (mfapi.h).</summary>
public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");     // MF_MT_MAJOR_TYPE
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");       // MF_MT_SUBTYPE
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");     // MF_MT_FRAME_SIZE
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");     // MF_MT_FRAME_RATE
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd"); // MF_MT_INTERLACE_MODE
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6"); // MF_MT_DEFAULT_STRIDE
}

/// <summary>Major types (mfapi.h).</summary>
public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00AA00389B71"); // MFMediaType_Video
}
