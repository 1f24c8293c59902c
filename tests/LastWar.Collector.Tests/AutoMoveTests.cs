// Auto-move (overlay row → accessibility jump at the calibrated spots, else copy) and calibration (drag ✛, save / cancel).
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using LastWar.Collector.Alarms;
using LastWar.Collector.Lists;
using Xunit;

namespace LastWar.Collector.Tests;

public class AutoMoveTests
{
    static readonly (string Key, int X, int Y)[] Spots = { ("search", 980, 210), ("x", 400, 1100), ("y", 700, 1100), ("go", 540, 1400) };

    static Context Ctx()
    {
        TestDevice.Install();
        Device.CanDrawOverlays = true;
        foreach (var (k, x, y) in Spots) AlarmPrefs.SetCalibSpot(k, x, y);
        return Device.App;
    }

    static bool Until(Func<bool> ok)
    {
        for (var end = DateTime.UtcNow.AddSeconds(5); DateTime.UtcNow < end; Thread.Sleep(20))
            if (ok()) return true;
        return ok();
    }

    static TextView? FindText(Func<string, bool> match) => Device.Windows.ToArray()
        .SelectMany(w => w.Walk()).OfType<TextView>().FirstOrDefault(t => match(t.Text ?? ""));

    // A zombie at (612, 345) is collected; the overlay opens and its row card is tapped.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void OverlayRowTapJumpsWhenCalibratedElseCopies(bool calibrated)
    {
        var ctx = Ctx();
        AccessibilityBinding.Bind(typeof(LwAccessibilityService));
        AlarmPrefs.SetAutoMoveOn(true);
        AlarmPrefs.SetCalibrated(calibrated);
        lock (Device.Taps) Device.Taps.Clear();
        lock (Device.TypedTexts) Device.TypedTexts.Clear();
        Device.ClipText = null;
        MapList.Handle("push.world.march.new", new Dictionary<string, object> { ["monsterId"] = 1031010L, ["targetPos"] = 345612L });

        // The window may be left from an earlier install: closed first, then shown afresh.
        OverlayController.Hide();
        Device.Settle();
        OverlayController.Show(ctx);
        Assert.True(Until(() => OverlayController.IsShown));
        Device.RunOnMain(() => FindText(t => t == "🎯")!.Tap());   // the bubble opens the panel
        TextView? coord = null;
        Assert.True(Until(() => (coord = FindText(t => t.StartsWith("(612, 345)"))) != null));
        Device.RunOnMain(() => coord!.Parent!.Parent!.PerformClick());   // the row card

        if (calibrated)
        {
            Assert.True(Until(() => Device.Taps.Count == 4 && Device.TypedTexts.Count == 2));
            Assert.Equal(Spots.Select(s => ((float)s.X, (float)s.Y)), Device.Taps);
            Assert.Equal(new[] { "612", "345" }, Device.TypedTexts);
            Assert.Null(Device.ClipText);
        }
        else
        {
            Assert.Equal("612:345", Device.ClipText);
            Thread.Sleep(200);
            Assert.Empty(Device.Taps);
        }
        // Switching accessibility off unbinds the service: no instance to jump with.
        AccessibilityBinding.Unbind();
        Assert.Null(LwAccessibilityService.Instance);
    }

    [Fact]
    public void CalibrationSaveStoresDraggedSpotsAndCancelKeepsThem()
    {
        var ctx = Ctx();
        AlarmPrefs.SetCalibrated(false);
        int before = Device.Windows.Count;

        // Cancel closes the windows and saves nothing.
        Device.RunOnMain(() => CalibrationOverlay.Start(ctx));
        Assert.Equal(before + 5, Device.Windows.Count);
        Device.RunOnMain(() => FindText(t => t == Loc.T("cancel"))!.PerformClick());
        Assert.Equal(before, Device.Windows.Count);
        Assert.False(AlarmPrefs.Calibrated);

        // Each ✛ starts at its saved spot; dragging the search ✛ by (+50, +30) moves that spot only.
        Device.RunOnMain(() => CalibrationOverlay.Start(ctx));
        var mark = Device.Windows[before].Walk().OfType<TextView>().Single(t => t.Text == "✛");
        long t0 = Environment.TickCount64;
        Device.RunOnMain(() => mark.SendGesture(
            MotionEvent.Obtain(t0, t0, MotionEventActions.Down, 100, 100),
            MotionEvent.Obtain(t0, t0 + 50, MotionEventActions.Move, 130, 120),
            MotionEvent.Obtain(t0, t0 + 90, MotionEventActions.Up, 150, 130)));
        Device.RunOnMain(() => FindText(t => t.StartsWith('[') && t.EndsWith(']'))!.PerformClick());

        Assert.Equal(before, Device.Windows.Count);
        Assert.True(AlarmPrefs.Calibrated);
        Assert.Equal((1030, 240), AlarmPrefs.CalibSpot("search"));
        foreach (var (k, x, y) in Spots.Skip(1)) Assert.Equal((x, y), AlarmPrefs.CalibSpot(k));
    }
}
