// Stand-in for the Android device: installs the app, launches its launcher activity, prints the screen and takes plain commands on stdin.
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;

var app = typeof(LastWar.Collector.MainActivity).Assembly;
var dataDir = args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "lastwar-device");
Device.Quiet = Environment.GetEnvironmentVariable("DEVICE_LOG") == null;
Device.Install(dataDir, AppContext.BaseDirectory, app);
// The device's own settings survive a restart of the app.
var settingsFile = Path.Combine(dataDir, "device-settings.txt");
if (File.Exists(settingsFile)) foreach (var s in File.ReadAllLines(settingsFile)) Set(s.Split(' '));
Console.WriteLine($"installed {Device.PackageName} {Device.VersionName} ({Device.VersionCode}) data={Device.DataDir}");
var launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
Device.Launch(launcher);
Device.Settle();
int seenToasts = 0, seenUrls = 0, seenScreens = 0, seenTaps = 0, seenTyped = 0, seenSounds = 0, seenVibrations = 0;
string? seenClip = null;
Print();

string? line;
while ((line = Console.ReadLine()) != null)
{
    line = line.Trim();
    if (line.Length == 0) continue;
    var (cmd, arg) = line.IndexOf(' ') is int i and > 0 ? (line[..i], line[(i + 1)..].Trim()) : (line, "");
    if (cmd == "quit") break;
    try { if (!Run(cmd, arg)) Console.WriteLine("? " + line); }
    catch (Exception ex) { Console.WriteLine("! " + (ex.InnerException ?? ex).Message); }
    Device.Settle();
    Print();
}
return;

bool Run(string cmd, string arg)
{
    switch (cmd)
    {
        case "tap": return Dialog(arg) || OnView(arg, v => v.Tap());
        case "longpress": return OnView(arg, v => v.LongPress());
        case "swipe":
            var parts = arg.Split(' ', 2);
            return parts.Length == 2 && OnView(parts[1], v => v.Swipe(parts[0] == "left" ? -400 : 400));
        case "slide":
            var sp = arg.Split(' ', 2);
            var label = Find(sp.Length > 1 ? sp[1] : "");
            var bar = Views().SkipWhile(v => v != label).OfType<SeekBar>().FirstOrDefault();
            if (bar == null || !int.TryParse(sp[0], out var n)) return false;
            Device.RunOnMain(() => bar.SetProgressFromUser(n));
            return true;
        case "back": Device.Back(); return true;
        case "allow": case "deny":
            var screen = Device.Pending.Count > 0 ? Device.Pending[^1].Screen : null;
            Intent? data = null;
            // `allow URI` picks that sound; plain `allow` the default one.
            if (screen?.Action == Android.Media.RingtoneManager.ActionRingtonePicker)
                data = new Intent().PutExtra(Android.Media.RingtoneManager.ExtraRingtonePickedUri, arg.Length > 0
                    ? Android.Net.Uri.Parse(arg) : Android.Media.RingtoneManager.GetDefaultUri(Android.Media.RingtoneType.Notification));
            return Device.AnswerResult(cmd == "allow", data);
        case "set":
            if (!Set(arg.Split(' '))) return false;
            File.AppendAllLines(settingsFile, new[] { arg });
            Device.ReturnToApp();
            return true;
        case "start":
            var type = app.GetTypes().FirstOrDefault(t => t.Name == arg && typeof(Activity).IsAssignableFrom(t));
            if (type == null) return false;
            Device.Launch(type);
            return true;
        case "boot":
            Device.SendBroadcast(new Intent(Intent.ActionBootCompleted));
            return true;
        case "wait":
            Thread.Sleep((int)(double.Parse(arg) * 1000));
            return true;
    }
    return false;
}

bool Set(string[] kv)
{
    if (kv.Length != 2) return false;
    bool on = kv[1] == "on";
    switch (kv[0])
    {
        case "overlay": Device.CanDrawOverlays = on; break;
        case "battery": Device.IgnoringBatteryOptimizations = on; break;
        case "installs": Device.CanRequestPackageInstalls = on; break;
        case "accessibility":
            var svc = app.GetTypes().First(t => typeof(Android.AccessibilityServices.AccessibilityService).IsAssignableFrom(t));
            Device.RunOnMain(() => { if (on) AccessibilityBinding.Bind(svc); else AccessibilityBinding.Unbind(); });
            break;
        default: return false;
    }
    return true;
}

