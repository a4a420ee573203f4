/*
 * Builds and runs a battle screen for one Location. The screen has a full-window backdrop, two
 * translucent flag panels, an upper and a lower area for the two sides' forces, and a centred
 * 1024-pixel menu bar between them. That bar carries the compass, range markers, odds text,
 * reinforcement markers and the action buttons. Initialize builds the display tree once and on
 * later calls only refreshes it, so `_location` must be set before the first call.
 * UpdateLocationInfoBox re-reads the location into every widget. Button presses reach OnCommand,
 * which turns them into an ActionDecision, records it, tells the invoking ResolutionStep and marks
 * that step complete.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using NORRIREL.Disp;
using NORRIREL.Elements;
using NORRIREL.Engine;
using NORRIREL.Engine.Resolution;
using System.IO;
namespace NORRIREL.Engine
{
    //####################################################
    #region BattleBoard class *******************************************
    public class BattleBoard : State
    {
        #region *** Class Variables ***
        /// <summary>
        /// Step that opened this board; a player decision reports back to it and marks it complete
        /// through MarkInvokingStepComplete.
        /// </summary>
        protected ResolutionStep _invokingStep;
        /// <summary>
        /// Step whose animation HandleSkipAnimation skips; while it is null, skipping falls back to
        /// the PBEM replay turn.
        /// </summary>
        protected ResolutionStep _currentStep;
        /// <summary>
        /// Pixel height of the menu bar band; CalcMenuBar centres this band vertically, and the
        /// upper and lower areas share whatever height is left.
        /// </summary>
        protected int _menuBarHeight = 224;
        /// <summary>
        /// Nearly every refresh path reads this without a null check, so it has to be assigned
        /// before Initialize or any Update call.
        /// </summary>
        protected Location _location;        //our base when loaded
        //***************************************
        //display variables
        DispNode _baseDisplay;
        /// <summary>
        /// Top line of the base damage box: bomb hit count, visible only while the location has
        /// been attacked by air.
        /// </summary>
        DispNode BaseBombHitDisplay;
        /// <summary>
        /// Second line of the base damage box: a damage band chosen in UpdateBaseDamageDisplay.
        /// </summary>
        DispNode BaseDamageDisplay;
        /// <summary>
        /// Screen Y of the menu bar's top edge. Because the bar is centred, this is also the height
        /// given to both the upper and lower areas.
        /// </summary>
        protected int _yMenuBarTop;
        protected DispNode _panelBack;
        protected DispNode _UpperArea;  //container for upper ship arrangement
        protected DispNode _LowerArea;  //used for animation of ship arrangements
        protected DispNode _UpperFlag;
        protected DispNode _LowerFlag;
        protected DispNode _DividerBar;
        protected DispNode _MenuBar;
        protected DispNode _MenuBarFore;
        protected DispNode _TargetCompass;
        protected DispNode _LittleMap;
        protected DispNode _CompassRose;
        /// <summary>
        /// Bearing last applied to the compass, in the same radian units as Math.PI.
        /// UpdateLocationInfoBox queues new rotate effects only when the location's attacker
        /// bearing differs from it.
        /// </summary>
        protected double dCompassBearing = 0;
        protected DispButton MenuButton;
        protected DispButton GoButton;
        protected DispNode _locationName;
        protected DispNode _locationControlFlag;
        protected DispNode _baseIcon;
        protected DispNode _rangeTFGraphic;
        protected DispNode _rangeTFCEText;
        protected DispNode _rangePlaneGraphic;
        protected DispNode _ActionRange;
        protected DispNode _OddsDisplay;
        protected DispNode _NetStatus;
        /// <summary>
        /// Cached odds text. While empty, OddsMessage recomputes it from the ship lists;
        /// SetOddsString can replace it with any text.
        /// </summary>
        protected string _oddsString = "";
        /// <summary>
        /// Surface and air strengths for both sides, filled by CalcSurfaceOdds and CalcAirOdds.
        /// They stay 0 for a side with no ship list.
        /// </summary>
        protected double dIJNSurfaceStrength = 0;
        protected double dAlliedSurfaceStrength = 0;
        protected double dIJNAirStrength = 0;
        protected double dAlliedAirStrength = 0;

        //reinforcements
        protected DispNode _UpperReinforcement;
        /// <summary>
        /// A button rather than a plain node because clicking it issues the ReactionMove command; a
        /// separate background node behind it carries the flash.
        /// </summary>
        protected DispButton _LowerReinforcement;
        //action buttons
        protected DispButton _closeButton;
        protected DispButton _holdRangeButton;
        protected DispButton _withdrawButton;
        protected DispNode _capturedSticker;
        protected DispNode _battleIcon;
        /// <summary>
        /// Move effects for the task force and plane range markers, kept so a later refresh
        /// retargets a running move instead of stacking a second one on the same node.
        /// </summary>
        MoveEffect meTF;
        MoveEffect mePlane;
        /// <summary>
        /// Set by UpdateLocationInfoBox. The lower flag gates HandleReactionMove, so a stale value
        /// persists until the next refresh.
        /// </summary>
        bool bLowerReactionPossible = false;
        bool bUpperReactionPossible = false;
        /// <summary>
        /// Grid messages used by UpdateShipGrids for attacker withdrawal, defender withdrawal and a
        /// pending defender withdraw decision.
        /// </summary>
        protected String attackerWidthdraw = "(Attackers Withdraw)";
        protected String defendersWidthdraw = "(Defenders Withdraw)";
        protected String defendersDisengaging = "(Disengaging)";
        DispNode _rangeTFFlag;
        DispNode _LowerRFBackground;
        /// <summary>
        /// Pulses the lower reinforcement background. It is registered once at creation and only
        /// switched on and off afterwards.
        /// </summary>
        FlashEffect lowerReinforcementFlash;

        /// <summary>
        /// Status line on the menu bar, filled only by SetInvasionText.
        /// </summary>
        protected DispNode InvasionMessage;

        //fleet display areas
        public IList<Ship> _AlliedShips;
        public IList<Ship> _JapaneseShips;
        /// <summary>
        /// Tells Initialize whether to build the whole display (first call) or just refresh it.
        /// </summary>
        protected bool _bInitialized;
        /// <summary>
        /// Grids are built by overriding CreateShipGrids; they stay null here, which is why
        /// UpdateShipGrids checks them.
        /// </summary>
        protected ShipGrid mainAttackerGrid;
        protected ShipGrid mainDefenderGrid;
        #endregion
        #region *** End of Class Variables ***
        #region *** Class Constructors ***
        //###########################################
        public BattleBoard(OBVITEC app) : base(app)
        {
            // No step to animate yet; HandleSkipAnimation then uses the PBEM replay if there is
            // one.
            CurrentStep = null;
            SetSoftClick();
        }
        #endregion
        #endregion
        //#################################
        #region *** Public Access Methods ***
        public ResolutionStep InvokingStep
        {
            get
            {
                return _invokingStep;
            }
            set
            {
                // The outgoing step is completed before it is replaced, but only outside net
                // games, since the argument false keeps the net check in MarkInvokingStepComplete.
                MarkInvokingStepComplete(false);
                _invokingStep = value;
            }
        }
        //##################################
        public ResolutionStep CurrentStep
        {
            get
            {
                return _currentStep;
            }
            set
            {
                _currentStep = value;
            }
        }
        //##################################
        public bool IsPlayerDefending()
        {
            // A null location counts as the player attacking, so callers choose the attacker's
            // options in that case.
            if ((_location != null) && theApp.IsPlayingSide(_location.side))
            {
                return true;
            }
            return false;
        }
        //##################################
        public Location location
        {
            get
            {
                return _location;
            }
            set
            {
                _location = value;
            }
        }
        //#####################
        #region *** Base Damage Displays ***

        public Point GetCenterOfBase()
        {
            // The rose is 200x200, so adding 100 to its top-left gives its centre in screen
            // coordinates.
            if (_CompassRose != null)
            {
                Rectangle r = _CompassRose.ScreenRect;
                return new Point(r.Left + 100, _CompassRose.ScreenRect.Top + 100);
            }
            // Fallback before the compass exists: 330 pixels into the centred 1024-wide bar, at
            // half screen height. For a 1280x800 screen this gives (128 + 330, 400) = (458, 400).
            return new Point((theApp.ScreenRect.Width - 1024) / 2 + 330, theApp.ScreenRect.Height / 2);
        }

        /// <summary>
        /// Yellow small-font text on a gradient, hidden by default; callers set its DispRect and
        /// text.
        /// </summary>
        protected DispNode CreateDamageDisplayNode()
        {
            DispNode ret = new DispNode();
            ret.Text = "";
            ret.TextColor = Color.Yellow;
            ret.Picture = theApp.BlueGradient1Texture;
            ret.PictureColor = Color.White;
            ret.Font = theApp.SmallFont;
            ret.IsVisible = false;
            return ret;
        }

        /// <summary>
        /// Must run after `_MenuBarFore` and `_CompassRose` exist and are positioned, because the
        /// base centre is converted into coordinates relative to the menu bar foreground.
        /// </summary>
        protected void CreateBaseDamageDisplays()
        {
            _baseDisplay = new DispNode();
            Point ptCenter = GetCenterOfBase();
            // Offsets from the foreground's origin to the base centre. With a centre at (440, 403)
            // and the foreground at (128, 288), the offsets are (312, 115), so the box lands at
            // (212, 125), size 200x80.
            int xOfs = ptCenter.X - _MenuBarFore.ScreenPos.X;
            int yOfs = ptCenter.Y - _MenuBarFore.ScreenPos.Y;
            _baseDisplay.DispRect = new Rectangle(xOfs - 100, yOfs + 10, 200, 80);
            _MenuBarFore.AddChild(_baseDisplay);

            BaseBombHitDisplay = CreateDamageDisplayNode();
            BaseDamageDisplay = CreateDamageDisplayNode();

            // Bomb hit line across the top of the box; the damage line sits 40 pixels lower and 10
            // pixels in from each side.
            BaseBombHitDisplay.DispRect = new Rectangle(0, 0, 200, 30);
            BaseDamageDisplay.DispRect = new Rectangle(10, 40, 180, 30);
            _baseDisplay.AddChild(BaseBombHitDisplay);
            _baseDisplay.AddChild(BaseDamageDisplay);
        }

        /// <summary>
        /// Both lines toggle together. They exist only after CreateBaseDamageDisplays, which
        /// CreateMenuBar calls.
        /// </summary>
        public void ShowBaseDamageDisplay()
        {
            BaseBombHitDisplay.IsVisible = true;
            BaseDamageDisplay.IsVisible = true;
        }

        public void HideBaseDamageDisplay()
        {
            BaseBombHitDisplay.IsVisible = false;
            BaseDamageDisplay.IsVisible = false;
        }

        public void UpdateBaseDamageDisplay()
        {
            // Singular wording only for exactly one hit; 0 hits reads "0 bomb hits".
            if (_location.BombHits == 1)
            {
                BaseBombHitDisplay.Text = _location.BombHits.ToString() + " bomb hit";
            }
            else
            {
                BaseBombHitDisplay.Text = _location.BombHits.ToString() + " bomb hits";
            }
            //Damage

            if (_location.BaseDamage < (uint)5)
            {
                BaseDamageDisplay.Text = "No damage";
            }
            else if (_location.BaseDamage < (uint)20)
            {
                BaseDamageDisplay.Text = "Light damage";
            }
            else if (_location.BaseDamage < (uint)50)
            {
                BaseDamageDisplay.Text = "Moderate damage";
            }
            else if (_location.BaseDamage < (uint)100)
            {
                BaseDamageDisplay.Text = "Heavy damage";
            }
            else
            {
                BaseDamageDisplay.Text = "Heavy damage";
            }

            // The text is refreshed every time, but the box is shown only for a base that took an
            // air attack.
            if (_location.AttackedByAir)
            {
                ShowBaseDamageDisplay();
            }
            else
            {
                HideBaseDamageDisplay();
            }
        }

        public void DisplayBombardmentDamage()
        {
            // Reads the pending bombardment damage and zeroes it on the location, so each amount
            // is announced once even if this is called again.
            uint dam = _location._bombardmentDamage;
            _location._bombardmentDamage = 0;
            bool bTopSide;
            // Passes true to the text effect when the base belongs to the side that is not
            // currently playing.
            if (_location.side != theApp.ActiveGame.PlayingSide)
            {
                bTopSide = true;
            }
            else
            {
                bTopSide = false;
            }
            Point ptCenter = GetCenterOfBase();
            Color textColor = Color.White;
            String txt = "";
            // Bands: above 50 heavy, 26 to 50 moderate, anything else light, including 0. For
            // example, 30 gives "Moderate bombardment".
            if (dam > 50)
            {
                txt += "Heavy bombardment";
            }
            else if (dam > 25)
            {
                txt += "Moderate bombardment";
            }
            else
            {
                txt += "Light bombardment";
            }
            // The self-deleting text floats at the base centre; the cast is needed only to reach
            // TextColor.
            DispEffect dsp = new SelfDeletingTextEffect(txt, theApp.NormalFont, theApp.BlueGradient1Texture, ptCenter, bTopSide, 0);
            ((SelfDeletingTextEffect)dsp).TextColor = textColor;
            AddDispEffect(dsp);
        }

        #endregion


        #endregion
        //####################################################
        protected int _yLowerAreaTop
        {
            get
            {
                // Lower area begins right under the bar. For an 800-pixel screen: 288 + 224 = 512.
                return _yMenuBarTop + _menuBarHeight;
            }
        }
        //################################
        protected void CalcMenuBar()
        {
            // Centres the bar vertically. For 800 pixels: (800 - 224) / 2 = 288. A screen shorter
            // than 224 pixels gives a negative top.
            _yMenuBarTop = (theApp.ScreenRect.Height - _menuBarHeight) / 2;
        }
        //################################################################
        protected void PositionMenuBar()
        {
            CalcMenuBar();
            // Left edge that centres the 1024-wide bar. For a 1280-pixel screen it is 128; a
            // narrower screen makes it negative.
            int xPos = (int)((theApp.ScreenRect.Width - 1024)/2.0);
            if (_DividerBar != null && _MenuBar != null)
            {
                // Divider stretches across the full width behind the bar, while the textured bar
                // itself stays 1024 wide and centred.
                _DividerBar.DispRect = new Rectangle(0, _yMenuBarTop, theApp.ScreenRect.Width, _menuBarHeight);
                _MenuBar.DispRect = new Rectangle(xPos, _yMenuBarTop, 1024, _menuBarHeight);
            }
            if (_LowerArea != null)
            {
                // Lower area gets the same height as the upper one, which is the space above the
                // bar.
                _LowerArea.DispRect = new Rectangle(0, _yLowerAreaTop, theApp.ScreenRect.Width, _yMenuBarTop);
            }
        }
        //#######################
        #region resizing code
        public override void Resize() 
        {  
            // CalcMenuBar runs first because the areas and flags below are sized from
            // `_yMenuBarTop`.
            base.Resize();
            CalcMenuBar();
            if (_panelBack != null)
            {
                _panelBack.DispRect = theApp.ScreenRect;
            }
            if (_UpperArea != null)
            {
                _UpperArea.DispRect = new Rectangle(0, 0, theApp.ScreenRect.Width, _yMenuBarTop);
            }

            if (_LowerArea != null)
            {
                _LowerArea.DispRect = new Rectangle(0, _yLowerAreaTop, theApp.ScreenRect.Width, _yMenuBarTop);
            }
            // Flags default to 108x332. When the half-screen height exceeds 332, height fills it
            // and width scales in proportion. For example, a top of 400 gives 400 high and
            // (int)(400 / 332 * 108) = 130 wide.
            int dwr = 108;
            int dh = 332;
            if (_yMenuBarTop > 332)
            {
                dh = _yMenuBarTop;
                dwr = (int)(_yMenuBarTop / 332.0 * 108.0);
            }
            // The flags are created together with the areas in CreateFlags, so checking the areas
            // also covers the flag nodes.
            if ((_UpperArea != null) && (_LowerArea != null))
            {
                _UpperFlag.DispRect = new Rectangle(0, 0, dwr, dh);
                _LowerFlag.DispRect = new Rectangle(0, theApp.ScreenRect.Height - dh, dwr, dh);
            }
            // Textures are re-picked so the flags match the current location and played side.
            UpdateFlags();
            // Moves the divider, bar and lower area to the new bar position; it recalculates the
            // bar top itself.
            PositionMenuBar();
        }
        #endregion
        //#########################
        #region repositioning code
        public override void OnRepositionDispNode(DispNode node)
        {
            // Reparents a moved node by its new top edge, using the same bands as AddDispNode;
            // nothing happens until the panel back exists.
            if (_panelBack != null)
            {
                DispNode newParent = null;
                if ((node != null) && (_LowerArea != null) && (_UpperArea != null))
                {
                    // Upper area starts at screen (0, 0), so a node moving there keeps its Y
                    // unchanged.
                    if (node.DispRect.Top < _UpperArea.ScreenRect.Bottom)
                    {
                        newParent = _UpperArea;
                    }
                    else if (node.DispRect.Top >= _LowerArea.ScreenRect.Top)
                    {
                        // Rebases Y onto the lower area's origin. A node whose top is at 600, with
                        // the lower area starting at 512, gets Y = 88.
                        Rectangle rcDisp = node.DispRect;
                        rcDisp.Y = rcDisp.Y - _LowerArea.ScreenRect.Top;
                        node.DispRect = rcDisp;
                        newParent = _LowerArea;
                    }
                    else  //menu bar
                    {
                        // Anything between the two areas belongs to the bar band and is rebased
                        // onto the menu bar foreground.
                        Rectangle rcDisp = node.DispRect;
                        rcDisp.Y = rcDisp.Y - _MenuBarFore.ScreenRect.Top;
                        node.DispRect = rcDisp;
                        newParent = _MenuBarFore;
                    }
                }

                // Only moves nodes that changed band; it assumes the node already has a parent to
                // remove it from.
                if ((newParent != null) && (node.Parent != newParent))
                {
                    node.Parent.RemoveChild(node);
                    newParent.AddChild(node);
                }
            }
        }
        //########################
        protected void AddEffectNode(DispNode sde)
        {
            // Floating effects go on the full-screen panel back and are registered in the Z1 list;
            // nothing is added before the panel back exists.
            if (_panelBack != null)
            {
                AddNodeToZ1List(sde);
                _panelBack.AddChild(sde);
            }
        }

        //###############################
        public override void AddDispNode(DispNode node)
        {
            // Floating effects skip the position routing entirely.
            if (node._IsFloatingEffect)
            {
                AddEffectNode(node);
            }
            else if ((_panelBack != null) && (node != null) && (_LowerArea != null) && (_UpperArea != null))
            {
                if (node.DispRect.Top < _UpperArea.ScreenRect.Bottom)
                {
                    _UpperArea.AddChild(node);
                }
                else if (node.DispRect.Top >= _LowerArea.ScreenRect.Top)
                {
                    Rectangle rcDisp = node.DispRect;
                    rcDisp.Y = rcDisp.Y - _LowerArea.ScreenRect.Top;
                    node.DispRect = rcDisp;
                    _LowerArea.AddChild(node);
                }
                else //menu bar
                {
                    Rectangle rcDisp = node.DispRect;
                    rcDisp.Y = rcDisp.Y - _MenuBarFore.ScreenRect.Top;
                    node.DispRect = rcDisp;
                    _MenuBarFore.AddChild(node);
                }
            }
        }

        //#########################
        public override void RemoveDispNode(DispNode node)
        {
            // Effect nodes leave the Z1 list here and are then detached below like any other node.
            if (node._IsFloatingEffect)
            {
                RemoveNodeFromZ1List(node);
            }
            // Direct children of the board's own containers are detached here; all others go to
            // the base class.
            if ((node.Parent == _UpperArea) || (node.Parent == _LowerArea) || (node.Parent == _MenuBar) || (node.Parent == _MenuBarFore) || (node.Parent == _panelBack))
            {
                node.Parent.RemoveChild(node);
            }
            else
            {
                base.RemoveDispNode(node);
            }
        }
        #endregion
        //###############################################################
        #region odds calcs and display
        protected void CalcSurfaceOdds()
        {
            // Strengths reset to 0 first, so a side with no ship list counts as having no surface
            // strength.
            dIJNSurfaceStrength = 0;
            dAlliedSurfaceStrength = 0;
            SortedShipList IJNShips = _location.JapaneseShipsPresent;
            SortedShipList AlliedShips = _location.AlliedShipsPresent;
            if (IJNShips != null)
            {
                dIJNSurfaceStrength = IJNShips.SurfaceCombatValue;
            }
            if (AlliedShips != null)
            {
                dAlliedSurfaceStrength = AlliedShips.SurfaceCombatValue;
            }
        }

        protected void CalcAirOdds()
        {
            dIJNAirStrength = 0;
            dAlliedAirStrength = 0;

            SortedShipList IJNShips = _location.JapaneseShipsPresent;
            SortedShipList AlliedShips = _location.AlliedShipsPresent;
            if (IJNShips != null)
            {
                dIJNAirStrength = IJNShips.AirCombatValue;
            }
            if (AlliedShips != null)
            {
                dAlliedAirStrength = AlliedShips.AirCombatValue;
            }
            // Land-based air value is credited to the side that owns the base.
            if (_location._side == sides.Japan)
            {
                dIJNAirStrength += _location.LBAValue;
            }
            else
            {
                dAlliedAirStrength += _location.LBAValue;
            }
        }

        /// <summary>
        /// Maps a stronger-to-weaker ratio to a label. Above 3.5 gives "total", above 2.6 gives
        /// "3:1", above 1.8 gives "2:1", above 1.3 gives "1.5:1", above 0.98 gives "slight",
        /// otherwise "no". For example, 2.0 gives "2:1" and 1.2 gives "slight".
        /// </summary>
        protected string FormatOddsRatio(double dOdds)
        {
            if (dOdds > 3.5)
            {
                return "total";
            }
            else if (dOdds > 2.6)
            {
                return "3:1";
            }
            else if(dOdds > 1.8)
            {
                return "2:1";
            }
            else if (dOdds > 1.3)
            {
                return "1.5:1";
            }
            else if (dOdds > 0.98)
            {
                return "slight";
            }
            else
            {
                return "no";
            }
        }

        /// <summary>
        /// Emptying the cache makes the next OddsMessage call recompute from the location.
        /// </summary>
        public void ClearOddsString()
        {
            _oddsString = "";
        }

        /// <summary>
        /// Replaces the cached odds text; it is shown until cleared, because OddsMessage recomputes
        /// only an empty string.
        /// </summary>
        public void SetOddsString(string sOdds)
        {
            _oddsString = sOdds;
        }

        /// <summary>
        /// Recomputes only when the cache is empty. With no forces on either side the result is
        /// empty too, so every call recomputes until a side has strength.
        /// </summary>
        public virtual string OddsMessage()
        {
            if (_oddsString.Length == 0)
            {
                CalcSurfaceOdds();
                CalcAirOdds();
                string làirMsg; 
                // Divides larger by smaller only when both sides are positive, so there is no
                // division by zero. For example, IJN 30 against Allied 12 gives 2.5, which reads
                // "IJN 2:1 air adv". A side alone in the air gets "total".
                if ((dIJNAirStrength > 0) && (dAlliedAirStrength > 0))
                {
                    double dR;
                    if (dIJNAirStrength > dAlliedAirStrength)
                    {
                        dR = dIJNAirStrength / dAlliedAirStrength;
                        làirMsg = "IJN " + FormatOddsRatio(dR) + " air adv";
                    }
                    else if (dAlliedAirStrength > dIJNAirStrength)
                    {
                        dR = dAlliedAirStrength / dIJNAirStrength;
                        làirMsg = "Allied " + FormatOddsRatio(dR) + " air adv";
                    }
                    else
                    {
                        làirMsg = "Even air odds";
                    }
                }
                else if (dIJNAirStrength > 0)
                {
                    làirMsg = "IJN total air adv";
                }
                else if (dAlliedAirStrength > 0)
                {
                    làirMsg = "Allied total air adv";
                }
                else
                {
                    làirMsg = "";
                }

                // Surface part follows the same rules and is joined to the air part with "  /  "
                // only when the air part is non-empty.
                if ((dIJNSurfaceStrength > 0) && (dAlliedSurfaceStrength > 0))
                {
                    if (làirMsg.Length > 0)
                    {
                        làirMsg += "  /  ";
                    }
                    if (dIJNSurfaceStrength > dAlliedSurfaceStrength)
                    {
                        double dR = dIJNSurfaceStrength / dAlliedSurfaceStrength;
                        làirMsg += "IJN ";
                        làirMsg += FormatOddsRatio(dR);
                        làirMsg += " surf adv";
                    }
                    else if (dAlliedSurfaceStrength > dIJNSurfaceStrength)
                    {
                        double dR = dAlliedSurfaceStrength / dIJNSurfaceStrength;
                        làirMsg += "Allied ";
                        làirMsg += FormatOddsRatio(dR);
                        làirMsg += " surf adv";
                    }
                    else
                    {
                        làirMsg += "Even surf odds";
                    }
                }
                else if (dIJNSurfaceStrength > 0)
                {
                    if (làirMsg.Length > 0)
                    {
                        làirMsg += "  /  ";
                    }
                    làirMsg += "IJN total surf adv";
                }
                else if (dAlliedSurfaceStrength > 0)
                {
                    if (làirMsg.Length > 0)
                    {
                        làirMsg += "  /  ";
                    }
                    làirMsg += "Allied total surf adv";
                }
                else
                {
                    làirMsg += "";
                }
                // Caches the combined text so later refreshes reuse it until ClearOddsString.
                _oddsString = làirMsg;
            }
            return _oddsString;
        }
        #endregion
        //#########################
        Texture2D BGFlagBasedOnNationality(nationality nat)
        {
            // Loads the background flag for a nationality; RN and RNZN share one texture, and any
            // other value returns null.
            switch (nat)
            {
                case nationality.USN:
                    return theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\USNBGFlag");
                case nationality.RN:
                case nationality.RNZN:
                    return theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\RNBGFlag");
                case nationality.RAN:
                    return theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\RANBGFlag");
                case nationality.DN:
                    return theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\DNBGFlag");
                case nationality.MIXED:
                    return theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\AlliedBGFlag");
                case nationality.IJN:
                    return theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\IJNBGFlag");
                default:
                    return null;
            }
        }
        //##########################
        protected void UpdateFlags()
        {
            // The played side's flag always goes at the bottom and the opponent's at the top. The
            // Allied flag's nationality is the defender's when the base is Allied, and the
            // attacker's otherwise.
            if ((_UpperFlag != null) && (_LowerFlag != null))
            {
                if (theApp.PlayAs == sides.Japan)
                {
                    if (_location._side == sides.Allies)
                    {
                        _UpperFlag.Picture = BGFlagBasedOnNationality(_location.DefenderNationality());
                    }
                    else
                    {
                        _UpperFlag.Picture = BGFlagBasedOnNationality(_location.AttackerNationality());
                    }
                    _LowerFlag.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\IJNBGFlag");
                }
                else
                {
                    _UpperFlag.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\IJNBGFlag");
                    if (_location._side == sides.Allies)
                    {
                        _LowerFlag.Picture = BGFlagBasedOnNationality(_location.DefenderNationality());
                    }
                    else
                    {
                        _LowerFlag.Picture = BGFlagBasedOnNationality(_location.AttackerNationality());
                    }
                }
            }
        }
        //##########################
        protected void CreateFlags()
        {
            // Flag and area sizes derive from `_yMenuBarTop`, so the bar position must be
            // calculated first.
            CalcMenuBar();
            _UpperFlag = new DispNode();
            _LowerFlag = new DispNode();
            // Same sizing rule as Resize: 108x332, scaled up when the half-screen height exceeds
            // 332.
            int dw = 108;
            int dh = 332;
            if (_yMenuBarTop > 332)
            {
                dh = _yMenuBarTop;
                dw = (int)(_yMenuBarTop / 332.0 * 108.0);
            }
            _UpperFlag.DispRect = new Rectangle(0, 0, dw, dh);
            _LowerFlag.DispRect = new Rectangle(0, theApp.ScreenRect.Height - dh, dw, dh); 
            UpdateFlags();
            _UpperFlag.TextColor = Color.White;
            // Both flags are drawn half-transparent, without scaling their pictures.
            _UpperFlag.Alpha = 128;
            _UpperFlag.DontScalePicture = true;
            _LowerFlag.TextColor = Color.White;
            _LowerFlag.Alpha = 128;
            _LowerFlag.DontScalePicture = true;
            _rootDispNode.AddChild(_LowerFlag);
            _rootDispNode.AddChild(_UpperFlag);
            _UpperArea = new DispNode();
            _LowerArea = new DispNode();
            // The upper area spans everything above the bar and the lower area everything below
            // it, each `_yMenuBarTop` high. Both are transparent containers added after the flags.
            _UpperArea.DispRect = new Rectangle(0, 0, theApp.ScreenRect.Width, _yMenuBarTop);
            _LowerArea.DispRect = new Rectangle(0, _yMenuBarTop + _menuBarHeight, theApp.ScreenRect.Width, _yMenuBarTop);
            _UpperArea._name = "Upper Area";
            _LowerArea._name = "Lower Area"; ;
            _UpperArea.Alpha = 0;
            _LowerArea.Alpha = 0;
            _rootDispNode.AddChild(_LowerArea);
            _rootDispNode.AddChild(_UpperArea);
        }
        //##########################
        protected void UpdateCapturedSticker()
        {
            // Battle icon shows while troops are ashore; the captured sticker shows once NewSide
            // differs from the current owner.
            if (_location.InvasionProgress > 0)
            {
                _battleIcon.IsVisible = true;
            }
            else
            {
                _battleIcon.IsVisible = false;
            }

            if (_location.side != _location.NewSide)
            {
                _capturedSticker.IsVisible = true; 
            }
            else
            {
                _capturedSticker.IsVisible = false;
            }
        }
        //#####################################
        DispButton CreateSingleActionButton(OBVITEC.CommandID cmdID)
        {
            // Common look for the close, hold and withdraw buttons. They start hidden until
            // ShowActionOptions, and their commands go to this board's OnCommand.
            DispButton retButton = new DispButton();

            retButton.Text = "";
            retButton.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\ActionButtonBack");
            retButton.NormalColor = theApp.MenuNormalColor;
            retButton.HighlightColor = theApp.MenuHighlightColor;
            retButton.SelectedColor = theApp.MenuSelectedColor;
            retButton.DisabledColor = theApp.MenuDisabledColor;
            retButton.AlwaysUseNormalColorForPicture = true;
            retButton.Font = theApp.MenuFont;
            retButton.TextColor = Color.White;
            retButton.cmdID = cmdID;
            retButton.cmdTarget = this;

            retButton.IsVisible = false;
            return retButton;
        }

        protected string ContinueButtonString()
        {
            string sRetStr = "Surface";
            return sRetStr;
        }

        //#########################
        void CreateActionButtons(int yPos, DispNode parentNode)
        {
            // Three choices share y 166, spaced 197 pixels apart. The withdraw button sits exactly
            // where GoButton sits, which is why showing one hides the other.
            _closeButton = CreateSingleActionButton(OBVITEC.CommandID.CloseRange);
            _closeButton.DispRect = new Rectangle(420, 166, 150, 35);
            _closeButton.Text = ContinueButtonString();
            parentNode.AddChild(_closeButton);

            _holdRangeButton = CreateSingleActionButton(OBVITEC.CommandID.HoldRange);
            _holdRangeButton.DispRect = new Rectangle(617, 166, 150, 35);
            _holdRangeButton.Text = "Air";
            parentNode.AddChild(_holdRangeButton);

            _withdrawButton = CreateSingleActionButton(OBVITEC.CommandID.Withdraw);
            _withdrawButton.DispRect = new Rectangle(814, 166, 150, 35);
            _withdrawButton.Text = "Withdraw";
            parentNode.AddChild(_withdrawButton);
        }

        //###################################
        #region info box functions
        //#########################
        public virtual void UpdateLocationInfoBox()
        {
            // Refreshes every menu bar widget from `_location`. Besides the location itself, it
            // needs the reinforcement nodes, their flash effect and the invasion message to exist.
            SetInvasionText();

            #region range text and such
            if (_rangeTFGraphic != null)
            {
                // Target X comes from the attacker distance; Y 88 matches the marker's creation
                // row. The target is turned into screen coordinates by adding the parent's screen
                // position.
                Point ptTo = new Point(GetTFOffsetonRangeGraphic(), 88);
                ptTo.X += _rangeTFGraphic.Parent.ScreenPos.X;
                ptTo.Y += _rangeTFGraphic.Parent.ScreenPos.Y;
                // A new one-second move starts only if none is running; otherwise the running move
                // is redirected.
                if ((meTF == null) || meTF.IsComplete)
                {
                    meTF = new MoveEffect(_rangeTFGraphic, ptTo, 1000, 100, false);
                    meTF.bLeaveAtEnd = true;
                    AddDispEffect(meTF);
                }
                else
                {
                    meTF.SetNewParams(ptTo, 1000);
                }

                if (_rangeTFFlag != null)
                {
                    _rangeTFFlag.Picture = theApp.GetControlFlagTextureByNationality(_location.AttackerNationality());
                }
                if (_rangeTFCEText != null)
                {
                    // Attacker CE is used as given when positive. Otherwise the average efficiency
                    // is rounded to the nearest 5 percent: 0.83 becomes 16.6, which rounds to 17,
                    // which gives 85.
                    int nCE = 0;
                    if (_location.AttackerCE > 0)
                    {
                       nCE = _location.AttackerCE;
                    }
                    else
                    {
                        SortedShipList shipList = _location.AttackingShipsPresent();
                        if (shipList != null)
                        {
                            double fAvgCE = shipList.AvgCombatEfficiency();
                            nCE = (int)System.Math.Round(fAvgCE * 20, 0);
                            nCE *= 5;
                        }
                    }
                    // A zero or negative CE hides the label rather than showing "0% CE".
                    if (nCE > 0)
                    {
                        string sCE = nCE.ToString() + "% CE";
                        _rangeTFCEText.Text = sCE;
                        _rangeTFCEText.IsVisible = true;
                    }
                    else
                    {
                        _rangeTFCEText.IsVisible = false;
                    }
                }
            }
            // Reuses the cached odds text unless it has been cleared.
            if (_OddsDisplay != null)
            {
                _OddsDisplay.Text = this.OddsMessage();
            }
            if (_rangePlaneGraphic != null)
            {
                // Plane marker moves on its own row, 71, using the clamped plane offset.
                Point ptTo = new Point(GetPlaneOffsetRangeGraphic(), 71);
                ptTo.X += _rangePlaneGraphic.Parent.ScreenPos.X;
                ptTo.Y += _rangePlaneGraphic.Parent.ScreenPos.Y;
                if ((mePlane == null) || mePlane.IsComplete)
                {
                    mePlane = new MoveEffect(_rangePlaneGraphic, ptTo, 1000, 100, false);
                    mePlane.bLeaveAtEnd = true;
                    AddDispEffect(mePlane);
                }
                else
                {
                    mePlane.SetNewParams(ptTo, 1000);
                }
            }
            // A distance of 0 reads "At Base".
            if ((_location.CurrentDistanceOfAttackers > 0))
            {
                _ActionRange.Text = (_location.CurrentDistanceOfAttackers).ToString() + " nm";
            }
            else
            {
                _ActionRange.Text = "At Base";
            }
            #endregion
            // Upper marker counts days until the opponent's reinforcements. A withdrawing opponent
            // gets 0, which hides it.
            uint nDaysTillReinfU = _location.DaysToReinforcements(theApp.OtherSide, _location.CurrentDayOfAction);
            if (_location.IsSideWithdrawing(theApp.OtherSide))
            {
                nDaysTillReinfU = 0;
            }
            if ((nDaysTillReinfU > 0) && (_UpperReinforcement != null))
            {
                _UpperReinforcement.IsVisible = true;
                _UpperReinforcement.Text = "+" + (nDaysTillReinfU).ToString() + " ";
            }
            else
            {
                _UpperReinforcement.IsVisible = false;
            }
            // The upper marker is also forced visible when the base is the opponent's and a
            // reaction is possible.
            bUpperReactionPossible = ((_location.side == theApp.OtherSide) && _location.ReactionPossible());
            if (bUpperReactionPossible)
            {
                _UpperReinforcement.IsVisible = true;
            }
            // Same rules for the player's own side, which drive the lower button and its
            // background.
            uint nDaysTillReinfL = _location.DaysToReinforcements(theApp.PlayAs, _location.CurrentDayOfAction);
            if (_location.IsSideWithdrawing(theApp.PlayAs))
            {
                nDaysTillReinfL = 0;
            }
            if ((nDaysTillReinfL > 0) && (_LowerReinforcement != null))
            {
                _LowerReinforcement.IsVisible = true;
                _LowerRFBackground.IsVisible = true;
                _LowerReinforcement.Text = "+" + (nDaysTillReinfL).ToString() + " ";
            }
            else
            {
                _LowerReinforcement.IsVisible = false;
                _LowerRFBackground.IsVisible = false;
            }
            // The player may call reinforcements only for their own base when a reaction is
            // possible, and only outside PBEM or while in reaction mode.
            bLowerReactionPossible = ((_location.side == theApp.PlayAs) && _location.ReactionPossible() && (!(theApp.ActiveGame.PBEM_Game)||(theApp.ActiveGame.ReactionMode)));
            if (bLowerReactionPossible)
            {
                _LowerReinforcement.IsVisible = true;
                _LowerRFBackground.IsVisible = true;
                // Flashing runs only while the player can react, drawing attention to the
                // clickable lower marker.
                lowerReinforcementFlash.bIsActive = true;
            }
            else
            {
                lowerReinforcementFlash.bIsActive = false;
            }

            UpdateFlags();
            if ((_capturedSticker != null) && (_battleIcon != null))
            {
                UpdateCapturedSticker();
            }

            // Map and rose rotate to the negative bearing, taking 6000 ms per Math.PI of bearing.
            // For example, a bearing of Math.PI / 2 animates over 3000 ms.
            double dAttBearing = _location.dAttackerBearing;
            if (dAttBearing != dCompassBearing)
            {
                dCompassBearing = dAttBearing;
                int nRate = (int)(6000 * System.Math.Abs(dCompassBearing) / Math.PI);
                RotateEffect re1 = new RotateEffect(_LittleMap, (float)(-dCompassBearing), nRate, 100, 1.0, true);
                RotateEffect re2 = new RotateEffect(_CompassRose, (float)(-dCompassBearing), nRate, 100, 1.0, true);
                AddDispEffect(re1);
                AddDispEffect(re2);
            }

            UpdateBaseDamageDisplay();
        }

        public void WobbleCompass()
        {
            Random rndGen = new Random();
            // Random angle in [-π/2, π/2), halved below to [-π/4, π/4), applied to the map only.
            float WobbleDeg = (float)((rndGen.NextDouble() * Math.PI) - (Math.PI / 2.0));
            WobbleDeg = (float)(WobbleDeg / (2.0));
            int duration = 500 + (1000 * (int)Math.Abs(WobbleDeg));
            WobbleEffect we = new WobbleEffect(_LittleMap, WobbleDeg, duration, 0, 1.0, true);
            AddDispEffect(we);
        }
        //#########################
        Texture2D GetControlFlagTexture(sides side)
        {
            // Allied bases use the location's own nationality flag; any other side uses the IJN
            // control flag.
            Texture2D retTexture = null;
            if (side == sides.Allies)
            {
                return theApp.GetControlFlagTextureByNationality(_location._nationality);
            }
            retTexture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\IJNControlFlag");
            return retTexture;
        }
        //#########################
        Texture2D GetBaseControlFlagTexture()
        {
            // Null without a location, so the flag node then has no picture.
            Texture2D retTexture = null;
            if (_location != null)
            {
                retTexture = GetControlFlagTexture(_location.side);
            }
            return retTexture;
        }
        //#########################
        protected void CreateLocationName()
        {
            // Places the name, control flag, battle icon and captured sticker in the bar
            // foreground. The icon and sticker start hidden until UpdateCapturedSticker.
            _locationName = new DispNode();
            _locationName.Text = _location.name;
            _locationName.TextColor = Color.White;
            _locationName.Font = theApp.TitleFont;
            _locationName.DispRect = new Rectangle(28, 86, 170, 75);
            _locationName.TextAlign = DispNode.Alignment.Center;
            _MenuBarFore.AddChild(_locationName);
            _locationControlFlag = new DispNode();
            _locationControlFlag.DispRect = new Rectangle(142, 65, 66, 42);
            _locationControlFlag.TextColor = Color.White;
            _locationControlFlag.Picture = GetBaseControlFlagTexture();
            _MenuBarFore.AddChild(_locationControlFlag);
            _battleIcon = new DispNode();
            _battleIcon.TextColor = Color.White;
            _battleIcon.IsVisible = false;
            _battleIcon.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\LandBattle");
            _battleIcon.DispRect = new Rectangle(270, 60, 34, 34);
            _MenuBarFore.AddChild(_battleIcon);
            _capturedSticker = new DispNode();
            _capturedSticker.TextColor = Color.White;
            _capturedSticker.IsVisible = false;
            _capturedSticker.Picture = theApp.GameContent.Load<Texture2D>("Content\\Graphics\\Captured");
            _capturedSticker.DispRect = new Rectangle(160, 60, 200, 43);
            _MenuBarFore.AddChild(_capturedSticker);
        }
        //###########################
        int GetTFOffsetonRangeGraphic()
        {
            // X is 400 plus the distance in nm, capped at 940 (1024 - 84). Without a location, 270
            // nm is assumed, giving 670. For example, 600 nm gives 1000, clamped to 940.
            int nNumMiles = 270;
            if (_location != null)
            {
                nNumMiles = (int)(_location.CurrentDistanceOfAttackers);
            }
            int nRetPos = 400 + nNumMiles;
            if (nRetPos > 1024 - 84)
            {
                nRetPos = 1024 - 84;
            }
            return nRetPos;
        }
        //#########################
        int GetPlaneOffsetRangeGraphic()
        {
            // Plane marker trails 300 pixels left of the task force but never goes below 290. For
            // example, a task force at 500 puts the plane at 290.
            int nRetPos = GetTFOffsetonRangeGraphic() - 300;
            if (nRetPos < 290)
            {
                nRetPos = 290;
            }
            return nRetPos;
        }
        //#########################
        sides AttackerSide()
        {
            // Attacker is always the side opposite the base owner.
            if (_location.side == sides.Allies)
            {
                return sides.Japan;
            }
            return sides.Allies;
        }
        //##########################
        public virtual void RecalcAllLists()
        {
        }
        //##########################
        public virtual void ResetDisplaysForEndOfPBEMTurn()
        {
        }
        //#####################
        protected void CreateRangeGraphic()
        {
            // The task force marker carries a CE label and the attacker's flag. A plane marker is
            // created only when the attacker's forces are CBA; otherwise it stays null and
            // refreshes skip it.
            int nOfsRangeT = GetTFOffsetonRangeGraphic();
            _rangeTFGraphic = new DispNode();
            _rangeTFGraphic.TextColor = Color.White;
            _rangeTFGraphic.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\BattleboardTF");
            _rangeTFGraphic.DispRect = new Rectangle(nOfsRangeT, 88, 124, 61);
            _MenuBarFore.AddChild(_rangeTFGraphic);
            _rangeTFCEText = new DispNode();
            _rangeTFCEText.TextColor = Color.White;
            _rangeTFCEText.Font = theApp.SmallFont;
            _rangeTFCEText.Text = "";
            _rangeTFCEText.DispRect = new Rectangle(0, 0, 124, 61);
            _rangeTFGraphic.AddChild(_rangeTFCEText);
            _rangeTFFlag = new DispNode();
            _rangeTFFlag.TextColor = Color.White;
            _rangeTFFlag.Picture = theApp.GetControlFlagTextureByNationality(_location.AttackerNationality());
            _rangeTFFlag.DispRect = new Rectangle(89, 0, 35, 21);
            _rangeTFGraphic.AddChild(_rangeTFFlag);
            if (_location.AttackerForcesPresent() == Location.ForcesPresent.CBA)
            {
                nOfsRangeT = GetPlaneOffsetRangeGraphic();
                _rangePlaneGraphic = new DispNode();
                _rangePlaneGraphic.TextColor = Color.White;
                _rangePlaneGraphic.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\BattleboardPlane");
                _rangePlaneGraphic.DispRect = new Rectangle(nOfsRangeT, 71, 118, 68);
                _MenuBarFore.AddChild(_rangePlaneGraphic);
            }
        }
        //#########################
        protected void CreateRangeText()
        {
            // Range label filled by UpdateLocationInfoBox with "N nm" or "At Base".
            _ActionRange = new DispNode();
            _ActionRange.TextColor = Color.White;
            _ActionRange.TextAlign = DispNode.Alignment.Left;
            _ActionRange.Font = theApp.NormalFont;
            _ActionRange.DispRect = new Rectangle(480, 35, 180, 25);
            _MenuBarFore.AddChild(_ActionRange);
        }
        //#########################
        protected void CreateOddsText()
        {
            // Odds are calculated immediately, so this needs the location's ship lists available
            // at creation.
            _OddsDisplay = new DispNode();
            _OddsDisplay.TextColor = Color.Black;
            _OddsDisplay.TextAlign = DispNode.Alignment.Center;
            _OddsDisplay.Text = OddsMessage();
            _OddsDisplay.Font = theApp.SmallFont;
            _OddsDisplay.DispRect = new Rectangle(600, 32, 360, 25);
            _MenuBarFore.AddChild(_OddsDisplay);
        }
        //#########################
        public override void ShowNetworkStatus()
        {
            // Called every Update. The label is created lazily on the first net-game frame and
            // hidden when not in a net game.
            if (theApp.IsNetGame)
            {
                if (_NetStatus == null)
                {
                    CreateNetStatusText();
                }
                else
                {
                    _NetStatus.Text = this.NetworkStatusText();
                    _NetStatus.IsVisible = true;
                }
            }
            else
            {
                if (_NetStatus != null)
                {
                    _NetStatus.IsVisible = false;
                }
            }
        }
        /// <summary>
        /// Net status label sits at the bar's left top, opposite the odds text.
        /// </summary>
        protected void CreateNetStatusText()
        {
            _NetStatus = new DispNode();
            _NetStatus.TextColor = Color.Black;
            _NetStatus.TextAlign = DispNode.Alignment.Center;
            _NetStatus.Text = NetworkStatusText();
            _NetStatus.Font = theApp.SmallFont;
            _NetStatus.DispRect = new Rectangle(60, 32, 150, 25);
            _MenuBarFore.AddChild(_NetStatus);
        }
        protected void CreateReinforcementButtions()
        {
            // Upper marker is display-only, at the bar's top right. The lower marker is a
            // ReactionMove button stacked over a separate background circle at the same rectangle,
            // so the flash acts only on the background.
            _UpperReinforcement = new DispNode();
            _UpperReinforcement.TextColor = Color.White;
            _UpperReinforcement.TextAlign = DispNode.Alignment.Center;
            _UpperReinforcement.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\RCircle");
            _UpperReinforcement.Font = theApp.PanelHeading;
            _UpperReinforcement.DispRect = new Rectangle(1024-51, 2, 40, 40);
            _UpperReinforcement.IsVisible = false;
            _MenuBarFore.AddChild(_UpperReinforcement);

            _LowerRFBackground = new DispNode();
            _LowerRFBackground.TextColor = Color.White;
            _LowerRFBackground.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\RCircle");
            _LowerRFBackground.DispRect = new Rectangle(1024-51, 172, 40, 40);
            _LowerRFBackground.IsVisible = false;
            _MenuBarFore.AddChild(_LowerRFBackground);
            
            _LowerReinforcement = new DispButton();
            _LowerReinforcement.TextColor = Color.White;
            _LowerReinforcement.NormalColor = theApp.MenuNormalColor;
            _LowerReinforcement.HighlightColor = theApp.MenuHighlightColor;
            _LowerReinforcement.SelectedColor = theApp.MenuSelectedColor;
            _LowerReinforcement.DisabledColor = theApp.MenuDisabledColor;
            _LowerReinforcement.cmdID = OBVITEC.CommandID.ReactionMove;
            _LowerReinforcement.cmdTarget = this;
            _LowerReinforcement.TextAlign = DispNode.Alignment.Center;
            _LowerReinforcement.Font = theApp.PanelHeading;
            _LowerReinforcement.DispRect = new Rectangle(1024 - 51, 172, 40, 40);
            _LowerReinforcement.IsVisible = false;
            _MenuBarFore.AddChild(_LowerReinforcement);
            // Flash is added once here and starts inactive; UpdateLocationInfoBox toggles it
            // through bIsActive.
            TimeSpan dt = new TimeSpan(0, 0, 0, 2, 100);
            lowerReinforcementFlash = new FlashEffect(_LowerRFBackground, theApp.LastRealTime, dt, 140, 255);
            AddDispEffect(lowerReinforcementFlash);
            lowerReinforcementFlash.bIsActive = false;
   
        }
        //#########################
        protected void CreateGoButton()
        {
             // Go shares the withdraw button's spot and issues Launch. It starts visible;
             // ShowActionOptions hides it outside reaction mode.
             GoButton = new DispButton();
             GoButton.DispRect = new Rectangle(814, 166, 150, 35);
            GoButton.Text = "Go";
            GoButton.NormalColor = theApp.MenuNormalColor;
            GoButton.HighlightColor = theApp.MenuHighlightColor;
            GoButton.SelectedColor = theApp.MenuSelectedColor;
            GoButton.DisabledColor = theApp.MenuDisabledColor;
            GoButton.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\ActionButtonBack");
            GoButton.AlwaysUseNormalColorForPicture = true;
            GoButton.Font = theApp.MenuFont;
            GoButton.TextColor = Color.White;
            GoButton.cmdID = OBVITEC.CommandID.Launch;
            GoButton.cmdTarget = this;
            _MenuBarFore.AddChild(GoButton);
        }
        //#########################
        protected void CreateMenuButton()
        {
            // Menu button on the bar's left opens the main menu over the board.
            MenuButton = new DispButton();
            MenuButton.DispRect = new Rectangle(60, 166, 140, 35);
            MenuButton.Text = "Menu";
            MenuButton.NormalColor = theApp.MenuNormalColor;
            MenuButton.HighlightColor = theApp.MenuHighlightColor;
            MenuButton.SelectedColor = theApp.MenuSelectedColor;
            MenuButton.DisabledColor = theApp.MenuDisabledColor;
            MenuButton.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\ActionButtonBack");
            MenuButton.AlwaysUseNormalColorForPicture = true;
            MenuButton.Font = theApp.MenuFont;
            MenuButton.TextColor = Color.White;
            MenuButton.cmdID = OBVITEC.CommandID.MainMenu;
            MenuButton.cmdTarget = this;
            _MenuBarFore.AddChild(MenuButton);
        }
        //################################
        void CreateTargetCompassCircle()
        {
            // Compass container sits on the bar background, beneath the foreground. The map and
            // the rose are separate 200x200 children, so they can rotate independently of the
            // container.
            _TargetCompass = new DispNode();
            _TargetCompass.DispRect = new Rectangle(212, 15, 200, 200);
            _MenuBar.AddChild(_TargetCompass);

            _LittleMap = new DispNode();
            _LittleMap.DispRect = new Rectangle(0, 0, 200, 200);
            _LittleMap.Picture = GetCompassMap();
            _LittleMap.TextColor = Color.White;
            _TargetCompass.AddChild(_LittleMap);

            _CompassRose = new DispNode();
            _CompassRose.DispRect = new Rectangle(0, 0, 200, 200);
            _CompassRose.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\Compass");
            _CompassRose.TextColor = Color.White;
            _TargetCompass.AddChild(_CompassRose);
        }
        //#########################
        protected virtual void CreateMenuBar()
        {
            // Order matters. The divider and bar go on the panel back, then the compass and
            // invasion message, then the foreground. Later steps need the foreground, the compass
            // rose and the reinforcement flash, and UpdateLocationInfoBox runs before the buttons
            // exist, which its null-checked button access tolerates.
            _DividerBar = new DispNode();
            _DividerBar.TextColor = Color.White;
            _DividerBar.Font = theApp.TitleFont;
            _DividerBar.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\divider");
            _DividerBar._name = "Divider Bar";
            _panelBack.AddChild(_DividerBar);
            _MenuBar = new DispNode();
            _MenuBar.TextColor = Color.White;
            _MenuBar.Font = theApp.TitleFont;
            _MenuBar.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\BattleMapMenuBack");
            // Bar rectangle is set before the bar joins the panel.
            PositionMenuBar();
            _MenuBar._name = "Menu Bar";
            _panelBack.AddChild(_MenuBar);
            CreateTargetCompassCircle();
            InvasionMessage = new DispNode();
            InvasionMessage.TextColor = Color.Gray;
            InvasionMessage.Alpha = 192;
            InvasionMessage.Font = theApp.TitleFont;
            InvasionMessage.IsVisible = false;
            InvasionMessage.DispRect = new Rectangle(500, 90, 450, 48);
            _MenuBar.AddChild(InvasionMessage);
            _MenuBarFore = new DispNode();
            _MenuBarFore.TextColor = Color.White;
            _MenuBarFore.Font = theApp.TitleFont;
            _MenuBarFore.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\BattleMapMenu");
            _MenuBarFore.DispRect = new Rectangle(0, 0, 1024, _menuBarHeight);
            _MenuBarFore._name = "menu bar fore";
            _MenuBar.AddChild(_MenuBarFore);
            CreateLocationName();
            CreateRangeGraphic();
            CreateRangeText();
            CreateOddsText();
            CreateReinforcementButtions();
            CreateBaseDamageDisplays();
            UpdateLocationInfoBox();
            CreateActionButtons(0, _MenuBarFore);
            CreateGoButton();
            CreateMenuButton();
        }
        //######################
        public void FlashTorpedoAttack()
        {
            Point ptCenter;
            // Banner goes near the top when playing Japan; otherwise it sits 126 pixels measured
            // from the bottom, through YFromBottom.
            ptCenter.X = theApp.ScreenRect.Width/2;
            if (theApp.PlayAs == sides.Japan)
            {
                ptCenter.Y = 75;
            }
            else
            {
                ptCenter.Y = 126;
                ptCenter.Y = YFromBottom(ptCenter.Y);
            }
            DispEffect dEL = new SelfDeletingTextFadeEffect("Torpedo Attack!", theApp.TitleFont, Color.White, theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\RedGradient1"), ptCenter, 1000, 0);
            AddDispEffect(dEL);
        }
        //####################
        protected void ShowActionOptionsForReactionMode()
        {         
                    // In reaction mode the range choices are hidden and Go becomes "Done", which
                    // also hides them again.
                    _closeButton.IsVisible = false;
                    _holdRangeButton.IsVisible = false;
                    _withdrawButton.IsVisible = false;
                    SetGoButtonDisplay("Done", true);
        }
        //##########################
        public virtual void ShowActionOptions()
        {
            // Outside reaction mode, options come from the defender or attacker set according to
            // the player's role.
            if (theApp.IsReactionMode)
            {
                ShowActionOptionsForReactionMode();
            }
            else
            {
                if (this.GoButton != null)
                {
                    this.GoButton.IsVisible = false;
                }
                Location.ActionOptions aops;
                if (IsPlayerDefending())
                {
                    aops = _location.DefenderActionOptions;
                }
                else
                {
                    aops = _location.AttackerActionOptions;
                }
                // With no force value for the played side, the withdraw button just reads
                // "Continue".
                if (_location.ForceValueForSide(theApp.PlayAs) > 0)
                {
                    _withdrawButton.Text = "Withdraw";
                }
                else
                {
                    _withdrawButton.Text = "Continue";
                }


                // A must-withdraw state leaves only the withdraw button; otherwise all three are
                // shown and refreshed.
                if (aops == Location.ActionOptions.mustWithdraw)
                {
                    _closeButton.IsVisible = false;
                    _holdRangeButton.IsVisible = false;
                    _withdrawButton.IsVisible = true;
                    _withdrawButton.Refresh();

                }
                else
                {
                    _closeButton.IsVisible = true;
                    _closeButton.Refresh();
                    _holdRangeButton.IsVisible = true;
                    _withdrawButton.IsVisible = true;
                    _holdRangeButton.Refresh();
                    _withdrawButton.Refresh();
                }
            }
        }
        //########################
        public void HideActionOptions()
        {
            // Each button's mouse state is released before it hides. The null checks allow calling
            // this before the buttons exist, as SetGoButtonDisplay and WrapUp may.
            if (_closeButton != null)
            {
                _closeButton.ReleaseMouse();
                _closeButton.IsVisible = false;
            }
            if (_holdRangeButton != null)
            {
                _holdRangeButton.ReleaseMouse();
                _holdRangeButton.IsVisible = false;
            }
            if (_withdrawButton != null)
            {
                _withdrawButton.ReleaseMouse();
                _withdrawButton.IsVisible = false;
            }

        }
        //#########################
        public virtual void SetGoButtonDisplay(string text, bool bVisible)
        {
            // Showing Go hides the action buttons, since Go and withdraw share a rectangle.
            if (this.GoButton != null)
            {
                if (bVisible)
                {
                    HideActionOptions();
                }
                GoButton.Text = text;
                GoButton.IsVisible = bVisible;
            }
        }
        //#########################
        public void SetInvasionText()
        {
            // First match wins: captured, then failed (this turn, or troops ashore past
            // MaxDaysOfAction), postponed, troops ashore, attempt, raid complete. Day counts cap
            // at 5, so 7 days of action reads "Day 5/5".
            if (_location.NewSide != _location.side)
            {
                InvasionMessage.Text = "Invasion Succeeded";
                InvasionMessage.IsVisible = true;
            }
            else if ((_location.InvasionFailedThisTurn) || ((_location.InvasionProgress > 0) && (_location.DaysOfAction > _location.MaxDaysOfAction)))
            {
                InvasionMessage.Text = "Invasion Failed";
                InvasionMessage.IsVisible = true;
            }
            else if (_location.InvasionPostponedThisTurn)
            {
                InvasionMessage.Text = "Invasion Postponed";
                InvasionMessage.IsVisible = true;
            }
            else if (_location.InvasionProgress > 0)
            {
                ushort nDay = (ushort)System.Math.Min(5, _location.DaysOfAction);
                InvasionMessage.Text = "Troops Ashore: Day " + nDay.ToString()+"/5";
                InvasionMessage.IsVisible = true;
            }
            else if (_location.InvasionTarget > 0)
            {
                ushort nDay = (ushort)System.Math.Min(5, _location.DaysOfAction);
                InvasionMessage.Text = "Invasion Attempt: Day " + nDay.ToString()+"/5";
                InvasionMessage.IsVisible = true;
            }
            else if (_location.RaidComplete)
            {
                InvasionMessage.Text = "Raid Complete";
                InvasionMessage.IsVisible = true;
            }
            else
            {
                InvasionMessage.Text = "";
                InvasionMessage.IsVisible = false;
            }
        }

        //#########################
        public virtual void FreezeGrids(bool bFreeze)
        {
        }
        //#########################
        #region grid specific
        protected virtual void CreateShipGrids()
        {
        }
        #endregion
        //#########################
        #region grid specific
        public virtual void UpdateShipGrids()
        {
            // The attacker message follows AttackersWithdrew directly. On the defender grid, a
            // completed withdrawal wins over a pending withdraw decision, which reads
            // "(Disengaging)".
            if (mainAttackerGrid != null)
            {
                mainAttackerGrid.Message = attackerWidthdraw;
                mainAttackerGrid.ShowMessage(_location.AttackersWithdrew);
            }
            if (mainDefenderGrid != null)
            {
                if (_location.DefendersWithdrew)
                {
                    mainDefenderGrid.Message = defendersWidthdraw;
                    mainDefenderGrid.ShowMessage(true);
                }
                else if (_location.DefenderActionDecision == Location.ActionDecision.withdraw)
                {
                    mainDefenderGrid.Message = defendersDisengaging;
                    mainDefenderGrid.ShowMessage(true);
                }
                else
                {
                    mainDefenderGrid.ShowMessage(false);
                }
            }
        }
        #endregion
        //#########################
        #region compass map
        Texture2D GetCompassMap()
        {
            // Background map for the compass, rotated together with the rose.
            return theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\LittleMap");
        }
        #endregion
        //####################################

        public virtual void OnFirstInitialize()
        {
            // Builds everything once. The panel back is reused if it already exists, then come the
            // flags and areas, the menu bar and finally the subclass grids. The flag marks the
            // board built.
            base.Initialize();
            _rootDispNode.DispRect = theApp.ScreenRect;
            _rootDispNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\Battlebackground"); 
            _rootDispNode.TextColor = Color.White;
            //add the panel back display
            if (_panelBack == null)
            {
                _panelBack = new DispNode();
                _panelBack.DispRect = theApp.ScreenRect;
                _panelBack.Alpha = 0;
                _panelBack.TextColor = Color.White;
                _panelBack._name = "panel back";
                _rootDispNode.AddChild(_panelBack);
            }
            CreateFlags();
            CreateMenuBar();
            CreateShipGrids();
            _bInitialized = true;
        }
        //####################################
        public virtual void OnSubsequentInitialize()
        {
            // Later visits only re-read the location into the existing widgets and grids.
            UpdateLocationInfoBox();
            UpdateShipGrids();
        }

        //####################################
        public override void Initialize()
        {
            if (!_bInitialized)
            {
                OnFirstInitialize();
            }
            else
            {
                OnSubsequentInitialize();
            }
        }
        //####################################
        public virtual void WrapUp()
        {
            // Clears the decision buttons when the board is left.
            HideActionOptions();
        }
        protected void ResetAnimation()
        {
            // Turned back on after each decision; HandleSkipAnimation turns it off.
            AnimationOn = true;
        }
        //###############################
        #region net computer grid functions
        public virtual System.IO.MemoryStream GridAssignmentsToMemoryStream()
        {
            // No grid data at this level; returns null.
            return null;
        }
        public virtual void MakeNetGridAssignmentsFromMemoryStream(System.IO.MemoryStream stream)
        {
        }

        #endregion

        public override void Update(GameTime gameTime, KeyboardState kbdState, MouseState mouseState, GamePadState gamepad1State)
        {
            // Network label is refreshed before the base update each frame.
            ShowNetworkStatus();
            base.Update(gameTime, kbdState, mouseState, gamepad1State);
        }
        //#################################
        #region Command Handling
        public bool AnimationOn = false;
        /// <summary>
        /// One-shot flag set by Launch so the next decision completes the step even in a net game;
        /// OnActionDecision clears it.
        /// </summary>
        protected bool bForceMarkComplete = false;
        
        /// <summary>
        /// True when the player's role, defender or attacker, has only the withdraw option.
        /// </summary>
        protected bool PlayerMustWithdraw
        {
            get 
            {
                if (IsPlayerDefending())
                {
                    return (_location.DefenderActionOptions == Location.ActionOptions.mustWithdraw);
                }
                else
                {
                    return (_location.AttackerActionOptions == Location.ActionOptions.mustWithdraw);
                }
            
            }
        }
        /// <summary>
        /// PBEM games never record a decision here: reaction mode completes the step, ignoring the
        /// net check, and otherwise the current replay turn is started. Local play records the
        /// decision for the player's role, notifies the step with its NetSeqID, hides the buttons
        /// and completes the step.
        /// </summary>
        protected virtual void OnActionDecision(Location.ActionDecision ad)
        {
            ResetAnimation();
            GoButton.IsVisible = false;
            if (theApp.ActiveGame.PBEM_Game)
            {
                if (theApp.IsReactionMode)
                {
                    MarkInvokingStepComplete(true);
                }
                else
                {
                    PBEM_BattleTurn btr = theApp.ActiveGame.CurReplay;
                    if (btr != null)
                    {
                        btr.Go(); 
                    }
                }
            }
            else
            {
                if (IsPlayerDefending())
                {
                    _location.DefenderActionDecision = ad;
                }
                else
                {
                    _location.AttackerActionDecision = ad;
                }
                if (ad == Location.ActionDecision.withdraw)
                {
                    // Withdrawing sets the location's deferred-distance flag and refreshes the box
                    // immediately; any other choice clears the flag.
                    _location._bDeferUpdateDistance = true;
                    UpdateLocationInfoBox();
                }
                else
                {
                    _location._bDeferUpdateDistance = false;
                }
                if (_invokingStep != null)
                {
                    _invokingStep.OnLocalActionDecision(ad, _invokingStep.NetSeqID);
                }
                HideActionOptions();
                MarkInvokingStepComplete(bForceMarkComplete);
                bForceMarkComplete = false;
            }
        }
        //#########################
        protected virtual void HandleCloseRange()
        {
            // Close, hold and withdraw each map to one ActionDecision; being virtual, subclasses
            // can change that mapping.
            OnActionDecision(Location.ActionDecision.close);
        }
        //#########################
        protected virtual void HandleHoldRange()
        {
            OnActionDecision(Location.ActionDecision.hold);
        }
        //#########################
        protected virtual void HandleWithdraw()
        {
            OnActionDecision(Location.ActionDecision.withdraw);
        }
        //#########################
        protected void MarkInvokingStepComplete(bool bIgnoreNet)
        {
            // Completes the step only outside net games, unless the caller passes true.
            if (_invokingStep != null)
            {
                if (bIgnoreNet || (!(theApp.IsNetGame)))
                {
                    _invokingStep.MarkComplete();
                }
            }
        }

        //#################################
        protected virtual void HandleSkipAnimation()
        {
            // The current step's animation is skipped first; without one, the PBEM replay turn's
            // animation is skipped.
            AnimationOn = false;
            if (_currentStep != null)
            {
                _currentStep.SkipAnimation();
            }
            else
            {
                if (theApp.ActiveGame.PBEM_Game)
                {
                    PBEM_BattleTurn btr = theApp.ActiveGame.CurReplay;
                    if (btr != null)
                    {
                        btr.SkipAnimation();
                    }
                }            
            }
        }
        //#################################
        protected void HandleDoMainMenu()
        {
            // Main menu opens stacked over the board with a dimmed background.
            OnMenuIn();
            MainMenu newMenu = new MainMenu(theApp);
            newMenu.DimBackground = true;
            newMenu.Initialize();
            OpenStackedPanel(newMenu);
        }

        //#################################
        protected virtual void HandleLaunchButton()
        {
            // Launch is handled as a close decision that always completes the invoking step.
            GoButton.IsVisible = false;
            bForceMarkComplete = true;
            HandleCloseRange();
        }

        //###########################
        protected void HandleReactionMove()
        {
            // The reinforcement panel opens only if the last refresh allowed a player reaction,
            // offering the location's reaction choices.
            if (bLowerReactionPossible)
            {
                RespondPanel respon = new RespondPanel(theApp);
                respon.Title = "Call For Reinforcements";
                respon.Position = new Point(651, 36);
                respon.IsModal = true;
                respon.Initialize();
                respon.TFList = _location._reactionChioces;
                OpenStackedPanel(respon);
            }
        }

        protected void HandleAddTFToReinforcements(Element eSubject)
        {
            // Toggles a task force: with no destination it is sent here; with any destination,
            // even another one, the destination is cleared.
            if (eSubject is TaskForce)
            {
                TaskForce tf = eSubject as TaskForce;
                if (tf.ReactionDestination == null)
                {
                    tf.ReactionDestination = _location;
                }
                else
                { 
                    tf.ReactionDestination = null; 
                }
            }
        }

        #region main menu command handling
        public override void OnCommand(Point mousePt, OBVITEC.CommandID CommandID, Element eSubject, Element eObject)
        {
            // Decision commands call OnMenuOut first; selection and pursue commands are accepted
            // but do nothing on this board.
            switch (CommandID)
            {
                case OBVITEC.CommandID.MainMenu:
                    HandleDoMainMenu();
                    break;
                case OBVITEC.CommandID.Launch:
                    OnMenuOut();
                    HandleLaunchButton();
                    break;
                case OBVITEC.CommandID.CloseRange:
                    OnMenuOut();
                    HandleCloseRange();
                    break;
                case OBVITEC.CommandID.HoldRange:
                    OnMenuOut();
                    HandleHoldRange();
                    break;
                case OBVITEC.CommandID.Withdraw:
                    OnMenuOut();
                    HandleWithdraw();
                    break;
                case OBVITEC.CommandID.SkipAnimation:
                    HandleSkipAnimation();
                    break;
                case OBVITEC.CommandID.ReactionMove:
                    HandleReactionMove();
                    break;
                case OBVITEC.CommandID.SelectShipGroup:
                    HandleAddTFToReinforcements(eSubject);
                    break;
                case OBVITEC.CommandID.SelectTF:
                case OBVITEC.CommandID.SelectShip:
                case OBVITEC.CommandID.SelectSquadron:
                    break;
                case OBVITEC.CommandID.Pursue:
                case OBVITEC.CommandID.DontPursue:
                    break;
            }
        }
        #endregion
        #endregion
        #endregion

        //###########################
    };//#DispBattleBoard
    #endregion

}
