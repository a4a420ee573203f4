/*
 * A full-screen panel that shows one battle report. It displays the location and date, the attack
 * and its outcome, each side's aircraft totals, two ship grids, and a details box for a selected
 * ship. The player's side goes in the lower half and the opponent in the upper half; any PlayAs
 * other than Allies counts as Japan. Initialize builds every node under one background. Setting
 * BattleReport prepares the report and refreshes the text and grids, and Initialize refreshes them
 * again, so the report can be set before or after Initialize. Grid selections and the Resume
 * button come back through OnCommand.
 */
#region

using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Disp;
using NORRIREL.Elements;
using static NORRIREL.WPP;

#endregion

namespace NORRIREL.Engine
{
    public class BattleReportPanel : Panel
    {
        #region Members

        /// <summary>
        /// Top-left corner of the panel background in screen pixels, stored after the Position
        /// setter has centered and scaled it. It is read only when Initialize first creates the
        /// background.
        /// </summary>
        protected Point _position;
        /// <summary>
        /// The report being shown. When it is null, the location and description lines are cleared,
        /// but the aircraft lines and grids keep their last content.
        /// </summary>
        protected BattleReport _battleReport;

            // use this to create the Panel's background and place it at _position
        private DispNode _panelBack;

        private DispNode TitleNode;

        private DispNode LocationNode;

        private DispNode DescriptionNode;

        /// <summary>
        /// Details box for a selected ship: a background, a centered name line and a message body.
        /// All three stay hidden until SetShipDetailsMessage receives a participant that has a
        /// ship.
        /// </summary>
        private DispNode ShipDetailsBkgd;
        private DispNode ShipDetailsName;

        private StaticText ShipDetailsMsg;

        /// <summary>
        /// Flags behind each half: the opponent's flag on top and the player's flag below.
        /// </summary>
        private DispNode _topFlag;
        private DispNode _bottomFlag;

        /// <summary>
        /// Aircraft total lines shown above each grid, opponent on top.
        /// </summary>
        private DispNode _topAircraft;
        private DispNode _bottomAircraft;

        /// <summary>
        /// The top grid lists the opponent's ships and the bottom grid the player's ships.
        /// </summary>
        private ShipGridBattleReport _topGrid;
        private ShipGridBattleReport _bottomGrid;

        private DispButton _closeButton;

        /// <summary>
        /// UpdateGrids clears and refills these same two lists on every call and assigns them to
        /// the grids again.
        /// </summary>
        private SortedShipList upperShips = new SortedShipList();
        private SortedShipList lowerShips = new SortedShipList();
            

        #endregion

        #region Constructors

        public BattleReportPanel(WPP app)
            : base(app) {}

        #endregion

        #region Properties

        public Point Position
        {
            get { return _position; }

            // With no app available, the value is stored unchanged. Otherwise X is read as a side
            // margin and Y as a position in a 768-high layout.
            set
            {
                //  Center it horizontally and scale/position it vertically.
                if (theApp != null)
                {
                    Rectangle screenRect = theApp.ScreenRect;

                        // hardcoded the BattleReportPanel's width to 1024
                    int width = 1024;

                    // The panel is treated as 1024 wide, with X as the margin on each side, and
                    // the remaining width is centered on the screen. With X = 12 on a 1280-wide
                    // screen, adjWidth is 1000 and adjX is 140. If X is over 512, the width clamps
                    // to 0 and the panel starts at mid-screen.
                    int adjWidth = Math.Max(0, width - (2 * value.X));
                    int adjX = (screenRect.Width - adjWidth) / 2;
                    // Scales Y from a 768-pixel layout to the actual screen height, truncating. Y
                    // = 9 on a 1080-high screen gives 12.
                    int adjY = (int)((double)(screenRect.Height) * (double)value.Y / (double)768);
                    _position = new Point(adjX, adjY);
                }
                else
                    _position = value;
            }
        }

        public BattleReport BattleReport
        {
            get { return _battleReport; }

            set
            {
                _battleReport = value;
                // PrepareForDisplay runs once per assignment, before any display code reads the
                // report. A null report skips it but still triggers both refreshes.
                if (_battleReport != null)
                    _battleReport.PrepareForDisplay();

                // Both refreshes return quietly if Initialize has not yet created their nodes.
                SetDetailsDisplay();
                UpdateGrids();
            }
        }

        #endregion

        #region Functions

