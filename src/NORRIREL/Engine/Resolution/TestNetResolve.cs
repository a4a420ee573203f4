namespace NORRIREL.Engine.Resolution
{
    /// <summary>
    /// Diagnostic step for network games: it carries nothing but the base
    /// step's data, so sending it checks the host to client resolution path.
    /// Like the base step it completes on its first update.
    /// </summary>
    public class TestNetResolve : ResolutionStep
    {
        public TestNetResolve() : base("TestNetResolve")
        {
        }
    }
}
