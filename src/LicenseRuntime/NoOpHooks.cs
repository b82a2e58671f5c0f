namespace Bootstrap
{
    internal static class NoOpHooks
    {
        internal static void DoNothing()
        {
        }
    }
}