        // chooses correct display string for total aircraft in battle
        private string AircraftMessage(UInt32 numLBA, UInt32 numCBA)
        {
            // Produces one of four wordings. 3 and 2 give "3 land-based and 2 carrier-based.", 3
            // and 0 give "3 land-based.", 0 and 2 give "2 carrier-based.", and two zeros give
            // "none".
            string result = "";

            if (numLBA > 0)
            {
                result += numLBA.ToString() + " land-based";
                if (numCBA > 0)
                    result += " and " + numCBA.ToString() + " carrier-based.";
                else
                    result += ".";
            }
            else if (numCBA > 0)
                result += numCBA.ToString() + " carrier-based.";
            else
                result += "none";

            return result;
        }

        /// <summary>
        /// Refreshes the header lines, aircraft totals and flags. Each part checks its own nodes,
        /// so it can run before Initialize or with no report.
        /// </summary>
        private void SetDetailsDisplay()
        {
            //  Set the title display
            if (LocationNode != null && DescriptionNode != null)
            {
                LocationNode.Text = LocationDetailsString();
                DescriptionNode.Text = DescriptionDetailsString();
            }

            // switching up and down display to match who is playing
            if (_topAircraft != null && _bottomAircraft != null && _battleReport != null)
            {
                UInt32 numTheirLBA = 0;
                UInt32 numTheirCBA = 0;
                UInt32 numOurLBA = 0;
                UInt32 numOurCBA = 0;

                // Anything other than Allies, including None or Both, is shown from the Japanese
                // point of view.
                if (theApp.PlayAs == sides.Allies)
                {
                    numTheirLBA = _battleReport.numJLBA;
                    numTheirCBA = _battleReport.numJCBA;
                    numOurLBA = _battleReport.numALBA;
                    numOurCBA = _battleReport.numACBA;

                    _topAircraft.Text = "Total Japanese Aircraft: ";
                    _bottomAircraft.Text = "Total Allied Aircraft: ";
                }
                else
                {
                    numTheirLBA = _battleReport.numALBA;
                    numTheirCBA = _battleReport.numACBA;
                    numOurLBA = _battleReport.numJLBA;
                    numOurCBA = _battleReport.numJCBA;

                    _topAircraft.Text = "Total Allied Aircraft: ";
                    _bottomAircraft.Text = "Total Japanese Aircraft: ";
                }

                // Appends to the label set above, so it has to follow that assignment.
                _topAircraft.Text += AircraftMessage(numTheirLBA, numTheirCBA);
                _bottomAircraft.Text += AircraftMessage(numOurLBA, numOurCBA);
            }

            // Flags need no report; they depend only on PlayAs and are reloaded through the
            // content manager on every call.
            if (_topFlag != null && _bottomFlag != null)
            {
                if (theApp.PlayAs == sides.Allies)
                {
                    _topFlag.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\IJNBGFlag");
                    _bottomFlag.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\AlliedBGFlag");
                }

                else
                {
                    _topFlag.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\AlliedBGFlag");
                    _bottomFlag.Picture = theApp.GameContent.Load<Texture2D>("Content\\Battleboard\\IJNBGFlag");
                }
            }
        }

        protected void UpdateGrids()
        {
            // Copies each side's ships into the reused lists, opponent's ships into the upper
            // list. The previous report's ships are cleared first.
            if (_topGrid != null && _bottomGrid != null && _battleReport != null)
            {
                IList<Ship> theirShips = null;
                IList<Ship> ourShips = null;

                if (theApp.PlayAs == sides.Allies)
                {
                    theirShips = _battleReport.IJNShips;
                    ourShips = _battleReport.AlliedShips;
                }
                else
                {
                    theirShips = _battleReport.AlliedShips;
                    ourShips = _battleReport.IJNShips;
                }

                // Works on the same field object through IList<Ship>; Clear removes the ships from
                // the last report before the refill.
                IList<Ship> UpperShips = upperShips;
                UpperShips.Clear();
                foreach (Ship ship in theirShips)
                    UpperShips.Add(ship);

                IList<Ship> LowerShips = lowerShips;
                LowerShips.Clear();
                foreach (Ship ship in ourShips)
                    LowerShips.Add(ship);

                _topGrid.ShipGroup = upperShips;
                _bottomGrid.ShipGroup = lowerShips;
            }
        }

