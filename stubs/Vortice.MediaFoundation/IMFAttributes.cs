// Stand-in for the Vortice.MediaFoundation binding: IMFAttributes and the interfaces built on it
// or handed out with it, each method called through its vtable slot as mfobjects.h orders them.
using System.Runtime.InteropServices;
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

[Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3")]
public unsafe class IMFAttributes : ComObject
{
    public IMFAttributes(IntPtr nativePtr) : base(nativePtr) { }

    // Slots after IUnknown's three: GetUINT32 7, GetUINT64 8, GetGUID 10, SetUINT32 21,
    // SetUINT64 22, SetGUID 24.
    public uint GetUInt32(Guid key)
    {
        uint v;
        ((Result)((delegate* unmanaged[Stdcall]<IntPtr, Guid*, uint*, int>)this[7])(NativePointer, &key, &v)).CheckError();
        return v;
    }

    public ulong GetUInt64(Guid key)
    {
        ulong v;
        ((Result)((delegate* unmanaged[Stdcall]<IntPtr, Guid*, ulong*, int>)this[8])(NativePointer, &key, &v)).CheckError();
        return v;
    }

    public Guid GetGUID(Guid key)
    {
        Guid v;
        ((Result)((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)this[10])(NativePointer, &key, &v)).CheckError();
        return v;
    }

    public void Set(Guid key, uint value)
        => ((Result)((delegate* unmanaged[Stdcall]<IntPtr, Guid*, uint, int>)this[21])(NativePointer, &key, value)).CheckError();

    public void Set(Guid key, ulong value)
        => ((Result)((delegate* unmanaged[Stdcall]<IntPtr, Guid*, ulong, int>)this[22])(NativePointer, &key, value)).CheckError();

    public void Set(Guid key, Guid value)
        => ((Result)((delegate* unmanaged[Stdcall]<IntPtr, Guid*, Guid*, int>)this[24])(NativePointer, &key, &value)).CheckError();
}

[Guid("44ae0fa8-ea31-4109-8d2e-4cae4997c555")]
public class IMFMediaType : IMFAttributes
{
    public IMFMediaType(IntPtr nativePtr) : base(nativePtr) { }
}

[Guid("c40a00f2-b93a-4d80-ae8c-5a1c634f58e4")]
public unsafe class IMFSample : IMFAttributes
{
    public IMFSample(IntPtr nativePtr) : base(nativePtr) { }

    /// <summary>Presentation time in 100 ns units (SetSampleTime, slot 36).</summary>
    public long SampleTime
    {
        set => ((Result)((delegate* unmanaged[Stdcall]<IntPtr, long, int>)this[36])(NativePointer, value)).CheckError();
    }

    public IMFMediaBuffer ConvertToContiguousBuffer()
    {
        IntPtr p;
        ((Result)((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int>)this[41])(NativePointer, &p)).CheckError();
        return new IMFMediaBuffer(p);
    }

    /// <summary>The sample takes its own reference to the buffer.</summary>
    public void AddBuffer(IMFMediaBuffer buffer)
        => ((Result)((delegate* unmanaged[Stdcall]<IntPtr, IntPtr, int>)this[42])(NativePointer, buffer.NativePointer)).CheckError();
}

[Guid("045fa593-8799-42b8-bc8d-8968c6453507")]
public unsafe class IMFMediaBuffer : ComObject
{
    public IMFMediaBuffer(IntPtr nativePtr) : base(nativePtr) { }

    public void Lock(out IntPtr buffer, out int maxLength, out int currentLength)
    {
        IntPtr p; int max, cur;
        ((Result)((delegate* unmanaged[Stdcall]<IntPtr, IntPtr*, int*, int*, int>)this[3])(NativePointer, &p, &max, &cur)).CheckError();
        buffer = p; maxLength = max; currentLength = cur;
    }

    public void Unlock() => ((Result)((delegate* unmanaged[Stdcall]<IntPtr, int>)this[4])(NativePointer)).CheckError();

    /// <summary>Length of the valid data (SetCurrentLength, slot 6).</summary>
    public int CurrentLength
    {
        set => ((Result)((delegate* unmanaged[Stdcall]<IntPtr, int, int>)this[6])(NativePointer, value)).CheckError();
    }
}

/// <summary>The events a transform may hand back with its output; only released here.</summary>
[Guid("5bc8a76b-869a-46a3-9b03-fa218a66aebe")]
public class IMFCollection : ComObject
{
    public IMFCollection(IntPtr nativePtr) : base(nativePtr) { }
}