// A dialog button or item with that text.
bool Dialog(string text)
{
    foreach (var d in Device.Dialogs.AsEnumerable().Reverse().ToArray())
    {
        foreach (var (which, label) in d.Buttons)
            if (label == text) { Device.RunOnMain(() => d.ClickButton(which)); return true; }
        int idx = Array.IndexOf(d.Items ?? Array.Empty<string>(), text);
        if (idx >= 0) { Device.RunOnMain(() => d.ClickItem(idx)); return true; }
    }
    return false;
}

bool OnView(string text, Func<View, View?> act)
{
    var v = Find(text);
    if (v == null) return false;
    Device.RunOnMain(() => act(v));
    return true;
}

// The first view whose text is exactly that text, else the first whose text contains it.
static View? Find(string text) => Views().FirstOrDefault(x => x is TextView t && t.Text == text) ?? Views().FirstOrDefault(x => Shows(x, text));

static bool Shows(View v, string text) => v is TextView t && (t.Text == text || text.Length > 0 && t.Text.Contains(text));

// What is on top: the top dialog's view, else the overlay windows, then the top activity.
static IEnumerable<View> Views()
{
    if (Device.Dialogs.Count > 0) return Device.Dialogs[^1].ContentView?.Walk() ?? Enumerable.Empty<View>();
    var roots = Device.Windows.AsEnumerable().Reverse().ToList();
    if (Device.Top?.ContentView is { } c) roots.Add(c);
    return roots.SelectMany(r => r.Walk());
}

void Print()
{
    Console.WriteLine($"──── {Device.Top?.GetType().Name ?? "(home)"} ────");
    foreach (var w in Device.Windows.ToArray()) PrintTree("[overlay] ", w);
    if (Device.Top?.ContentView is { } root) PrintTree("", root);
    foreach (var d in Device.Dialogs.ToArray())
    {
        Console.WriteLine($"[dialog] {d.Title}" + (d.Message != null ? " — " + d.Message : ""));
        if (d.Items != null) foreach (var it in d.Items) Console.WriteLine("  • " + it);
        if (d.ContentView != null) PrintTree("  ", d.ContentView);
        Console.WriteLine("  " + string.Join("  ", d.Buttons.Values.Select(b => $"[{b}]")));
    }
    for (; seenToasts < Device.Toasts.Count; seenToasts++) Console.WriteLine("[toast] " + Device.Toasts[seenToasts]);
    lock (Device.Notifications) foreach (var (id, n) in Device.Notifications) Console.WriteLine($"[notification {id}] {n}");
    for (; seenUrls < Device.OpenedUrls.Count; seenUrls++) Console.WriteLine("[browser] " + Device.OpenedUrls[seenUrls]);
    for (; seenScreens < Device.SystemScreens.Count; seenScreens++) Console.WriteLine("[system screen] " + Device.SystemScreens[seenScreens]);
    lock (Device.Taps) for (; seenTaps < Device.Taps.Count; seenTaps++) Console.WriteLine($"[tap] {Device.Taps[seenTaps].X:0}, {Device.Taps[seenTaps].Y:0}");
    lock (Device.TypedTexts) for (; seenTyped < Device.TypedTexts.Count; seenTyped++) Console.WriteLine("[typed] " + Device.TypedTexts[seenTyped]);
    if (Device.ClipText != seenClip) Console.WriteLine("[clipboard] " + (seenClip = Device.ClipText));
    lock (Device.Sounds) for (; seenSounds < Device.Sounds.Count; seenSounds++) Console.WriteLine($"[sound] {Device.Sounds[seenSounds].Uri} volume {Device.Sounds[seenSounds].Volume * 100:0}%");
    for (; seenVibrations < Device.Vibrations; seenVibrations++) Console.WriteLine("[vibrate]");
    if (Android.OS.Looper.LastError is { } e) { Console.WriteLine("[crash] " + e.Message); Android.OS.Looper.LastError = null; }
}

static void PrintTree(string prefix, View root)
{
    foreach (var v in root.Walk())
    {
        var s = v switch
        {
            SeekBar b => $"<slider {b.Progress}/{b.Max}>",
            CompoundButton c => $"{c.Text} [{(c.Checked ? "on" : "off")}]",
            TextView t when t.Text.Length > 0 => t.Text,
            _ => null,
        };
        if (s != null) Console.WriteLine(prefix + s.Replace("\n", " / "));
    }
}
