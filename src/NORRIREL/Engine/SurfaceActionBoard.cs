/*
 * Runs the surface-action board, where each side's ships are split between a line of battle and a
 * screened group. Four grids show them: the opponent's screen and line at the top, the player's
 * line and screen at the bottom. UpdateShipGrids rebuilds the four lists from the allied and
 * Japanese ships, pulls screen candidates out of each line and binds each grid to its list from
 * the player's point of view. SelectShip commands move ships between groups of one side, and the
 * player's bottom grids can be written out as ship IDs. CreateShipGrids must run before Resize,
 * UpdateShipGrids or EngageScreenedShip, which use the grids without null checks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using NORRIREL.Elements;
using NORRIREL.Disp;

namespace NORRIREL.Engine
{
    public class SurfaceActionBoard : BattleBoard
    {
        /// <summary>
        /// Lists are kept by role, not by screen position; the four properties below map them to
        /// top and bottom.
        /// </summary>
        public SortedShipList defenderScreen;
        public SortedShipList defenderLine;
        public SortedShipList attackerScreen;
        public SortedShipList attackerLine;

        /// <summary>
        /// Created in CreateShipGrids and null until then, hence the checks in FreezeGrids,
        /// DeInitialize and RecalcAllLists.
        /// </summary>
        public ShipGrid5x1 _topScreenGrid;
        public ShipGrid5x3 _topLineGrid;
        public ShipGrid5x3 _bottomLineGrid;
        public ShipGrid5x1 _bottomScreenGrid;

        public SurfaceActionBoard (WPP app)
            : base(app)
        {
            defenderScreen = new SortedShipList();
            defenderLine   = new SortedShipList();
            attackerScreen = new SortedShipList();
            attackerLine   = new SortedShipList();
        }

        /// <summary>
        /// Only the bottom grids move on resize, because their y depends on screen height: on a
        /// 768-pixel screen the line grid sits at 496 and the screen grid at 668. The top grids
        /// stay at 0 and 100.
        /// </summary>
        public override void Resize()
        {
            base.Resize();
            _bottomLineGrid.Position   = new Point(0, theApp.ScreenRect.Height - 272);
            _bottomScreenGrid.Position = new Point(0, theApp.ScreenRect.Height -  100);
            _topScreenGrid.SetWidthAndColumns(theApp.ScreenRect.Width);
            _topLineGrid.SetWidthAndColumns(theApp.ScreenRect.Width);
            _bottomLineGrid.SetWidthAndColumns(theApp.ScreenRect.Width);
            _bottomScreenGrid.SetWidthAndColumns(theApp.ScreenRect.Width);
        }

        /// <summary>
        /// The player's side is drawn at the bottom, so when the player defends the attacker's
        /// groups go on top; otherwise the defender's groups do.
        /// </summary>
        public SortedShipList TopScreenGroup
        {
            get
            {
                if (IsPlayerDefending()) return attackerScreen;
                    return defenderScreen; 
            }
        }

        public SortedShipList TopLineGroup
        {
            get
            {
                if (IsPlayerDefending()) return attackerLine;
                    return defenderLine;
            }
        }

        public SortedShipList BottomScreenGroup
        {
            get
            {
                if (IsPlayerDefending()) return defenderScreen;
                    return attackerScreen;
            }
        }

        public SortedShipList BottomLineGroup
        {
            get
            {
                if (IsPlayerDefending()) return defenderLine;
                    return attackerLine;
            }
        }


        /// <summary>
        /// The top side is ActiveGame.OtherSide and the bottom side is PlayAs.
        /// </summary>
        sides TopSide()
        {
            return theApp.ActiveGame.OtherSide;
        }

        sides BottomSide()
        {
            return theApp.PlayAs;
        }

        public override void FreezeGrids(bool bFreeze)
        {
            if (_topScreenGrid != null) _topScreenGrid.FreezeButtons(bFreeze);
            if (_topLineGrid != null) _topLineGrid.FreezeButtons(bFreeze);
            if (_bottomLineGrid != null) _bottomLineGrid.FreezeButtons(bFreeze);
            if (_bottomScreenGrid != null) _bottomScreenGrid.FreezeButtons(bFreeze);
        }

        /// <summary>
        /// Builds the four grids from top to bottom, screens with the Screened background and lines
        /// with LineOfBattle. It then tags the groups with their side and fills them through
        /// UpdateShipGrids.
        /// </summary>
        protected override void CreateShipGrids()
        {
            _topScreenGrid = new ShipGrid5x1(theApp);
            _topScreenGrid._gridType = ShipGrid.type.Screen;
            _topScreenGrid.Position = new Point(0, 0);
            _topScreenGrid.Background = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\Screened");
            _topScreenGrid.BackgroundAlpha = 32;
            _topScreenGrid.Initialize();
            _topScreenGrid.SetWidthAndColumns(theApp.ScreenRect.Width);
            _topScreenGrid.OwningScreen = this;

            _topLineGrid = new ShipGrid5x3(theApp);
            _topLineGrid._gridType = ShipGrid.type.Line;
            _topLineGrid.Position = new Point(0, 100);
            _topLineGrid.Background = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\LineOfBattle");
            _topLineGrid.BackgroundAlpha = 32;
            _topLineGrid.Initialize();
            _topLineGrid.SetWidthAndColumns(theApp.ScreenRect.Width);
            _topLineGrid.OwningScreen = this;

            _bottomLineGrid = new ShipGrid5x3(theApp);
            _bottomLineGrid._gridType = ShipGrid.type.Line;
            _bottomLineGrid.Position = new Point(0, theApp.ScreenRect.Height - 272);
            _bottomLineGrid.Background = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\LineOfBattle");
            _bottomLineGrid.BackgroundAlpha = 32;
            _bottomLineGrid.Initialize();
            _bottomLineGrid.SetWidthAndColumns(theApp.ScreenRect.Width);
            _bottomLineGrid.OwningScreen = this;

            _bottomScreenGrid = new ShipGrid5x1(theApp);
            _bottomScreenGrid._gridType = ShipGrid.type.Screen;
            _bottomScreenGrid.Position = new Point(0, theApp.ScreenRect.Height - 100);
            _bottomScreenGrid.Background = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\Screened");
            _bottomScreenGrid.BackgroundAlpha = 32;
            _bottomScreenGrid.Initialize();
            _bottomScreenGrid.SetWidthAndColumns(theApp.ScreenRect.Width);
            _bottomScreenGrid.OwningScreen = this;

            // MoveShip checks these side tags, so a ship can only be dropped into a group of its
            // own side.
            TopScreenGroup._side = TopSide();
            TopLineGroup._side = TopSide();
            BottomScreenGroup._side = BottomSide();
            BottomLineGroup._side = BottomSide();

            UpdateShipGrids();
        }

        /// <summary>
        /// Rebuilds the four lists from each ship's _gridAssignment: Screen goes to the screen list
        /// and any other value to the line. If _location belongs to the Allies, allied ships fill
        /// the defender lists; otherwise they fill the attacker lists, and the Japanese ships take
        /// the other pair.
        /// </summary>
        public void SetScreens()
        {
            IList<Ship> DefenderScreen, DefenderLine, AttackerScreen, AttackerLine;

            if (_location.side == sides.Allies)
            {
                DefenderScreen = defenderScreen;
                DefenderLine = defenderLine;
                AttackerScreen = attackerScreen;
                AttackerLine = attackerLine;
            }
            else
            {
                DefenderScreen = attackerScreen;
                DefenderLine = attackerLine;
                AttackerScreen = defenderScreen;
                AttackerLine = defenderLine;
            }

            DefenderScreen.Clear(); 
            DefenderLine.Clear();
            AttackerScreen.Clear(); 
            AttackerLine.Clear();

            foreach (Ship sd in _AlliedShips)
            {
                if (sd._gridAssignment == ShipGrid.type.Screen)
                    DefenderScreen.Add(sd); 
                else 
                    DefenderLine.Add(sd);
            }

            foreach (Ship sa in _JapaneseShips)
            {
                if (sa._gridAssignment == ShipGrid.type.Screen)
                    AttackerScreen.Add(sa); 
                else 
                    AttackerLine.Add(sa);
            }
        }


        /// <summary>
        /// Empties Screened, then moves every ship already assigned to Screen, every carrier and
        /// every LST or AK from Line into it. The removal runs as a second loop so Line is not
        /// changed while it is being enumerated.
        /// </summary>
        private void SuggestScreens(IList<Ship> Line, IList<Ship> Screened)
        {
            Screened.Clear();
            foreach (Ship s in Line)
            {
                if (s._gridAssignment == ShipGrid.type.Screen || 
                    s.IsCarrier || 
                    s.Type == Ship.type.LST || 
                    s.Type == Ship.type.AK) 
                        Screened.Add(s);
            }
            foreach (Ship s in Screened) Line.Remove(s);
        }

        /// <summary>
        /// Moves every ship of the top or bottom screen group into the same side's line. The screen
        /// is copied to a list first so the loop does not enumerate it while MoveShip moves ships
        /// between grids; ships that MoveShip refuses stay screened.
        /// </summary>
        public void EngageScreenedShip(bool bTop)
        {
            IList<Ship> Screen;
            ShipGroup Line;

            if (bTop)
            {
                Screen = TopScreenGroup;
                Line = TopLineGroup;
            }
            else
            {
                Screen = BottomScreenGroup;
                Line = BottomLineGroup;
            }

            List<Ship> list = new List<Ship>();
            foreach (Ship s in Screen)
                list.Add(s);
            foreach (Ship s in list)
                MoveShip(s, Line);
        }


        // ShipList 
        // 1 byte for the ship count
        // ID of ship entries
        protected void WriteGridToStream(ShipGrid grid, BinaryWriter writer)
        {
            // A null list writes a count of 0 and no IDs. The count is cast to byte, so a list of
            // 256 ships would be written as 0.
            IList<Ship> list = grid.ShipList;

            if (list != null)
            {
                writer.Write((byte)list.Count);
                foreach (Ship ship in list)
                    writer.Write(ship.ID);
            }
            else
            {
                writer.Write((byte)0);
            }
        }

        // This is sent after the engagement is over so that in a TCP/PBEM
        // game both sides have the latest grid assignment.
        public override MemoryStream GridAssignmentsToMemoryStream()
        {
            // Only the player's own grids are written, screen first and then line, so a reader
            // must take them in that order. The writer is not disposed, since that would also
            // close mem, and mem is returned with its position at the end of the data.
            MemoryStream mem = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(mem);

            WriteGridToStream(_bottomScreenGrid, writer);
            WriteGridToStream(_bottomLineGrid, writer);

            return mem;
        }

        public override void UpdateShipGrids()
        {
            // Rebuilds all four lists from scratch: each side's ships go into its line, then
            // SuggestScreens pulls screen candidates out. Placement therefore comes only from
            // _gridAssignment and ship type.
            IList<Ship> DefenderList = null;
            IList<Ship> AttackerList = null;

            // The side holding _location defends, so with an allied location the Japanese ships
            // attack.
            if (_location.side == sides.Allies)
            {
                AttackerList = _JapaneseShips;
                DefenderList = _AlliedShips;
            }
            else
            {
                AttackerList = _AlliedShips;
                DefenderList = _JapaneseShips;
            }

            IList<Ship> NewAttackerLine = attackerLine;
            NewAttackerLine.Clear();
            foreach (Ship s in AttackerList)
            {
                NewAttackerLine.Add(s);
            }

            IList<Ship> NewDefenderLine = defenderLine;
            NewDefenderLine.Clear();
            foreach (Ship s in DefenderList)
            {
                NewDefenderLine.Add(s);
            }

            SuggestScreens(NewAttackerLine, attackerScreen);
            SuggestScreens(NewDefenderLine, defenderScreen);

            _topScreenGrid.ShipGroup   = TopScreenGroup;
            _topLineGrid.ShipGroup     = TopLineGroup;
            _bottomLineGrid.ShipGroup  = BottomLineGroup;
            _bottomScreenGrid.ShipGroup = BottomScreenGroup;

            // The line grids are the main grids for each role; when the player defends, the
            // attacker's line is the top one.
            if (IsPlayerDefending())
            {
                mainAttackerGrid = _topLineGrid;
                mainDefenderGrid = _bottomLineGrid;
            }
            else
            {
                mainAttackerGrid = _bottomLineGrid;
                mainDefenderGrid = _topLineGrid;
            }
            base.UpdateShipGrids();
        }

        public override void OnFirstInitialize()
        {
            base.OnFirstInitialize();
        }

        public override void Initialize()
        {
            base.Initialize();
        }

        /// <summary>
        /// Grids are shut down before the base board, each only if it was created.
        /// </summary>
        public override void DeInitialize()
        {
            if (_topScreenGrid != null) _topScreenGrid.DeInitialize();
            if (_topLineGrid != null) _topLineGrid.DeInitialize();
            if (_bottomLineGrid != null) _bottomLineGrid.DeInitialize();
            if (_bottomScreenGrid != null) _bottomScreenGrid.DeInitialize();

            base.DeInitialize();
        }

        public override void RecalcAllLists()
        {
            if (_topScreenGrid != null) _topScreenGrid.RecalcList();
            if (_topLineGrid != null) _topLineGrid.RecalcList();
            if (_bottomLineGrid != null) _bottomLineGrid.RecalcList();
            if (_bottomScreenGrid != null) _bottomScreenGrid.RecalcList();

            base.RecalcAllLists();
        }

        /// <summary>
        /// When the close button is shown, its label is replaced with ContinueButtonString().
        /// </summary>
        public override void ShowActionOptions()
        {
            base.ShowActionOptions();
            if (_closeButton.IsVisible)
                _closeButton.Text = ContinueButtonString();
        }


        //-------------------------------------------------------------------------
        // Drag & drop code
        //-------------------------------------------------------------------------

        ShipGroup GetOtherGroup(ShipGroup group)
        {
            // Pairs each group with the other group of the same side; any group that is not one of
            // the four gives null.
            if (group == BottomScreenGroup) return BottomLineGroup;
            if (group == BottomLineGroup) return BottomScreenGroup;
            if (group == TopScreenGroup) return TopLineGroup;
            if (group == TopLineGroup) return TopScreenGroup;

            return null;
        }

        /// <summary>
        /// Moves a ship's display from its current grid to the grid of newGroup. This happens only
        /// if the group belongs to the ship's side, the ship has a display button in some grid, and
        /// that grid differs from the target; otherwise nothing happens. For example, dropping a
        /// Japanese ship on an Allied group does nothing.
        /// </summary>
        private void MoveShip(Ship s, ShipGroup newGroup)
        {
            if (s != null && newGroup != null)
            {
                ShipGrid new_grid = newGroup.Grid;
                ShipGrid old_grid = null;

                ShipButton b = s.DisplayButton;
                if (b != null)
                    old_grid = b.ParentGrid;

                if (newGroup._side == s.side && old_grid != null && old_grid != new_grid)
                {
                    old_grid.RemoveShip(s);
                    new_grid.AddShip(s);
                }
            }
        }

        //-------------------------------------------------------------------------
        // The message is originated on a Ship that wants to know what ShipGroup
        // it should get moved to.
        //-------------------------------------------------------------------------
        private void HandleSelectShip(Point mousePt, Element eSubject, Element eObject)
        {
            // The subject must be a Ship and the object a ShipGroup; any other pairing is ignored.
            if (eSubject != null && eObject != null)
            {
                if (eSubject is Ship && eObject is ShipGroup)
                {
                    Ship ship = eSubject as Ship;
                    ShipGroup group = eObject as ShipGroup;

                    MoveShip(ship, group);
                }
            }
        }

        /// <summary>
        /// Only SelectShip is handled here; every other command goes to BattleBoard.
        /// </summary>
        public override void OnCommand (Point mousePt, WPP.CommandID CommandID, Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.SelectShip:
                        HandleSelectShip(mousePt, eSubject, eObject);
                        break;
                default:
                        base.OnCommand(mousePt, CommandID, eSubject, eObject);
                        break;
            }
        }

    }
}