        /// <summary>
        /// Builds a button in menu style that sends cmdID to this panel with no subject or object.
        /// It is parented to _panelBack, so the background must already exist.
        /// </summary>
        private DispButton CreateButton(string text, Rectangle rect, CommandID cmdID)
        {
            DispButton pButton = new DispButton();
            pButton.DispRect = rect;
            pButton.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\NewButtonBack");
            pButton.PictureColor = Color.White;
            pButton.AlwaysUseNormalColorForPicture = true;
            pButton.Text = text;
            pButton.NormalColor = theApp.MenuNormalColor;
            pButton.HighlightColor = theApp.MenuHighlightColor;
            pButton.SelectedColor = theApp.MenuSelectedColor;
            pButton.DisabledColor = theApp.MenuDisabledColor;
            pButton.Font = theApp.MenuFont;
            pButton.cmdTarget = this;
            pButton.cmdID = cmdID;
            pButton.SubjectElement = null;
            pButton.ObjectElement = null;

            _panelBack.AddChild(pButton);

            return pButton;
        }

        #endregion

        #region Panel Overrides  //Functions that override the Panel's empty virtual functions

        /// <summary>
        /// Nodes added here go under the panel background so they are drawn inside it. Before
        /// Initialize creates the background, the call is ignored.
        /// </summary>
        public override void AddDispNode(DispNode node)
        {
            if (_panelBack != null)
                _panelBack.AddChild(node);
        }

        public override void RemoveDispNode(DispNode node)
        {
            if (_panelBack != null)
                _panelBack.RemoveChild(node);
        }

        #endregion

        #region Details Messages

        /// <summary>
        /// Gives the report location's name, a dash, and the date of the report's turn. Returns an
        /// empty string when there is no report.
        /// </summary>
        protected string LocationDetailsString()
        {
            if (_battleReport == null)
                return "";

            string result = _battleReport._loc.name + " - ";

            result += theApp.ActiveGame.DateDisplay(_battleReport._turn);

            return result;
        }

        protected string DescriptionDetailsString()
        {
            if (_battleReport == null)
                return "";

            string result;

            // Any attacker other than Allies is labelled Japanese.
            if (_battleReport._attacker == sides.Allies)
                result = "Allied ";
            else
                result = "Japanese ";

            // A raid reports its victor; any victor other than Allies or Japan reads as a draw,
            // and a knocked-out base adds a note. Every other mission type is treated as an
            // invasion. For example, a Japanese raid won by the Allies with the base knocked out
            // reads "Japanese Raid, Allied victory. Base Knocked Out."
            if (_battleReport._mission == ShipGroup.MissionType.Raid)
            {
                result += "Raid, ";
                if (_battleReport._victor == sides.Allies)
                    result += "Allied victory.";
                else if (_battleReport._victor == sides.Japan)
                    result += "Japanese victory.";
                else
                    result += "Tactical Draw.";

                if (_battleReport._BaseKnockedOut)
                    result += " Base Knocked Out.";
            }
            else
            {
                if (_battleReport._InvasionSuccessful)
                    result += "Successful Invasion";
                else
                    result += "Failed Invasion";
            }

            return result;
        }

        /// <summary>
        /// Shows or hides the details box. The three detail nodes are used without null checks, so
        /// Initialize must have run first.
        /// </summary>
        public void SetShipDetailsMessage(BattleParticipant bp)
        {
            if (bp == null || bp._ship == null)
            {
                ShipDetailsBkgd.IsVisible = false;
                ShipDetailsName.IsVisible = false;
                ShipDetailsMsg.IsVisible = false;

                return;
            }

            ShipDetailsBkgd.IsVisible = true;
            ShipDetailsName.IsVisible = true;
            ShipDetailsMsg.IsVisible = true;
            // Starting damage is bucketed: above 0.6 is heavy, above 0.2 up to 0.6 is moderate,
            // above 0 is light, and exactly 0 adds no line.
            string result = "";

            ShipDetailsName.Text = bp._ship.FullName();

                // describing starting damage
            if (bp._startingDamagePct > 0.6)
                result += "Began battle with heavy damage. \n ";
            else if (bp._startingDamagePct > 0.2)
                result += "Began battle with moderate damage. \n ";
            else if (bp._startingDamagePct > 0.0)
                result += "Began battle with light damage. \n ";

            // Only bomb, torpedo, heavy shell and medium shell hits decide between the hit report
            // and the wording for no new damage.
            int numHits = bp._numBombHits + bp._numTorpHits + bp._HeavyShellHits + bp._MediumShellHits;
            if (numHits > 0)
            {
                // Whether the ship sank is reported only when it took at least one hit of these
                // four kinds.
                if (bp._sunkInBattle)
                    result += "Sunk. ";
                else
                    result += "Survived battle. ";

                // Each hit kind gets its own line, with singular or plural wording. Two bombs and
                // one torpedo give "Hit by 2 bombs" followed by "1 torpedo".
                result += "Hit by ";
                if (bp._numBombHits > 1)
                    result += bp._numBombHits.ToString() + " bombs \n ";
                else if (bp._numBombHits == 1)
                    result += "1 bomb \n ";

                if (bp._numTorpHits > 1)
                    result += bp._numTorpHits.ToString() + " torpedoes \n ";
                else if (bp._numTorpHits == 1)
                    result += "1 torpedo \n ";

                if (bp._HeavyShellHits > 1)
                    result += bp._HeavyShellHits.ToString() + " heavy caliber shells \n ";
                else if (bp._HeavyShellHits == 1)
                    result += "1 heavy caliber shell \n ";

                if (bp._MediumShellHits > 1)
                    result += bp._MediumShellHits.ToString() + " medium or light caliber shells \n ";
                else if (bp._MediumShellHits == 1)
                    result += "1 medium or light caliber shell \n ";
            }

            else
            {
                // With no hits, a ship that started damaged survives "with no additional damage.";
                // an undamaged ship survives "with no damage."
                result += "Survived battle ";
                if (bp._startingDamagePct > 0)
                    result += "with no additional damage.";
                else
                    result += "with no damage.";
            }

            ShipDetailsMsg.Text = result;
        }


