/*
 * Declares the COM interfaces, enum and structs that let managed code drive a Media Foundation
 * transform. Through them a caller sets the transform's input and output media types, feeds it
 * IMFSample objects with ProcessInput and pulls processed samples back with ProcessOutput. Because
 * of PreserveSig, every method returns the raw HRESULT as an int, so callers must check it instead
 * of catching exceptions. The interfaces are bound by slot position, not by name, so the member
 * order must follow the native vtables exactly. The structs cross the boundary by value, so their
 * field order and packing must match the native layouts.
 */
using System.Runtime.InteropServices;

namespace DordaNia.Core.Audio.Network;

// Media Foundation interop used by AacEncoder (vtable order as in mftransform.h / mfobjects.h).
// IMFMediaBuffer and IMFMediaType are declared in MFSinkWriter.cs.

[ComImport, Guid("BF94C121-5B05-4E6F-8000-BA598961414D"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFTransform
{
    /// <summary>
    /// This is an IUnknown-based interface, so each method's slot comes from its position here.
    /// Moving, adding or removing any member sends every later call to the wrong native function.
    /// </summary>
    [PreserveSig] int GetStreamLimits(out int pdwInputMinimum, out int pdwInputMaximum, out int pdwOutputMinimum, out int pdwOutputMaximum);
    [PreserveSig] int GetStreamCount(out int pcInputStreams, out int pcOutputStreams);
    /// <summary>
    /// The caller allocates both arrays as output buffers and passes their lengths separately in
    /// the size arguments.
    /// </summary>
    [PreserveSig] int GetStreamIDs(int dwInputIDArraySize, [Out, MarshalAs(UnmanagedType.LPArray)] int[] pdwInputIDs, int dwOutputIDArraySize, [Out, MarshalAs(UnmanagedType.LPArray)] int[] pdwOutputIDs);
    [PreserveSig] int GetInputStreamInfo(int dwInputStreamID, out MFT_INPUT_STREAM_INFO pStreamInfo);
    [PreserveSig] int GetOutputStreamInfo(int dwOutputStreamID, out MFT_OUTPUT_STREAM_INFO pStreamInfo);
    /// <summary>
    /// The attribute store comes back as a plain IUnknown object, so the caller must cast it to the
    /// interface it needs.
    /// </summary>
    [PreserveSig] int GetAttributes([MarshalAs(UnmanagedType.IUnknown)] out object pAttributes);
    [PreserveSig] int GetInputStreamAttributes(int dwInputStreamID, [MarshalAs(UnmanagedType.IUnknown)] out object pAttributes);
    [PreserveSig] int GetOutputStreamAttributes(int dwOutputStreamID, [MarshalAs(UnmanagedType.IUnknown)] out object pAttributes);
    [PreserveSig] int DeleteInputStream(int dwStreamID);
    [PreserveSig] int AddInputStreams(int cStreams, [In, MarshalAs(UnmanagedType.LPArray)] int[] adwStreamIDs);
    [PreserveSig] int GetInputAvailableType(int dwInputStreamID, int dwTypeIndex, out IMFMediaType ppType);
    [PreserveSig] int GetOutputAvailableType(int dwOutputStreamID, int dwTypeIndex, out IMFMediaType ppType);
    /// <summary>
    /// The type parameter is nullable so that a null pointer can be passed through to the native
    /// method.
    /// </summary>
    [PreserveSig] int SetInputType(int dwInputStreamID, IMFMediaType? pType, int dwFlags);
    [PreserveSig] int SetOutputType(int dwOutputStreamID, IMFMediaType? pType, int dwFlags);
    [PreserveSig] int GetInputCurrentType(int dwInputStreamID, out IMFMediaType ppType);
    [PreserveSig] int GetOutputCurrentType(int dwOutputStreamID, out IMFMediaType ppType);
    [PreserveSig] int GetInputStatus(int dwInputStreamID, out int pdwFlags);
    [PreserveSig] int GetOutputStatus(out int pdwFlags);
    [PreserveSig] int SetOutputBounds(long hnsLowerBound, long hnsUpperBound);
    /// <summary>
    /// pEvent is a raw pointer, so the marshaller manages no COM reference for it.
    /// </summary>
    [PreserveSig] int ProcessEvent(int dwInputStreamID, nint pEvent);
    [PreserveSig] int ProcessMessage(MFT_MESSAGE_TYPE eMessage, nint ulParam);
    [PreserveSig] int ProcessInput(int dwInputStreamID, IMFSample pSample, int dwFlags);
    /// <summary>
    /// SizeParamIndex = 1 makes the marshaller pass as many elements as cOutputBufferCount. In, Out
    /// copies each element back afterwards, so the pSample, dwStatus and pEvents that the transform
    /// writes show up in the caller's array.
    /// </summary>
    [PreserveSig] int ProcessOutput(int dwFlags, int cOutputBufferCount,
        [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] MFT_OUTPUT_DATA_BUFFER[] pOutputSamples,
        out int pdwStatus);
}

/// <summary>
/// IMFSample extends IMFAttributes, and a ComImport interface does not inherit slots from a base
/// interface. That is why every attribute method is declared again, in native order, before the
/// sample methods.
/// </summary>
[ComImport, Guid("C40A00F2-B93A-4D80-AE8C-5A1C634F58E4"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFSample
{
    // IMFAttributes
    [PreserveSig] int GetItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, nint pValue);
    [PreserveSig] int GetItemType([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out int pType);
    [PreserveSig] int CompareItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, nint Value, [MarshalAs(UnmanagedType.Bool)] out bool pbResult);
    [PreserveSig] int Compare([MarshalAs(UnmanagedType.IUnknown)] object pTheirs, int MatchType, [MarshalAs(UnmanagedType.Bool)] out bool pbResult);
    [PreserveSig] int GetUINT32([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint punValue);
    [PreserveSig] int GetUINT64([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out ulong punValue);
    [PreserveSig] int GetDouble([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out double pfValue);
    [PreserveSig] int GetGUID([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out Guid pguidValue);
    [PreserveSig] int GetStringLength([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out int pcchLength);
    [PreserveSig] int GetString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, nint pwszValue, int cchBufSize, out int pcchLength);
    [PreserveSig] int GetAllocatedString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out nint ppwszValue, out int pcchLength);
    [PreserveSig] int GetBlobSize([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out int pcbBlobSize);
    [PreserveSig] int GetBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pBuf, int cbBufSize, out int pcbBlobSize);
    [PreserveSig] int GetAllocatedBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out nint ppBuf, out int pcbSize);
    [PreserveSig] int GetUnknown([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    [PreserveSig] int SetItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, nint Value);
    [PreserveSig] int DeleteItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, uint unValue);
    [PreserveSig] int SetUINT64([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, ulong unValue);
    [PreserveSig] int SetDouble([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, double fValue);
    [PreserveSig] int SetGUID([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPStruct)] Guid guidValue);
    [PreserveSig] int SetString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);
    [PreserveSig] int SetBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [In, MarshalAs(UnmanagedType.LPArray)] byte[] pBuf, int cbBufSize);
    [PreserveSig] int SetUnknown([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.IUnknown)] object pUnknown);
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount(out int pcItems);
    [PreserveSig] int GetItemByIndex(int unIndex, out Guid pguidKey, nint pValue);
    [PreserveSig] int CopyAllItems([MarshalAs(UnmanagedType.IUnknown)] object pDest);
    // IMFSample
    [PreserveSig] int GetSampleFlags(out int pdwSampleFlags);
    [PreserveSig] int SetSampleFlags(int dwSampleFlags);
    [PreserveSig] int GetSampleTime(out long phnsSampleTime);
    [PreserveSig] int SetSampleTime(long hnsSampleTime);
    [PreserveSig] int GetSampleDuration(out long phnsSampleDuration);
    [PreserveSig] int SetSampleDuration(long hnsSampleDuration);
    [PreserveSig] int GetBufferCount(out int pdwBufferCount);
    [PreserveSig] int GetBufferByIndex(int dwIndex, out IMFMediaBuffer ppBuffer);
    [PreserveSig] int ConvertToContiguousBuffer(out IMFMediaBuffer ppBuffer);
    [PreserveSig] int AddBuffer(IMFMediaBuffer pBuffer);
    [PreserveSig] int RemoveBufferByIndex(int dwIndex);
    [PreserveSig] int RemoveAllBuffers();
    [PreserveSig] int GetTotalLength(out int pcbTotalLength);
    [PreserveSig] int CopyToBuffer(IMFMediaBuffer pBuffer);
}

/// <summary>
/// These values are passed straight to ProcessMessage and must equal the native constants. The
/// marshaller sends only the number, never the name.
/// </summary>
enum MFT_MESSAGE_TYPE
{
    MFT_MESSAGE_COMMAND_FLUSH = 0x00000000,
    MFT_MESSAGE_COMMAND_DRAIN = 0x00000001,
    MFT_MESSAGE_SET_D3D_MANAGER = 0x00000002,
    MFT_MESSAGE_DROP_SAMPLES = 0x00000003,
    MFT_MESSAGE_COMMAND_TICK = 0x00000004,
    MFT_MESSAGE_NOTIFY_BEGIN_STREAMING = 0x10000000,
    MFT_MESSAGE_NOTIFY_END_STREAMING = 0x10000001,
    MFT_MESSAGE_NOTIFY_END_OF_STREAM = 0x10000002,
    MFT_MESSAGE_NOTIFY_START_OF_STREAM = 0x10000003,
    MFT_MESSAGE_NOTIFY_RELEASE_RESOURCES = 0x10000004,
    MFT_MESSAGE_NOTIFY_REACQUIRE_RESOURCES = 0x10000005,
    MFT_MESSAGE_NOTIFY_EVENT = 0x10000006,
    MFT_MESSAGE_NOTIFY_INPUT_STREAM_FORMAT_CHANGED = 0x10000007,
    MFT_MESSAGE_COMMAND_SET_OUTPUT_STREAM_STATE = 0x10000008,
    MFT_MESSAGE_COMMAND_FLUSH_OUTPUT_STREAM = 0x10000009,
    MFT_MESSAGE_COMMAND_MARKER = 0x20000000,
}

/// <summary>
/// GetInputStreamInfo fills this in. Sequential layout keeps the native field order, with the
/// 64-bit latency first.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct MFT_INPUT_STREAM_INFO
{
    public long hnsMaxLatency;
    public int dwFlags;
    public int cbSize;
    public int cbMaxLookahead;
    public int cbAlignment;
}

/// <summary>
/// GetOutputStreamInfo fills this in. A caller can use cbSize and cbAlignment to size a sample it
/// supplies through MFT_OUTPUT_DATA_BUFFER.pSample.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct MFT_OUTPUT_STREAM_INFO
{
    public int dwFlags;
    public int cbSize;
    public int cbAlignment;
}

/// <summary>
/// ProcessOutput takes one element per output stream. The interface fields are marshalled as COM
/// pointers, so pSample can carry a caller-provided sample in and the transform's sample back out.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
struct MFT_OUTPUT_DATA_BUFFER
{
    public int dwStreamID;
    [MarshalAs(UnmanagedType.Interface)] public IMFSample pSample;
    public int dwStatus;
    [MarshalAs(UnmanagedType.IUnknown)] public object? pEvents; // IMFCollection
}

/// <summary>
/// Pack = 2 reproduces the native packed layout. Fields of 2+2+4+4+2+2+2 bytes give 18 bytes with
/// cbSize at offset 16, whereas default 4-byte packing would pad the struct to 20 bytes.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
struct WAVEFORMATEX
{
    public ushort wFormatTag;
    public ushort nChannels;
    public uint nSamplesPerSec;
    public uint nAvgBytesPerSec;
    public ushort nBlockAlign;
    public ushort wBitsPerSample;
    public ushort cbSize;
}
