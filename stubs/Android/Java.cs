// Stand-in for Android: the Java base types (Java.Lang, Java.IO, Java.Net) that the app touches.
namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose() { }
    }
    public class Throwable : Exception { public Throwable(string? message = null) : base(message) { } }
    public class IllegalStateException : Throwable { public IllegalStateException(string? message = null) : base(message) { } }
    public class IllegalArgumentException : Throwable { public IllegalArgumentException(string? message = null) : base(message) { } }
    public static class JavaSystem
    {
        public static long CurrentTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}

namespace Java.IO
{
    /// <summary>A path on the device's disk.</summary>
    public class File : Java.Lang.Object
    {
        public File(string path) { AbsolutePath = System.IO.Path.GetFullPath(path); }
        public File(File parent, string name) : this(System.IO.Path.Combine(parent.AbsolutePath, name)) { }
        public string AbsolutePath { get; }
        public string Path => AbsolutePath;
        public bool Mkdirs() { Directory.CreateDirectory(AbsolutePath); return true; }
        public override string ToString() => AbsolutePath;
    }
}

namespace Java.Net
{
    public class InetAddress : Java.Lang.Object
    {
        protected readonly System.Net.IPAddress Ip;
        protected InetAddress(System.Net.IPAddress ip) { Ip = ip; }
        public static InetAddress From(System.Net.IPAddress ip) =>
            ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 ? new Inet6Address(ip) : new InetAddress(ip);
        public bool IsLinkLocalAddress => Ip.IsIPv6LinkLocal || Ip.ToString().StartsWith("169.254.");
        public bool IsLoopbackAddress => System.Net.IPAddress.IsLoopback(Ip);
        public bool IsAnyLocalAddress => Ip.Equals(System.Net.IPAddress.Any) || Ip.Equals(System.Net.IPAddress.IPv6Any);
        public override string ToString() => Ip.ToString();
    }
    public sealed class Inet6Address : InetAddress { internal Inet6Address(System.Net.IPAddress ip) : base(ip) { } }
}
