// Stand-in for Plugin.VersionTracking (not served here): Track() and CurrentVersion, where the
// phone's package version is the app assembly's version (the assembly that calls Track()).
using System.Reflection;
using System.Runtime.CompilerServices;
using Plugin.VersionTracking.Abstractions;

namespace Plugin.VersionTracking.Abstractions
{
    public interface IVersionTracking
    {
        void Track();
        string CurrentVersion { get; }
    }
}

namespace Plugin.VersionTracking
{
    public static class CrossVersionTracking
    {
        public static IVersionTracking Current { get; } = new AssemblyVersionTracking();
    }

    sealed class AssemblyVersionTracking : IVersionTracking
    {
        Assembly _app;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Track() => _app = Assembly.GetCallingAssembly();

        public string CurrentVersion => (_app ?? Assembly.GetEntryAssembly())?.GetName().Version?.ToString();
    }
}
