/*
 * Two fixed-size setups of the ship grid. Each constructor only sets layout fields for the base
 * class. Each Initialize lets the base set up first, then resizes the root display node to the
 * full board width and the grid's height at the grid's position.
 */
using Microsoft.Xna.Framework;

namespace NORRIREL.Engine
{
    /// <summary>
    /// Surface action board: one row of screened ships (100 high), scrolled sideways.
    /// </summary>
    public class ShipGrid5x1 : ShipGrid
    {
        public ShipGrid5x1(WPP app) : base(app)
        {
            _numColumns = 5;
            _numRows = 1;
            _bScrollVert = false;
            _XMargin = 12;
            _YMargin = 12;
            _Height = 100;
            _Width = 1024;
            _scrollButtonWidth = 40;
            _scrollButtonHeight = 100;
            _AreButtonsDraggable = true;
            _provideOurOwnBackground = true;
        }
        public override void Initialize()
        {
            base.Initialize();
            // The hard-coded 1024 and 100 repeat _Width and _Height from the constructor, so
            // change both pairs together.
            _rootDispNode.DispRect = new Rectangle(_position.X, _position.Y, 1024, 100);
        }
    }

    /// <summary>
    /// Air strike board: two rows of target ships (150 high), not draggable.
    /// </summary>
    public class ShipGrid5x2 : ShipGrid
    {
        public ShipGrid5x2(WPP app) : base(app)
        {
            _numColumns = 5;
            _numRows = 2;
            _bScrollVert = false;
            _XMargin = 12;
            _YMargin = 0;
            _Height = 150;
            _Width = 1024;
            _scrollButtonWidth = 40;
            _scrollButtonHeight = 150;
            _AreButtonsDraggable = false;
            _provideOurOwnBackground = true;
        }
        public override void Initialize()
        {
            base.Initialize();
            // As above, 150 repeats _Height, so change the two together.
            _rootDispNode.DispRect = new Rectangle(_position.X, _position.Y, 1024, 150);
        }
    }
}
