/*
 * Shows one saved-game entry as a clickable list button: file name, turn, save time, side flag and
 * play-type icon, each in its own child node. Assigning SGF stores the record and rebuilds every
 * child's text, picture and colour through RefreshChildren. IsDirectory hides or shows the detail
 * nodes, and right-click forwards an EditSavedGameFile command to the command target. SetEditMode
 * gives the name field an editable look, and while it is on, HitTest passes clicks inside the name
 * field on to base hit testing. SGF should be assigned before SetEditMode or RevertFilename is
 * called, since both read the record without a null check.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Storage;
using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    public class SavedFileButton : DispButton
    {
        /// <summary>
        /// Public so callers can reach the typed name; in edit mode, clicks inside it go to base
        /// hit testing instead of this button.
        /// </summary>
        public DispInput _fileNameNode;
        private DispNode _turnNoNode;
        private DispNode _fileTimeNode;
        private DispNode _playAsNode;
        private DispNode _playTypeNode;

        private WPP theApp;
        SpriteFont LargeFont;
        SpriteFont SmallFont;

        /// <summary>
        /// Backing field for IsDirectory; SetEditMode and RefreshChildren read the record's own
        /// _bIsDirectory flag instead.
        /// </summary>
        protected bool _isDirectory;
        bool _RButtonDown;
        bool _EditMode;
        /// <summary>
        /// Set by RefreshChildren when the entry has no saved file behind it; picks the dark orange
        /// text colour.
        /// </summary>
        bool bNewFile;

        /// <summary>
        /// Record being displayed; RefreshChildren treats null the same as a new, unsaved file.
        /// </summary>
        protected SavedGameFile _sgf;

        public SavedFileButton(WPP app)
            : base()
        {
            // Starts hidden until the owner shows it.
            IsVisible = false;
            theApp = app;

            LargeFont = theApp.MenuFont;
            SmallFont = theApp.NormalFont;

            Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\TFBackground");
            TextColor = Color.White;

            // set the colors
            _selectedColor = Color.White;
            _highlightColor = Color.Yellow;
            _normalColor = Color.GhostWhite;
            _disabledColor = Color.Gray;

            // Name fills the top row (y 0 to 40); time and turn share the row below (y 40 to 70),
            // time on the left and turn right-aligned.
            _playAsNode = new DispNode();
            _playAsNode.TextColor = _normalColor;
            _playAsNode.DispRect = new Rectangle(380,0,69,45);
            AddChild(_playAsNode);

            _playTypeNode = new DispNode();
            _playTypeNode.TextColor = Color.White;
            _playTypeNode.DispRect = new Rectangle(320,47,16,16);
            AddChild(_playTypeNode);

            _fileNameNode = new DispInput();
            _fileNameNode.TextColor = _normalColor;
            _fileNameNode.DispRect = new Rectangle(8,0,400,40);
            _fileNameNode.Font = LargeFont;
            _fileNameNode.TextAlign = DispNode.Alignment.Left;
            AddChild(_fileNameNode);

            _turnNoNode = new DispNode();
            _turnNoNode.TextColor = _normalColor;
            _turnNoNode.DispRect = new Rectangle(340,40,100,30);
            _turnNoNode.Font = SmallFont;
            _turnNoNode.TextAlign = DispNode.Alignment.Right;
            AddChild(_turnNoNode);

            _fileTimeNode = new DispNode();
            _fileTimeNode.TextColor = _normalColor;
            _fileTimeNode.DispRect = new Rectangle(8,40,250,30);
            _fileTimeNode.Font = SmallFont;
            _fileTimeNode.TextAlign = DispNode.Alignment.Left;
            AddChild(_fileTimeNode);

        }
        
        /// <summary>
        /// Changes only the visibility of the turn, time, flag and play-type nodes; the name node
        /// stays visible.
        /// </summary>
        public bool IsDirectory
        {
            get {return (_isDirectory);}
            set 
            {
                _isDirectory = value;
                if (_isDirectory)
                {
                    _turnNoNode.IsVisible = false;
                    _fileTimeNode.IsVisible = false;
                    _playAsNode.IsVisible = false;
                    _playTypeNode.IsVisible = false;
                }
                else
                {
                    _turnNoNode.IsVisible = true;
                    _fileTimeNode.IsVisible = true;
                    _playAsNode.IsVisible = true;
                    _playTypeNode.IsVisible = true;
                }
            }
        }

        // Right Mouse Button Down --------------------------------------------
        //
        protected override void DoRightClick(Point mousePt)
        {
            // Passes the click point with this button's subject and object elements; with no
            // target the click does nothing.
            if (cmdTarget != null)
                cmdTarget.OnCommand(mousePt, WPP.CommandID.EditSavedGameFile, SubjectElement, ObjectElement);
        }

        // HandleInput ------------------------------------------------------------------
        //
        public override bool HandleInput(GameTime gameTime, KeyboardState kbdState,
                                Point mousePt, bool mouseLButtonDown, bool mouseRButtonDown, GamePadState gamepad1State)
        {
            return (base.HandleInput(gameTime,kbdState,mousePt,mouseLButtonDown,mouseRButtonDown,gamepad1State));
        }

        /// <summary>
        /// Out of edit mode, a directory named "Campaign1" shows as "[Campaign1]"; in edit mode the
        /// brackets are dropped so they are not edited. File entries keep their text.
        /// </summary>
        public void SetEditMode(bool bEdit)
        {
            _EditMode = bEdit;
            if (_EditMode)
            {
                if (_sgf._bIsDirectory)
                    _fileNameNode.Text = Path.GetFileNameWithoutExtension(_sgf._fullFilePath);
                // Moves the field down 4 pixels and adds the selected background to mark it as
                // editable; leaving edit mode restores y 0 and removes the picture.
                _fileNameNode.DispRect = new Rectangle(8, 4, 400, 40);
                _fileNameNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\TFBackgroundSelected");
            }
            else
            {
                if (_sgf._bIsDirectory)
                    _fileNameNode.Text = "[" + Path.GetFileNameWithoutExtension(_sgf._fullFilePath) + "]";
                _fileNameNode.DispRect = new Rectangle(8, 0, 400, 40);
                _fileNameNode.Picture = null;
            }
        }

        public void RevertFilename()
        {
            // Discards whatever was typed and shows the record's display name again.
            _fileNameNode.Text = _sgf.DisplayFileName;
        }

        // HitTest
        // virtual function does hit testing and returns the DispNode
        // informs caller as to whether user has clicked inside the Node or not
        public override DispNode HitTest(Point pt, DispNode ignoreNode)
        {
            // An invisible button or the ignored node never matches, so the result is null.
            if (IsVisible && (this != ignoreNode))
            {
                if (_EditMode == true)
                {
                    // Inside the name field the base hit test decides; anywhere else on the button
                    // the button itself is returned.
                    if (_fileNameNode.ScreenRect.Contains(pt))
                        return (base.HitTest(pt, ignoreNode));
                    else if (_screenRect.Contains(pt))
                        return (this);
                }
                else if (_screenRect.Contains(pt))
                    return (this);
            }
            return (null);
        }

        // refresh button based on current _sgf infor
        protected void RefreshChildren()
        {
            // Resets the new-file flag and play-type icon on each call so nothing is left over
            // from a previously shown record.
            bNewFile = false;
            _playTypeNode.IsVisible = false;
            _playTypeNode.Picture = null;
            if (_sgf != null)
            {
                _fileNameNode.Text = _sgf.DisplayFileName;

                if (!_sgf._bIsDirectory)
                {
                    // A turn above zero means a game is in progress, so turn, time, side flag and
                    // play-type icon are all filled in.
                    if (_sgf._turnNo > 0)
                    {
                        _turnNoNode.Text = _sgf._turnDisplay;
                        if(_sgf.bCurrentGame)
                            _fileTimeNode.Text = "(current game)";
                        else _fileTimeNode.Text = "saved: " + _sgf._filetime.ToString();
                        
                        // Pictures the player's side; a PBEM game replaces it below with the flag
                        // of the side allowed to open the file.
                        if (_sgf.side == sides.Allies)
                            _playAsNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\USNControlFlag");
                        else if (_sgf.side == sides.Japan)
                            _playAsNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\IJNControlFlag");
                        else _playAsNode.Picture = null;

                        if(_sgf._playType == GameNode.PlayType.networkHost)
                        {
                            _playTypeNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\NetIcon");
                            _playTypeNode.IsVisible = true;
                        }
                        else if (_sgf._playType == GameNode.PlayType.PBEM)
                        {
                            // show the flag of the other player to help identify
                            if (_sgf._sideCanOpen == sides.Allies)
                                _playAsNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\USNControlFlag");
                            else
                                _playAsNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\IJNControlFlag");

                            // show icon that this is a PBEM game
                            _playTypeNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\PBEMIcon");
                            _playTypeNode.IsVisible = true;
                        }
                        else
                        {
                            _playTypeNode.Picture = null;
                            _playTypeNode.IsVisible = false;
                        }
                    }
                    else
                    {
                        _turnNoNode.Text = "";
                        _playAsNode.Picture = null;
                        // bExists is tested before bCurrentGame, so an existing file at turn 0
                        // gets a blank time even if it is the current game.
                        if (_sgf.bExists)
                            _fileTimeNode.Text = "";
                        else if (_sgf.bCurrentGame)
                            _fileTimeNode.Text = "(current game)";
                        else
                        {
                            // Only here and for a null record is the entry counted as a new file.
                            _fileTimeNode.Text = "(new saved game file)";
                            bNewFile = true;
                        }
                    }
                }
            }
            else
            {
                _turnNoNode.Text = "";
                _playAsNode.Picture = null;
                _fileTimeNode.Text = "(new saved game file)";
                _fileTimeNode.Text = "";
                bNewFile = true;
            }

            // New-file entries show their name and time in dark orange; every other entry uses
            // white.
            if (bNewFile)
            {
                _fileNameNode.TextColor = Color.DarkOrange;
                _fileTimeNode.TextColor = Color.DarkOrange;
            }
            else
            {
                _fileNameNode.TextColor = Color.White;
                _fileTimeNode.TextColor = Color.White;
            }
        }

        public SavedGameFile SGF { get { return (_sgf); } 
            set 
            { 
                // Each assignment triggers a full refresh, even when the same record is set again.
                _sgf=value;
                RefreshChildren();            
            }
        }

        /// <summary>
        /// Recolours only the name: highlight when selected, normal otherwise, grey when disabled.
        /// A call after SGF is set replaces the orange that RefreshChildren gave a new file.
        /// </summary>
        public override void RefreshVisuals()
        {
            if (_enabled)
                _fileNameNode.TextColor = _bSelected ? _highlightColor : _normalColor;
            else
                _fileNameNode.TextColor = _disabledColor;
        }
    }
}
