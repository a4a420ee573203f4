/*
 * Builds a menu panel: Initialize creates the background node and a title node, sizes the title
 * from its image or a fixed text height, and sets the y where buttons start. AddButton then stacks
 * each button below the last through _nextButtonYPos, growing Height when the column overflows.
 * SelfCenterOnScreen and PlaceMenu share _menuPos, MenuWidth and Height to size and place the root
 * and background nodes, and Resize re-centres with the stored y.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using NORRIREL.Disp;

namespace NORRIREL.Engine
{
    /// <summary>
    /// A panel with a title (text or image) over a column of buttons on a background (_menuBack).
    /// Subclasses set the margins, ButtontWidth, Height and fonts, call SelfCenterOnScreen, then
    /// base.Initialize(), then AddButton for each button (or place their own nodes on _menuBack).
    /// A modal or dimming menu covers the whole screen so nothing behind it takes clicks.
    /// </summary>
    public class Menu : Panel
    {
        protected int Margin_Top;
        protected int Margin_Side;
        protected int Margin_Title;
        protected int Margin_Bottom;
        protected int Margin_Button;
        protected int ButtontWidth;
        protected int Height;
        protected int _buttonHeight;
        /// <summary>
        /// Top of the next button's slot, relative to _menuBack; Initialize sets it below the title
        /// and each AddButton advances it.
        /// </summary>
        protected int _nextButtonYPos;

        protected DispNode _menuBack;
        protected DispNode titleNode;

        private string _title;
        private Texture2D _titleImage;
        private Color _menuFontColor;
        private Point _menuPos;
        /// <summary>
        /// Top of the menu in 768-line screen units, kept so Initialize and Resize can re-centre
        /// with the same y.
        /// </summary>
        private int _yRelativePos;

        public SpriteFont TitleFont;
        public SpriteFont ButtonFont;

        public Menu(WPP app)
            : base(app)
        {
            Margin_Top = 10;
            Margin_Side = 30;
            Margin_Title = 10;
            Margin_Bottom = 25;
            Margin_Button = 5;
            ButtontWidth = 340;
            Height = 400;
            _buttonHeight = 35;
            _menuFontColor = Color.White;
            _yRelativePos = 209;
        }

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                // With an image set, the title node shows the picture, so new text is only stored
                // and not shown.
                if (titleNode != null && _titleImage == null)
                    titleNode.Text = value;
            }
        }

        public Texture2D TitleImage
        {
            get { return _titleImage; }
            set { _titleImage = value; }
        }

        public Color MenuFontColor
        {
            get { return _menuFontColor; }
            set
            {
                _menuFontColor = value;
                if (titleNode != null)
                    titleNode.TextColor = value;
            }
        }

        protected int MenuWidth
        {
            // With the defaults this is 340 + 2 * 30 = 400.
            get { return ButtontWidth + 2 * Margin_Side; }
        }

        /// <summary>
        /// centre the menu across the screen, its top at y of a 768 line high screen
        /// </summary>
        protected void SelfCenterOnScreen(int y)
        {
            _yRelativePos = y;
            _menuPos = new Point(FindCenterXPos(MenuWidth), FindEquivalentYPos(y));
            PlaceMenu();
        }

        private void PlaceMenu()
        {
            // Before Initialize the nodes do not exist, so only the position is stored; Initialize
            // places the menu later.
            if (_rootDispNode == null || _menuBack == null)
                return;
            // A modal or dimming menu stretches the root over the screen and places the background
            // at the menu's absolute position; otherwise the root itself is the menu rectangle and
            // the background fills it from 0,0.
            if (bModal || DimBackground)
            {
                _rootDispNode.DispRect = theApp.ScreenRect;
                _menuBack.DispRect = new Rectangle(_menuPos.X, _menuPos.Y, MenuWidth, Height);
            }
            else
            {
                _rootDispNode.DispRect = new Rectangle(_menuPos.X, _menuPos.Y, MenuWidth, Height);
                _menuBack.DispRect = new Rectangle(0, 0, MenuWidth, Height);
            }
        }

        public override void Initialize()
        {
            base.Initialize();

            if (DimBackground)
            {
                _rootDispNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\FrostedBack");
                _rootDispNode.TextColor = Color.White;
            }

            if (_menuBack == null)
            {
                _menuBack = new DispNode();
                _menuBack.Picture = theApp.BlueGradient1;
                _menuBack.TextColor = Color.White;
                _rootDispNode.AddChild(_menuBack);
            }

            int titleHeight = 50;
            if (titleNode == null)
            {
                titleNode = new DispNode();
                _menuBack.AddChild(titleNode);
            }
            // The image is shrunk to the menu width with its aspect kept and centred: an 800x200
            // image in a 400 wide menu gives w 400 and height 100, while a 300x90 image keeps its
            // size at x 50.
            if (_titleImage != null)
            {
                int w = Math.Min(_titleImage.Width, MenuWidth);
                // Math.Max guards against division by zero for an image of width 0.
                titleHeight = _titleImage.Height * w / Math.Max(1, _titleImage.Width);
                titleNode.DispRect = new Rectangle((MenuWidth - w) / 2, Margin_Top, w, titleHeight);
                titleNode.Picture = _titleImage;
                titleNode.PictureColor = Color.White;
            }
            else
            {
                titleNode.DispRect = new Rectangle(0, Margin_Top, MenuWidth, titleHeight);
                titleNode.Font = TitleFont;
                titleNode.Text = _title;
            }
            titleNode.TextColor = _menuFontColor;

            // For a text title with default margins this is 10 + 50 + 10 = 70.
            _nextButtonYPos = Margin_Top + titleHeight + Margin_Title;
            // A position still at zero means SelfCenterOnScreen was not called, so the menu is
            // centred at the stored y (default 209); otherwise the chosen spot is applied now that
            // the nodes exist.
            if (_menuPos == Point.Zero)
                SelfCenterOnScreen(_yRelativePos);
            else
                PlaceMenu();
        }

        public override void Resize()
        {
            base.Resize();
            SelfCenterOnScreen(_yRelativePos);
        }

        #region buttons
        protected DispButton AddButton(string text, WPP.CommandID cmd)
        {
            return AddButton(text, cmd, null, null);
        }

        protected DispButton AddButton(string text, WPP.CommandID cmd, Texture2D picture)
        {
            return AddButton(text, cmd, picture, null);
        }

        /// <summary>
        /// add a button below the previous one (picture: its background, default the standard
        /// button back; picture2 is for a highlighted back and not used by these menus)
        /// </summary>
        protected DispButton AddButton(string text, WPP.CommandID cmd, Texture2D picture, Texture2D picture2)
        {
            DispButton db = new DispButton();
            db.Picture = (picture != null) ? picture : theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\NewButtonBack");
            db.PictureColor = Color.White;
            db.AlwaysUseNormalColorForPicture = true;
            db.NormalColor = theApp.MenuNormalColor;
            db.HighlightColor = theApp.MenuHighlightColor;
            db.SelectedColor = theApp.MenuSelectedColor;
            db.DisabledColor = theApp.MenuDisabledColor;
            db.Font = ButtonFont;
            db.Text = text;
            // Clicks send cmd to this menu as the command target.
            db.cmdTarget = this;
            db.cmdID = cmd;
            db.SubjectElement = null;
            db.ObjectElement = null;

            // Each button takes a slot of Margin_Button, its height, then Margin_Button: with
            // defaults the first sits at y 75 and the slot ends at 70 + 45 = 115.
            db.DispRect = new Rectangle(Margin_Side, _nextButtonYPos + Margin_Button, ButtontWidth, _buttonHeight);
            _nextButtonYPos += _buttonHeight + 2 * Margin_Button;
            // The panel grows only when buttons plus Margin_Bottom pass Height: with defaults the
            // 8th button moves _nextButtonYPos to 430, so Height becomes 455 and the menu is
            // placed again.
            if (_nextButtonYPos + Margin_Bottom > Height)
            {
                Height = _nextButtonYPos + Margin_Bottom;
                PlaceMenu();
            }
            _menuBack.AddChild(db);
            return db;
        }
        #endregion
    }
}
