using Wasmtime;

namespace Prisara.Core.Games;

/// <summary>
/// One frame's input to a game: the held buttons and the pointer.
/// </summary>
public readonly partial record struct GameInput(
    int Buttons = 0, int PointerX = 0, int PointerY = 0, bool PointerDown = false);

/// <summary>
/// A game that will not run — oversized, not valid wasm, needs something it wasn't
/// given, or did not start. The message is meant for its author.
/// </summary>
public sealed class GameRejectedException(string message) : Exception(message);

/// <summary>
/// A sealed, deterministic, offline game: an embedded wasmtime instance that asks
/// the world for nothing but its own memory. No host functions, no imports, no
/// tables, no threads — and <see cref="GameLimits"/> on the rest.
/// </summary>
public sealed class WasmGame : IDisposable
{
    public const int Width = 240;
    public const int Height = 160;
    /// <summary>
    /// 240 × 160 pixels × 4 RGBA bytes = 153,600 bytes, read straight from game memory.
    /// </summary>
    public const int FrameBytes = Width * Height * 4;
    public const int Abi = 1;

    private readonly GameLimits _limits;
    private readonly Engine _engine;
    private readonly Store _store;
    private readonly Module _module;
    private readonly Instance _instance;
    private readonly Memory _memory;
    private readonly Action<int> _init;
    private readonly Action<int, int, int, int, int> _frame;
    private readonly Func<int> _framebuffer;
    private readonly Func<int>? _savePtr;
    private readonly Func<int>? _saveLen;
    private bool _started;
    private bool _disposed;

    /// <summary>A trap, a rejection or running dry — permanent for this instance.</summary>
    public bool Halted { get; private set; }
    public string? HaltReason { get; private set; }

    public long MemoryBytes => _memory.GetLength();

    /// <summary>Fuel the last <see cref="Start"/> used (instrumentation).</summary>
    public ulong LastInitFuel { get; private set; }
    /// <summary>Fuel the last frame used (instrumentation).</summary>
    public ulong LastFrameFuel { get; private set; }

    /// <summary>
    /// Throws GameRejectedException for any missing export. Instantiate then disposes the store and
    /// module, and Load disposes the engine.
    /// </summary>
    private WasmGame(Engine engine, Store store, Module module, Instance instance, GameLimits limits)
    {
        _engine = engine;
        _store = store;
        _module = module;
        _instance = instance;
        _limits = limits;

        // Export names and signatures are the ABI. A typed lookup with a different signature
        // counts as missing.
        _memory = instance.GetMemory("memory")
            ?? throw new GameRejectedException("The game must export its memory as \"memory\".");
        Func<int> abi = instance.GetFunction<int>("prisara_abi")
            ?? throw new GameRejectedException("The game must export prisara_abi() -> i32.");
        _init = instance.GetAction<int>("init")
            ?? throw new GameRejectedException("The game must export init(seed: i32).");
        _frame = instance.GetAction<int, int, int, int, int>("frame")
            ?? throw new GameRejectedException("The game must export frame(dt, buttons, pointer_x, pointer_y, pointer_down: i32).");
        _framebuffer = instance.GetFunction<int>("framebuffer")
            ?? throw new GameRejectedException("The game must export framebuffer() -> i32.");
        // Saves are optional: both exports must be present, or ReadSave and RestoreSave do
        // nothing.
        _savePtr = instance.GetFunction<int>("save_ptr");
        _saveLen = instance.GetFunction<int>("save_len");

        // Even the version probe runs under a fuel budget — a game must not be able
        // to stall loading by spinning inside it.
        _store.Fuel = limits.InitFuel;
        // The probe runs under InitFuel, so a spinning prisara_abi runs dry and is refused, like a
        // trapping one, instead of hanging the load.
        int abiVersion;
        try { abiVersion = abi(); }
        catch (WasmtimeException ex) { throw new GameRejectedException("The game could not start: " + ex.Message); }
        if (abiVersion != Abi)
        {
            throw new GameRejectedException($"This game speaks prisara-game ABI {abiVersion}; the browser only runs ABI {Abi}.");
        }
    }

    // ---------------- Loading ----------------

