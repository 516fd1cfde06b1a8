/*
 * Embeds a running WasmGame in a browser page. A DispatcherTimer firing about every 33 ms drives
 * Tick, which passes the elapsed time and the current input to the game, copies its RGBA frame
 * into a WriteableBitmap, and from time to time writes changed save data through the
 * BrowserSession. Key and pointer handlers only update the shared _buttons and pointer fields, and
 * the next Tick reads them. When the game halts, or on Stop or Dispose, the save is flushed.
 * Dispose saves before it disposes the game, because reading the save needs the game to still be
 * alive. The rest of the file holds per-tab state, a feed record, mutable wizard state and a small
 * TextBlock helper.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Prisara.Core.Documents;
using Prisara.Core.Markup;
using Prisara.Core.News;
using Prisara.Core.Registry;
using Prisara.Core.Session;
using Prisara.Core.Games;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Timers;
using Avalonia.Svg.Skia;

namespace Prisara.Browser
{
    public sealed partial class BrowserWindow : Window
    {
        private sealed partial class BrowserTab
        {
            public string Title { get; set; } = "new tab";
            public string Address { get; set; } = "";
            public List<string> History { get; } = new List<string>();
            /// <summary>
            /// History starts empty, so -1 points at no entry.
            /// </summary>
            public int HistoryIndex { get; set; } = -1;
            public HashSet<string> Unlocked { get; } = new HashSet<string>(StringComparer.Ordinal);
            public Dictionary<string, string> Texts { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
            public string ContentHash { get; set; } = "";
            public string PublisherSite { get; set; } = "";
            public string PublisherSpace { get; set; } = "site.inline";
            public string PublisherNote { get; set; } = "";
            public string TttMessage { get; set; } = "Your turn.";
            public int MemoryFirstCard { get; set; } = -1;
            public string HomeQuery { get; set; } = "";
            public List<SiteSummary> HomeResults { get; } = new List<SiteSummary>();
            public string HomeHint { get; set; } =
                "PFS tag search · the query and results stay inside one AES-256-GCM session. Nothing opens until you confirm.";
            public string ReturnAddress { get; set; } = "jttp://start.example/";
            /// <summary>
            /// Images and Visuals are keyed with ordinal comparison, so keys that differ only in
            /// case are kept apart.
            /// </summary>
            public Dictionary<string, Bitmap> Images { get; } = new Dictionary<string, Bitmap>(StringComparer.Ordinal);
            public Dictionary<string, HtmlBlockView.UnlockedVisual> Visuals { get; } = new Dictionary<string, HtmlBlockView.UnlockedVisual>(StringComparer.Ordinal);
        }

        private sealed class FeedSource
        {
            public string Url { get; set; } = "";
            public string Name { get; set; } = "";
            public string FilePath { get; set; } = "";
        }

        // A running interactive game embedded into a browser page. Fresh input
        // every frame, the save checked now and then (and once more on
        // anything that ends the game).
        private sealed class GamePlayer : IDisposable
        {
            private readonly BrowserTab _tab;
            private readonly string _blobId, _site;
            private readonly WasmGame _game;
            private readonly BrowserSession _session;
            private readonly Action<string> _status;
            private readonly WriteableBitmap _bitmap;
            private readonly Image _view;
            private readonly TextBlock _state;
            private readonly DispatcherTimer _timer;
            private readonly Stopwatch _clock = Stopwatch.StartNew();
            /// <summary>
            /// Sized to one full frame so CopyFrame can fill it and Present can push it out without
            /// allocating each tick.
            /// </summary>
            private readonly byte[] _pixels = new byte[WasmGame.FrameBytes];
            private long _lastTick, _lastSaveCheck;
            /// <summary>
            /// Holds the last save bytes known to be stored, and SaveIfChanged compares against it
            /// to avoid rewriting identical data.
            /// </summary>
            private byte[] _lastSave;
            /// <summary>
            /// A bitmask built from ButtonFor values. Key handlers set and clear bits, and Tick
            /// hands the whole mask to the game.
            /// </summary>
            private int _buttons;
            private int _pointerX;
            private int _pointerY;
            private bool _pointerDown;
            private bool _disposed;

            public Border Root { get; }

            public GamePlayer(BrowserTab tab, PageBlock block, string site, WasmGame game,
                              BrowserSession session, Action<string> status)
            {
                _tab = tab; _blobId = block.Id; _site = site;
                _game = game; _session = session; _status = status;
                // Seeded from the game's current save so that the first periodic check does not
                // write back data that was just loaded.
                _lastSave = game.ReadSave();
                // The bitmap matches the game's resolution and byte layout, four bytes per pixel
                // in RGBA order, so Present can copy raw frame bytes without converting them.
                _bitmap = new WriteableBitmap(new PixelSize(WasmGame.Width, WasmGame.Height), new Vector(96, 96),
                                              Avalonia.Platform.PixelFormat.Rgba8888,
                                              Avalonia.Platform.AlphaFormat.Opaque);
                _view = new Image
                {
                    Source = _bitmap, Width = 720, Height = 480,
                    Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left
                };
                // Nearest-neighbour sampling keeps the low-resolution pixels sharp when the image
                // is stretched to 720x480.
                RenderOptions.SetBitmapInterpolationMode(_view, BitmapInterpolationMode.None);

                _state = new TextBlock { FontSize = 9.5, Foreground = new SolidColorBrush(Color.Parse(Green)), Text = "running" };
                var stop = new Button { Content = "STOP", FontSize = 10, Padding = new Thickness(9, 3) };
                stop.Click += (_, _) => Stop();
                var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
                header.Children.Add(new TextBlock
                {
                    Text = block.Id + " · GAME · " + block.Text,
                    FontSize = 10.5, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(Color.Parse(Accent))
                });
                _state.Margin = new Thickness(0, 0, 10, 0);
                _state.VerticalAlignment = VerticalAlignment.Center;
                header.Children.Add(_state);
                Grid.SetColumn(_state, 1);
                header.Children.Add(stop);
                Grid.SetColumn(stop, 2);

                var keys = new TextBlock
                {
                    Text = "arrows or WASD · Z/J/space = A · X/K = B · Enter = start · or use the mouse. Click the picture first.",
                    FontSize = 9, Foreground = new SolidColorBrush(Color.Parse("#8b9bb0")), TextWrapping = TextWrapping.Wrap
                };
                var body = new StackPanel { Spacing = 8, Children = { header, _view, keys } };
                // Focusable lets the border take keyboard focus, and the keyboard handlers are
                // attached to it, so keys only reach the game after it has been focused.
                var border = new Border
                {
                    Background = new SolidColorBrush(Color.Parse("#0a1119")), BorderBrush = new SolidColorBrush(Color.Parse("#25415c")),
                    BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(13), Focusable = true, Child = body
                };
                Root = border;
                Root.KeyDown += OnKeyDown;
                Root.KeyUp += OnKeyUp;
                _view.PointerPressed += OnPointer;
                _view.PointerMoved += OnPointer;
                // Losing capture counts as a release, so the game never sees the mouse held down
                // after the pointer leaves mid-press.
                _view.PointerReleased += (_, _) => _pointerDown = false;
                _view.PointerCaptureLost += (_, _) => _pointerDown = false;

                // Taking the tick baseline just before the first Tick makes the first delta close
                // to zero rather than the time spent building the controls.
                _lastTick = _clock.ElapsedMilliseconds;
                _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) }; // ~30 Hz
                _timer.Tick += (_, _) => Tick();
                _timer.Start();
                // One immediate frame puts a picture on screen without waiting for the first 33 ms
                // interval.
                Tick();
            }

            /// <summary>
            /// Identity is tied to the exact tab instance and block id. A disposed player never
            /// matches, so a caller cannot reuse one.
            /// </summary>
            public bool Matches(BrowserTab tab, string blobId) => !_disposed && ReferenceEquals(_tab, tab) && _blobId == blobId;

            /// <summary>
            /// Removes Root from either kind of parent so that it can be attached elsewhere; a
            /// control can have only one visual parent.
            /// </summary>
            public Control Detach()
            {
                (Root.Parent as Panel)?.Children.Remove(Root);
                if (Root.Parent is Decorator d) d.Child = null;
                return Root;
            }

            public void Focus() => Root.Focus();

            private void Tick()
            {
                if (_disposed) return;
                long now = _clock.ElapsedMilliseconds;
                // This is the real wall-clock gap, not the nominal interval. If the timer fires 41
                // ms after the last tick, the game advances by 41 even though the interval is 33.
                int delta = (int)(now - _lastTick);
                _lastTick = now;
                bool alive = _game.Frame(delta, new GameInput(_buttons, _pointerX, _pointerY, _pointerDown));
                // A frame that cannot be copied is treated like the game ending, so the loop
                // stops.
                if (!_game.CopyFrame(_pixels)) alive = false;
                Present();
                if (!alive)
                {
                    _timer.Stop();
                    _state.Foreground = new SolidColorBrush(Color.Parse(Red));
                    _state.Text = "stopped: " + (_game.HaltReason ?? "the game ended");
                    _status("game stopped · " + (_game.HaltReason ?? "ended"));
                    SaveIfChanged(force: true);
                }
                else if (now - _lastSaveCheck > 3000)
                {
                    _lastSaveCheck = now;
                    SaveIfChanged();
                }
            }

            private void Present()
            {
                using (var fb = _bitmap.Lock())
                {
                    // Four bytes per pixel. When the bitmap stride equals the packed row size, one
                    // block copy is enough; otherwise each row is copied to its own stride-aligned
                    // offset.
                    int row = WasmGame.Width * 4;
                    if (fb.RowBytes == row) System.Runtime.InteropServices.Marshal.Copy(_pixels, 0, fb.Address, _pixels.Length);
                    else for (int y = 0; y < WasmGame.Height; y++)
                        System.Runtime.InteropServices.Marshal.Copy(_pixels, y * row, fb.Address + y * fb.RowBytes, row);
                    _view.InvalidateVisual();
                }
            }

            private void SaveIfChanged(bool force = false)
            {
                try
                {
                    byte[] save = _game.ReadSave();
                    // Even when forced, the next check still skips empty or unchanged saves, so an
                    // empty save is never written.
                    if (!force && save.AsSpan().SequenceEqual(_lastSave)) return;
                    if (save.Length == 0 || save.AsSpan().SequenceEqual(_lastSave)) return;
                    // While the session is locked, _lastSave is left as it is, so a later check
                    // with the session unlocked still sees the data as changed and writes it.
                    if (!_session.IsUnlocked) return;
                    _session.SaveGameData(_site, _blobId, save);
                    _lastSave = save;
                }
                catch (Exception error) { _status("game save failed · " + error.Message); }
            }

            /// <summary>
            /// Stop halts the loop and flushes the save but keeps the game and bitmap. Dispose
            /// still releases them later and saves once more if needed.
            /// </summary>
            private void Stop()
            {
                _timer.Stop();
                SaveIfChanged(force: true);
                _state.Foreground = new SolidColorBrush(Color.Parse("#8b9bb0"));
                _state.Text = "stopped";
                _status("game stopped");
            }

            private void OnPointer(object? sender, PointerEventArgs e)
            {
                var point = e.GetCurrentPoint(_view);
                // The floor of 1 prevents division by zero before layout has given the view a
                // size. The mapping is proportional: a click at half the view's width gives
                // WasmGame.Width / 2.
                double w = Math.Max(1, _view.Bounds.Width), h = Math.Max(1, _view.Bounds.Height);
                _pointerX = (int)(point.Position.X * WasmGame.Width / w);
                _pointerY = (int)(point.Position.Y * WasmGame.Height / h);
                if (e.RoutedEvent == InputElement.PointerPressedEvent)
                {
                    // Only the left button counts as pressed; a right-click updates the position
                    // but leaves the pointer up.
                    _pointerDown = point.Properties.IsLeftButtonPressed;
                    Root.Focus();
                }
                else if (e.RoutedEvent == InputElement.PointerMovedEvent)
                    _pointerDown = _pointerDown && point.Properties.IsLeftButtonPressed;
            }

            /// <summary>
            /// Each action uses its own bit so that several can be held at once. Holding Left and
            /// Space gives 1 | 16 = 17. Unmapped keys give 0 and are ignored.
            /// </summary>
            private static int ButtonFor(Key key) => key switch
            {
                Key.Left or Key.A => 1,
                Key.Right or Key.D => 2,
                Key.Up or Key.W => 4,
                Key.Down or Key.S => 8,
                Key.Space or Key.J or Key.Z => 16,
                Key.K or Key.X => 32,
                Key.Enter => 64,
                _ => 0,
            };

            private void OnKeyDown(object? sender, KeyEventArgs e)
            {
                int button = ButtonFor(e.Key);
                if (button == 0) return;
                _buttons |= button;
                // Marking mapped keys handled keeps them, such as arrows or space, from also
                // acting on surrounding controls.
                e.Handled = true;
            }

            private void OnKeyUp(object? sender, KeyEventArgs e)
            {
                int button = ButtonFor(e.Key);
                if (button == 0) return;
                // Clearing only this key's bit leaves other held keys in place. If Left and A are
                // both held, releasing either one clears bit 1.
                _buttons &= ~button;
                e.Handled = true;
            }

            public void Dispose()
            {
                // Repeated calls do nothing, so Dispose is safe to call after the player has
                // already stopped.
                if (_disposed) return;
                _timer.Stop();
                SaveIfChanged(force: true);
                // The flag is set after the forced save and before the game is disposed. Any Tick
                // that is still queued then returns early instead of touching a disposed game.
                _disposed = true;
                _game.Dispose();
                _bitmap.Dispose();
            }
        }

        /// <summary>
        /// A plain mutable record with public fields, read and written directly by its users with
        /// no validation. Step starts at 0 and Share at true.
        /// </summary>
        private sealed class Wizard
        {
            public int Step;
            public string Title = "", Tagline = "", Author = "";
            public string Accent = "#7be0ff";
            public string FileName;
            public byte[] Wasm;
            public GameInspection Look;
            public readonly List<string> Log = new List<string>();
            public string Problem;
            public bool Share = true;
            public bool Busy;
            public GameEntry Result;
            public string SharedAs;
            public string ShareProblem;
        }

    }

    internal static class TextBlockExtensions
    {
        /// <summary>
        /// Sets wrapping on the same instance and returns it, so it can be chained inline where a
        /// TextBlock is built.
        /// </summary>
        public static TextBlock WithWrap(this TextBlock text)
        {
            text.TextWrapping = TextWrapping.Wrap;
            return text;
        }
    }
}
