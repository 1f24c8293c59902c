/*
 * When a package install reports that the user must act, this receiver starts the confirmation
 * screen carried in the broadcast, as a new task.
 */
using Android.Content;
using Android.Content.PM;

namespace LastWar.Collector.Api;

[BroadcastReceiver(Exported = false, Enabled = true)]
public sealed class InstallReceiver : BroadcastReceiver
{
    public override void OnReceive(Android.Content.Context? context, Android.Content.Intent? intent)
    {
        if (context == null || intent == null) return;
        // A missing status extra reads as -999, so only the pending-user-action status goes on.
        if (intent.GetIntExtra(PackageInstaller.ExtraStatus, -999)
            != PackageInstaller.StatusPendingUserAction) return;
        var confirm = intent.GetParcelableExtra(Android.Content.Intent.ExtraIntent) as Android.Content.Intent;
        confirm?.AddFlags(Android.Content.ActivityFlags.NewTask);
        try { if (confirm != null) context.StartActivity(confirm); }
        catch { }
    }
}
