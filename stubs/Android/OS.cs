// Stand-in for Android: Android.OS — the main looper thread, handlers, bundles, build version, file descriptors, power manager.
namespace Android.OS
{
    /// <summary>A message loop on its own thread: messages run in time order, one at a time.</summary>
    public sealed class Looper : Java.Lang.Object
    {
        readonly object _gate = new();
        readonly List<(long due, long seq, Action run, Handler? owner)> _queue = new();
        long _seq;
        readonly Thread _thread;
        int _busy;

        Looper(string name)
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = name };
            _thread.Start();
        }

        static Looper? _main;
        public static Looper? MainLooper => _main ??= new Looper("main");
        public static Looper? MyLooper() => _main != null && Thread.CurrentThread == _main._thread ? _main : null;
        public bool IsCurrentThread => Thread.CurrentThread == _thread;
        public static Exception? LastError;   // what a message threw (the device host reports it)

        static long Now => Environment.TickCount64;

        internal void Enqueue(Action run, long delayMs, Handler? owner = null)
        {
            lock (_gate)
            {
                _queue.Add((Now + Math.Max(0, delayMs), _seq++, run, owner));
                _queue.Sort((a, b) => a.due != b.due ? a.due.CompareTo(b.due) : a.seq.CompareTo(b.seq));
                Monitor.PulseAll(_gate);
            }
        }

        internal void Remove(Action run)
        {
            lock (_gate) _queue.RemoveAll(m => m.run == run);
        }

        internal void RemoveAll(Handler owner)
        {
            lock (_gate) _queue.RemoveAll(m => m.owner == owner);
        }

        /// <summary>True when no message is running and none is due within ms.</summary>
        public bool IsIdle(long ms)
        {
            lock (_gate) return _busy == 0 && (_queue.Count == 0 || _queue[0].due > Now + ms);
        }

        void Loop()
        {
            while (true)
            {
                Action run;
                lock (_gate)
                {
                    while (_queue.Count == 0 || _queue[0].due > Now)
                        Monitor.Wait(_gate, _queue.Count == 0 ? 1000 : (int)Math.Max(1, _queue[0].due - Now));
                    run = _queue[0].run;
                    _queue.RemoveAt(0);
                    _busy = 1;
                }
                try { run(); }
                catch (Exception ex) { LastError = ex; Console.Error.WriteLine("E/Looper: " + ex); }
                finally { lock (_gate) _busy = 0; }
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper _looper;
        public Handler(Looper looper) { _looper = looper; }
        public bool Post(Action action) { _looper.Enqueue(action, 0, this); return true; }
        public bool PostDelayed(Action action, long delayMillis) { _looper.Enqueue(action, delayMillis, this); return true; }
        public void RemoveCallbacks(Action action) => _looper.Remove(action);
        public void RemoveCallbacksAndMessages(Java.Lang.Object? token) => _looper.RemoveAll(this);
    }

    public sealed class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object?> _values = new();
        public void PutCharSequence(string key, string? value) => _values[key] = value;
        public void PutString(string key, string? value) => _values[key] = value;
        public string? GetString(string key) => _values.TryGetValue(key, out var v) ? v?.ToString() : null;
        public string? GetCharSequence(string key) => GetString(key);
    }

    public enum BuildVersionCodes { O = 26, S = 31 }

    public static class Build
    {
        public static class VERSION
        {
            public static BuildVersionCodes SdkInt => (BuildVersionCodes)Android.Runtime.Device.SdkInt;
        }
    }

    /// <summary>A file descriptor the system handed over; Close releases it.</summary>
    public sealed class ParcelFileDescriptor : Java.Lang.Object
    {
        readonly Stream _stream;
        public ParcelFileDescriptor(Stream stream, int fd) { _stream = stream; Fd = fd; }
        public int Fd { get; }
        public Stream Stream => _stream;
        public void Close() => _stream.Dispose();
    }

    public sealed class PowerManager : Java.Lang.Object
    {
        public bool IsIgnoringBatteryOptimizations(string packageName) =>
            packageName == Android.Runtime.Device.PackageName && Android.Runtime.Device.IgnoringBatteryOptimizations;
    }
}