    /// <summary>Loads and vets one game. Nothing runs yet: <see cref="Start"/> does.</summary>
    /// <exception cref="GameRejectedException">Too big, not wasm, or distrusted by shape.</exception>
    public static WasmGame Load(ReadOnlySpan<byte> wasm, GameLimits? limits = null)
    {
        // Defaults, in order: 1 MiB module, 16 MiB memory, 200M init fuel, 20M frame fuel, 4096
        // save bytes, 512 KiB stack.
        limits ??= new GameLimits();
        if (wasm.Length == 0)
        {
            throw new GameRejectedException("The game is empty.");
        }
        if (wasm.Length > limits.MaxModuleBytes)
        {
            throw new GameRejectedException($"The game is {wasm.Length:N0} bytes; the limit here is {limits.MaxModuleBytes:N0}.");
        }

        Engine engine = NewEngine(limits);
        try
        {
            Module module;
            try
            {
                module = Module.FromBytes(engine, "game", wasm);
            }
            catch (WasmtimeException ex)
            {
                throw new GameRejectedException("Not a valid WebAssembly module: " + ex.Message);
            }
            return Instantiate(engine, module, limits);
        }
        catch
        {
            engine.Dispose();
            throw;
        }
    }

    /// <summary>Testing door for WAT, with the same engine config and vetting and no size cap.</summary>
    internal static WasmGame LoadText(string wat, GameLimits? limits = null)
    {
        limits ??= new GameLimits();
        Engine engine = NewEngine(limits);
        try
        {
            Module module;
            try
            {
                module = Module.FromText(engine, "game", wat);
            }
            catch (WasmtimeException ex)
            {
                throw new GameRejectedException("Not a valid WebAssembly module: " + ex.Message);
            }
            return Instantiate(engine, module, limits);
        }
        catch
        {
            engine.Dispose();
            throw;
        }
    }

    private static Engine NewEngine(GameLimits limits)
    {
        Config config = new Config()
            // fuel is the only thing that stops `loop {}`
            .WithFuelConsumption(true)
            // no threads, ever — a deterministic step is the whole promise
            .WithWasmThreads(false)
            .WithMaximumStackSize(limits.MaxStackBytes);
        return new Engine(config);
    }

    private static WasmGame Instantiate(Engine engine, Module module, GameLimits limits)
    {
        // The whole contract: nothing to import, so nothing to hand a game.
        if (module.Imports.Count > 0)
        {
            // Only the first import is named, which is enough to tell the author why the game was
            // refused.
            Import first = module.Imports[0];
            module.Dispose();
            throw new GameRejectedException($"The game asks the host for \"{first.ModuleName}.{first.Name}\". Games are given no host functions, memory or tables.");
        }

        Store store = new(engine);
        try
        {
            // One instance, one memory and one table. Memory growth past MaxMemoryBytes fails
            // inside the game instead of taking host memory.
            store.SetLimits(
                memorySize: limits.MaxMemoryBytes,
                tableElements: 10_000,
                instances: 1,
                tables: 1,
                memories: 1);
            // Start functions and data initialisers run during instantiation, so fuel must be set
            // before it.
            store.Fuel = limits.InitFuel;

            Instance instance;
            try
            {
                // A trap or fuel exhaustion here surfaces as WasmtimeException and becomes a
                // rejection.
                using var linker = new Linker(engine);
                instance = linker.Instantiate(store, module);
            }
            catch (WasmtimeException ex)
            {
                throw new GameRejectedException("The game could not start: " + ex.Message);
            }
            return new WasmGame(engine, store, module, instance, limits);
        }
        catch
        {
            store.Dispose();
            module.Dispose();
            throw;
        }
    }

