namespace MeldeRix.Tests
{
    /// <summary>
    /// The plug-in's start without its window, so the tests run headless.
    /// </summary>
    public class HeadlessWelrivikUbvs : WelrivikUbvs
    {
        public HeadlessWelrivikUbvs(IWelrivikUbvsEventListener listener)
            : base(listener)
        {
        }

        protected override void OpenWindow()
        {
        }
    }
}
