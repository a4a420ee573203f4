/*
 * Shows a list of ships as a grid of 200x75 buttons, numColumns by numRows, with a pair of scroll
 * buttons when the list has more ships than slots. Setting ShipGroup or ShipList calls RecalcList,
 * which creates the buttons once, decides whether scrolling is needed and its limit, then
 * AttachShipsToButtons fills the visible buttons from _scrollPos on and links each ship back to
 * its button. One scroll step is a whole row (numColumns) when _bScrollVert is set, otherwise a
 * whole column (numRows), and button order is chosen so a step moves exactly one line. Selection
 * clicks go to the owning screen.
 */
using System.Collections.Generic;
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine
{
    public class ShipGrid : Panel
    {
        protected IList<ShipButton>     _shipButtons;
        /// <summary>
        /// Written onto each listed ship's _gridAssignment in AttachShipsToButtons.
        /// </summary>
        public type _gridType;

        public enum type
        {
            none,
            Line,
            Screen,
            Other,
        }
        protected Point                 _position;
        protected int                   _Height;
        protected int                   _Width;
        protected Texture2D             _background;
        protected byte                  _backgroundAlpha;

        /// <summary>
        /// Grid shape in buttons; while scrolling, one line of these slots is given up, so
        /// numColumns*numRows minus _scrollSize ships are shown.
        /// </summary>
        protected            uint _numColumns;
        protected            uint _numRows;
        /// <summary>
        /// True scrolls by rows with up/down buttons and row-major button order; false scrolls by
        /// columns with left/right buttons and column-major order.
        /// </summary>
        protected            bool _bScrollVert;
        protected            int  _FirstColumnMargin;
        protected            bool _AreButtonsDraggable;

        /// <summary>
        /// Whether _shipButtons currently run down columns (true) or across rows;
        /// AttachShipsToButtons relays them out when the wanted order differs.
        /// </summary>
        private bool _IsCurLayoutVert;
        protected bool _provideOurOwnBackground;
        protected int _XMargin;
        protected int _YMargin;

        protected bool                  _bNeedScrolls;
        /// <summary>
        /// List index of the first shown ship; kept a multiple of _scrollSize and no higher than
        /// _maxScrollPos.
        /// </summary>
        protected int                   _scrollPos;
        protected int                   _maxScrollPos;
        protected int                   _scrollButtonWidth;
        protected int                   _scrollButtonHeight;
        protected DispButton            _scrollUp;
        protected DispButton            _scrollDown;
        protected bool                  _isMessageVisible;
        protected DispNode              _MessageNode;
        protected string                _message;
        protected IList<Ship>           _shipList;
        protected SortedShipList        _shipGroup;

        public LocationPanel    _locPanel;

        public Point Position
        {
            get { return (_position); }
            set { _position = value; }
        }
        public Texture2D Background
        {
            get { return (_background); }
            // Pushed to the root node at once when it exists; otherwise Initialize applies the
            // stored picture.
            set 
            { 
                _background= value;
                if (_rootDispNode != null)
                {
                    _rootDispNode.Picture = _background;
                }
            }
        }
        public byte BackgroundAlpha
        {
            get { return (_backgroundAlpha); }
            set 
            { 
                _backgroundAlpha = value; 
                if (_rootDispNode != null)
                {
                    _rootDispNode.Alpha = _backgroundAlpha;
                }
            }
        }
        public ShipGrid(WPP app) : base(app)
        {
            _background = null;
            _isMessageVisible = false;
            _backgroundAlpha = 255;
            _shipButtons = new List<ShipButton>();
        }
        public override void Initialize()
        {
            // Passing the current width changes nothing, since SetWidthAndColumns acts only on a
            // different width.
            SetWidthAndColumns(_Width);
            // The root node is a DropTarget whose subject is ShipGroup, so the grid background can
            // accept drops for that group; it must exist before CreateMessageNode and RecalcList
            // add children.
            DropTarget dt = new DropTarget();
            dt.BackgroundButton = true;
            dt.SubjectElement = ShipGroup;
            dt.NormalColor = Color.White;
            dt.HighlightColor = Color.White;
            dt.SelectedColor = Color.White;
            dt.DisabledColor = Color.White;
            _rootDispNode = dt;
            base.Initialize();

            _rootDispNode.TextColor = Color.White;
            if (_background != null)
            {
                _rootDispNode.Picture = _background;
            }
            _rootDispNode.Alpha = _backgroundAlpha;
            CreateMessageNode();

            RecalcList();
        }
        /// <summary>
        /// Unlike DeInitialize, also removes each button from the root node, so the next
        /// CreateButtons builds a fresh set.
        /// </summary>
        protected void DestroyButtons()
        {
            if (_shipButtons != null)
            {
                foreach (ShipButton b in _shipButtons)
                {
                    b.Disconnect();
                    _rootDispNode.RemoveChild(b);
                }
                _shipButtons.Clear();
            }
        }
        /// <summary>
        /// Disconnects and forgets the buttons and the owning screen without removing the buttons'
        /// display nodes.
        /// </summary>
        public override void DeInitialize()
        {
            if (_shipButtons != null)
            {
                foreach (ShipButton b in _shipButtons)
                {
                    b.Disconnect();
                }
                _shipButtons.Clear();
            }
            _owningScreen = null;
            base.DeInitialize();
        }
        public virtual void RecalcList()
        {
            // CreateButtons then HideButtons leaves everything hidden, so with no ship list the
            // grid stays empty.
            CreateButtons();
            HideButtons();
            int iNumVisibleButtons = (int)(_numColumns * _numRows);
            if (_shipList == null)
            {
                return;
            }
            _bNeedScrolls = (_shipList.Count > iNumVisibleButtons);
            if (_bNeedScrolls)
            {
                if (_scrollUp != null && _scrollDown != null)
                {
                    _scrollUp.IsVisible = true;
                    _scrollDown.IsVisible = true;
                }
                // Example for five columns, two rows, scrolling by columns (_scrollSize 2) and 15
                // ships: 15 - 1 - 10 + 4 = 8, already a multiple of 2, so the last page starts at
                // ship 8 and shows ships 8 to 14 in the eight slots left beside the scroll
                // buttons.
                _maxScrollPos = _shipList.Count - 1 - iNumVisibleButtons + 2 * _scrollSize;
                _maxScrollPos -= (_maxScrollPos % _scrollSize); // make sure it is a _scrollSize multiple
                // Pulls back a position left over from a longer list.
                if (_scrollPos > _maxScrollPos)
                {
                    _scrollPos = _maxScrollPos;
                }
                AttachShipsToButtons();
                SetScrollButtonEnabledState();
            }
            else
            {
                // not scrolling!
                if (_scrollUp != null && _scrollDown != null)
                {
                    _scrollUp.IsVisible = false;
                    _scrollDown.IsVisible = false;
                }
                // Every ship fits, so the view starts at the first ship.
                _scrollPos = 0;
                _maxScrollPos = 0;
                AttachShipsToButtons();
            }
        }
        /// <summary>
        /// Fits as many 200-pixel columns as the width allows and centres them: 1024 gives 5
        /// columns, a grid width of 1000 and X 12; widths below 200 give zero columns. The buttons
        /// are then destroyed and RecalcList rebuilds them for the new column count.
        /// </summary>
        public void SetWidthAndColumns(int newWidth)
        {
            if (_Width != newWidth)
            {
                _numColumns = (uint)Math.Floor(newWidth / 200.0);
                _Width = (int)_numColumns * 200;
                _position.X = (newWidth - _Width) / 2;
                if (_rootDispNode != null)
                {
                    _rootDispNode.DispRect = new Rectangle(Position.X, Position.Y, _Width, _Height);
                    // A BattleBoard owner is told so it can react to the moved root node.
                    if (OwningScreen is BattleBoard)
                    {
                        BattleBoard bb = OwningScreen as BattleBoard;
                        bb.OnRepositionDispNode(_rootDispNode);
                    }
                }
                DestroyButtons();
                RecalcList();
            }
        }
        public void DisplayBattleParticipantInfo(bool bParticipant)
        {
            if (_shipButtons == null)
            {
                return;
            }
            foreach (ShipButton b in _shipButtons)
            {
                b._useBattleParticipantDetails = bParticipant;
            }
        }

        /// <summary>
        /// Ships moved by one scroll step: a full row of numColumns when scrolling vertically, a
        /// full column of numRows otherwise.
        /// </summary>
        private int _scrollSize
        {
            get 
            {
                if (_bScrollVert)
                    return ((int)_numColumns);
                else
                    return ((int)_numRows);
            }
        }
        /// <summary>
        /// A button is draggable only if the grid is unfrozen and its ship is not frozen; buttons
        /// without a ship never are.
        /// </summary>
        public void FreezeButtons(bool bFreeze)
        {
            _AreButtonsDraggable = !bFreeze;
            foreach (ShipButton b in _shipButtons)
            {
                if (b.ship != null)
                {
                    b.Dragable = _AreButtonsDraggable && !b.ship.IsFrozen;
                }
                else
                {
                    b.Dragable = false;
                }
            }
        }
        /// <summary>
        /// Places the button in its cell from Column and Row plus the margins, shifted 40 down or
        /// 100 right while scroll buttons show so the first line clears the up or left button.
        /// </summary>
        private void PositionShipButton(ShipButton b)
        {
            int x = _XMargin;
            int y = _YMargin;
            if (_bNeedScrolls)
            {
                if (_bScrollVert)
                {
                    y += 40;
                }
                else
                {
                    x += 100;
                }
            }
            b.DispRect = new Rectangle(x + b.Column * 200,
                                        y + b.Row * 75, 200, 75);
        }
        /// <summary>
        /// Renumbers buttons in list order: vertically each column fills top to bottom before the
        /// next (two rows give (0,0), (0,1), (1,0) ...), horizontally each row fills left to right.
        /// Ships attach in button order, so this sets their reading order.
        /// </summary>
        private void RelayoutShipButtons(bool bVertLayout)
        {
            int iCurCol = 0;
            int iCurRow = 0;
            foreach (ShipButton b in _shipButtons)
            {
                b.Column = iCurCol;
                b.Row = iCurRow;
                if (bVertLayout)
                {
                    iCurRow++;
                    if (iCurRow == _numRows)
                    {
                        iCurRow = 0;
                        iCurCol++;
                    }
                }
                else
                {
                    iCurCol++;
                    if (iCurCol == _numColumns)
                    {
                        iCurCol = 0;
                        iCurRow++;
                    }
                }
            }
            _IsCurLayoutVert = bVertLayout;
        }
        /// <summary>
        /// Starts hidden with a provisional rectangle that PositionShipButton replaces once a ship
        /// is attached; clicks send SelectShip to this grid with ShipGroup as object.
        /// </summary>
        protected virtual void CreateSingleShipButton(int iColumn, int iRow)
        {
            ShipButton b = new ShipButton(theApp);
            b.Row = iRow;
            b.Column = iColumn;
            b.DispRect = new Rectangle(_FirstColumnMargin + iColumn * 200,
                                        iRow * 75, 200, 75);
            b.IsVisible = false;
            b.UseNameBackground = _provideOurOwnBackground;
            b.cmdID = WPP.CommandID.SelectShip;
            b.ObjectElement = ShipGroup;
            b.cmdTarget = this;
            b.Dragable = _AreButtonsDraggable;
            b.ParentGrid = this;
            AddButtonDispNode(b);
            _shipButtons.Add(b);
        }
        /// <summary>
        /// Overridable hook for where button nodes live; the base puts them under the root node.
        /// </summary>
        protected virtual void AddButtonDispNode(ShipButton b)
        {
            _rootDispNode.AddChild(b);
        }
        /// <summary>
        /// Row-major creation, used when scrolling by rows so a step of numColumns ships shifts one
        /// whole row.
        /// </summary>
        private void CreateButtonsHorz()
        {
            _IsCurLayoutVert = false;
            for (int iRow = 0; iRow < _numRows; iRow++)
            {
                for (int iCol = 0; iCol < _numColumns; iCol++)
                {
                    CreateSingleShipButton(iCol, iRow);
                }
            }
        }
        /// <summary>
        /// Column-major creation, used when scrolling by columns so a step of numRows ships shifts
        /// one whole column.
        /// </summary>
        private void CreateButtonsVert()
        {
            _IsCurLayoutVert = true;
            for (int iCol = 0; iCol < _numColumns; iCol++)
            {
                for (int iRow = 0; iRow < _numRows; iRow++)
                {
                    CreateSingleShipButton(iCol, iRow);
                }
            }
        }
        /// <summary>
        /// Does nothing before Initialize has made the root node. Ship buttons are built only when
        /// none exist and the scroll buttons only once, but scroll rectangles and pictures are set
        /// on every call.
        /// </summary>
        protected virtual void CreateButtons()
        {
            if (_rootDispNode == null)
            {
                return;
            }
            if (_shipButtons.Count == 0)
            {
                if (_bScrollVert)
                {
                    CreateButtonsHorz();
                }
                else
                {
                    CreateButtonsVert();
                }
            }
            if (_scrollUp == null)
            {
                _scrollUp = new DispButton();
                _scrollUp.IsVisible = false;
                _scrollUp.TextColor = Color.White;
                _scrollUp.NormalColor = Color.White;
                _scrollUp.HighlightColor = Color.Yellow;
                _scrollUp.SelectedColor = Color.Red;
                _scrollUp.DisabledColor = Color.Gray;
                _scrollUp.cmdID = WPP.CommandID.ScrollUp;
                _scrollUp.cmdTarget = this;
                _scrollUp.SetStandardColors(theApp);
                _rootDispNode.AddChild(_scrollUp);
            }
            if (_scrollDown == null)
            {
                _scrollDown = new DispButton();
                _scrollDown.IsVisible = false;
                _scrollDown.TextColor = Color.White;
                _scrollDown.NormalColor = Color.White;
                _scrollDown.HighlightColor = Color.Yellow;
                _scrollDown.SelectedColor = Color.Red;
                _scrollDown.DisabledColor = Color.Gray;
                _scrollDown.cmdID = WPP.CommandID.ScrollDown;
                _scrollDown.cmdTarget = this;
                _scrollDown.SetStandardColors(theApp);
                _rootDispNode.AddChild(_scrollDown);
            }
            if (_bScrollVert)
            {
                // Vertical scrolling puts up at the top-left and down at the bottom-left.
                _scrollUp.DispRect = new Rectangle(_XMargin, _YMargin, _scrollButtonWidth, _scrollButtonHeight);
                _scrollUp.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\ScrollUp");
                _scrollDown.DispRect = new Rectangle(_XMargin, _Height - _scrollButtonHeight - _YMargin, _scrollButtonWidth, _scrollButtonHeight);
                _scrollDown.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\ScrollDown");
            }
            else
            {
                // Horizontal scrolling puts left at the left margin and right against the right
                // edge, both at the top.
                _scrollUp.DispRect = new Rectangle(_XMargin, 0, _scrollButtonWidth, _scrollButtonHeight);
                _scrollUp.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\ScrollLeft");
                _scrollDown.DispRect = new Rectangle(_Width - _scrollButtonWidth - _XMargin, 0, _scrollButtonWidth, _scrollButtonHeight);
                _scrollDown.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\ScrollRight");
            }
        }

        /// <summary>
        /// RecalcList shows the needed buttons again after this.
        /// </summary>
        protected virtual void HideButtons()
        {
            foreach (ShipButton b in _shipButtons)
            {
                b.IsVisible = false;
            }
            if (_scrollUp != null)
            {
                _scrollUp.IsVisible = false;
            }
            if (_scrollDown != null)
            {
                _scrollDown.IsVisible = false;
            }
        }
        protected virtual void AttachShipsToButtons()
        {
            // Every listed ship loses its DisplayButton first, so ships scrolled out of view no
            // longer point at a button.
            IList<Ship> sl = _shipList;
            int i;
            for (i = 0; i < sl.Count; i++)
            {
                sl[i].DisplayButton = null;
                sl[i]._gridAssignment = _gridType;
            }
            int iCurShip = 0;
            // One line of slots goes to the scroll buttons, and the count stops at the ships left
            // after _scrollPos: with 15 ships, 8 slots and _scrollPos 8, only 7 buttons show.
            int iMaxButtons = (int)(_numColumns * _numRows);
            if (_bNeedScrolls)
            {
                iMaxButtons -= _scrollSize;
            }
            if (sl.Count - _scrollPos < iMaxButtons)
            {
                iMaxButtons = sl.Count - _scrollPos;
            }
            // Column order is used only while a grid that scrolls by columns actually scrolls;
            // otherwise buttons read across rows, so a short list fills the top row first.
            bool bVertLayout = (!_bScrollVert && _bNeedScrolls);
            if (bVertLayout != _IsCurLayoutVert)
            {
                RelayoutShipButtons(bVertLayout);
            }
            foreach (ShipButton b in _shipButtons)
            {
                if (iCurShip < iMaxButtons)
                {
                    PositionShipButton(b);
                    b.IsVisible = true;
                    // Button i shows ship i + _scrollPos; the ship records the button and its
                    // screen position.
                    b.ship = sl[iCurShip + _scrollPos];
                    b.ship._ScreenPos = b.ScreenPos;
                    b.ship.DisplayButton = b;
                    b.Dragable = _AreButtonsDraggable && !b.ship.IsFrozen;
                }
                else
                {
                    b.IsVisible = false;
                }
                // Every button, shown or not, gets the current ShipGroup as object, as the group
                // may have changed since the button was made.
                b.ObjectElement = ShipGroup;
                iCurShip++;
            }
        }
        /// <summary>
        /// Overridable step run after each scroll change; the base just reattaches.
        /// </summary>
        protected virtual void ReattachShipsToButtonsAfterScroll()
        {
            AttachShipsToButtons();
        }
        /// <summary>
        /// Reattaches at the current scroll position without rechecking whether scrolling is
        /// needed.
        /// </summary>
        public void Refresh()
        {
            AttachShipsToButtons();
        }
        /// <summary>
        /// Down is disabled when one more step would pass _maxScrollPos, up when at the first ship;
        /// nothing changes unless both buttons exist.
        /// </summary>
        protected virtual void SetScrollButtonEnabledState()
        {
            if (_scrollUp != null)
            {
                if (_scrollDown != null)
                {
                    if (_scrollPos + _scrollSize > _maxScrollPos)
                    {
                        _scrollDown.Enabled = false;
                    }
                    else
                    {
                        _scrollDown.Enabled = true;
                    }
                    if (_scrollPos == 0)
                    {
                        _scrollUp.Enabled = false;
                    }
                    else
                    {
                        _scrollUp.Enabled = true;
                    }
                }

            }
        }
        /// <summary>
        /// Scrolls the least needed to show list index idx: before the window it becomes first,
        /// past it it lands in the last shown line. With 8 slots, _scrollSize 2 and _scrollPos 0,
        /// idx 11 gives 11 - 8 + 2 = 5, rounded down to 4, showing ships 4 to 11.
        /// </summary>
        protected virtual void ScrollIdxIntoView(int idx)
        {
            int numLines = (int)(_numRows * _numColumns);
            if (_bNeedScrolls)
            {
                numLines = numLines - _scrollSize;
            }
            if (idx < _scrollPos)
            {
                _scrollPos = idx;
            }
            else if (idx >= _scrollPos + numLines)
            {
                _scrollPos = idx - numLines + _scrollSize;
            }
            _scrollPos -= _scrollPos % _scrollSize;
            ReattachShipsToButtonsAfterScroll();
            SetScrollButtonEnabledState();
        }
        /// <summary>
        /// Acts only while scrolling; finds the ship by reference and does nothing if it is not in
        /// the list.
        /// </summary>
        public void ScrollShipIntoView(Ship shipToView)
        {
            IList<Ship> sl = _shipList;
            if (_bNeedScrolls)
            {
                for (int iShip = 0; iShip < sl.Count; iShip++)
                {
                    if (sl[iShip] == shipToView)
                    {
                        ScrollIdxIntoView(iShip);
                        break;
                    }
                }
            }
        }

        protected void HandleScrollUp()
        {
            // A step back is taken only when a full step fits, so _scrollPos never drops below 0.
            if (_scrollPos > _scrollSize - 1)
            {
                _scrollPos -= _scrollSize;
                ReattachShipsToButtonsAfterScroll();
                SetScrollButtonEnabledState();
            }
        }
        protected void HandleScrollDown()
        {
            // A step forward is taken only while the new position stays within _maxScrollPos.
            if (_scrollPos + _scrollSize <= _maxScrollPos)
            {
                _scrollPos += _scrollSize;
                ReattachShipsToButtonsAfterScroll();
                SetScrollButtonEnabledState();
            }
        }
        protected void HandleSelectShip(Point mousePt, Element eSubject, Element eObject)
        {
            // With no owning screen the selection is dropped.
            if (_owningScreen != null)
            {
                _owningScreen.OnCommand(mousePt, WPP.CommandID.SelectShip, eSubject, eObject);
            }
        }
        public override void OnCommand(Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            // Commands other than these three are ignored.
            switch (CommandID)
            {
                case WPP.CommandID.SelectShip:
                    HandleSelectShip(mousePt, eSubject, eObject);
                    break;
                case WPP.CommandID.ScrollUp:
                    HandleScrollUp();
                    break;
                case WPP.CommandID.ScrollDown:
                    HandleScrollDown();
                    break;
            }
        }
        /// <summary>
        /// Translucent text overlay over the whole grid; it copies the stored message and
        /// visibility, so values set before Initialize take effect.
        /// </summary>
        protected void CreateMessageNode()
        {
            _MessageNode = new DispNode();
            _MessageNode.Text = _message;
            _MessageNode.TextColor = Color.Black;
            _MessageNode.Alpha = 120;
            _MessageNode.Font = theApp.PanelHeading;
            _MessageNode.DispRect = new Rectangle(0, 0, _Width, _Height);
            _MessageNode.IsVisible = _isMessageVisible;
            _rootDispNode.AddChild(_MessageNode);
        }
        public string Message
        {
            get { return (_message); }
            set 
            { 
                // Stored as well as pushed to the node, so it survives until CreateMessageNode
                // runs.
                _message = value;
                if (_MessageNode != null)
                {
                    _MessageNode.Text = value;
                }
            }
        }
        public void ShowMessage(bool bShow)
        {
            _isMessageVisible = bShow;
            if (_MessageNode != null)
            {
                _MessageNode.IsVisible = bShow;
            }
        }

        public IList<Ship> ShipList
        {
            get { return (_shipList); }
            set
            {
                // Any new list redraws the grid at once.
                _shipList = value;
                RecalcList();
            }
        }

        /// <summary>
        /// The group is also the drop-target subject and the buttons' object element, and is linked
        /// back to this grid; assigning it ends by setting ShipList, which calls RecalcList.
        /// </summary>
        public SortedShipList ShipGroup
        {
            get { return (_shipGroup); }
            set
            {
                _shipGroup = value;
                if (_rootDispNode != null
                         && _rootDispNode is DropTarget)
                {
                    DropTarget dr = _rootDispNode as DropTarget;
                    dr.SubjectElement = ShipGroup;
                }
                if (_shipGroup != null)
                {
                    _shipGroup.Grid = this;
                }
                ShipList = _shipGroup;
            }
        }
        /// <summary>
        /// Changes whatever list is shown, the group itself when set through ShipGroup, then
        /// redraws; ignored when no list is set.
        /// </summary>
        public void AddShip(Ship s)
        {
            if (_shipList != null)
            {
                _shipList.Add(s);
                RecalcList();
            }
        }
        public void RemoveShip(Ship s)
        {
            if (_shipList != null)
            {
                _shipList.Remove(s);
                RecalcList();
            }
        }
        public Element GetSubjectElement() { return (_shipGroup); }
        public Element GetObjectElement() { return (_shipGroup); }

        /// <summary>
        /// Multi-select moves go to the location panel; without one they report false.
        /// </summary>
        public bool MoveMutliSelect(DispButton b, Point mousePt)
        {
            return (_locPanel != null && _locPanel.MoveMutliSelect(b, mousePt));
        }

        public bool RestoreMultiSelect(DispButton b)
        {
            return (_locPanel != null && _locPanel.RestoreMultiSelect(b));
        }
    }

    /// <summary>
    /// Five columns by two rows in a 1024x173 strip, scrolling sideways with 40-pixel scroll
    /// buttons and draggable buttons.
    /// </summary>
    public class ShipGrid5x3 : ShipGrid
    {
        public ShipGrid5x3(WPP app) : base(app)
        {
            _numColumns = 5;
            _numRows = 2;
            _bScrollVert = false;
            _XMargin = 12;
            _YMargin = 11;
            _Height = 173;
            _Width = 1024;
            _scrollButtonWidth = 40;
            _scrollButtonHeight = 173;
            _AreButtonsDraggable = true;
            _provideOurOwnBackground = true;
        }
        public override void Initialize()
        {
            base.Initialize();
            // After base setup the root node gets the fixed 1024x173 size at the grid position.
            _rootDispNode.DispRect = new Rectangle(_position.X, _position.Y, 1024, 173);
        }
    }

    /// <summary>
    /// Same strip with a third row and buttons that cannot be dragged.
    /// </summary>
    public class ShipGridBattleReport : ShipGrid5x3
    {
        public ShipGridBattleReport(WPP app) : base(app)
        {
            _AreButtonsDraggable = false;
            _numRows = 3;
        }
    }
    /// <summary>
    /// A single-slot 280x100 grid without dragging, whose button also shows location.
    /// </summary>
    public class ShipGrid1x1 : ShipGrid
    {
        public ShipGrid1x1(WPP app) : base(app)
        {
            _numColumns = 1;
            _numRows = 1;
            _bScrollVert = false;
            _XMargin = 0;
            _YMargin = 0;
            _Height = 100;
            _Width = 280;
            _scrollButtonWidth = 40;
            _scrollButtonHeight = 100;
            _AreButtonsDraggable = false;
            _provideOurOwnBackground = true;
        }
        public override void Initialize()
        {
            base.Initialize();
            _rootDispNode.DispRect = new Rectangle(_position.X, _position.Y, 280, 100);

        }
        protected override void CreateSingleShipButton(int iColumn, int iRow)
        {
            // Same setup as the base button, but a ShipButtonWithLoc 100 pixels tall instead of
            // 75.
            ShipButtonWithLoc b = new ShipButtonWithLoc(theApp);
            b.Row = iRow;
            b.Column = iColumn;
            b.DispRect = new Rectangle(_FirstColumnMargin + iColumn * 200,
                                        iRow * 75, 200, 100);
            b.IsVisible = false;
            b.UseNameBackground = _provideOurOwnBackground;
            b.cmdID = WPP.CommandID.SelectShip;
            b.ObjectElement = ShipGroup;
            b.cmdTarget = this;
            b.Dragable = _AreButtonsDraggable;
            b.ParentGrid = this;
            AddButtonDispNode(b);
            _shipButtons.Add(b);
        }
    }
}
