// Stand-in for the Vortice.MediaFoundation package, which the package registry does not serve: the enumerations and
// attribute keys JalriTix.Win uses, with their values from the Windows SDK headers (mfapi.h, mfreadwrite.h,
// mftransform.h, mfidl.h); a subtype is its FOURCC, D3DFMT or WAVE_FORMAT code in the Media Foundation base GUID.
namespace Vortice.MediaFoundation;

/// <summary>
/// Media Foundation enumerations and attribute, media type and subtype GUIDs as static readonly
/// fields with no behaviour; the flag and interlace enumerations hold fewer members than the
/// platform's headers define.
/// </summary>
public enum SourceReaderIndex : uint
{
    FirstVideoStream = 0xFFFFFFFC,
    FirstAudioStream = 0xFFFFFFFD,
    AllStreams = 0xFFFFFFFE,
    MediaSource = 0xFFFFFFFF,
}

[Flags]
public enum SourceReaderFlag
{
    Error = 1,
    EndOfStream = 2,
}

/// <summary>
/// No members here, so a caller can pass only zero or a cast value; the platform's control flags
/// also define a drain flag.
/// </summary>
public enum SourceReaderControlFlag;

public enum VideoInterlaceMode
{
    Progressive = 2,
}

public static class MediaTypeAttributeKeys
{
    public static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f");
    public static readonly Guid Subtype = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");
    public static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    public static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    public static readonly Guid PixelAspectRatio = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    public static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    public static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    public static readonly Guid DefaultStride = new("644b4e48-1e02-4516-b0eb-c01ca9d49ac6");
    public static readonly Guid Mpeg2Profile = new("ad76a80b-2d5c-4e0b-b375-64e520137036");
    public static readonly Guid MaxKeyframeSpacing = new("c16eb52b-73a1-476f-8d62-839d6a020652");
    public static readonly Guid AudioNumChannels = new("37e48bf5-645e-4c5b-89de-ada9e29b696a");
    public static readonly Guid AudioSamplesPerSecond = new("5faeeae7-0290-4c31-9e8a-c534f68d9dba");
    public static readonly Guid AudioBitsPerSample = new("f2deb57f-40fa-4764-aa33-ed4f2d1ff669");
    public static readonly Guid AudioBlockAlignment = new("322de230-9eeb-43bd-ab7a-ff412251541d");
    public static readonly Guid AudioAvgBytesPerSecond = new("1aab75c8-cfef-451c-ab95-ac034b8e1731");
}

public static class SourceReaderAttributeKeys
{
    public static readonly Guid EnableAdvancedVideoProcessing = new("0f81da2c-b537-4672-a8b2-a681b17307a3");
}

public static class SinkWriterAttributeKeys
{
    public static readonly Guid ReadwriteEnableHardwareTransforms = new("a634a91c-822b-41b9-a494-4de4643612b0");
    public static readonly Guid D3DManager = new("ec822da2-e1e9-4b29-a0d8-563c719f5269");
    public static readonly Guid DisableThrottling = new("08b845d8-2b74-4afe-9d53-be16d2d5ae4f");
    public static readonly Guid LowLatency = new("9c27891a-ed7a-40e1-88e8-b22727a024ee");
}

public static class TranscodeAttributeKeys
{
    public static readonly Guid TranscodeContainertype = new("150ff23f-4abc-478b-ac4f-e1916fba1cca");
}

public static class TransformAttributeKeys
{
    public static readonly Guid MftEnumHardwareUrlAttribute = new("2fb866ac-b078-4942-ab6c-003d05cda674");
    public static readonly Guid MftFriendlyNameAttribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
}

public static class PresentationDescriptionAttributeKeys
{
    public static readonly Guid Duration = new("6c990d33-bb8e-477a-8598-0d5d96fcd88a");
}

public static class MediaTypeGuids
{
    public static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");
    public static readonly Guid Audio = new("73647561-0000-0010-8000-00aa00389b71");
}

public static class VideoFormatGuids
{
    public static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");
    public static readonly Guid Rgb32 = new("00000016-0000-0010-8000-00aa00389b71");
    public static readonly Guid Argb32 = new("00000015-0000-0010-8000-00aa00389b71");
}

public static class AudioFormatGuids
{
    public static readonly Guid Pcm = new("00000001-0000-0010-8000-00aa00389b71");
    public static readonly Guid Aac = new("00001610-0000-0010-8000-00aa00389b71");
}

public static class TranscodeContainerTypeGuids
{
    public static readonly Guid Mpeg4 = new("dc6cd05d-b9d0-40ef-bd35-fa622c1ab28a");
}

public static class TransformCategoryGuids
{
    public static readonly Guid VideoEncoder = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
}
