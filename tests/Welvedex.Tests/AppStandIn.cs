// Stand-in, for the tests only, for the two static members of the WPF App (src/App.xaml.cs) that
// the linked Core sources read; WPF's App does not load off Windows.
namespace Welvedex;

public static class App
{
    public static bool IsUnlockedMode { get; set; }
    public static string? CustomServerUrl { get; set; }
}