        #endregion

        #region FrameworkElement methods

        /// <summary>
        /// Lays out every node at fixed coordinates inside a 1020 by 750 background. The background
        /// is created only on the first call, at the _position current at that moment. Every other
        /// node is created anew on each call.
        /// </summary>
        public override void Initialize()
        {
            base.Initialize();
            _rootDispNode.DispRect = theApp.ScreenRect;
            _rootDispNode.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\FrostedBack");
            _rootDispNode.TextColor = Color.White;

            // Note:  because this panel doesn't change we don't bother clearing the old nodes
            if (_panelBack == null)
            {
                _panelBack = new DispNode();
                // Position must be set before the first Initialize, because the background keeps
                // this location afterwards.
                _panelBack.DispRect = new Rectangle(_position.X, _position.Y, 1020, 750);
                _panelBack.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\VictoryPanelBack");
                _panelBack.TextColor = Color.White;
                _rootDispNode.AddChild(_panelBack);
            }

            TitleNode = new DispNode();
            TitleNode.Font = theApp.PanelHeading;
            TitleNode.DispRect = new Rectangle(10, 0, 1000, 40);
            TitleNode.TextColor = Color.White;
            TitleNode.Text = "Battle Report";
            TitleNode.Font = theApp.PanelHeading;
            TitleNode.TextAlign = DispNode.Alignment.Left;
            _panelBack.AddChild(TitleNode);

            LocationNode = new DispNode();
            LocationNode.Font = theApp.PanelHeading;
            LocationNode.DispRect = new Rectangle(10, 40, 500, 40);
            LocationNode.TextColor = Color.White;
            LocationNode.Font = theApp.PanelHeading;
            LocationNode.TextAlign = DispNode.Alignment.Left;
            _panelBack.AddChild(LocationNode);

            DescriptionNode = new DispNode();
            DescriptionNode.Font = theApp.PanelHeading;
            DescriptionNode.DispRect = new Rectangle(10, 80, 500, 25);
            DescriptionNode.TextColor = Color.White;
            DescriptionNode.Font = theApp.NormalFont;
            DescriptionNode.TextAlign = DispNode.Alignment.Left;
            _panelBack.AddChild(DescriptionNode);

            ShipDetailsBkgd = new DispNode();
            ShipDetailsBkgd.Font = theApp.PanelHeading;
            ShipDetailsBkgd.DispRect = new Rectangle(620, 5, 370, 138);
            ShipDetailsBkgd.TextColor = Color.White;
            ShipDetailsBkgd.Font = theApp.NormalFont;
            ShipDetailsBkgd.TextAlign = DispNode.Alignment.Left;
            ShipDetailsBkgd.Picture = theApp.GameContent.Load<Texture2D>("Content\\Backgrounds\\FrostedBack");
            // Hidden until a ship is selected.
            ShipDetailsBkgd.IsVisible = false;
            _panelBack.AddChild(ShipDetailsBkgd);

            ShipDetailsName = new DispNode();
            ShipDetailsName.Font = theApp.PanelHeading;
            ShipDetailsName.DispRect = new Rectangle(630, 5, 350, 25);
            ShipDetailsName.TextColor = Color.White;
            ShipDetailsName.Font = theApp.NormalFont;
            ShipDetailsName.TextAlign = DispNode.Alignment.Center;
            ShipDetailsName.IsVisible = false;
            _panelBack.AddChild(ShipDetailsName);

            ShipDetailsMsg = new StaticText();
            ShipDetailsMsg.Font = theApp.PanelHeading;
            ShipDetailsMsg.DispRect = new Rectangle(627, 38, 350, 102);
            ShipDetailsMsg.TextColor = Color.White;
            ShipDetailsMsg.Font = theApp.SmallFont;
            ShipDetailsMsg.TextAlign = DispNode.Alignment.Left;
            ShipDetailsMsg.IsVisible = false;
            ShipDetailsMsg.Text = "";
            _panelBack.AddChild(ShipDetailsMsg);

            _topFlag = new DispNode();
            _topFlag.DispRect = new Rectangle(0, 145, 81, 250);
            _topFlag.TextColor = Color.White;
            // Alpha 92 out of 255 keeps the flags faint behind the grids and aircraft lines.
            _topFlag.Alpha = 92;
            _topFlag.DontScalePicture = false;
            _panelBack.AddChild(_topFlag);

            _bottomFlag = new DispNode();
            _bottomFlag.DispRect = new Rectangle(0, 425, 81, 250);
            _bottomFlag.TextColor = Color.White;
            _bottomFlag.Alpha = 92;
            _bottomFlag.DontScalePicture = false;
            _panelBack.AddChild(_bottomFlag);

            // Each grid is positioned, initialized, sized to 1000 pixels wide and set to show
            // battle participant details. OwningScreen is assigned last.
            _topGrid = new ShipGridBattleReport(theApp);
            _topGrid.Position = new Point(0, 165);
            _topGrid.Initialize();
            _topGrid.SetWidthAndColumns(1000);
            _topGrid.DisplayBattleParticipantInfo(true);
            _topGrid.OwningScreen = this;

            _topAircraft = new DispNode();
            _topAircraft.Font = theApp.PanelHeading;
            _topAircraft.DispRect = new Rectangle(10, 145, 800, 25);
            _topAircraft.TextColor = Color.White;
            _topAircraft.Font = theApp.NormalFont;
            _topAircraft.TextAlign = DispNode.Alignment.Left;
            _panelBack.AddChild(_topAircraft);

            _bottomGrid = new ShipGridBattleReport(theApp);
            _bottomGrid.Position = new Point(0, 445);
            _bottomGrid.Initialize();
            _bottomGrid.SetWidthAndColumns(1000);
            _bottomGrid.DisplayBattleParticipantInfo(true);
            _bottomGrid.OwningScreen = this;

            _bottomAircraft = new DispNode();
            _bottomAircraft.Font = theApp.PanelHeading;
            _bottomAircraft.DispRect = new Rectangle(10, 425, 800, 25);
            _bottomAircraft.TextColor = Color.White;
            _bottomAircraft.Font = theApp.NormalFont;
            _bottomAircraft.TextAlign = DispNode.Alignment.Left;
            _panelBack.AddChild(_bottomAircraft);

            // The button sends CommandID.Resume back to this panel's OnCommand, which closes the
            // panel.
            _closeButton = CreateButton("Resume", new Rectangle(780, 690, 200, 36), CommandID.Resume);

            // Fills the text and grids when the report was set before Initialize.
            SetDetailsDisplay();
            UpdateGrids();
        }

