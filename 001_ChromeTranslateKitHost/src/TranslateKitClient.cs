/*
 * Loads the translation library named by the inventory and binds its exports as delegates. The
 * library's file reads are served from managed callbacks that map virtual package paths back to
 * the package directories. The constructor registers those callbacks, creates the kit handle and
 * configures the packages. TranslateMany then creates one translator per call and feeds each text
 * through it, rebuilding the translator once when a call fails or returns nothing for non-empty
 * input. Dispose deletes the kit before unloading the library.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace ChromeTranslateKitHost;

internal sealed class TranslateKitClient : IDisposable
{
    /// <summary>
    /// Each native step gets at most two tries, with a 25 ms pause between them.
    /// </summary>
    private const int NativeTranslationAttemptLimit = 2;
    private const int NativeTranslationRetryDelayMilliseconds = 25;
    private readonly nint _library;
    private readonly ChromeTranslateKitInventory _inventory;
    private readonly DeleteKitFn _deleteKit;
    private readonly SetPackagesFn _setPackages;
    private readonly CreateTranslatorFn _createTranslator;
    private readonly DeleteTranslatorFn _deleteTranslator;
    private readonly TranslateFn _translate;
    /// <summary>
    /// The callback delegates are held in fields so they stay reachable while the library keeps
    /// function pointers made from them; a collected delegate would leave those pointers dangling.
    /// </summary>
    private readonly FileExistsFn _fileExists;
    private readonly OpenMapFn _openMap;
    private readonly DeleteMapFn _deleteMap;
    private readonly MapDataFn _mapData;
    private readonly MapLengthFn _mapLength;
    /// <summary>
    /// Kit handle, set to zero after deletion so a second Dispose does not delete it again.
    /// </summary>
    private nuint _kit;

    /// <summary>
    /// Reset at the start of each non-empty TranslateMany and incremented for every retry, whether
    /// in translator creation or in any chunk.
    /// </summary>
    public int RecoveryCount { get; private set; }

    public TranslateKitClient(ChromeTranslateKitInventory inventory)
    {
        _inventory = inventory;
        _library = NativeLibrary.Load(inventory.LibraryPath);
        var initialize = Export<InitializeStorageFn>("InitializeStorageBackend");
        var createKit = Export<CreateKitFn>("CreateTranslateKit");
        _deleteKit = Export<DeleteKitFn>("DeleteTranslateKit");
        _setPackages = Export<SetPackagesFn>("TranslateKitSetLanguagePackages");
        _createTranslator = Export<CreateTranslatorFn>("TranslateKitCreateTranslator");
        _deleteTranslator = Export<DeleteTranslatorFn>("DeleteTranslator");
        _translate = Export<TranslateFn>("TranslatorTranslate");
        _fileExists = FileExists;
        _openMap = OpenMap;
        _deleteMap = DeleteMap;
        _mapData = MapData;
        _mapLength = MapLength;
        // The storage callbacks are registered before the kit is created, and the trailing
        // user-data value is zero; the callbacks ignore it.
        initialize(_fileExists, _openMap, _deleteMap, _mapData, _mapLength, nuint.Zero);
        _kit = createKit();
        if (_kit == nuint.Zero) throw new InvalidOperationException("TRANSLATEKIT_CREATE_FAILED");
        // Package list from EncodeConfig; its unmanaged copy is freed when the constructor leaves
        // this scope.
        using var packageData = NativeBuffer.From(EncodeConfig(inventory.Packages));
        if (!_setPackages(_kit, packageData.Arg))
        {
            throw new InvalidOperationException("TRANSLATEKIT_PACKAGE_CONFIG_FAILED");
        }
    }

    public string Translate(string source, string target, string text) =>
        TranslateMany(source, target, [text]).Single();

    public IReadOnlyList<string> TranslateMany(
        string source,
        string target,
        IReadOnlyList<string> texts)
    {
        ArgumentNullException.ThrowIfNull(texts);
        // An empty list returns before any translator is created and leaves RecoveryCount
        // unchanged.
        if (texts.Count == 0) return Array.Empty<string>();
        RecoveryCount = 0;
        // The codes are sent as UTF-8 with their length in BufferArg and no terminator. These
        // buffers live through every retry because recreated translators reuse them.
        using var sourceBuffer = NativeBuffer.From(Encoding.UTF8.GetBytes(source));
        using var targetBuffer = NativeBuffer.From(Encoding.UTF8.GetBytes(target));
        var translator = CreateTranslatorWithRecovery(
            source,
            target,
            sourceBuffer.Arg,
            targetBuffer.Arg);
        try
        {
            var results = new string[texts.Count];
            for (var index = 0; index < texts.Count; index++)
            {
                // The translator is passed by ref, so one recreated during a retry is used for
                // later texts and is the one deleted in finally.
                results[index] = TranslateChunkWithRecovery(
                    ref translator,
                    source,
                    target,
                    sourceBuffer.Arg,
                    targetBuffer.Arg,
                    texts[index],
                    index);
            }
            return results;
        }
        finally
        {
            if (translator != nuint.Zero) _deleteTranslator(translator);
        }
    }

    private nuint CreateTranslatorWithRecovery(
        string source,
        string target,
        BufferArg sourceBuffer,
        BufferArg targetBuffer)
    {
        // A zero handle means creation failed. After two failures RecoveryCount has risen by one,
        // and the message names the pair, e.g.
        // TRANSLATEKIT_TRANSLATOR_CREATE_FAILED:de->fr:attempts=2.
        for (var attempt = 1; attempt <= NativeTranslationAttemptLimit; attempt++)
        {
            var translator = _createTranslator(_kit, sourceBuffer, targetBuffer);
            if (translator != nuint.Zero) return translator;
            if (attempt < NativeTranslationAttemptLimit)
            {
                RecoveryCount++;
                Thread.Sleep(NativeTranslationRetryDelayMilliseconds);
            }
        }
        throw new InvalidOperationException(
            $"TRANSLATEKIT_TRANSLATOR_CREATE_FAILED:{source}->{target}:attempts={NativeTranslationAttemptLimit}");
    }

    private string TranslateChunkWithRecovery(
        ref nuint translator,
        string source,
        string target,
        BufferArg sourceBuffer,
        BufferArg targetBuffer,
        string text,
        int index)
    {
        var lastError = "TRANSLATEKIT_TRANSLATE_CHUNK_FAILED";
        for (var attempt = 1; attempt <= NativeTranslationAttemptLimit; attempt++)
        {
            using var textBuffer = NativeBuffer.From(Encoding.UTF8.GetBytes(text));
            var output = string.Empty;
            // The library reports output through this callback. It copies the bytes before
            // returning and decodes them as UTF-8; if called more than once, the last value wins.
            TranslateCallback callback = (value, _) =>
            {
                var outputBytes = new byte[checked((int)value.Size)];
                if (outputBytes.Length > 0) Marshal.Copy(value.Buffer, outputBytes, 0, outputBytes.Length);
                output = Encoding.UTF8.GetString(outputBytes);
            };
            var ok = _translate(translator, textBuffer.Arg, callback, nuint.Zero);
            // Keeps the callback delegate reachable until the native call has returned.
            GC.KeepAlive(callback);
            // Success needs a true return and non-empty output, except that empty input may yield
            // empty output.
            if (ok && (text.Length == 0 || output.Length > 0)) return output;
            lastError = ok ? "TRANSLATEKIT_EMPTY_CHUNK_OUTPUT" : "TRANSLATEKIT_TRANSLATE_CHUNK_FAILED";
            if (attempt >= NativeTranslationAttemptLimit) break;
            RecoveryCount++;
            _deleteTranslator(translator);
            // Cleared before recreating so that, if recreation throws, the finally in
            // TranslateMany skips the already deleted handle.
            translator = nuint.Zero;
            Thread.Sleep(NativeTranslationRetryDelayMilliseconds);
            translator = CreateTranslatorWithRecovery(source, target, sourceBuffer, targetBuffer);
        }
        // The message carries the last failure kind and the chunk index, e.g.
        // TRANSLATEKIT_EMPTY_CHUNK_OUTPUT:3:attempts=2.
        throw new InvalidOperationException(
            $"{lastError}:{index}:attempts={NativeTranslationAttemptLimit}");
    }

    /// <summary>
    /// GetExport throws when the name is not exported, so a missing function fails the constructor.
    /// </summary>
    private T Export<T>(string name) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library, name));

    private bool FileExists(nint name, nuint size, out bool isDirectory, nuint userData)
    {
        // Any error, including a path rejected by ResolveVirtualPath, is reported to the library
        // as a missing entry instead of an exception crossing the native boundary.
        try
        {
            var path = ResolveVirtualPath(name, size);
            isDirectory = Directory.Exists(path);
            return isDirectory || File.Exists(path);
        }
        catch
        {
            isDirectory = false;
            return false;
        }
    }

    private nuint OpenMap(nint name, nuint size, nuint userData)
    {
        try
        {
            var map = new ReadOnlyMap(ResolveVirtualPath(name, size));
            // A GCHandle keeps the map alive, and its pointer is the opaque value returned to the
            // library. Zero signals failure, and DeleteMap releases both the map and the handle.
            return (nuint)GCHandle.ToIntPtr(GCHandle.Alloc(map));
        }
        catch
        {
            return nuint.Zero;
        }
    }

    private static void DeleteMap(nuint value, nuint userData)
    {
        if (value == nuint.Zero) return;
        var handle = GCHandle.FromIntPtr((nint)value);
        // Frees the unmanaged copy first, then the handle itself.
        if (handle.Target is ReadOnlyMap map) map.Dispose();
        handle.Free();
    }

    private static nint MapData(nuint value, nuint userData)
    {
        if (value == nuint.Zero) return 0;
        var map = (ReadOnlyMap?)GCHandle.FromIntPtr((nint)value).Target;
        return map == null ? 0 : map.Pointer;
    }

    private static ulong MapLength(nuint value, nuint userData)
    {
        if (value == nuint.Zero) return 0;
        return ((ReadOnlyMap?)GCHandle.FromIntPtr((nint)value).Target)?.Length ?? 0UL;
    }

    private string ResolveVirtualPath(nint name, nuint size)
    {
        // Maps a name such as X:/2/dict.bin: slashes become backslashes, the digits after X:\
        // select Packages[2], and the remainder is resolved under that package's root. The
        // X:\{index} roots are the ones EncodeConfig assigns.
        var bytes = new byte[checked((int)size)];
        Marshal.Copy(name, bytes, 0, bytes.Length);
        var path = Encoding.ASCII.GetString(bytes).Replace('/', '\\');
        if (!path.StartsWith(@"X:\", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("TRANSLATEKIT_VIRTUAL_PATH_INVALID");
        }
        var separator = path.IndexOf('\\', 3);
        if (separator < 0 || !int.TryParse(path.AsSpan(3, separator - 3), out var index) ||
            index < 0 || index >= _inventory.Packages.Count)
        {
            throw new InvalidDataException("TRANSLATEKIT_PACKAGE_INDEX_INVALID");
        }
        var root = _inventory.Packages[index].Root;
        var fullPath = Path.GetFullPath(Path.Combine(root, path[(separator + 1)..]));
        // DemandExisting rejects a remainder that climbs out of the root with .. or crosses a
        // reparse point, and one that does not exist.
        return ChromeOwnedReadBoundary.DemandExisting(root, fullPath);
    }

    /// <summary>
    /// Writes one field-1 message per package in protobuf wire format. Each message holds the
    /// language codes in fields 1 and 2 and the virtual root X:\{index} in field 3, so list order
    /// fixes the index that ResolveVirtualPath reads back.
    /// </summary>
    private static byte[] EncodeConfig(IReadOnlyList<LanguagePackage> packages)
    {
        using var output = new MemoryStream();
        for (var index = 0; index < packages.Count; index++)
        {
            using var message = new MemoryStream();
            WriteBytes(message, 1, Encoding.UTF8.GetBytes(packages[index].Language1));
            WriteBytes(message, 2, Encoding.UTF8.GetBytes(packages[index].Language2));
            WriteBytes(message, 3, Encoding.UTF8.GetBytes($@"X:\{index}"));
            WriteBytes(output, 1, message.ToArray());
        }
        return output.ToArray();
    }

    private static void WriteBytes(Stream stream, int field, byte[] value)
    {
        // The tag is the field number shifted left 3 bits, OR'd with wire type 2
        // (length-delimited): field 1 gives 0x0A and field 3 gives 0x1A. The length follows as a
        // varint.
        WriteVarint(stream, (ulong)(field << 3 | 2));
        WriteVarint(stream, (ulong)value.Length);
        stream.Write(value);
    }

    private static void WriteVarint(Stream stream, ulong value)
    {
        // Emits seven bits per byte, low bits first, with the high bit set on every byte but the
        // last, so 300 becomes 0xAC 0x02.
        while (value >= 0x80)
        {
            stream.WriteByte((byte)(value | 0x80));
            value >>= 7;
        }
        stream.WriteByte((byte)value);
    }

    public void Dispose()
    {
        if (_kit != nuint.Zero)
        {
            // The kit is deleted while the library that holds DeleteTranslateKit is still loaded.
            _deleteKit(_kit);
            _kit = nuint.Zero;
        }
        if (_library != nint.Zero) NativeLibrary.Free(_library);
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool FileExistsFn(nint name, nuint size, [MarshalAs(UnmanagedType.I1)] out bool isDirectory, nuint userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nuint OpenMapFn(nint name, nuint size, nuint userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DeleteMapFn(nuint map, nuint userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint MapDataFn(nuint map, nuint userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate ulong MapLengthFn(nuint map, nuint userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void InitializeStorageFn(FileExistsFn fileExists, OpenMapFn openMap, DeleteMapFn deleteMap, MapDataFn mapData, MapLengthFn mapLength, nuint userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nuint CreateKitFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool SetPackagesFn(nuint kit, BufferArg arguments);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nuint CreateTranslatorFn(nuint kit, BufferArg source, BufferArg target);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DeleteKitFn(nuint kit);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void DeleteTranslatorFn(nuint translator);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.I1)]
    private delegate bool TranslateFn(nuint translator, BufferArg input, TranslateCallback callback, nuint userData);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void TranslateCallback(BufferArg output, nuint userData);

    /// <summary>
    /// Pointer-and-length pair passed by value to the native calls, in declared field order.
    /// </summary>
    private readonly struct BufferArg
    {
        public BufferArg(nint buffer, nuint size) { Buffer = buffer; Size = size; }
        public nint Buffer { get; }
        public nuint Size { get; }
    }

    /// <summary>
    /// Copies a whole file into unmanaged memory for the library to read. At least one byte is
    /// allocated, so an empty file still gets a non-zero pointer, with Length 0.
    /// </summary>
    private sealed class ReadOnlyMap : IDisposable
    {
        private nint _pointer;

        public ReadOnlyMap(string path)
        {
            var bytes = File.ReadAllBytes(path);
            _pointer = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
            if (bytes.Length > 0) Marshal.Copy(bytes, 0, _pointer, bytes.Length);
            Length = checked((ulong)bytes.Length);
        }

        public nint Pointer => _pointer;
        public ulong Length { get; }

        public void Dispose()
        {
            if (_pointer == nint.Zero) return;
            Marshal.FreeHGlobal(_pointer);
            _pointer = nint.Zero;
        }
    }

    /// <summary>
    /// Unmanaged copy of a byte array, sized the same way as ReadOnlyMap; Arg reports the true
    /// length, so an empty array gives Size 0.
    /// </summary>
    private sealed class NativeBuffer : IDisposable
    {
        private readonly nint _buffer;
        public BufferArg Arg { get; }

        private NativeBuffer(byte[] bytes)
        {
            _buffer = Marshal.AllocHGlobal(Math.Max(1, bytes.Length));
            if (bytes.Length > 0) Marshal.Copy(bytes, 0, _buffer, bytes.Length);
            Arg = new BufferArg(_buffer, (nuint)bytes.Length);
        }

        public static NativeBuffer From(byte[] bytes) => new(bytes);
        public void Dispose() => Marshal.FreeHGlobal(_buffer);
    }
}
