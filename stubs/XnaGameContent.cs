// Stand-in for XNA 2.0's Game.LoadGraphicsContent/UnloadGraphicsContent(bool) virtuals: MonoGame calls only
// LoadContent/UnloadContent, so WPP's own LoadGraphicsContent/UnloadGraphicsContent are called from there.
namespace NORRIREL
{
    public partial class WPP
    {
        protected override void LoadContent() { LoadGraphicsContent(true); }
        protected override void UnloadContent() { UnloadGraphicsContent(true); }
    }
}
