using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace DordaNia.Core.Audio.DSP;

public sealed class VstPlugin : IDisposable
{
    // ── State ────────────────────────────────────────────────────

    private nint _libHandle;
    private nint _effect;

    private AudioMasterProc?    _masterCallback;
    private DispatchProc?       _dispatcher;
    private ProcessReplacingProc? _processReplacing;

    private float  _sampleRate = 44100f;
    private int    _blockSize  = 1024;

    private int _processing;   // 0 = idle, 1 = mid-call; used as an interlocked spinlock
    private bool _disposed;

    // ── VST2 opcodes ─────────────────────────────────────────────

    private const int EffOpen             = 0;
    private const int EffClose            = 1;
    private const int EffSetSampleRate    = 10;
    private const int EffSetBlockSize     = 11;
    private const int EffMainsChanged     = 12;
    private const int EffEditGetRect      = 13;
    private const int EffEditOpen         = 14;
    private const int EffEditClose        = 15;
    private const int EffGetEffectName    = 45;
    private const int EffGetProductString = 48;

    // AEffect struct byte offsets (Windows, 64-bit)
    private const int OffDispatcher     = 8;
    private const int OffNumInputs      = 48;
    private const int OffNumOutputs     = 52;
    private const int OffProcessReplacing = 120;

    // ── Public surface ───────────────────────────────────────────

    public int  NumInputs  { get; private set; }
    public int  NumOutputs { get; private set; }
    public bool IsLoaded   => _effect != 0 && !_disposed;

    public string PluginName { get; private set; } = "";

    // ── Load ─────────────────────────────────────────────────────

    public void Load(string dllPath, float sampleRate, int blockSize)
    {
        Unload();
        _sampleRate = sampleRate;
        _blockSize  = blockSize;

        _libHandle = NativeLibrary.Load(dllPath);

        // The legacy "main" export is tried when VSTPluginMain is missing.
        if (!NativeLibrary.TryGetExport(_libHandle, "VSTPluginMain", out nint mainProc) &&
            !NativeLibrary.TryGetExport(_libHandle, "main",          out mainProc))
        {
            NativeLibrary.Free(_libHandle);
            _libHandle = 0;
            throw new InvalidOperationException("Entry point VSTPluginMain not found — not a VST2 plugin.");
        }

        // The delegate is kept in a field because the native plugin holds its function pointer. If
        // the GC collected it, any callback would crash.
        _masterCallback = OnAudioMaster;
        var mainFn = Marshal.GetDelegateForFunctionPointer<VstMainProc>(mainProc);
        _effect    = mainFn(_masterCallback);

        if (_effect == 0)
        {
            NativeLibrary.Free(_libHandle);
            _libHandle = 0;
            throw new InvalidOperationException("Plugin returned null AEffect pointer.");
        }

        // Cache function pointers out of the struct
        nint dispPtr = Marshal.ReadIntPtr(_effect, OffDispatcher);
        nint procPtr = Marshal.ReadIntPtr(_effect, OffProcessReplacing);

        _dispatcher       = Marshal.GetDelegateForFunctionPointer<DispatchProc>(dispPtr);
        _processReplacing = Marshal.GetDelegateForFunctionPointer<ProcessReplacingProc>(procPtr);

        NumInputs  = Marshal.ReadInt32(_effect, OffNumInputs);
        NumOutputs = Marshal.ReadInt32(_effect, OffNumOutputs);

        // Standard lifecycle — order matters
        Dispatch(EffOpen,           0, 0, 0f);
        Dispatch(EffSetSampleRate,  0, 0, sampleRate);
        Dispatch(EffSetBlockSize,   0, blockSize, 0f);
        Dispatch(EffMainsChanged,   0, 1, 0f);   // resume

        PluginName = ReadString(EffGetEffectName);
        if (string.IsNullOrWhiteSpace(PluginName))
            PluginName = ReadString(EffGetProductString);
        if (string.IsNullOrWhiteSpace(PluginName))
            PluginName = Path.GetFileNameWithoutExtension(dllPath);
    }

    // ── Audio ────────────────────────────────────────────────────