    /// <summary>Calls <c>init(seed)</c> once, under fuel. Idempotent.</summary>
    public void Start(int seed)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started || Halted)
        {
            return;
        }
        // Set before running so a trapping init is never retried, and the game stays halted.
        _started = true;
        Guarded(() =>
        {
            // Each call gets a fresh budget, so fuel left over never carries into the next call.
            // Used = budget − remaining.
            _store.Fuel = _limits.InitFuel;
            _init(seed);
            LastInitFuel = _limits.InitFuel - _store.Fuel;
            // A bad framebuffer pointer is caught at start and halts the game before the first
            // frame.
            CheckFrameBuffer();
        });
    }

    /// <summary>One tick. Returns <c>false</c> once halted.</summary>
    public bool Frame(int dtMs, GameInput input)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (Halted)
        {
            return false;
        }
        if (!_started)
        {
            // A game the host never started is started now, seeded from the clock.
            Start(Environment.TickCount);
        }
        if (Halted)
        {
            return false; // a game the host refuses to start is a halted game
        }
        int buttons = input.Buttons;
        // Clamped to the framebuffer, so a game only ever sees x in 0..239 and y in 0..159.
        int x = Math.Clamp(input.PointerX, 0, Width - 1);
        int y = Math.Clamp(input.PointerY, 0, Height - 1);
        Guarded(() =>
        {
            _store.Fuel = _limits.FrameFuel;
            // dt is clamped to 0..1000 ms, so a long stall arrives as at most one second.
            _frame(Math.Clamp(dtMs, 0, 1000), buttons, x, y, input.PointerDown ? 1 : 0);
            LastFrameFuel = _limits.FrameFuel - _store.Fuel;
        });
        return !Halted;
    }

    /// <summary>Copies <see cref="FrameBytes"/> RGBA bytes from the game's own memory.</summary>
    public bool CopyFrame(Span<byte> rgba)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (rgba.Length < FrameBytes)
        {
            throw new ArgumentException($"Need {FrameBytes} bytes.", nameof(rgba));
        }
        try
        {
            // The pointer is re-read on every copy because the game may move its buffer or shrink
            // bounds. A bad one halts the game. It runs on a fresh frame budget, not on what the
            // last frame left.
            _store.Fuel = _limits.FrameFuel;
            int pointer = CheckFrameBuffer();
            // The span is copied out at once; memory growth can invalidate spans.
            Span<byte> frame = _memory.GetSpan(pointer, FrameBytes);
            frame.CopyTo(rgba);
            return true;
        }
        catch (Exception ex) when (ex is WasmtimeException or GameRejectedException)
        {
            Halt("framebuffer: " + ex.Message);
            return false;
        }
    }

    public byte[] ReadSave()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_savePtr is null || _saveLen is null || Halted)
        {
            return [];
        }
        try
        {
            _store.Fuel = _limits.FrameFuel;
            int pointer = _savePtr();
            // The game's length is capped at MaxSaveBytes. A negative length or pointer, or a
            // range past memory, yields an empty save.
            int length = Math.Min(_saveLen(), _limits.MaxSaveBytes);
            // Widened to long so pointer + length cannot wrap past int.MaxValue.
            if (length <= 0 || pointer < 0 || (long)pointer + length > _memory.GetLength())
            {
                return [];
            }
            return _memory.GetSpan(pointer, length).ToArray();
        }
        catch (WasmtimeException)
        {
            return [];
        }
    }

    public void RestoreSave(byte[] saved)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A restore only applies before Start, so init sees the restored state. After start it is
        // ignored.
        if (_started || Halted || _savePtr is null || _saveLen is null || saved.Length == 0)
        {
            return;
        }
        Guarded(() =>
        {
            int pointer = _savePtr();
            // Copies the smallest of the game's size, the cap and the data given. Any extra saved
            // bytes are dropped.
            int length = Math.Min(Math.Min(_saveLen(), _limits.MaxSaveBytes), saved.Length);
            if (length <= 0 || pointer < 0 || (long)pointer + length > _memory.GetLength())
            {
                return;
            }
            saved.AsSpan(0, length).CopyTo(_memory.GetSpan(pointer, length));
        });
    }

    /// <summary>Returns the pointer, or throws if it leaves the game's memory.</summary>
    private int CheckFrameBuffer()
    {
        int pointer = _framebuffer();
        if (pointer < 0 || (long)pointer + FrameBytes > _memory.GetLength())
        {
            throw new GameRejectedException($"framebuffer() points outside the game's memory ({pointer}).");
        }
        return pointer;
    }

    private void Guarded(Action call)
    {
        try
        {
            call();
        }
        catch (WasmtimeException ex)
        {
            Halt(TrapReason(ex.Message));
        }
        catch (GameRejectedException ex)
        {
            Halt(ex.Message);
        }
    }

    private static string TrapReason(string message)
    {
        // The first line mentioning a trap, fuel or the call stack wins. Otherwise the last line
        // that is not a generic wrapper is used, and "the game trapped" is the last resort.
        string[] lines = [.. message.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0)];
        string? trap = lines.FirstOrDefault(l =>
            l.Contains("wasm trap", StringComparison.OrdinalIgnoreCase)
            || l.Contains("fuel", StringComparison.OrdinalIgnoreCase)
            || l.Contains("call stack", StringComparison.OrdinalIgnoreCase));
        return trap
            ?? lines.LastOrDefault(l => !l.StartsWith("error while executing", StringComparison.OrdinalIgnoreCase))
            ?? "the game trapped";
    }

    private void Halt(string reason)
    {
        Halted = true;
        // Capped at 200 characters because the text comes from the game or the runtime.
        HaltReason = reason.Length > 200 ? reason[..200] : reason;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        // Disposed in reverse order of creation: store, then module, then engine.
        _store.Dispose();
        _module.Dispose();
        _engine.Dispose();
    }
}
