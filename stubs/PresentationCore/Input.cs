// Stand-in for WPF's PresentationCore (System.Windows.Input): plain stand-in written from the
// project's calls, for running under Mono.
namespace System.Windows.Input
{
    public enum MouseButtonState
    {
        Released = 0,
        Pressed = 1
    }
}
