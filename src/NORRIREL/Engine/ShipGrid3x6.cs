using NORRIREL.Disp;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace NORRIREL.Engine
{
    /// <summary>
    /// For 3 columns x 7 rows, we use fixed slot size
    /// </summary>
    public class ShipGrid3x6 : ShipGrid
    {
        /// <summary>
        /// Are we showing the allied freeze text?
        /// </summary>
        protected bool _showFreeze = false;

        /// <summary>
        /// Freeze warning
        /// </summary>
        private DispNode FrozenForcesDispNode;


        #region Construction and initialization

        /// <summary>
        /// Make it happen!
        /// </summary>
        /// <param name="app"></param>
        public ShipGrid3x6(WPP app)
            : base(app)
        {
            _numColumns = 3;

            // TFs wrap, so we have 7 rows x 3 columns (one row for scroll buttons)
            _numRows = 7;
            _bScrollVert = true;

            // The 45-pixel left margin leaves room for the vertical title, which is 45 wide at the
            // left edge.
            _XMargin = 45;
            _YMargin = 0;
            _Height = 555;
            _Width = 645;

            _scrollButtonWidth = 600;
            _scrollButtonHeight = 35;

            _AreButtonsDraggable = true;
            // Set before Initialize, when FrozenForcesDispNode doesn't exist yet. The setter
            // allows for that, and Initialize applies the stored value.
            ShowFreeze = false;
            _provideOurOwnBackground = false;
        }

        /// <summary>
        /// Set to true to see allied freeze text.
        /// </summary>
        public bool ShowFreeze
        {
            get { return _showFreeze; }
            set
            {
                _showFreeze = value;
                if (FrozenForcesDispNode != null)
                {
                    FrozenForcesDispNode.IsVisible = _showFreeze;
                }
            }
        }
        
        /// <summary>
        /// Sets up the root display node's rect and background, then adds the vertical title display
        /// at the left edge and the allied freeze notice as children of the root display node.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // Set up the _rootDispNode's rect since we're driving this particular configuration
            _rootDispNode.DispRect = new Rectangle(_position.X, _position.Y, _Width, _Height);
            _rootDispNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\ButtonBackBlue");

            #region Title display at left edge

            // Spec out where children render INSIDE the _rootDispNode, which we occupy
            _titleDisplay = new DispNode();
            // 45 wide, to match _XMargin.
            _titleDisplay.DispRect = new Rectangle(0, 0, 45, 530);

            _titleDisplay.Font = theApp.PanelHeading;
            _titleDisplay.TextColor = Color.White;
            _titleDisplay.VerticalText = true;
            _titleDisplay.Text = _title;

            // Add this display spec to our _rootDispNode.
            _rootDispNode.AddChild(_titleDisplay);
            #endregion

            #region Allied freeze display
            // Display in this spot to tell player that allied ships are frozen
            FrozenForcesDispNode = new DispNode();
            // Relative to the root node: x runs from 50 to 605 and y from 400 to 448, inside the
            // 645 x 555 grid.
            FrozenForcesDispNode.DispRect = new Rectangle(50, 400, 555, 48);
            FrozenForcesDispNode.Font = theApp.TitleFont;
            FrozenForcesDispNode.TextColor = Color.Navy;
            FrozenForcesDispNode.Alpha = 128;

            FrozenForcesDispNode.Text = "Allied ships in port are frozen on Turn 1";
            // Reads the stored ShowFreeze value, so a setting made before Initialize takes effect.
            FrozenForcesDispNode.IsVisible = ShowFreeze;

            // Add this display spec to our _rootDispNode.
            _rootDispNode.AddChild(FrozenForcesDispNode);
            #endregion

        }

        #endregion

        #region Title
        /// <summary>
        /// Pass title on to the titledisplay's text property via backing store
        /// </summary>
        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                // The display is null before Initialize. Initialize copies _title into it, so
                // titles set earlier are not lost.
                if (_titleDisplay != null)
                {
                    _titleDisplay.Text = _title;
                }
            }
        }

        /// <summary>
        /// Display node for the title
        /// </summary>
        private DispNode _titleDisplay;
        /// <summary>
        /// Backing store.
        /// </summary>
        protected string _title;
        #endregion
    }
}
