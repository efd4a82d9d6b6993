namespace MeldeRix
{
    /// <summary>
    /// Debug information gathered during a session, kept in DataProvider.NotifierInfo. A fresh
    /// session starts with an empty collector.
    /// </summary>
    public class DebugInfoCollector
    {
    }
}
