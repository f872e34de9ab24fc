/*
 * Declares COM interop views of two Media Foundation interfaces: a media buffer and a media type
 * with its attribute store. Both use IUnknown-based vtables, so the methods must stay in the
 * native declaration order; reordering, adding or removing a method shifts every later slot and
 * calls the wrong native function. Every method is PreserveSig, so failures come back as HRESULT
 * codes rather than as exceptions.
 */
using System.Runtime.InteropServices;

namespace DordaNia.Core.Audio.Network;

/// <summary>Media Foundation media buffer interface.</summary>
[ComImport, Guid("045FA593-8799-42b8-BC8D-8968C6453507"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFMediaBuffer
{
    /// <summary>
    /// Every successful Lock must be paired with Unlock. The pointer is valid only between the two
    /// calls.
    /// </summary>
    [PreserveSig] int Lock(out IntPtr ppbBuffer, out int pcbMaxLength, out int pcbCurrentLength);
    [PreserveSig] int Unlock();
    /// <summary>
    /// The current length counts the valid data bytes and must stay within the maximum length.
    /// </summary>
    [PreserveSig] int GetCurrentLength(out int pcbCurrentLength);
    /// <summary>
    /// The length must not exceed the value reported by GetMaxLength.
    /// </summary>
    [PreserveSig] int SetCurrentLength(int cbCurrentLength);
    /// <summary>
    /// The maximum length is the buffer's capacity, and it bounds what SetCurrentLength may accept.
    /// </summary>
    [PreserveSig] int GetMaxLength(out int pcbMaxLength);
}

/// <summary>Media Foundation media type interface.</summary>
[ComImport, Guid("44AE0FA8-EA31-4109-8D2E-4CAE4997C555"),
 InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
interface IMFMediaType
{
    /// <summary>
    /// pValue points to a native PROPVARIANT that the caller allocates and clears. Passing it as
    /// IntPtr leaves all marshaling of that value to the caller.
    /// </summary>
    [PreserveSig] int GetItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr pValue);
    [PreserveSig] int GetItemType([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out int pType);
    [PreserveSig] int CompareItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr Value, [MarshalAs(UnmanagedType.Bool)] out bool pbResult);
    /// <summary>
    /// PreserveSig returns the HRESULT directly rather than throwing, so callers must check every
    /// return value.
    /// </summary>
    [PreserveSig] int Compare(IMFMediaType pTheirs, int MatchType, [MarshalAs(UnmanagedType.Bool)] out bool pbResult);
    /// <summary>
    /// Attribute keys are GUIDs, and LPStruct passes each one by reference to match the native
    /// REFGUID parameter.
    /// </summary>
    [PreserveSig] int GetUINT32([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out uint punValue);
    [PreserveSig] int GetUINT64([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out ulong punValue);
    [PreserveSig] int GetDouble([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out double pfValue);
    [PreserveSig] int GetGUID([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out Guid pguidValue);
    [PreserveSig] int GetStringLength([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out int pcchLength);
    /// <summary>
    /// cchBufSize counts wide characters including the terminating null, so the StringBuilder needs
    /// a capacity of at least GetStringLength plus one.
    /// </summary>
    [PreserveSig] int GetString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder pwszValue, int cchBufSize, out int pcchLength);
    /// <summary>
    /// The marshaler copies the native string into a managed string and frees the native copy with
    /// CoTaskMemFree, so no manual release is needed.
    /// </summary>
    [PreserveSig] int GetAllocatedString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] out string ppwszValue, out int pcchLength);
    [PreserveSig] int GetBlobSize([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out int pcbBlobSize);
    /// <summary>
    /// Size pBuf with GetBlobSize first, because a smaller buffer makes the call fail.
    /// </summary>
    [PreserveSig] int GetBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPArray)] byte[] pBuf, int cbBufSize, out int pcbBlobSize);
    /// <summary>
    /// Memory returned here is allocated natively and must be released by the caller with
    /// CoTaskMemFree.
    /// </summary>
    [PreserveSig] int GetAllocatedBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, out IntPtr ppBuf, out int pcbSize);
    [PreserveSig] int GetUnknown([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
    /// <summary>
    /// Like GetItem, this takes a pointer to a caller-built PROPVARIANT.
    /// </summary>
    [PreserveSig] int SetItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, IntPtr Value);
    [PreserveSig] int DeleteItem([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey);
    [PreserveSig] int DeleteAllItems();
    [PreserveSig] int SetUINT32([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, uint unValue);
    [PreserveSig] int SetUINT64([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, ulong unValue);
    [PreserveSig] int SetDouble([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, double fValue);
    [PreserveSig] int SetGUID([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPStruct)] Guid guidValue);
    [PreserveSig] int SetString([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);
    [PreserveSig] int SetBlob([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.LPArray)] byte[] pBuf, int cbBufSize);
    [PreserveSig] int SetUnknown([MarshalAs(UnmanagedType.LPStruct)] Guid guidKey, [MarshalAs(UnmanagedType.IUnknown)] object pUnknown);
    /// <summary>
    /// LockStore and UnlockStore must be paired. The lock blocks other threads from changing the
    /// attributes while several items are read together.
    /// </summary>
    [PreserveSig] int LockStore();
    [PreserveSig] int UnlockStore();
    [PreserveSig] int GetCount(out int pcItems);
    [PreserveSig] int GetItemByIndex(int unIndex, out Guid pguidKey, IntPtr pValue);
    [PreserveSig] int CopyAllItems(IMFMediaType pDest);
    /// <summary>
    /// The major type is a GUID that separates categories such as audio and video.
    /// </summary>
    [PreserveSig] int GetMajorType(out Guid pguidMajorType);
    [PreserveSig] int IsCompressedFormat([MarshalAs(UnmanagedType.Bool)] out bool pfCompressed);
    /// <summary>
    /// pdwFlags is a bitmask that reports which parts of the two types match, so a failing HRESULT
    /// and a partial match are different results.
    /// </summary>
    [PreserveSig] int IsEqual(IMFMediaType pIMediaType, out int pdwFlags);
    /// <summary>
    /// GetRepresentation and FreeRepresentation must be called as a pair with the same
    /// representation GUID.
    /// </summary>
    [PreserveSig] int GetRepresentation(Guid guidRepresentation, out IntPtr ppvRepresentation);
    /// <summary>
    /// The pointer passed here must be the one that GetRepresentation returned for the same GUID.
    /// </summary>
    [PreserveSig] int FreeRepresentation(Guid guidRepresentation, IntPtr pvRepresentation);
}