    /// <summary>
    /// Processes stereo audio in-place. Skipped when another Process call is
    /// already in progress.
    /// </summary>
    public unsafe void Process(float[] left, float[] right, int frameCount)
    {
        if (!IsLoaded || _processReplacing is null) return;
        // If another thread is already inside this call, the block is skipped rather than waited
        // on, and the audio passes through unprocessed.
        if (Interlocked.CompareExchange(ref _processing, 1, 0) != 0) return;

        try
        {
            fixed (float* pL = left, pR = right)
            {
                // Input and output pointers are the same buffers, so processReplacing writes over
                // the input in place.
                float** inputs = stackalloc float*[2];
                inputs[0] = pL; inputs[1] = pR;

                float** outputs = stackalloc float*[2];
                outputs[0] = pL; outputs[1] = pR;

                _processReplacing(_effect, inputs, outputs, frameCount);
            }
        }
        finally
        {
            Interlocked.Exchange(ref _processing, 0);
        }
    }

    // ── GUI ──────────────────────────────────────────────────────

    /// <summary>
    /// Returns editor window size from effEditGetRect.  Falls back to 640×480 if unavailable.
    /// </summary>
    public unsafe (int W, int H) GetEditorSize()
    {
        if (!IsLoaded) return (640, 480);
        nint rectPtr = 0;
        // The plugin writes a pointer to its rectangle into rectPtr. The fields are read as
        // shorts: top, left, bottom, right.
        DispatchRaw(EffEditGetRect, 0, 0, &rectPtr, 0f);
        if (rectPtr == 0) return (640, 480);
        short top = Marshal.ReadInt16(rectPtr, 0);
        short left = Marshal.ReadInt16(rectPtr, 2);
        short bot = Marshal.ReadInt16(rectPtr, 4);
        short right = Marshal.ReadInt16(rectPtr, 6);
        int w = right - left;
        int h = bot - top;
        return (w > 0 ? w : 640, h > 0 ? h : 480);
    }

    /// <summary>
    /// Opens the native VST editor into the given Win32 HWND.
    /// </summary>
    public unsafe void OpenEditor(nint hwnd)
    {
        if (!IsLoaded) return;
        DispatchRaw(EffEditOpen, 0, 0, (void*)hwnd, 0f);
    }

    /// <summary>
    /// Closes the editor if open. Safe to call when no editor is open.
    /// </summary>
    public void CloseEditor()
    {
        if (!IsLoaded) return;
        try { Dispatch(EffEditClose, 0, 0, 0f); } catch { }
    }

    // ── ResetState ───────────────────────────────────────────────

    /// <summary>
    /// Cycles effMainsChanged(0→1) to clear the plugin's internal DSP/tail state.
    /// Spins briefly to let any in-flight Process call finish first.
    /// </summary>
    public void ResetState()
    {
        if (!IsLoaded) return;

        // Spin up to ~100 ms waiting for any in-flight Process to finish
        long deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 10;
        // The flag is taken for the whole cycle, so no Process call overlaps it: blocks that come
        // meanwhile pass through unprocessed. If the wait gives up after 100 ms, the reset is skipped.
        while (Interlocked.CompareExchange(ref _processing, 1, 0) != 0)
        {
            if (Stopwatch.GetTimestamp() > deadline) return;
            Thread.SpinWait(50);
        }

        try
        {
            Dispatch(EffMainsChanged, 0, 0, 0f);  // suspend
            Dispatch(EffMainsChanged, 0, 1, 0f);  // resume
        }
        catch { }
        finally { Interlocked.Exchange(ref _processing, 0); }
    }

    // ── Dispatch / Unload ────────────────────────────────────────

    private unsafe nint Dispatch(int opcode, int index, nint value, float opt)
        => _dispatcher!(_effect, opcode, index, value, null, opt);

    private unsafe nint DispatchRaw(int opcode, int index, nint value, void* ptr, float opt)
        => _dispatcher!(_effect, opcode, index, value, ptr, opt);

