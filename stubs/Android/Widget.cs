// Stand-in for Android: widgets (Android.Widget) — text views, buttons, images, layouts, scroll views, seek bars, switches and toasts.
namespace Android.Widget
{
    using Android.Content;
    using Android.Content.Res;
    using Android.Graphics;
    using Android.Runtime;
    using Android.Views;

    public enum Orientation { Horizontal = 0, Vertical = 1 }
    public enum ToastLength { Short = 0, Long = 1 }

    public class TextView : View
    {
        public TextView(Context context) : base(context) { }
        public string Text { get; set; } = "";
        /// <summary>Size in sp, as set.</summary>
        public float TextSize { get; set; } = 14;
        public int CurrentTextColor { get; private set; } = unchecked((int)0xFF000000);
        public void SetTextColor(int color) => CurrentTextColor = color;
        public GravityFlags Gravity { get; set; } = GravityFlags.Top | GravityFlags.Start;
        public Typeface? Typeface { get; private set; }
        public TypefaceStyle TypefaceStyle { get; private set; }
        public void SetTypeface(Typeface? tf, TypefaceStyle style) { Typeface = tf; TypefaceStyle = style; }
        public float LetterSpacing { get; set; }
        public bool AllCaps { get; private set; }
        public void SetAllCaps(bool allCaps) => AllCaps = allCaps;
        public float LineSpacingExtra { get; private set; }
        public float LineSpacingMultiplier { get; private set; } = 1f;
        public void SetLineSpacing(float add, float mult) { LineSpacingExtra = add; LineSpacingMultiplier = mult; }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { Clickable = true; SetAllCaps(true); }
    }

    /// <summary>A two-state button: a click flips Checked and raises CheckedChange.</summary>
    public abstract class CompoundButton : Button
    {
        protected CompoundButton(Context context) : base(context) => SetAllCaps(false);
        bool _checked;
        public bool Checked
        {
            get => _checked;
            set { if (_checked == value) return; _checked = value; CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value)); }
        }
        public void Toggle() => Checked = !Checked;
        public override bool PerformClick() { Toggle(); base.PerformClick(); return true; }
        public event EventHandler<CheckedChangeEventArgs>? CheckedChange;
        public sealed class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked) => IsChecked = isChecked;
            public bool IsChecked { get; }
        }
    }
    public class Switch : CompoundButton { public Switch(Context context) : base(context) { } }
    public class CheckBox : CompoundButton { public CheckBox(Context context) : base(context) { } }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }
        public int ImageResource { get; private set; }
        public void SetImageResource(int resId) => ImageResource = resId;
        public bool AdjustViewBounds { get; private set; }
        public void SetAdjustViewBounds(bool adjust) => AdjustViewBounds = adjust;
        public ScaleType? Scale { get; private set; }
        public void SetScaleType(ScaleType scaleType) => Scale = scaleType;

        public sealed class ScaleType
        {
            ScaleType(string name) => Name = name;
            public string Name { get; }
            public static readonly ScaleType Center = new("CENTER"), CenterCrop = new("CENTER_CROP"), CenterInside = new("CENTER_INSIDE"),
                FitCenter = new("FIT_CENTER"), FitXy = new("FIT_XY");
            public override string ToString() => Name;
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context) { }
        public Orientation Orientation { get; set; }
        public GravityFlags Gravity { get; private set; } = GravityFlags.Top | GravityFlags.Start;
        public void SetGravity(GravityFlags gravity) => Gravity = gravity;

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public LayoutParams(int width, int height, float weight) : base(width, height) => Weight = weight;
            public float Weight { get; set; }
            public GravityFlags Gravity { get; set; } = (GravityFlags)(-1);
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context) { }

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
            public GravityFlags Gravity { get; set; } = (GravityFlags)(-1);
        }
    }

    /// <summary>Scrolls its one child; no layout is done, so everything in it is listed as on screen.</summary>
    public class ScrollView : FrameLayout { public ScrollView(Context context) : base(context) { } }
    public class HorizontalScrollView : FrameLayout { public HorizontalScrollView(Context context) : base(context) { } }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context) { }
        int _max = 100, _progress;
        public int Max
        {
            get => _max;
            set { _max = Math.Max(0, value); if (_progress > _max) Move(_max, false); }
        }
        /// <summary>Set from code: clamped to 0..Max; a change is reported with FromUser false.</summary>
        public int Progress { get => _progress; set => Move(value, false); }
        public ColorStateList? ProgressTintList { get; set; }
        protected void Move(int progress, bool fromUser)
        {
            progress = Math.Clamp(progress, 0, _max);
            if (progress == _progress) return;
            _progress = progress;
            OnProgressMoved(fromUser);
        }
        protected virtual void OnProgressMoved(bool fromUser) { }
    }

    public class SeekBar : ProgressBar
    {
        public SeekBar(Context context) : base(context) { }
        public ColorStateList? ThumbTintList { get; set; }
        public event EventHandler<ProgressChangedEventArgs>? ProgressChanged;
        protected override void OnProgressMoved(bool fromUser) => ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, Progress, fromUser));

        /// <summary>Device host: the user drags the thumb to the value (clamped), as a touch on the bar would.</summary>
        public void SetProgressFromUser(int progress) { if (Enabled) Move(progress, true); }

        public sealed class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser) { SeekBar = seekBar; Progress = progress; FromUser = fromUser; }
            public SeekBar SeekBar { get; }
            public int Progress { get; }
            public bool FromUser { get; }
        }
    }

    /// <summary>A short message: shown means written to Device.Toasts, where the device host prints it.</summary>
    public sealed class Toast : Java.Lang.Object
    {
        readonly string _text;
        Toast(string text, ToastLength duration) { _text = text; Duration = duration; }
        public ToastLength Duration { get; }
        public static Toast MakeText(Context? context, string? text, ToastLength duration) => new(text ?? "", duration);
        public void Show() { lock (Device.Toasts) Device.Toasts.Add(_text); }
    }
}
