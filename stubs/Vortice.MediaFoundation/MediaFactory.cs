// Stand-in for the Vortice.MediaFoundation package, which the package registry does not serve: only the members
// JalriTix.Win calls. Media Foundation is Windows' own encoder and is not rebuilt here, so the platform never starts:
// MFStartup returns MF_E_PLATFORM_NOT_INITIALIZED (registered with its name by ModuleDataInitializer) and every other
// call fails with it, which sends callers down their own error paths with a named error.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public static class MediaFactory
{
    /// <summary>MF_E_PLATFORM_NOT_INITIALIZED: what every call of this stand-in fails with.</summary>
    public static readonly Result PlatformNotInitialized = new(0xC00D36B0u);

    /// <summary>Throws the stand-in's error as a <see cref="SharpGenException"/>; typed so a member body can return it.</summary>
    internal static T Fail<T>()
    {
        PlatformNotInitialized.CheckError();
        return default!;
    }

    public static Result MFStartup(bool useLightVersion = false) => PlatformNotInitialized;
    public static IMFAttributes MFCreateAttributes(uint initialSize) => Fail<IMFAttributes>();
    public static IMFMediaType MFCreateMediaType() => Fail<IMFMediaType>();
    public static IMFSample MFCreateSample() => Fail<IMFSample>();
    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => Fail<IMFMediaBuffer>();
    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => Fail<IMFDXGIDeviceManager>();

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, IUnknown surface, uint subresourceIndex,
        bool bottomUpWhenLinear) => Fail<IMFMediaBuffer>();

    public static IMFSourceReader MFCreateSourceReaderFromURL(string url, IMFAttributes? attributes)
        => Fail<IMFSourceReader>();

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string outputUrl, IMFByteStream? byteStream,
        IMFAttributes? attributes) => Fail<IMFSinkWriter>();
}
