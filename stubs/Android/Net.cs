// Stand-in for Android: Android.Net — URIs, the VPN service and its builder, connectivity.
namespace Android.Net
{
    using Android.Content;
    using Android.OS;
    using Android.Runtime;

    public sealed class Uri : Java.Lang.Object
    {
        readonly string _s;
        Uri(string s) { _s = s; }
        public static Uri Parse(string? uriString) => new(uriString ?? "");
        public override string ToString() => _s;
    }

    /// <summary>The system VPN: Prepare asks for consent once; the Builder makes the tun interface.</summary>
    public class VpnService : Android.App.Service
    {
        public const string ServiceInterface = "android.net.VpnService";

        /// <summary>Null when the user already consented, else the consent screen to start for a result.</summary>
        public static Intent? Prepare(Context? context) => Device.VpnConsented ? null : new Intent(ServiceInterface);

        /// <summary>Keeps a socket out of the tunnel; the stand-in has no tunnel routing, so every socket already is.</summary>
        public bool Protect(int socket) => true;
        public virtual void OnRevoke() { }

        public sealed class Builder : Java.Lang.Object
        {
            static int _nextFd = 100;
            readonly VpnService _service;
            public Builder(VpnService service) { _service = service; }
            public string? Session { get; private set; }
            public int Mtu { get; private set; }
            public readonly List<string> Addresses = new(), Routes = new(), DnsServers = new(), AllowedApps = new(), DisallowedApps = new();
            public Builder SetSession(string session) { Session = session; return this; }
            public Builder SetMtu(int mtu) { Mtu = mtu; return this; }
            public Builder AddAddress(string address, int prefixLength) { Addresses.Add(address + "/" + prefixLength); return this; }
            public Builder AddRoute(string address, int prefixLength) { Routes.Add(address + "/" + prefixLength); return this; }
            public Builder AddDnsServer(string address) { DnsServers.Add(address); return this; }
            /// <summary>Throws NameNotFoundException for a package that is not installed (the game is not on this device).</summary>
            public Builder AddAllowedApplication(string packageName)
            {
                if (packageName != Device.PackageName) throw new Android.Content.PM.PackageManager.NameNotFoundException(packageName);
                AllowedApps.Add(packageName); return this;
            }
            public Builder AddDisallowedApplication(string packageName) { DisallowedApps.Add(packageName); return this; }
            /// <summary>The tun interface: null without consent; here a pipe stands for the tun device.</summary>
            public ParcelFileDescriptor? Establish()
            {
                if (!Device.VpnConsented) return null;
                return new ParcelFileDescriptor(new System.IO.Pipes.AnonymousPipeServerStream(), Interlocked.Increment(ref _nextFd));
            }
        }
    }

    public sealed class Network : Java.Lang.Object { }
    public sealed class LinkAddress : Java.Lang.Object
    {
        public LinkAddress(Java.Net.InetAddress address) { Address = address; }
        public Java.Net.InetAddress? Address { get; }
    }
    public sealed class LinkProperties : Java.Lang.Object
    {
        public IList<LinkAddress>? LinkAddresses { get; init; }
    }

    /// <summary>The device's active network: this machine's own interface addresses.</summary>
    public sealed class ConnectivityManager : Java.Lang.Object
    {
        public Network? ActiveNetwork => new();
        public LinkProperties? GetLinkProperties(Network? network) => new()
        {
            LinkAddresses = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => new LinkAddress(Java.Net.InetAddress.From(a.Address))).ToList()
        };
    }
}