        /// <summary>
        /// Puts the grids back at their fixed offsets and widens them to the full screen width,
        /// where Initialize had sized them to 1000. The background is not moved here.
        /// </summary>
        public override void Resize()
        {
            base.Resize();

            _topGrid.Position = new Point(0, 165);
            _bottomGrid.Position = new Point(0, 445);

            _topGrid.SetWidthAndColumns(theApp.ScreenRect.Width);
            _bottomGrid.SetWidthAndColumns(theApp.ScreenRect.Width);
        }

        public override void DeInitialize()
        {
            base.DeInitialize();
        }

        #endregion

        #region Command Handlers

        protected void HandleClose()
        {
            OnMenuOut();
            TellOwnerToCloseUs();
        }

        protected void HandleSelectShip(Element eSubject)
        {
            // Ignores any subject that is not a Ship. A ship with no _battleLink hides the details
            // box.
            if (eSubject == null || !(eSubject is Ship))
                return;

            Ship ship = eSubject as Ship;

            SetShipDetailsMessage(ship._battleLink);
        }

        #endregion

        #region ICMDTarget Members

        /// <summary>
        /// Resume and Back both close the panel, SelectShip shows that ship's details, and any
        /// other command is ignored.
        /// </summary>
        public override void OnCommand(Point mousePt, CommandID CommandID, Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
                case CommandID.Resume:
                case CommandID.Back:
                    HandleClose();
                    break;

                case CommandID.SelectShip:
                    HandleSelectShip(eSubject);
                    break;
            }
        }

        #endregion
    }
}
