/*
 * Shows one map location in a full-screen panel: its name, flag, base size bar, control status,
 * patrol need, aircraft count, victory-condition icons and battle marker, plus a task-force list
 * and a ship grid for regrouping the ships based there. Callers set Position and location before
 * Initialize, because Initialize builds every display node from both. SetLocationDetailsDisplay
 * pulls all displayed values from _loc and is rerun after each change. OnCommand sends button,
 * click and drag commands to handlers that move ships between groups, create or disband task
 * forces, or open sub-panels. Those handlers share _selectedGroup, the _newTF placeholder, the
 * multi-select list and _playerOwned.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Elements;
using NORRIREL.Disp;
using CommandID = NORRIREL.WPP.CommandID;

namespace NORRIREL.Engine
{
    /// <summary>
    /// Location detail panel whose own controls hang under _panelBack rather than directly under
    /// the root node; the root node carries only the full-screen frosted background.
    /// </summary>
    public class LocationPanel : Panel
    {
        /// <summary>
        /// Screen-space top-left corner produced by the Position setter. Initialize reads it only
        /// when it first creates _panelBack, so it must be set before Initialize.
        /// </summary>
        protected Point       _position;
        protected Location    _loc;
        /// <summary>
        /// Whether the player plays this location's side. It is refreshed only inside
        /// SetLocationDetailsDisplay, and only when _controlDisplay exists and _loc is non-null. It
        /// gates the ship and task-force commands in OnCommand.
        /// </summary>
        protected bool        _playerOwned;
        // Separated this panel from the root display node to be able to switch the opacity of the entire board
        private DispNode _panelBack;
        /// <summary>
        /// Patrol animations come from the owning MapBoard and stay null under any other owner, so
        /// the patrol graphic then has no sprite.
        /// </summary>
        private PictureSprite patrolBullseyAnim;
        private PictureSprite patrolReqMetAnim;
        /// <summary>
        /// When set before Initialize, this group is selected silently at startup; otherwise the
        /// location's first in-port group is used.
        /// </summary>
        public ShipGroup _initialShipGroupSelected;
        /// <summary>
        /// Ships picked by clicking, moved together with a dragged ship. Frozen ships are never
        /// added here.
        /// </summary>
        protected List<Ship> _multiSelecteShipList;

        public LocationPanel(OBVITEC app) : base(app)
        {
            // Created in the constructor so ClearMultiSelectList and the drag helpers can run
            // before Initialize without a null list.
            _multiSelecteShipList = new List<Ship>();
        }

        /// <summary>
        /// The getter returns the transformed point built by the setter, not the value that was
        /// assigned.
        /// </summary>
        public Point Position { get
                                { return _position; }
                                set
                                {
                                    // X is taken as a side margin and Y as a position on a
                                    // 768-high virtual screen. Example with a 1280x720 screen and
                                    // value (50, 10): newW = 1024 - 100 = 924, newX = (1280 - 924)
                                    // / 2 = 178, newY = 720 * 10 / 768 = 9.375, truncated to 9.
                                    if (theApp != null)
                                    {
                                        // virtual coords
                                        Rectangle of = theApp.ScreenRect;

                                        // want width to be at most 1024
                                        int newW = Math.Max(0, 1024 - 2 * value.X);

                                        // center
                                        int newX = (of.Width - newW) / 2;
                                        // The virtual height of 768 scales Y in proportion to the
                                        // real screen height. Truncating to int drops the
                                        // fraction.
                                        int newY = (int)((double)of.Height * (double)value.Y / 768.0);

                                        // newW is used only to center the panel and is not stored.
                                        // _panelBack later gets its fixed 921 width from
                                        // Initialize.
                                        _position = new Point(newX, newY);
                                    }
                                    else
                                        _position = value;
                                }
                         }

        /// <summary>
        /// The location this panel describes. Initialize reads it directly for the size bar colors
        /// and the patrol animation, so it must be assigned first.
        /// </summary>
        public Location location
        {
            get
            {
                return _loc;
            }
            set
            {
                _loc = value;
                // Before Initialize every display node is still null, so this refresh changes
                // nothing until the nodes exist.
                SetLocationDetailsDisplay();
            }
        }

        #region locations maintenance
        /// <summary>
        /// Child panel that lists the location's task forces and the "(new TF)" placeholder. Its
        /// OwningScreen is this panel.
        /// </summary>
        LocTFListPanel _tfPanel;
        /// <summary>
        /// Child grid that shows the ships of _selectedGroup. It holds a back reference to this
        /// panel through _locPanel.
        /// </summary>
        ShipGrid3x6 _shipGrid;

        DispButton _closeButton;
        DispButton _createTFButton;
        DispButton _missionTFButton;
        DispButton _disbandTFButton;

        DispNode _titleDisplay;
        DispButton _battleIcon;
        protected BombHitEffect _bombhit;

        private DispButton _OilIcon;
        private DispButton _SeaLanesIcon;
        private DispButton _B29Icon;

        DispNode _patrolRequiredDisplay;
        DispNode _patrolRequiredText;
        DispNode _patrolRequiredText2;

        DispButton _controlDisplay;
        DispNode _sizeDisplay;
        DispNode _sizeOldDisplay;
        DispNode _sizeUndernode;

        DispButton _aircraftDisplay;
        DispButton _missionAgg;

        DispNode _nationalityDispNode;

        /// <summary>
        /// Any side other than Allies or Japan, including None, reads as "Neutral".
        /// </summary>
        private string SideAsAdjective(sides side)
        {
            if (side == sides.Allies) return "Allied";
            if (side == sides.Japan) return "Japanese";
            return "Neutral";
        }

        /// <summary>
        /// Rebuilds every label, bar, icon and child list from _loc and _selectedGroup. Each block
        /// skips when its node is not yet created. The control block must run before the task-force
        /// block, because it updates _playerOwned, which AddNewTFCreateToList checks.
        /// </summary>
        private void SetLocationDetailsDisplay()
        {
            if (_titleDisplay != null)
            {
                if (_loc != null)
                {
                    _titleDisplay.Text = _loc.name;
                }
                else
                {
                    _titleDisplay.Text = "";
                }
            }
            if (_nationalityDispNode != null)
            {
                if (_loc != null)
                {
                    this.SetNationalityDisplay(_loc.EffectiveNationality);
                }
                else
                {
                    _nationalityDispNode.Picture = null;
                }
            }
            if (_controlDisplay != null)
            {
                if (_loc != null)
                {
                    // A knocked-out base is shown in dark orange. Its wording depends on whose
                    // base it is: "Rebuilding" for the player's own side, "Destroyed" otherwise.
                    if (_loc.KnockedOut > 0)
                     {
                        _controlDisplay.TextColor = _controlDisplay.TextColor = _controlDisplay.NormalColor =
                            _controlDisplay.DisabledColor = Color.DarkOrange;

                        if (_loc.side == theApp.PlayAs)
                        {
                            _controlDisplay.Text = "Rebuilding " + SideAsAdjective(_loc.side) + " base";
                        }
                        else
                        {
                            _controlDisplay.Text = "Destroyed " + SideAsAdjective(_loc.side) + " base";
                        }
                    }
                    else if ((_loc.PortValue >= 70) || !_loc.InvasionAllowed)
                     {
                        _controlDisplay.TextColor = _controlDisplay.TextColor = _controlDisplay.NormalColor =
                            _controlDisplay.DisabledColor = Color.White;
                        _controlDisplay.Text = "Major " + SideAsAdjective(_loc.side) + " base";
                     }
                    else
                    {
                        _controlDisplay.TextColor = _controlDisplay.TextColor = _controlDisplay.NormalColor =
                            _controlDisplay.DisabledColor = Color.White;
                        _controlDisplay.Text = "Minor " + SideAsAdjective(_loc.side) + " base";
                    }

                    // Uses IsPlayingSide rather than comparing with PlayAs, as the control text
                    // above does.
                    _playerOwned = theApp.IsPlayingSide(_loc.side);
                }
                else
                {
                    _controlDisplay.Text = "";
                }
            }

            if (_sizeDisplay != null)
            {
                // The current-value bar is shown only when the size has changed. Example: with a
                // 225-pixel underlay, PortValue 40 gives a bar (int)(225 * 0.4) = 90 pixels wide.
                if (location.PortValue != location.oldPortValue)
                {
                    int w = (int)(_sizeUndernode.DispRect.Width * (location.PortValue / 100.0));

                    _sizeDisplay.DispRect = new Rectangle(40, 65, w, 8);
                    _sizeDisplay.IsVisible = true;
                 }
                else
                {
                    _sizeDisplay.IsVisible = false;
                }
            }

            if (_sizeOldDisplay != null)
            {
                // The old-value bar is always resized, so with no change it alone shows the size.
                // Example: oldPortValue 60 gives 135 pixels on the same origin as the current bar.
                int w = (int)(_sizeUndernode.DispRect.Width * (location.oldPortValue / 100.0));

                _sizeOldDisplay.DispRect = new Rectangle(40, 65, w, 8);
            }

            if (_patrolRequiredDisplay != null)
            {
                if (_loc != null)
                {
                    // A PatrolRequired of zero hides the graphic and both text lines. A positive
                    // value shows them and picks the bullseye sprite while the requirement is
                    // unmet, or the met sprite once it is met.
                    if (_loc.PatrolRequired > 0)
                    {
                        _patrolRequiredDisplay.IsVisible = true;
                        _patrolRequiredText.IsVisible = true;
                        _patrolRequiredText2.IsVisible = true;

                        // Set text
                        _patrolRequiredText.Text = _loc.PatrolRequiredText();

                        // set anim
                        if (_loc.PatrolRequirmentNotMet())
                            _patrolRequiredDisplay.PictureSprite = patrolBullseyAnim;
                        else
                            _patrolRequiredDisplay.PictureSprite = patrolReqMetAnim;
                    }
                    else
                    {
                        _patrolRequiredDisplay.IsVisible = false;
                        _patrolRequiredText.IsVisible = false;
                        _patrolRequiredText2.IsVisible = false;
                    }
                }
                else
                {
                    _patrolRequiredDisplay.IsVisible = false;
                    _patrolRequiredText.IsVisible = false;
                    _patrolRequiredText2.IsVisible = false;
                }
            }
            if (_aircraftDisplay != null)
            {
                if (_loc != null)
                {
                    // Concentrated land-based aircraft are added to the count only at the player's
                    // own bases. Example: 3 planes plus 2 concentrated gives "5 planes", and
                    // exactly 1 gives the singular "plane".
                    uint lbaConcentrateCount = _loc.Airplanes;
                    if (_loc.side == theApp.PlayAs) lbaConcentrateCount += _loc.LBAConcentrate;

                    if (lbaConcentrateCount == 1)
                        _aircraftDisplay.Text = "Airfields have " + (lbaConcentrateCount).ToString() + " plane";
                    else
                        _aircraftDisplay.Text = "Airfields have " + (lbaConcentrateCount).ToString() + " planes";

                    // The aircraft button is enabled only at the player's own bases, which ties
                    // the ConcentrateLBA command to those bases.
                    _aircraftDisplay.Enabled = (_loc.side == theApp.PlayAs) ? true : false;
                 }
                else
                {
                    _aircraftDisplay.Text = "";
                }
            }

            // The aggressiveness label appears only in PBEM games. Nothing here hides it again
            // once it has been shown.
            if (_missionAgg != null && theApp.ActiveGame.PBEM_Game)
            {
                _missionAgg.IsVisible = true;

                // Reads the aggressiveness value for the side being played.
                ushort val = (theApp.PlayAs == sides.Allies) ? _loc.AlliedMissionAggressiveness : _loc.JapaneseMissionAggressiveness;

                // Values 1 to 5 map to labels. Any other value leaves the previous text unchanged.
                switch (val)
                {
                    case 1:  _missionAgg.Text = "Missions here: avoid enemy"; break;
                    case 2:  _missionAgg.Text = "Missions here: cautious"; break;
                    case 3:  _missionAgg.Text = "Missions here: normal"; break;
                    case 4:  _missionAgg.Text = "Missions here: aggressive"; break;
                    case 5:  _missionAgg.Text = "Missions here: at all costs"; break;
                    default: break;
                }
            }

            if (_tfPanel != null)
            {
                if (_loc != null)
                {
                    // The placeholder is refreshed before the list is assigned, so the panel
                    // already holds the current NewTF when it receives the task-force list.
                    AddNewTFCreateToList();
                    _tfPanel._loc = _loc;
                    _tfPanel.TFList = _loc.shipGroupsForces;
                }
                else
                {
                    _tfPanel.TFList = null;
                }
            }
            if (_shipGrid != null)
            {
                if (_selectedGroup != null)
                {
                    _shipGrid.Title = _selectedGroup.NameWithValue();
                }
                else
                {
                    _shipGrid.Title = "";
                }
            }
            // This needs both the battle icon and the hit effect, since they are shown and hidden
            // together.
            if (_battleIcon != null && _bombhit != null)
            {
                    if (_loc != null && _loc._currentBattle != null)
                    {
                        _battleIcon.IsVisible = true;
                        _battleIcon.Enabled   = true;

                        // Reset runs on every refresh, so an ongoing battle restarts its two-hit
                        // effect whenever the details are refreshed.
                        _bombhit.Reset();
                        _bombhit.NumEffects = 2;
                        _bombhit.IsVisible = true;
                    }
                    else
                    {
                        _battleIcon.IsVisible = false;
                        _battleIcon.Enabled = false;

                        _bombhit.Reset();
                        _bombhit.IsVisible = false;
                    }
            }
            // Victory-condition icons are refreshed last, on their own rules.
            SetVCIcons();
        }

        /// <summary>
        /// Builds a bottom-row button with the shared menu styling. Its commands go to this panel's
        /// OnCommand. It is added under _panelBack, so it can only be called after Initialize has
        /// created _panelBack.
        /// </summary>
        private DispButton CreateButton(String text, Rectangle rect, CommandID cmdID)
        {
            DispButton button = new DispButton();

            button.DispRect = rect;
            button.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\NewButtonBack");
            button.PictureColor = Color.White;
            button.AlwaysUseNormalColorForPicture = true;
            button.Text = text;
            button.NormalColor = theApp.MenuNormalColor;
            button.HighlightColor = theApp.MenuHighlightColor;
            button.SelectedColor = theApp.MenuSelectedColor;
            button.DisabledColor = theApp.MenuDisabledColor;
            button.Font = theApp.MenuFont;
            button.cmdTarget = this;
            button.cmdID = cmdID;
            button.SubjectElement = null;
            button.ObjectElement = null;

            _panelBack.AddChild(button);

            return button;
        }

        /// <summary>
        /// Routes nodes added by the base class into _panelBack, so they share that node instead of
        /// sitting on the root. Before _panelBack exists the node is dropped.
        /// </summary>
        public override void AddDispNode(DispNode node)
        {
            if (_panelBack != null)
            {
                _panelBack.AddChild(node);
            }
        }

        /// <summary>
        /// Mirrors AddDispNode: it removes the node from _panelBack and does nothing before
        /// _panelBack exists.
        /// </summary>
        public override void RemoveDispNode(DispNode node)
        {
            if (_panelBack != null)
            {
                _panelBack.RemoveChild(node);
            }
        }
        #endregion

        /// <summary>
        /// This runs twice: from OnSetOwningScreen, when the sprites may be set before the patrol
        /// node exists, and from the end of Initialize, when it also assigns the sprite. The second
        /// call reads _loc, so the location must be set.
        /// </summary>
        protected void InitializeAnimations()
        {
            patrolBullseyAnim = null;
            patrolReqMetAnim = null;

            // Only a MapBoard owner supplies the patrol sprites. Under any other owner both stay
            // null.
            if (_owningScreen is MapBoard)
            {
                MapBoard map = _owningScreen as MapBoard;
                patrolBullseyAnim = map.PatrolRequiredAnim;
                patrolReqMetAnim = map.PatrolRequiredMetAnim;
            }
            if (_patrolRequiredDisplay != null)
            {
                if (_loc.PatrolRequirmentNotMet())
                {
                    _patrolRequiredDisplay.PictureSprite = patrolBullseyAnim;
                }
                else
                {
                    _patrolRequiredDisplay.PictureSprite = patrolReqMetAnim;
                }
            }
        }

        /// <summary>
        /// Fetches the sprites again whenever the owner changes, because they come from the owner.
        /// </summary>
        protected override void OnSetOwningScreen()
        {
            base.OnSetOwningScreen();

            InitializeAnimations();
        }

        /// <summary>
        /// Refreshes the oil, sea-lane and B-29 icons. It does nothing unless all three exist.
        /// </summary>
        protected void SetVCIcons()
        {
            if (_OilIcon == null || _SeaLanesIcon == null || _B29Icon == null)
                return;

            // Oil supply takes priority over oil interdiction. A base with both shows only the
            // supply icon, and the texture is loaded again on each call.
            if (location.OilSupply > 0)
            {
                // Show Oil Supply if the base has any
                _OilIcon.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\OilIcon");
                _OilIcon.IsVisible = true;
            }
            else if (location.OilInterdiction > 0)
            {
                // Show Oil Interdiction if the base has no Oil Supply, but has Interdiction
                _OilIcon.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\OilInterdiction");
                _OilIcon.IsVisible = true;
            }
            else _OilIcon.IsVisible = false;

            if (location.SeaLane > 0) _SeaLanesIcon.IsVisible = true;
            else _SeaLanesIcon.IsVisible = false;

            if (location.B29Base > 0) _B29Icon.IsVisible = true;
            else _B29Icon.IsVisible = false;

            // Light Grey while base intact
            if (location.KnockedOut == 0)
            {
                _OilIcon.NormalColor = Color.LightGray;
                _SeaLanesIcon.NormalColor = Color.LightGray;
                _B29Icon.NormalColor = Color.LightGray;
            }
            else
            {
                // and dark orange if the base is knocked out
                _OilIcon.NormalColor = Color.DarkOrange;
                _SeaLanesIcon.NormalColor = Color.DarkOrange;
                _B29Icon.NormalColor = Color.DarkOrange;
            }
        }

        /// <summary>
        /// Builds the display tree in a fixed order. It needs Position and location already set,
        /// and it ends by selecting an initial group and setting up the tab order.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();

            // The root covers the whole screen with the frosted background, behind the positioned
            // 921x690 panel.
            _rootDispNode.DispRect = theApp.ScreenRect;
            _rootDispNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\FrostedBack");
            _rootDispNode.TextColor = Color.White;

            // separate _panelBack on top of the background
            if (_panelBack == null)
            {
                _panelBack = new DispNode();
                _panelBack.DispRect = new Rectangle(_position.X, _position.Y, 921, 690);
                _panelBack.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\VictoryPanelBack");
                _panelBack.TextColor = Color.White;
                _rootDispNode.AddChild(_panelBack);
            }

            _titleDisplay = new DispNode();
            _titleDisplay.Font = theApp.PanelHeading;
            _titleDisplay.DispRect = new Rectangle(0, 0, 655, 40);
            _titleDisplay.TextColor = Color.White;
            _panelBack.AddChild(_titleDisplay);

            Texture2D HitTexture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\shell_hit");
            PictureSprite HitSprite = new PictureSprite(HitTexture, 32, 32, 23);
            HitSprite.FramesPerSecond = 15;
            HitSprite.Activate(theApp.CurrentState());
            HitSprite.Loop = false;
            // The hit effect sits over the same spot as the battle icon (x 452 to 455). It stays
            // hidden until SetLocationDetailsDisplay finds a current battle.
            _bombhit = new BombHitEffect(theApp, HitSprite, new Rectangle(452, 0, 40, 40), 2);
            _bombhit.IsVisible = false;
            _bombhit._continuous = true;
            _bombhit._containedByDispRect = true;
            _panelBack.AddChild(_bombhit);

            // The battle icon starts hidden and disabled, and is enabled only while _loc has a
            // current battle.
            _battleIcon = new DispButton();
            _battleIcon.DispRect = new Rectangle(455, 3, 34, 34);
            _battleIcon.NormalColor = Color.White;
            _battleIcon.AlwaysUseNormalColorForPicture = true;
            _battleIcon.cmdID = CommandID.SelectBattleReport;
            _battleIcon.cmdTarget = this;
            _battleIcon.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\LandBattle");
            _battleIcon.IsVisible = false;
            _battleIcon.Enabled = false;
            _panelBack.AddChild(_battleIcon);

            // The oil icon starts with the interdiction picture. SetVCIcons swaps the picture and
            // sets visibility from the location's values.
            _OilIcon = new DispButton();
            _OilIcon.DispRect = new Rectangle(538, 4, 32, 32);
            _OilIcon.NormalColor = Color.White;
            _OilIcon.AlwaysUseNormalColorForPicture = true;
            _OilIcon.cmdID = CommandID.OilReservesPanel;
            _OilIcon.cmdTarget = this;
            _OilIcon.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\OilInterdiction");
            _OilIcon.IsVisible = false;
            _OilIcon.Enabled = true;
            _panelBack.AddChild(_OilIcon);

            _SeaLanesIcon = new DispButton();
            _SeaLanesIcon.DispRect = new Rectangle(578, 4, 32, 32);
            _SeaLanesIcon.NormalColor = Color.White;
            _SeaLanesIcon.AlwaysUseNormalColorForPicture = true;
            _SeaLanesIcon.cmdID = CommandID.SeaLanesPanel;
            _SeaLanesIcon.cmdTarget = this;
            _SeaLanesIcon.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\SeaLaneIcon");
            _SeaLanesIcon.IsVisible = false;
            _SeaLanesIcon.Enabled = true;
            _panelBack.AddChild(_SeaLanesIcon);

            _B29Icon = new DispButton();
            _B29Icon.DispRect = new Rectangle(618, 4, 32, 32);
            _B29Icon.NormalColor = Color.White;
            _B29Icon.AlwaysUseNormalColorForPicture = true;
            _B29Icon.cmdID = CommandID.B29Panel;
            _B29Icon.cmdTarget = this;
            _B29Icon.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\B29Icon");
            _B29Icon.IsVisible = false;
            _B29Icon.Enabled = true;
            _panelBack.AddChild(_B29Icon);

            // The flag picture is filled by SetNationalityDisplay from the location's effective
            // nationality.
            _nationalityDispNode = new DispNode();
            _nationalityDispNode.DispRect = new Rectangle(5, 48, 30, 21);
            _nationalityDispNode.TextColor = Color.White;
            _nationalityDispNode.Alpha = 255;
            _panelBack.AddChild(_nationalityDispNode);

            // PatrolRequired graphic
            _patrolRequiredDisplay = new DispNode();
            _patrolRequiredDisplay.Font = theApp.NormalFont;
            _patrolRequiredDisplay.DispRect = new Rectangle(6, 5, 32, 32);
            _patrolRequiredDisplay.TextColor = Color.White;
            _patrolRequiredDisplay.IsVisible = false;
            _panelBack.AddChild(_patrolRequiredDisplay);
            //Text 1 - Value
            _patrolRequiredText = new DispNode();
            _patrolRequiredText.Font = theApp.NormalFont;
            _patrolRequiredText.DispRect = new Rectangle(45, 0, 160, 26);
            _patrolRequiredText.TextColor = Color.White;
            _patrolRequiredText.Text = "38 / 38 ships"; //Placeholder for font sizing - real value is set in SetLocationDetailsDisplay
            _patrolRequiredText.GetFontSize();
            _patrolRequiredText.IsVisible = false;
            _panelBack.AddChild(_patrolRequiredText);
            //Text 2 - "Required for patrol"
            _patrolRequiredText2 = new DispNode();
            _patrolRequiredText2.Font = theApp.SmallFont;
            _patrolRequiredText2.DispRect = new Rectangle(45, 25, 160, 18);
            _patrolRequiredText2.TextColor = Color.White;
            _patrolRequiredText2.Text = "required for patrol";
            _patrolRequiredText2.GetFontSize();
            _patrolRequiredText2.IsVisible = false;
            _panelBack.AddChild(_patrolRequiredText2);

            // The gray underlay fixes the full 225-pixel bar width that both size bars are scaled
            // against.
            _sizeUndernode = new DispNode();
            _sizeUndernode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\SizeBar");
            _sizeUndernode.DispRect = new Rectangle(40, 65, 225, 8);
            _sizeUndernode.DontScalePicture = false;
            _sizeUndernode.TextColor = Color.Gray;
            _sizeUndernode.Alpha = 190;
            _panelBack.AddChild(_sizeUndernode);

            // Allied bases get blue bars and every other side gets red. This reads location
            // directly, so it fails without a location set.
            _sizeDisplay = new DispNode();
            _sizeDisplay.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\RouteWhite");
            if (location._side == sides.Allies) _sizeDisplay.TextColor = Color.DarkSlateBlue;
            else _sizeDisplay.TextColor = Color.Red;
            _sizeDisplay.DispRect = new Rectangle(40, 65, 225, 8);
            _sizeDisplay.DontScalePicture = false;
            _sizeDisplay.Alpha = 240;
            _panelBack.AddChild(_sizeDisplay);

            /* for deltas */
            _sizeOldDisplay = new DispNode();
            // Darker shades than the current-value bar, so the old and new sizes can be told apart
            // where they overlap.
            _sizeOldDisplay.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\RouteWhite");
            if (location._side == sides.Allies) _sizeOldDisplay.TextColor = Color.Navy;
            else _sizeOldDisplay.TextColor = Color.DarkRed;
            _sizeOldDisplay.DispRect = new Rectangle(40, 65, 225, 8);
            _sizeOldDisplay.DontScalePicture = false;
            _sizeOldDisplay.Alpha = 240;
            _panelBack.AddChild(_sizeOldDisplay);

            // Clicking the control text opens the base size description through ShowBaseSizeInfo.
            _controlDisplay = new DispButton();
            _controlDisplay.Font = theApp.NormalFont;
            _controlDisplay.DispRect = new Rectangle(40, 33, 300, 36);
            _controlDisplay.TextAlign = DispNode.Alignment.Left;
            _controlDisplay.TextColor = Color.White;
            _controlDisplay.NormalColor = Color.White;
            _controlDisplay.DisabledColor = Color.White;
            _controlDisplay.HighlightColor = theApp.MenuHighlightColor;
            _controlDisplay.SelectedColor = theApp.MenuSelectedColor;
            _controlDisplay.AlwaysUseNormalColorForPicture = true;
            _controlDisplay.cmdID = CommandID.ShowBaseSizeInfo;
            _controlDisplay.cmdTarget = this;
            _panelBack.AddChild(_controlDisplay);

            // Clicking the aircraft text issues ConcentrateLBA, and the button is enabled only at
            // the player's own bases.
            _aircraftDisplay = new DispButton();
            _aircraftDisplay.Font = theApp.NormalFont;
            _aircraftDisplay.DispRect = new Rectangle(300, 40, 345, 36);
            _aircraftDisplay.TextColor = Color.White;
            _aircraftDisplay.NormalColor = Color.White;
            _aircraftDisplay.DisabledColor = Color.White;
            _aircraftDisplay.HighlightColor = theApp.MenuHighlightColor;
            _aircraftDisplay.SelectedColor = theApp.MenuSelectedColor;
            _aircraftDisplay.AlwaysUseNormalColorForPicture = true;
            _aircraftDisplay.cmdID = CommandID.ConcentrateLBA;
            _aircraftDisplay.cmdTarget = this;
            _panelBack.AddChild(_aircraftDisplay);

            _missionAgg = new DispButton();
            _missionAgg.Font = theApp.SmallFont;
            _missionAgg.DispRect = new Rectangle(651, 4, 250, 30);
            _missionAgg.TextColor = Color.White;
            _missionAgg.NormalColor = Color.White;
            _missionAgg.DisabledColor = Color.White;
            _missionAgg.HighlightColor = theApp.MenuHighlightColor;
            _missionAgg.SelectedColor = theApp.MenuSelectedColor;
            _missionAgg.AlwaysUseNormalColorForPicture = true;
            _missionAgg.cmdID = CommandID.MissionAggMenu;
            _missionAgg.cmdTarget = this;
            _missionAgg.IsVisible = false; // shown in PBEMplay mode
            _panelBack.AddChild(_missionAgg);

            // The task-force list is placed to the right of the ship grid and owned by this panel.
            // It is initialized before its owner is assigned.
            _tfPanel = new LocTFListPanel(theApp);
            _tfPanel.Position = new Point(651, 36);
            _tfPanel.IsModal = false;
            _tfPanel.IsStandalone = false;
            _tfPanel.Title = "Task Forces";
            _tfPanel.Initialize();
            _tfPanel.OwningScreen = this;

            // The ship grid gets its back reference before Initialize, then this panel as its
            // owner.
            _shipGrid = new ShipGrid3x6(theApp);
            _shipGrid.Position = new Point(6, 76);
            _shipGrid._locPanel = this;
            _shipGrid.Initialize();
            _shipGrid.OwningScreen = this;

            // The first refresh runs before the bottom buttons exist, and it sets _playerOwned,
            // which the Create TF button reads below.
            ClearMultiSelectList();
            SetLocationDetailsDisplay();

            // buttons at the bottom
            _closeButton = CreateButton("Close", new Rectangle(680, 635, 200, 36), CommandID.Resume);
            // Mission and Disband start disabled. HandleSelectShipGroup enables them when a
            // player-owned task force is selected.
            _missionTFButton = CreateButton("Set Mission", new Rectangle(456, 635, 200, 36), CommandID.AssignTFMission);
            _missionTFButton.Enabled = false;
            _disbandTFButton = CreateButton("Disband TF", new Rectangle(245, 635, 200, 36), CommandID.Disband);
            _disbandTFButton.Enabled = false; // until we select a valid TF
            _createTFButton = CreateButton("Create TF", new Rectangle(21, 635, 200, 36), CommandID.CreateTF);
            // Creating task forces needs a location held by some side and owned by the player.
            _createTFButton.Enabled = (IsLocControlled()) && _playerOwned;

            // now need to send one select event to initialize the shipGroup display
            if (_initialShipGroupSelected != null)
                HandleSelectShipGroup(_initialShipGroupSelected, null, true);
            else
                HandleSelectShipGroup(FindInPortList(), null, true);

            // At this point the patrol node exists, so the sprite is now actually assigned.
            InitializeAnimations();

            // set this so TAB/Shift-TAB will cycle through the buttons
            AddButtonToTabOrderList(_createTFButton);
            // The tab order runs left to right across the bottom row: Create, Disband, Mission,
            // Close.
            AddButtonToTabOrderList(_disbandTFButton);
            AddButtonToTabOrderList(_missionTFButton);
            AddButtonToTabOrderList(_closeButton);
            SetCurrentButton(null);
       }

        public override void DeInitialize()
        {
            base.DeInitialize();
        }

        /// <summary>
        /// Sets the flag picture from the nationality and does nothing before the flag node exists.
        /// </summary>
        protected void SetNationalityDisplay(nationality nat)
        {
            if (_nationalityDispNode != null)
            {
                _nationalityDispNode.Picture = theApp.GetControlFlagTextureByNationality(nat);
            }
        }

        /// <summary>
        /// Marks the active game as unsaved after any change to ships or task forces.
        /// </summary>
        protected void SetDirtyFlagOnGame()
        {
            theApp.ActiveGame.unsaved = true;
        }

        /// <summary>
        /// Adds a "(new TF)" placeholder only at a controlled, player-owned location without one
        /// already. The placeholder is given only to the list panel, not to the location.
        /// HandleCreateTF turns it into a real task force.
        /// </summary>
        void AddNewTFCreateToList()
        {
            if (IsLocControlled() && _playerOwned && (_newTF == null))
            {
                _newTF = new NORRIREL.Elements.TaskForce();
                _newTF.name = "(new TF)";
                if (_tfPanel != null) _tfPanel.NewTF = _newTF;
            }
        }

        /// <summary>
        /// After a creation, this clears the placeholder so the next refresh builds a fresh one.
        /// </summary>
        void RemoveNewTFCreateFromList()
        {
            _newTF = null;
            _tfPanel.NewTF = null;
       }

        /// <summary>
        /// Handles clicking a group and dragging one group onto another. It sets _selectedGroup and
        /// the button states, may create a task force or move ships, and always ends by pushing the
        /// selection to both child panels.
        /// </summary>
        private void HandleSelectShipGroup(Element eSubject, Element eObject, bool bSilent)
        {
            // These flags decide whether the grid's ship buttons freeze and whether the freeze
            // marker shows.
            bool needPortListFrozen = false;
            bool showFreeze = false;
            ShipGroup destGroup = null;
            ShipGroup sourceGroup = null;

            if (eSubject != null)
            {
                if (eSubject is ShipGroup)
                {
                    // A drag needs a distinct target group. Otherwise the subject group itself
                    // becomes the selection.
                    if ((eObject != null) && (eObject != eSubject) && (eObject is ShipGroup))
                    {
                        // While forces are frozen, nothing may be dropped onto the in-port list,
                        // and the whole command is ignored.
                        if ((eObject is InPortList) && _loc.FreezeForces)
                            // don't allow moves into portlist
                            return;

                        destGroup = eObject as ShipGroup;
                        sourceGroup = eSubject as ShipGroup;
                        // A task force dropped on the placeholder is not merged. Its source is
                        // selected instead, with an error sound unless silent.
                        if (sourceGroup.IsTaskForce() && (destGroup == _newTF))
                        {
                            // don't allow drag from TF onto New TF
                            destGroup = sourceGroup;
                            sourceGroup = null;
                            if (!bSilent) theApp.PlayCue(OBVITEC.AudioCues.Error);
                        }
                    }
                    else
                        destGroup = eSubject as ShipGroup;
                }

            }

            if (destGroup != null)
            {
                // Choosing the placeholder creates the task force at once, through the same path
                // as a drag onto it.
                if (destGroup == _newTF)
                {
                    // they long-pressed the Create or clicked the new TF, immediately do the creation
                    HandleCreateTF(_newTF);
                }
                else
                {
                    if (!bSilent) theApp.PlayCue(OBVITEC.AudioCues.StdClick);
                }

                bool allowLST = true;
                bool allowAK = true;
               // AIShipValue is called before NameWithValue builds the grid title.
               _selectedGroup = destGroup;
                _selectedGroup.AIShipValue();
                _shipGrid.Title = _selectedGroup.NameWithValue();
                if (_selectedGroup.IsTaskForce() && _playerOwned == true)
                {
                    _disbandTFButton.Enabled = !_loc.FreezeForces;
                    _missionTFButton.Enabled = true;
                    // A task force headed for a base held by another side cannot take cargo ships
                    // (AK). Landing ships (LST) are allowed only if that base allows invasion.
                    if (_selectedGroup.destination != null && _selectedGroup.destination.side != _selectedGroup.side)
                    {
                        // we have a TF set for enemy dest, restrict LST and AK availability
                        allowAK = false;
                        if (_selectedGroup.destination.InvasionAllowed)
                            allowLST = true;
                        else
                            allowLST = false;
                    }
                }
                else
                {
                    _disbandTFButton.Enabled = false;
                    _missionTFButton.Enabled = false;
                        // not player owned, deactivate ship buttons
                    if (location.FreezeForces || _playerOwned == false)
                    {
                        // Non-task-force groups freeze the grid when forces are frozen or the base
                        // is not the player's. The freeze marker appears only in the FreezeForces
                        // case.
                        needPortListFrozen = true;
                        if (location.FreezeForces)
                            showFreeze = true;
                    }
                }

                // A source group means a drag: its ships are moved into destGroup.
                if (sourceGroup != null)
                {
                    // have new group selected, also a ship that was selected to be moved,
                    // so move the ship to the new group

                    // enumerate the source group and collect the ships that are not frozen
                    List<Ship> newSelectedList = new List<Ship>();
                    // Frozen ships are filtered out into a separate list before any are moved.
                    foreach (Ship s in sourceGroup)
                    {
                        if (!s.IsFrozen)
                            newSelectedList.Add(s);
                    }

                    IList<Ship> targetGroup = destGroup;
                    // Example: a group of a frozen ship, an AK and a destroyer dropped on a task
                    // force bound for an enemy base moves only the destroyer.
                    foreach (Ship s in newSelectedList)
                    {
                        if ((s.Type == Ship.type.LST) && (!allowLST))
                            // in this case, the LST isn't allowed because they are going toward a hostile base
                            continue;
                        if ((s.Type == Ship.type.AK) && (!allowAK))
                            // same case as above, no AK tf's allowed
                            continue;

                        targetGroup.Add(s);
                    }
                    // now possibly a TF was destroyed, in which case we need to remove the whole index
                    TaskForce sourceTF;
                    // If the source task force has no ships left, it is disbanded and the list is
                    // reloaded from the location.
                    if (sourceGroup.IsTaskForce())
                    {
                        sourceTF = sourceGroup as TaskForce;
                        if (sourceTF.NumShips == 0)
                        {
                            sourceTF.Disband();
                            _tfPanel.TFList = _loc.shipGroupsForces;
                        }
                    }
                    theApp.PlayCue(OBVITEC.AudioCues.ReassignShip);
                    _shipGrid.RecalcList();
                    _tfPanel.RecalcList();
                    SetLocationDetailsDisplay();
                }
            }
            else
                {
                _selectedGroup = null;
                _shipGrid.Title = "";
                _disbandTFButton.Enabled = false;
                _missionTFButton.Enabled = false;
                }

            // check for freeze
            _shipGrid.FreezeButtons(needPortListFrozen);
            // ShipList then receives the new selection, which may be null, and every
            // multi-selection is dropped.
            _shipGrid.ShowFreeze = showFreeze;

            _shipGrid.ShipList = _selectedGroup;
            _tfPanel.SetSelectedGroup(_selectedGroup);
            ClearMultiSelectList();
        }

        /// <summary>
        /// Returns the location's first group that reports itself as the in-port list. It returns
        /// null when there is none or when no location is set.
        /// </summary>
        ShipGroup FindInPortList()
        {
            ShipGroup found = null;

            if (_loc != null)
            {
                foreach (ShipGroup sg in _loc.shipGroupsForces)
                {
                    if (sg.IsInPortList())
                    {
                        found = sg;
                        break;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Restores the placeholder and reloads the task-force list after a task force is removed,
        /// then marks the game dirty. A null tf still marks it dirty.
        /// </summary>
        private void RemoveTFFromLoc(TaskForce tf)
        {
            if (_loc != null)
            {
                if ((tf != null) && (_tfPanel != null))
                {
                    AddNewTFCreateToList();
                    _tfPanel.TFList = _loc.shipGroupsForces;
                }
            }
            SetDirtyFlagOnGame();
        }

        /// <summary>
        /// Needs _selectedGroup set. The Disband button is enabled only when a player-owned task
        /// force is selected. After disbanding, the in-port group is selected silently and
        /// everything is refreshed.
        /// </summary>
        private void HandleDisbandTF()
        {
            if (_selectedGroup.IsTaskForce())
            {
                TaskForce tf = _selectedGroup as TaskForce;
                tf.Disband();
                AddNewTFCreateToList();
                _tfPanel.TFList = _loc.shipGroupsForces;
                this.HandleSelectShipGroup(FindInPortList(), null, true);
                ClearMultiSelectList();
                SetLocationDetailsDisplay();
                SetDirtyFlagOnGame();
            }
        }


        /// <summary>
        /// Clears each ship's selected flag before emptying the list, so no ship stays highlighted.
        /// </summary>
        protected void ClearMultiSelectList()
        {
            foreach (Ship s in _multiSelecteShipList)
            {
                s.IsSelected = false;
            }
            _multiSelecteShipList.Clear();
        }

        /// <summary>
        /// Runs after a toggle. A ship now selected and not frozen joins the list; otherwise it is
        /// removed from it.
        /// </summary>
        protected void UpdateMultiSelect(Ship s)
        {
            if (s.IsSelected && !s.IsFrozen)
            {
                _multiSelecteShipList.Add(s);
            }
            else
            {
                _multiSelecteShipList.Remove(s);
            }
        }

        /// <summary>
        /// Adds every multi-selected ship to the target, then clears the selection and refreshes. A
        /// null target still clears the selection.
        /// </summary>
        protected void TransferMultiSelect(IList<Ship> target)
        {
            if (target != null)
            {
                foreach (Ship s in _multiSelecteShipList)
                {
                    target.Add(s);
                }
            }
            ClearMultiSelectList();
            this.SetLocationDetailsDisplay();
        }

        /// <summary>
        /// Called while a ship button is dragged. It adds that ship to the selection if needed,
        /// then drags every other selected ship's button with the mouse. It returns true when any
        /// ships are selected.
        /// </summary>
        public bool MoveMutliSelect(DispButton b, Point mousePt)
        {
            bool moved = false;

            if (b != null)
            {
                if (b is ShipButton)
                {
                    ShipButton sButton = b as ShipButton;
                    // Frozen ships and ships already in the list are not added again.
                    if (!this._multiSelecteShipList.Contains(sButton.ship) && !sButton.ship.IsFrozen)
                    {
                        this._multiSelecteShipList.Add(sButton.ship);
                        sButton.ship.IsSelected = true;
                    }
                }
            }

            moved = (this._multiSelecteShipList.Count > 0);
            foreach (Ship s in this._multiSelecteShipList)
            {
                if (s.DisplayButton != null)
                {
                    // The passed button is skipped. Each other button starts dragging on its first
                    // move and then follows mousePt.
                    if (s.DisplayButton != b)
                    {
                        if (!s.DisplayButton.dragging)
                        {
                            s.DisplayButton.StartDragging(mousePt);
                        }
                        s.DisplayButton.DragButton(mousePt);
                    }
                }
            }
            return moved;
        }

        /// <summary>
        /// Returns every other selected ship's button to its place after a drag. It returns whether
        /// any ships were selected.
        /// </summary>
        public bool RestoreMultiSelect(DispButton b)
        {
            bool moved = (this._multiSelecteShipList.Count > 0);
            foreach (Ship s in this._multiSelecteShipList)
            {
                if (s.DisplayButton != null)
                {
                    if (s.DisplayButton != b)
                    {
                        s.DisplayButton.RestorePostionAfterDragging(false);
                    }
                }
            }
            return moved;
        }

        /// <summary>
        /// Handles a ship dragged onto a group, and a plain click that toggles selection. A drag
        /// also moves every multi-selected ship along with it.
        /// </summary>
        private void HandleSelectShip(Element eSubject, Element eObject)
        {
            if (eSubject != null)
            {
                // A distinct target that is not a ship list does nothing.
                if ((eObject != null) && (eSubject != eObject))
                {
                    if (eObject is IList<Ship>)
                    {
                        // if they dragged to New TF create it now
                        if (eObject == _newTF)
                        {
                            // The placeholder becomes a real task force before the ship is added
                            // to it.
                            HandleCreateTF(_newTF);
                        }

                        Ship s = eSubject as Ship;
                        if ((eObject is InPortList) && _loc.FreezeForces)
                            // don't allow drag to port list when it's frozen
                            return;

                        // These checks apply only to the dragged ship. LSTs are refused for a
                        // hostile base that does not allow invasion, and AKs are refused for any
                        // hostile base.
                        if (eObject is TaskForce)
                        {
                            TaskForce tf = eObject as TaskForce;
                            // if there's a destination, restrict LST and AK transfers
                            if (tf.destination != null)
                            {
                                if (((s.Type == Ship.type.LST) && (tf.destination.side != s.side)) && (tf.destination.InvasionAllowed == false))
                                    // don't allow LST transfers to a base with invasions not allowed
                                    return;
                                if ((s.Type == Ship.type.AK) && (tf.destination.side != s.side))
                                    // don't allow AK transfers to hostile bases
                                    return;
                            }
                        }


                        // set cast
                        IList<Ship> shipGroup = eObject as IList<Ship>;

                        shipGroup.Add(eSubject as Ship);
                        // The other selected ships follow into the same group.
                        this.TransferMultiSelect(shipGroup);
                        this.SetDirtyFlagOnGame();

                        theApp.PlayCue(OBVITEC.AudioCues.ReassignShip);
                        _shipGrid.RecalcList();
                        _tfPanel.RecalcList();
                        if (_owningScreen != null)
                        {
                            // need to force mouse on next update, it seems when the buttons switch places,
                            // the first update will have no movement.  Forcing mouse will display mouseover
                            // panel
                            _owningScreen.ForceMouseDeltaOnNextUpdate();
                        }
                    }
                }
                else if (eSubject is Ship)
                {
                    // A click without a target toggles selection, and frozen ships cannot be
                    // selected.
                    Ship selectedShip = eSubject as Ship;

                    // click by itself will select/deselect ship
                    if (!selectedShip.IsFrozen)
                    {
                        selectedShip.ToggleSelect();
                        this.UpdateMultiSelect(selectedShip);
                    }
                }
            }
        }

        /// <summary>
        /// A location counts as controlled when some side other than None holds it. It is false
        /// when no location is set.
        /// </summary>
        private bool IsLocControlled()
        {
            bool isControlled = false;
            if (_loc != null)
                isControlled = _loc.side != sides.None;
            return isControlled;
        }

        /// <summary>
        /// Creates the task force through the OOB of the side holding the location. tf is the
        /// placeholder, or null from the Create TF button. Afterwards the list scrolls to the end;
        /// a new placeholder appears only at the next SetLocationDetailsDisplay call.
        /// </summary>
        private void HandleCreateTF(TaskForce tf)
        {
            if (_loc != null)
            {
                theApp.PlayCue(OBVITEC.AudioCues.MissionAccepted);
                // The OOB is found from the root game node and the location's side, not the side
                // being played.
                GameNode root = _loc.GetRootAsGameNode();
                OOB oob = root.GetOOB(_loc.side);
                oob.CreateTF(_loc, tf);

                RemoveNewTFCreateFromList();
                _tfPanel.RecalcList();
                _tfPanel.ScrollToBottom();
                this.SetDirtyFlagOnGame();
            }

        }

        /// <summary>
        /// Hands the selected task force to the owning screen for mission selection, then closes
        /// this panel.
        /// </summary>
        private void HandleAssignMission()
        {
            ClearMultiSelectList();
            if (_owningScreen != null)
            {
                if (_selectedGroup.IsTaskForce())
                    _owningScreen.OnCommand(Point.Zero, CommandID.SelectTF, _selectedGroup, null);
            }
            this.TellOwnerToCloseUs();
        }

        /// <summary>
        /// Calls UpdateShips on the location before handing the close request to the base class, on
        /// every close path.
        /// </summary>
        protected override void TellOwnerToCloseUs()
        {
            _loc.UpdateShips();
            base.TellOwnerToCloseUs();
        }

        /// <summary>
        /// Clears the selection and refreshes the task-force icons on a MapBoard owner before
        /// closing.
        /// </summary>
        protected void HandleClose()
        {
            this.ClearMultiSelectList();
            this.OnMenuOut();

            if (_owningScreen is MapBoard)
            {
                MapBoard map = _owningScreen as MapBoard;
                map.UpdateTaskForceIcons();
            }

            this.TellOwnerToCloseUs();
        }

        /// <summary>
        /// Each sub-panel handler is owned by this panel's owner rather than by this panel. These
        /// three also close themselves.
        /// </summary>
        protected void HandleDoOilReservesPanel()
        {
            OnMenuIn();

            OilStatusPanel op = new OilStatusPanel(this.theApp);
            op.Initialize();
            op.HandleCloseOurselves = true;
            op.OwningScreen = this.OwningScreen;
        }

        protected void HandleDoSeaLanesPanel()
        {
            OnMenuIn();

            SeaLanesPanel op = new SeaLanesPanel(this.theApp);
            op.Initialize();
            op.HandleCloseOurselves = true;
            op.OwningScreen = this.OwningScreen;
        }

        protected void HandleDoB29Panel()
        {
            OnMenuIn();

            B29Panel op = new B29Panel(this.theApp);
            op.Initialize();
            op.HandleCloseOurselves = true;
            op.OwningScreen = this.OwningScreen;
        }

        protected void HandleConcentrateLBA()
        {
            OnMenuIn();

            // The aircraft, aggressiveness and size panels get this panel as an argument;
            // UpdateAircraftDisplay is the public way to refresh its labels.
            GatherLBA op = new GatherLBA(this.theApp, this._loc, this);
            op.Initialize();
            op.OwningScreen = this.OwningScreen;
        }
        protected void HandleMissionAggressiveness()
        {
            OnMenuIn();

            AggMenu op = new AggMenu(this.theApp, this._loc, this);
            op.Initialize();
            op.OwningScreen = this.OwningScreen;
        }
        protected void HandleShowBaseSizeInfo()
        {
            OnMenuIn();

            PortSizeDesc op = new PortSizeDesc(this.theApp, this);
            op.Initialize();
            op.OwningScreen = this.OwningScreen;
        }

        /// <summary>
        /// Public refresh that reruns the whole SetLocationDetailsDisplay, not just the aircraft
        /// text.
        /// </summary>
        public void UpdateAircraftDisplay()
        {
            SetLocationDetailsDisplay();
        }

        /// <summary>
        /// Only the battle report is opened as a stacked panel on top of this one, and only while a
        /// battle is current.
        /// </summary>
        protected void HandleSelectBattle()
        {
            if (_loc._currentBattle != null)
            {
                BattleReportPanel panel = new BattleReportPanel(theApp);
                panel.Position = new Point(4, 10);
                panel.BattleReport = _loc._currentBattle;
                panel.Initialize();

                OpenStackedPanel(panel);
            }
        }

        /// <summary>
        /// Back and Resume both close the panel. Disband, mission, ship moves and task-force
        /// creation run only at player-owned bases. The info panels are open to every base.
        /// </summary>
        public override void OnCommand(Point mousePt, CommandID CommandID, Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
            case CommandID.Back:       this.HandleClose(); break;
            case CommandID.Resume:     this.HandleClose(); break;
            case CommandID.SelectShipGroup: this.HandleSelectShipGroup(eSubject, eObject, false); break;
            case CommandID.Disband: if (_playerOwned) { OnMenuClick(); this.HandleDisbandTF(); } break;
            case CommandID.AssignTFMission: if (_playerOwned) { OnMenuClick(); this.HandleAssignMission(); } break;
            case CommandID.SelectShip: if (_playerOwned) { this.HandleSelectShip(eSubject, eObject); } break;
            case CommandID.CreateTF: if (_playerOwned) { this.HandleCreateTF(null); } break;
            case CommandID.OilReservesPanel: this.HandleDoOilReservesPanel(); break;
            case CommandID.SeaLanesPanel: this.HandleDoSeaLanesPanel(); break;
            case CommandID.B29Panel: this.HandleDoB29Panel(); break;
            case CommandID.ConcentrateLBA: this.HandleConcentrateLBA(); break;
            case CommandID.MissionAggMenu: this.HandleMissionAggressiveness(); break;
            case CommandID.ShowBaseSizeInfo: this.HandleShowBaseSizeInfo(); break;
            case CommandID.SelectBattleReport: this.HandleSelectBattle(); break;
            default: break;
            }
        }


        #region TF
        /// <summary>
        /// Placeholder task force shown in the list as "(new TF)". It is null once it is converted
        /// and until the next refresh.
        /// </summary>
        TaskForce _newTF;
        /// <summary>
        /// Group shown in the ship grid and highlighted in the list. It is null when nothing is
        /// selected.
        /// </summary>
        ShipGroup _selectedGroup;
        #endregion
    }
}
