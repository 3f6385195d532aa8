// Stand-in for the Vortice.MediaFoundation package, which the package registry does not serve: the Media Foundation
// wrappers JalriTix.Win uses, with only the members it calls. No instance is ever made (every factory function of the
// stand-in fails), so each member fails the same way, with MF_E_PLATFORM_NOT_INITIALIZED.
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using static Vortice.MediaFoundation.MediaFactory;

namespace Vortice.MediaFoundation;

/// <summary>
/// Each member, getter or setter alike, throws a SharpGenException carrying
/// MF_E_PLATFORM_NOT_INITIALIZED through CheckError and ignores its arguments, where the Vortice
/// wrapper calls the COM method behind the pointer.
/// </summary>
public class IMFAttributes(nint nativePtr) : ComObject(nativePtr)
{
    public uint GetUInt32(Guid key) => Fail<uint>();
    public ulong GetUInt64(Guid key) => Fail<ulong>();
    public Guid GetGUID(Guid key) => Fail<Guid>();
    public string GetString(Guid key) => Fail<string>();
    public void Set(Guid key, uint value) => PlatformNotInitialized.CheckError();
    public void Set(Guid key, ulong value) => PlatformNotInitialized.CheckError();
    public void Set(Guid key, Guid value) => PlatformNotInitialized.CheckError();
    public void Set(Guid key, IUnknown value) => PlatformNotInitialized.CheckError();
}

public class IMFMediaType(nint nativePtr) : IMFAttributes(nativePtr);

public class IMFSample(nint nativePtr) : IMFAttributes(nativePtr)
{
    public long SampleTime { get => Fail<long>(); set => PlatformNotInitialized.CheckError(); }
    public long SampleDuration { get => Fail<long>(); set => PlatformNotInitialized.CheckError(); }
    public IMFMediaBuffer GetBufferByIndex(int index) => Fail<IMFMediaBuffer>();
    public IMFMediaBuffer ConvertToContiguousBuffer() => Fail<IMFMediaBuffer>();
    public void AddBuffer(IMFMediaBuffer buffer) => PlatformNotInitialized.CheckError();
}

public class IMFMediaBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public void Lock(out nint buffer, out int maxLength, out int currentLength)
        => (buffer, maxLength, currentLength) = Fail<(nint, int, int)>();

    public void Unlock() => PlatformNotInitialized.CheckError();
    public int CurrentLength { get => Fail<int>(); set => PlatformNotInitialized.CheckError(); }
}

[Guid("7dc9d5f9-9ed9-44ec-9bbf-0600bb589fbb")]
public class IMF2DBuffer(nint nativePtr) : ComObject(nativePtr)
{
    public void Lock2D(out nint scanline0, out int pitch) => (scanline0, pitch) = Fail<(nint, int)>();
    public void Unlock2D() => PlatformNotInitialized.CheckError();
    public int ContiguousLength => Fail<int>();
}

public class IMFSourceReader(nint nativePtr) : ComObject(nativePtr)
{
    public void SetStreamSelection(SourceReaderIndex streamIndex, bool selected) => PlatformNotInitialized.CheckError();
    public IMFMediaType GetNativeMediaType(SourceReaderIndex streamIndex, int mediaTypeIndex) => Fail<IMFMediaType>();
    public IMFMediaType GetCurrentMediaType(SourceReaderIndex streamIndex) => Fail<IMFMediaType>();

    public void SetCurrentMediaType(SourceReaderIndex streamIndex, IMFMediaType mediaType)
        => PlatformNotInitialized.CheckError();

    public void SetCurrentPosition(long position) => PlatformNotInitialized.CheckError();

    public IMFSample? ReadSample(SourceReaderIndex streamIndex, SourceReaderControlFlag controlFlags,
        out int actualStreamIndex, out SourceReaderFlag streamFlags, out long timestamp)
    {
        (actualStreamIndex, streamFlags, timestamp) = Fail<(int, SourceReaderFlag, long)>();
        // Not reached, since Fail throws first; the platform's ReadSample can hand back a null
        // sample, as at end of stream, with the stream flags telling why.
        return null;
    }

    public Variant GetPresentationAttribute(SourceReaderIndex streamIndex, Guid key) => Fail<Variant>();
}

public class IMFSinkWriter(nint nativePtr) : ComObject(nativePtr)
{
    public int AddStream(IMFMediaType targetMediaType) => Fail<int>();

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters)
        => PlatformNotInitialized.CheckError();

    public void BeginWriting() => PlatformNotInitialized.CheckError();
    public void WriteSample(int streamIndex, IMFSample sample) => PlatformNotInitialized.CheckError();
#pragma warning disable CS0465 // the native method's own name, as the package has it
    public void Finalize() => PlatformNotInitialized.CheckError();
#pragma warning restore CS0465
}

[Guid("588d72ab-5bc1-496a-8714-b70617141b25")]
public class IMFSinkWriterEx(nint nativePtr) : IMFSinkWriter(nativePtr)
{
    public void GetTransformForStream(int streamIndex, int transformIndex, out Guid category, out IMFTransform transform)
        => (category, transform) = Fail<(Guid, IMFTransform)>();
}

public class IMFTransform(nint nativePtr) : ComObject(nativePtr)
{
    public IMFAttributes Attributes => Fail<IMFAttributes>();
}

public class IMFDXGIDeviceManager(nint nativePtr) : ComObject(nativePtr)
{
    public Result ResetDevice(ComObject device) => PlatformNotInitialized;
}

public class IMFByteStream(nint nativePtr) : ComObject(nativePtr);