    private unsafe string ReadString(int opcode)
    {
        // The 256-byte buffer sets the upper bound on what the plugin may write for a name. The
        // text ends at the first NUL.
        byte[] arr = new byte[256];
        fixed (byte* p = arr)
            _dispatcher!(_effect, opcode, 0, 0, p, 0f);

        int nul = Array.IndexOf(arr, (byte)0);
        return Encoding.UTF8.GetString(arr, 0, nul < 0 ? arr.Length : nul).Trim('\0');
    }

    private void Unload()
    {
        if (_effect != 0)
        {
            // The plugin is suspended, then closed, and only after that is the library freed.
            // Freeing first would leave the dispatcher pointing into unloaded code.
            try { Dispatch(EffMainsChanged, 0, 0, 0f); } catch { }  // suspend
            try { Dispatch(EffClose,        0, 0, 0f); } catch { }
            _effect = 0;
        }

        _dispatcher       = null;
        _processReplacing = null;
        _masterCallback   = null;

        if (_libHandle != 0)
        {
            NativeLibrary.Free(_libHandle);
            _libHandle = 0;
        }

        PluginName = "";
    }

    // ── audioMaster callback ─────────────────────────────────────

    private const int AudioMasterVersion      = 1;
    private const int AudioMasterGetSampleRate= 16;
    private const int AudioMasterGetBlockSize = 17;
    private const int AudioMasterGetSpeaker   = 20;

    private nint OnAudioMaster(nint effect, int opcode, int index, nint value, nint ptr, float opt)
    {
        return opcode switch
        {
            AudioMasterVersion       => 2400,
            AudioMasterGetSampleRate => (nint)_sampleRate,
            AudioMasterGetBlockSize  => _blockSize,
            AudioMasterGetSpeaker    => 0,
            _ => 0
        };
    }

    // ── Dispose ──────────────────────────────────────────────────

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Waits for an in-flight Process and keeps later ones out, so the library is never freed
        // under a native call.
        while (Interlocked.CompareExchange(ref _processing, 1, 0) != 0) Thread.SpinWait(50);
        Unload();
    }

    // ── Native delegates ─────────────────────────────────────────

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint AudioMasterProc(nint effect, int opcode, int index, nint value, nint ptr, float opt);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate nint DispatchProc(nint effect, int opcode, int index, nint value, void* ptr, float opt);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate void ProcessReplacingProc(nint effect, float** inputs, float** outputs, int frameCount);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint VstMainProc(AudioMasterProc audioMaster);
}

/// <summary>
/// Process-wide singleton — only one VST plugin loaded at a time.
/// </summary>
public static class VstPluginHost
{
    private static VstPlugin? _current;
    public static VstPlugin? Current => _current;
    public static string?    CurrentPath { get; private set; }

    /// <summary>
    /// Loads a plugin; unloads the previous one first.
    /// Returns the plugin name on success, throws on failure.
    /// </summary>
    public static string LoadPlugin(string dllPath, float sampleRate = 44100f, int blockSize = 1024)
    {
        // Same DLL already loaded and still running — skip reload
        if (_current?.IsLoaded == true &&
            string.Equals(CurrentPath, dllPath, StringComparison.OrdinalIgnoreCase))
            return _current.PluginName;

        // Detach reference first so the processing thread sees null and stops
        // submitting new buffers to the old plugin.
        var old = _current;
        // While the new plugin loads, Current is null and audio passes through. If Load throws,
        // the old plugin is disposed all the same and none stays loaded.
        _current     = null;
        CurrentPath  = null;

        var plugin = new VstPlugin();
        try { plugin.Load(dllPath, sampleRate, blockSize); }
        catch { old?.Dispose(); throw; }
        _current    = plugin;
        CurrentPath = dllPath;

        // The old plugin is disposed only after the new one is published, so processing never sees
        // a half-torn-down instance.
        old?.Dispose();
        return plugin.PluginName;
    }

    /// <summary>
    /// Cycles effMainsChanged on the current plugin to flush its internal state.
    /// </summary>
    public static void ResetState() => _current?.ResetState();

    public static void Unload()
    {
        // The reference is cleared before Dispose, so new readers stop picking up the plugin
        // before it is torn down.
        var old      = _current;
        _current     = null;
        CurrentPath  = null;
        if (old is null) return;
        old.Dispose();
    }
}
