/*
 * Drives an air-strike battle screen with a base box and a strike box for each side, plus ship
 * grids along the top and bottom edges. The upper boxes hold the opponent's squadrons and are
 * locked, while the lower boxes hold the player's. OnFirstInitialize builds the boxes once, and
 * Initialize resets strike ranges and sorts squadrons into base or strike. Outside PBEM games,
 * WrapUp returns land-based planes to the location and spreads carrier planes back over the
 * carriers, using per-type totals recorded at launch. Network play sends the lower boxes as
 * squadron IDs and applies received IDs to the upper boxes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using NORRIREL.Elements;

using System;
using System.Collections.Generic;
using System.IO;

namespace NORRIREL.Engine
{
    public class AirStrikePanel : BattleBoard
    {
        public AircraftGrid UpperBase;
        public AircraftGrid LowerBase;
        public AircraftGrid UpperStrike;
        public AircraftGrid LowerStrike;
        public ShipGrid5x2 _topShipGrid;
        public ShipGrid5x2 _bottomShipGrid;

        /// <summary>
        /// Carrier plane totals per type, recorded when carrier squadrons launch. They are set by
        /// AllocateCarrierSquadronsForSide or SumUpCarrierSquadrons, and ReturnCarrierSquadrons
        /// divides by them to share survivors among carriers.
        /// </summary>
        uint numAlliedCBAF = 0;
        uint numAlliedCBADB = 0;
        uint numAlliedCBATB = 0;

        uint numJapaneseCBAF = 0;
        uint numJapaneseCBADB = 0;
        uint numJapaneseCBATB = 0;

        protected NORRIREL.Engine.Resolution.Utils _resUtils;

        /// <summary>
        /// Opponent squadrons keyed by ID. The map is rebuilt before each received grid assignment,
        /// so incoming IDs can be turned back into squadrons.
        /// </summary>
        SortedDictionary<uint, AirSquadron> _netAirSquadrons = new SortedDictionary<uint, AirSquadron>();

        public AirStrikePanel(WPP app)
            :
            base(app)
        {
            _resUtils = new NORRIREL.Engine.Resolution.Utils(theApp);
        }
        protected void PositionShipGrids()
        {
        }

        protected void PositionAirGrids()
        {
            // Centres a 1024-pixel-wide layout of two 512-pixel columns. For example, a 1280-wide
            // screen gives xOffset 128, so UpperStrike sits at x 136 and UpperBase at x 642, both
            // at y 150.
            int xOffset = (int)((theApp.ScreenRect.Width - 1024) / 2);
            PositionAirBaseBox(UpperStrike, (xOffset + 8), 150);
            PositionAirBaseBox(UpperBase, (xOffset + 512 + 2), 150);

            // In the lower row the sides swap: the base box is on the left and the strike box on
            // the right, placed 224 pixels below _yMenuBarTop.
            PositionAirBaseBox(LowerBase, (xOffset + 8), (_yMenuBarTop + 224));
            PositionAirBaseBox(LowerStrike, (xOffset + 512 + 2), (_yMenuBarTop + 224));
        }

        public override void Resize()
        {
            base.Resize();
            PositionAirGrids();
            // Ship grids recompute their columns for the new width. The bottom grid is re-anchored
            // 150 pixels above the screen's bottom edge.
            _topShipGrid.SetWidthAndColumns(theApp.ScreenRect.Width);
            _bottomShipGrid.Position = new Point(0, theApp.ScreenRect.Height - 150);
            _bottomShipGrid.SetWidthAndColumns(theApp.ScreenRect.Width);

            GetCenterOfBase();
        }

        protected void ValidateStrikeRange(AircraftGrid strikeGrid, AircraftGrid baseGrid)
        {
            // The resolution utility fills squadronsToMove from the strike box's list. Each
            // squadron it names is then moved back to the paired base box; the moves happen only
            // after the utility returns, so it works on an unchanged list.
            List<AirSquadron> squadronsToMove = new List<AirSquadron>();
            NORRIREL.Engine.Resolution.Utils r = new NORRIREL.Engine.Resolution.Utils(theApp);
            r.ValidateStrikeRange(_location, squadronsToMove, strikeGrid.SquadronList);
            foreach (AirSquadron s in squadronsToMove)
            {
                strikeGrid.RemoveSquadron(s);
                baseGrid.AddSquadron(s);
            }
        }

        public void ValidateStrikeRanges()
        {
            ValidateStrikeRange(UpperStrike, UpperBase);
            ValidateStrikeRange(LowerStrike, LowerBase);
        }
        private AircraftGrid CreateCAPBox(int xPos, int yPos)
        {
            // A CAP box is 260 pixels wide with range 0, since its squadrons stay over the
            // location.
            AircraftGrid airGrid = new AircraftGrid(theApp, AircraftGrid.type.CAP);

            airGrid.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\CAP");
            airGrid.Position = new Point(xPos, yPos);
            airGrid.Width = 260;
            airGrid.RangeToTarget = 0;
            airGrid.Initialize();
            airGrid.OwningScreen = this;

            return airGrid;
        }
        protected void PositionAirBaseBox(AircraftGrid grid, int xPos, int yPos)
        {
            if (grid != null)
            {
                grid.SetPosition(xPos, yPos);
            }
        }
        private AircraftGrid CreateAirBaseBox(int xPos, int yPos)
        {
            AircraftGrid airGrid = new AircraftGrid(theApp, AircraftGrid.type.Base);

            airGrid.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\CAP");
            airGrid.Position = new Point(xPos, yPos);
            // Range 0 marks squadrons that stay at base.
            airGrid.Width = 504;  // 512 - 4px on both sides;
            airGrid.RangeToTarget = 0;
            airGrid.Initialize();
            airGrid.OwningScreen = this;

            return airGrid;
        }
        private AircraftGrid CreateStrikeBox(bool bUpper, int xPos, int yPos)
        {
            // Strike boxes start at the location's projected distance from base, so _location must
            // be set before OnFirstInitialize runs. Upper and lower boxes differ only in
            // background image.
            AircraftGrid airGrid = new AircraftGrid(theApp, AircraftGrid.type.Strike);

            if (bUpper)
            {
                airGrid.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\StrikeUpper");
            }
            else
            {
                airGrid.Picture = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\StrikeLower");
            }
            airGrid.Position = new Point(xPos, yPos);
            airGrid.Width = 504;  // 512 - 4px on both sides;
            airGrid.RangeToTarget = _location.ProjectedDistanceOfActionFromBase;
            airGrid.Initialize();
            airGrid.OwningScreen = this;

            return airGrid;
        }

        private void CreateCAPandStrikeBoxes()
        {
            int yLowerAreaTop = _yLowerAreaTop;
            // AlliesSide ends up as the opponent's side and JapaneseSide as the player's. Playing
            // Japan keeps the names literal; playing Allies swaps them, so the lower boxes always
            // belong to the player.
            sides AlliesSide;
            sides JapaneseSide;
            if (theApp.PlayAs == sides.Japan)
            {
                AlliesSide = sides.Allies;
                JapaneseSide = sides.Japan;
            }
            else
            {
                AlliesSide = sides.Japan;
                JapaneseSide = sides.Allies;
            }

            // These starting positions are replaced straight away by PositionAirGrids.
            UpperStrike = CreateStrikeBox(true, 20, 150);
            UpperBase = CreateAirBaseBox(520, 150);

            LowerBase = CreateAirBaseBox(0, yLowerAreaTop);

            LowerStrike = CreateStrikeBox(false, 504, yLowerAreaTop);
            PositionAirGrids();

            // Only the player's lower boxes accept changes; the opponent's upper boxes are
            // view-only.
            UpperStrike.AllowPlayerManipulation(false);
            UpperBase.AllowPlayerManipulation(false);
            LowerBase.AllowPlayerManipulation(true);
            LowerStrike.AllowPlayerManipulation(true);


            UpperStrike.SetSide(AlliesSide);
            UpperBase.SetSide(AlliesSide);
            LowerBase.SetSide(JapaneseSide);
            LowerStrike.SetSide(JapaneseSide);
        }

        protected override void CreateShipGrids()
        {
            _topShipGrid = new ShipGrid5x2(theApp);
            _topShipGrid.Position = new Point(0, 0);
            _topShipGrid.Initialize();
            _topShipGrid.SetWidthAndColumns(theApp.ScreenRect.Width);
            _topShipGrid.OwningScreen = this;

            _bottomShipGrid = new ShipGrid5x2(theApp);
            _bottomShipGrid.Position = new Point(0, theApp.ScreenRect.Height - 150);
            _bottomShipGrid.Initialize();
            _bottomShipGrid.SetWidthAndColumns(theApp.ScreenRect.Width);
            _bottomShipGrid.OwningScreen = this;

            UpdateShipGrids();
        }
        public override void UpdateShipGrids()
        {
            // bandiedShips are the ships opposing the location's side, and bluShips are that
            // side's own ships.
            IList<Ship> bandiedShips = null;
            IList<Ship> bluShips = null;

            if (_location.side == sides.Allies)
            {
                bandiedShips = _JapaneseShips;
                bluShips = _AlliedShips;
            }
            else
            {
                bandiedShips = _AlliedShips;
                bluShips = _JapaneseShips;
            }
            ShipGrid portGrid = null;

            // When the player defends, the opponent's ships go on top and the player's at the
            // bottom; otherwise they are reversed. In both cases the port grid is the one holding
            // the location side's ships.
            if (IsPlayerDefending())
            {
                _topShipGrid.ShipList = bandiedShips;
                _bottomShipGrid.ShipList = bluShips;
                portGrid = _bottomShipGrid;
                mainAttackerGrid = _topShipGrid;
                mainDefenderGrid = _bottomShipGrid;
            }
            else
            {
                _topShipGrid.ShipList = bluShips;
                _bottomShipGrid.ShipList = bandiedShips;
                portGrid = _topShipGrid;
                mainAttackerGrid = _bottomShipGrid;
                mainDefenderGrid = _topShipGrid;
            }
            // A ships-in-port background is drawn at alpha 32 only when arrivals include ships in
            // port. Otherwise the background is cleared and alpha is reset to 255.
            if (_location.ArrivalsContainShipsInPort)
            {
                portGrid.Background = theApp.GameContent.Load<Texture2D>(@"Content\Backgrounds\ShipsInPort");
                portGrid.BackgroundAlpha = 32;
            }
            else
            {
                portGrid.Background = null;
                portGrid.BackgroundAlpha = 255;
            }

            base.UpdateShipGrids();
        }

        private void SetStrikeRanges()
        {
            // The boxes are created only once, in OnFirstInitialize, so each Initialize re-reads
            // the current projected distance here.
            UpperBase.RangeToTarget = 0;
            UpperStrike.RangeToTarget = _location.ProjectedDistanceOfActionFromBase;
            LowerBase.RangeToTarget = 0;
            LowerStrike.RangeToTarget = _location.ProjectedDistanceOfActionFromBase;
        }

        public override void OnFirstInitialize()
        {
            base.OnFirstInitialize();
            CreateCAPandStrikeBoxes();
        }

        public override void Initialize()
        {
            // Ranges must be set before AllocateSquadrons, because allocation compares squadron
            // range against the same distance.
            base.Initialize();
            SetStrikeRanges();
            AllocateSquadrons();
        }

        public override void WrapUp()
        {
            if (!theApp.ActiveGame.PBEM_Game)
            {
                ReturnSquadrons(); // Do not return squadrons in a PBEM game.  The other end knows.
            }
            base.WrapUp();
        }

        public override void DeInitialize()
        {
            // Every grid is null-checked, because the grids exist only after OnFirstInitialize and
            // CreateShipGrids have run.
            if (UpperBase != null)
            {
                UpperBase.DeInitialize();
            }
            if (LowerBase != null)
            {
                LowerBase.DeInitialize();
            }
            if (UpperStrike != null)
            {
                UpperStrike.DeInitialize();
            }
            if (LowerStrike != null)
            {
                LowerStrike.DeInitialize();
            }
            if (_topShipGrid != null)
            {
                _topShipGrid.DeInitialize();
            }

            if (_bottomShipGrid != null)
            {
                _bottomShipGrid.DeInitialize();
            }
            base.DeInitialize();
        }

        public override void RecalcAllLists()
        {
            if (UpperBase != null)
            {
                UpperBase.RecalcList();
            }
            if (LowerBase != null)
            {
                LowerBase.RecalcList();
            }
            if (UpperStrike != null)
            {
                UpperStrike.RecalcList();
            }
            if (LowerStrike != null)
            {
                LowerStrike.RecalcList();
            }
            if (_topShipGrid != null)
            {
                _topShipGrid.RecalcList();
            }
            if (_bottomShipGrid != null)
            {
                _bottomShipGrid.RecalcList();
            }
            base.RecalcAllLists();
        }
        public override void FreezeGrids(bool bFreeze)
        {
            if (UpperBase != null)
            {
                UpperBase.FreezeButtons(bFreeze);
            }
            if (LowerBase != null)
            {
                LowerBase.FreezeButtons(bFreeze);
            }
            if (UpperStrike != null)
            {
                UpperStrike.FreezeButtons(bFreeze);
            }
            if (LowerStrike != null)
            {
                LowerStrike.FreezeButtons(bFreeze);
            }
            if (_topShipGrid != null)
            {
                _topShipGrid.FreezeButtons(bFreeze);
            }
            if (_bottomShipGrid != null)
            {
                _bottomShipGrid.FreezeButtons(bFreeze);
            }
        }

        nationality CalcForceNationality(nationality curNat, nationality shipNat)
        {
            // Folds ship nationalities into one force nationality. The first ship sets it,
            // matching ships keep it, and any mismatch gives MIXED. For example, folding
            // nationality A then A gives A; A then B gives MIXED; MIXED then A stays MIXED.
            if (curNat == nationality.None)
            {
                return shipNat;
            }
            if (curNat == shipNat)
            {
                return curNat;
            }
            return nationality.MIXED;
        }

        private void AllocateCarrierSquadronsForSide(sides side, IList<AirSquadron> sqdList, IList<Ship> shipList)
        {
            uint numCBAF;
            uint numCBADB;
            uint numCBATB;

            // The utility reports how many planes of each carrier type it launched. Any side other
            // than Allies is stored in the Japanese counters.
            _resUtils.AllocateCarrierSquadronsForSide(side, sqdList, shipList, out numCBAF, out numCBADB, out numCBATB);

            if (side == sides.Allies)
            {
                numAlliedCBAF = numCBAF;
                numAlliedCBADB = numCBADB;
                numAlliedCBATB = numCBATB;
            }
            else
            {
                numJapaneseCBAF = numCBAF;
                numJapaneseCBADB = numCBADB;
                numJapaneseCBATB = numCBATB;
            }
        }

        public void AllocateCarrierSquadrons()
        {
            if (_AlliedShips != null)
            {
                AllocateCarrierSquadronsForSide(sides.Allies, _location.AlliedCarrierSquadrons, _AlliedShips);
            }
            if (_JapaneseShips != null)
            {
                AllocateCarrierSquadronsForSide(sides.Japan, _location.JapaneseCarrierSquadrons, _JapaneseShips);
            }
            // Marks carrier planes as airborne so that ReturnSquadrons knows to spread them back
            // over the carriers. A side without a ship list gets no allocation, and its counters
            // keep their old values.
            _location.CBAInAir = true;
        }

        /// <summary>
        /// Recounts launch totals from the squadrons currently at the location, without calling the
        /// allocation utility. Squadrons of other types are ignored.
        /// </summary>
        public void SumUpCarrierSquadrons()
        {
            numAlliedCBAF = 0;
            numAlliedCBADB = 0;
            numAlliedCBATB = 0;
            if (_location.AlliedCarrierSquadrons != null)
            {
                foreach (AirSquadron s in _location.AlliedCarrierSquadrons)
                {
                    switch (s._type)
                    {
                        case AirSquadron.type.CarrierFighter:
                            numAlliedCBAF += s._numPlanes;
                            break;
                        case AirSquadron.type.DiveBomber:
                            numAlliedCBADB += s._numPlanes;
                            break;
                        case AirSquadron.type.TorpedoBomber:
                            numAlliedCBATB += s._numPlanes;
                            break;
                    }
                }
            }
            numJapaneseCBAF = 0;
            numJapaneseCBADB = 0;
            numJapaneseCBATB = 0;
            if (_location.JapaneseCarrierSquadrons != null)
            {
                foreach (AirSquadron s in _location.JapaneseCarrierSquadrons)
                {
                    switch (s._type)
                    {
                        case AirSquadron.type.CarrierFighter:
                            numJapaneseCBAF += s._numPlanes;
                            break;
                        case AirSquadron.type.DiveBomber:
                            numJapaneseCBADB += s._numPlanes;
                            break;
                        case AirSquadron.type.TorpedoBomber:
                            numJapaneseCBATB += s._numPlanes;
                            break;
                    }
                }
            }
            _location.CBAInAir = true;
        }

        bool IsFighterSquadron(AirSquadron squadron)
        {
            if (squadron != null)
            {
                if ((squadron._type == AirSquadron.type.LandFighter) ||
                    (squadron._type == AirSquadron.type.CarrierFighter))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Sorts one squadron list into a strike list and a base list, also setting each squadron's
        /// _strikeRange. A null listToAllocate is a no-op, but the strike and base lists must be
        /// non-null. xCAP is not read.
        /// </summary>
        void AllocateSpecificSquadrons(
            IList<AirSquadron> listToAllocate,
            IList<AirSquadron> strike,
            IList<AirSquadron> xCAP,
            IList<AirSquadron> AirBase)
        {
            if (listToAllocate == null)
            {
                return;
            }
            // HaveCAP is local to each call, so every list passed in keeps its own first home
            // fighter.
            bool HaveCAP = false;
            foreach (AirSquadron s in listToAllocate)
            {
                // An explicit grid assignment wins. CAP and Base are treated alike, and both count
                // as CAP cover for later fighters.
                switch (s._gridAssignment)
                {
                    case AircraftGrid.type.CAP:
                    case AircraftGrid.type.Base:
                        AirBase.Add(s);
                        s._strikeRange = 0;
                        HaveCAP = true;
                        break;
                    case AircraftGrid.type.Strike:
                        strike.Add(s);
                        s._strikeRange = _location.ProjectedDistanceOfActionFromBase;
                        break;
                    case AircraftGrid.type.none:
                    default:
                        if (IsFighterSquadron(s))
                        {
                            // An unassigned fighter joins the strike only if an earlier squadron
                            // in this list already stayed home and its own range reaches.
                            // Otherwise it stays as cover. With distance 200 and two unassigned
                            // fighters of range 300, the first stays home and the second strikes.
                            if (HaveCAP && (s._maxRange >= _location.ProjectedDistanceOfActionFromBase))
                            {
                                strike.Add(s);
                                s._strikeRange = _location.ProjectedDistanceOfActionFromBase;
                            }
                            else
                            {
                                AirBase.Add(s);
                                s._strikeRange = 0;
                                HaveCAP = true;
                            }
                        }
                        else
                        {
                            // Non-fighters go on the strike whenever their _maxRange reaches the
                            // distance. A bomber with range 150 against distance 200 stays at
                            // base.
                            if (s._maxRange >= _location.ProjectedDistanceOfActionFromBase)
                            {
                                strike.Add(s);
                                s._strikeRange = _location.ProjectedDistanceOfActionFromBase;
                            }
                            else
                            {
                                AirBase.Add(s);
                                s._strikeRange = 0;
                            }
                        }
                        break;
                }
            }
        }
        protected void WriteGridToStream(AircraftGrid grid, BinaryWriter writer)
        {
            // Format per grid: one count byte, then each squadron's uint ID. A null list writes a
            // count of 0. The single byte limits a grid to 255 squadrons.
            IList<AirSquadron> list = grid.SquadronList;
            if (list != null)
            {
                writer.Write((byte)list.Count);
                foreach (AirSquadron sqd in list)
                {
                    writer.Write(sqd.ID);
                }
            }
            else
            {
                writer.Write((byte)0);
            }
        }
        public override MemoryStream GridAssignmentsToMemoryStream()
        {
            MemoryStream memStream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memStream);

            // Only the player's lower boxes are sent. The receiving end reads them into its upper
            // boxes, where this player's squadrons appear, so base must come before strike on both
            // sides.
            WriteGridToStream(LowerBase, writer);
            WriteGridToStream(LowerStrike, writer);
            return memStream;
        }

        protected void PrepSingleNetList(IList<AirSquadron> list)
        {
            if (list != null)
            {
                foreach (AirSquadron s in list)
                {
                    // Dictionary.Add throws on a duplicate key, so the map must be cleared before
                    // each rebuild, as PrepNetSquadronsForGridAssignment does.
                    _netAirSquadrons.Add(s.ID, s);
                }
            }
        }
        protected void PrepNetSquadronsForGridAssignment()
        {
            _netAirSquadrons.Clear();

            // Only opponent squadrons from the upper boxes are indexed, so a received ID can move
            // a squadron only between UpperBase and UpperStrike.
            PrepSingleNetList(UpperBase.SquadronList);
            PrepSingleNetList(UpperStrike.SquadronList);
        }
        protected void AssignSquadronToGrid(uint squadID, AircraftGrid NewGrid)
        {
            AirSquadron genericSquad;
            // Unknown IDs are skipped. A squadron is moved only when it changes grid and the new
            // grid accepts it; otherwise it stays where it is.
            if (_netAirSquadrons.TryGetValue(squadID, out genericSquad))
            {
                AircraftGrid OldGrid = (genericSquad as AirSquadron)._airGrid;
                if (NewGrid != OldGrid) // If grid has changed
                {
                    if (NewGrid.IsSquadronAllowed(genericSquad))
                    {
                        OldGrid.RemoveSquadron(genericSquad);
                        NewGrid.AddSquadron(genericSquad);
                    }
                }
            }
        }

        protected void GridAssignmentFromMemoryStream(AircraftGrid grid, BinaryReader reader)
        {
            if ((grid != null) && (reader != null))
            {
                // Reads the count byte and then that many UInt32 IDs. A stream that ends early
                // makes BinaryReader throw EndOfStreamException. A null grid or reader reads
                // nothing.
                byte b = reader.ReadByte();
                for (int i = 0; i < b; i++)
                {
                    uint squadID = reader.ReadUInt32();
                    AssignSquadronToGrid(squadID, grid);
                }
            }
        }
        public override void MakeNetGridAssignmentsFromMemoryStream(MemoryStream stream)
        {
            PrepNetSquadronsForGridAssignment();

            BinaryReader reader = new BinaryReader(stream);
            GridAssignmentFromMemoryStream(UpperBase, reader);
            GridAssignmentFromMemoryStream(UpperStrike, reader);

            // Closing the BinaryReader also closes the stream passed in, so the caller cannot
            // reuse it.
            reader.Close();
        }

        private void AllocateSquadrons()
        {
            // A network client skips carrier allocation, so its launch counters and CBAInAir are
            // not set here.
            if (!theApp.IsNetClient)
            {
                AllocateCarrierSquadrons();
            }
            IList<AirSquadron> AlliedLB;
            IList<AirSquadron> AlliedCBA;
            IList<AirSquadron> JapaneseLB;
            IList<AirSquadron> JapaneseCBA;

            // The locals named Allied hold the opponent's lists, which go to the upper boxes; the
            // Japanese ones hold the player's, which go to the lower boxes. Playing Allies swaps
            // the sources.
            if (theApp.PlayAs == sides.Japan)
            {
                AlliedLB = _location.AlliedLBASquadronsPresent;
                AlliedCBA = _location.AlliedCarrierSquadrons;
                JapaneseLB = _location.JapaneseLBASquadronsPresent;
                JapaneseCBA = _location.JapaneseCarrierSquadrons;
            }
            else
            {
                AlliedLB = _location.JapaneseLBASquadronsPresent;
                AlliedCBA = _location.JapaneseCarrierSquadrons;
                JapaneseLB = _location.AlliedLBASquadronsPresent;
                JapaneseCBA = _location.AlliedCarrierSquadrons;
            }

            IList<AirSquadron> AirBaseList = new List<AirSquadron>();
            IList<AirSquadron> UpperStrikeList = new List<AirSquadron>();
            IList<AirSquadron> LowerBaseList = new List<AirSquadron>();
            IList<AirSquadron> LowerStrikeList = new List<AirSquadron>();

            UpperBase.SquadronList = AirBaseList;
            UpperStrike.SquadronList = UpperStrikeList;
            LowerBase.SquadronList = LowerBaseList;
            LowerStrike.SquadronList = LowerStrikeList;

            // Land-based squadrons are sorted before carrier squadrons, so fighters from each list
            // are judged against that list's own CAP cover.
            AllocateSpecificSquadrons(AlliedLB, UpperStrikeList, null, AirBaseList);
            AllocateSpecificSquadrons(AlliedCBA, UpperStrikeList, null, AirBaseList);
            UpperBase.SquadronList = AirBaseList;
            UpperStrike.SquadronList = UpperStrikeList;

            AllocateSpecificSquadrons(JapaneseLB, LowerStrikeList, null, LowerBaseList);
            AllocateSpecificSquadrons(JapaneseCBA, LowerStrikeList, null, LowerBaseList);
            LowerBase.SquadronList = LowerBaseList;
            LowerStrike.SquadronList = LowerStrikeList;
        }

        public void SetNewSquadronLists(IList<AirSquadron> upperBase, IList<AirSquadron> upperStrike,
            IList<AirSquadron> lowerBase, IList<AirSquadron> lowerStrike)
        {
            // Replaces all four box lists as given, without applying any allocation rules or range
            // changes.
            UpperBase.SquadronList = upperBase;
            UpperStrike.SquadronList = upperStrike;
            LowerBase.SquadronList = lowerBase;
            LowerStrike.SquadronList = lowerStrike;
        }

        private void ReturnCarrierSquadrons(sides side, IList<AirSquadron> sqdList, IList<Ship> shipList)
        {
            // A null squadron list leaves the carriers untouched.
            if (sqdList == null)
            {
                return;
            }

            uint cbaf;
            uint adb;
            uint atb;

            // The launch totals are the divisors for each carrier's share. Anything not Allies is
            // read as Japan.
            if (side == sides.Allies)
            {
                cbaf = numAlliedCBAF;
                adb = numAlliedCBADB;
                atb = numAlliedCBATB;
            }
            else   // side == sides.Japan
            {
                cbaf = numJapaneseCBAF;
                adb = numJapaneseCBADB;
                atb = numJapaneseCBATB;
            }

            uint numFighters = 0;
            uint numDiveBombers = 0;
            uint numTorpBombers = 0;

            // Counts the surviving planes of each carrier type. The squadron list is then emptied,
            // because the planes go back onto ships.
            foreach (AirSquadron s in sqdList)
            {
                if (s._type == AirSquadron.type.CarrierFighter)
                {
                    numFighters += s._numPlanes;
                }
                else if (s._type == AirSquadron.type.DiveBomber)
                {
                    numDiveBombers += s._numPlanes;
                }
                else if (s._type == AirSquadron.type.TorpedoBomber)
                {
                    numTorpBombers += s._numPlanes;
                }
            }
            sqdList.Clear();

            #region DistributesShadowAircraft
            {
                uint NumCBAF = numFighters;
                uint NumCBADB = numDiveBombers;
                uint NumCBATB = numTorpBombers;

                #region Primary-ReturnAircraftToShips

                foreach (Ship ship in shipList)
                {
                    if (ship.IsCarrier)
                    {
                        double ratio;
                        if (ship.IsFunctionalCarrier)
                        {
                            if (cbaf > 0)
                            {
                                // A carrier's share of survivors matches its functional planes as
                                // a fraction of the launch total. With 20 fighters launched and
                                // carriers holding 12 and 8 of them, 13 survivors give
                                // floor(7.8)=7 and floor(5.2)=5, leaving 1 for the second pass.
                                ratio = (Double)ship.NumFunctionalFighters / (Double)cbaf;
                            }
                            else
                            {
                                ratio = 0.0;
                            }
                            // Math.Min caps each grant at what is still undistributed, so the
                            // running remainders cannot go below zero.
                            uint dist = Math.Min(NumCBAF, (uint)(numFighters * ratio));
                            ship.NumFighters = dist;
                            NumCBAF -= dist;

                            if (adb > 0)
                            {
                                ratio = (Double)ship.NumFunctionalDiveBombers / (Double)adb;
                            }
                            else
                            {
                                ratio = 0.0;
                            }
                            dist = Math.Min(NumCBADB, (uint)(numDiveBombers * ratio));
                            ship.NumDiveBombers = dist;
                            NumCBADB -= dist;

                            if (atb > 0)
                            {
                                ratio = (Double)ship.NumFunctionalTorpBombers / (Double)atb;
                            }
                            else
                            {
                                ratio = 0.0;
                            }
                            dist = Math.Min(NumCBATB, (uint)(numTorpBombers * ratio));
                            ship.NumTorpBombers = dist;
                            NumCBATB -= dist;
                        }
                        else
                        {
                            // A carrier that is not functional is emptied in this pass. It can
                            // still get planes in the second pass if it is afloat.
                            ship.NumFighters = 0;
                            ship.NumDiveBombers = 0;
                            ship.NumTorpBombers = 0;
                        }
                    }
                }
                #endregion Primary-ReturnAircraftToShips

                #region SecondPass_FillToMaximum

                // Planes left by rounding, or by a zero launch total (ratio 0), are placed here on
                // any afloat carrier up to its capacity. The free room is re-read before each type
                // is added.
                if ((NumCBAF > 0) || (NumCBADB > 0) || (NumCBATB > 0))
                {
                    // Place any planes still left over on the carriers that are afloat,
                    // filling each one up to its maximum in turn.

                    foreach (Ship ship in shipList)
                    {
                        if (ship.IsCarrier && !ship.IsSunk)
                        {
                            uint dist = Math.Min(NumCBAF, (ship.MaxAircraft - ship.NumAircraft));
                            ship.NumFighters += dist;
                            NumCBAF -= dist;

                            dist = Math.Min(NumCBADB, (ship.MaxAircraft - ship.NumAircraft));
                            ship.NumDiveBombers += dist;
                            NumCBADB -= dist;

                            dist = Math.Min(NumCBATB, (ship.MaxAircraft - ship.NumAircraft));
                            ship.NumTorpBombers += dist;
                            NumCBATB -= dist;
                        }
                    }
                }
                #endregion SecondPass_FillToMaximum
            }
            #endregion DistributesShadowAircraft
        }

        private uint CalcNumPlanesInListOfLBASquadrons(IList<AirSquadron> squadronList)
        {
            uint numPlanes = 0;
            if (squadronList != null)
            {
                foreach (AirSquadron s in squadronList)
                {
                    // Sums planes across the list; a null list gives 0.
                    numPlanes += s._numPlanes;
                }
            }
            return numPlanes;
        }
        public void ReturnSquadrons()
        {
            uint numPlanes = 0;
            // Only the location's own side's land-based planes become the location's Airplanes
            // count, and only that side's list is emptied.
            if (_location.side == sides.Japan)
            {
                numPlanes = CalcNumPlanesInListOfLBASquadrons(_location.JapaneseLBASquadronsPresent);
                _location.JapaneseLBASquadronsPresent.Clear();
            }
            else
            {
                numPlanes = CalcNumPlanesInListOfLBASquadrons(_location.AlliedLBASquadronsPresent);
                _location.AlliedLBASquadronsPresent.Clear();
            }
            _location.Airplanes = numPlanes;

            // The CBAInAir flag is cleared after redistribution, so a second call does not spread
            // carrier planes again.
            if (_location.CBAInAir)
            {
                ReturnCarrierSquadrons(sides.Allies, _location.AlliedCarrierSquadrons, _AlliedShips);
                ReturnCarrierSquadrons(sides.Japan, _location.JapaneseCarrierSquadrons, _JapaneseShips);
                _location.CBAInAir = false;
            }
        }
        public override void ResetDisplaysForEndOfPBEMTurn()
        {
            // Turns plane counts back on in all four boxes at the end of a PBEM turn.
            UpperBase.ShowAllNumbers();
            LowerBase.ShowAllNumbers();
            UpperStrike.ShowAllNumbers();
            LowerStrike.ShowAllNumbers();
        }

        protected override void HandleLaunchButton()
        {
            // Launch forces completion, then withdraws if the player has to and otherwise closes
            // range.
            bForceMarkComplete = true;
            if (PlayerMustWithdraw)
            {
                HandleWithdraw();
            }
            else
            {
                HandleCloseRange();
            }
        }
        protected override void HandleCloseRange()
        {
            base.HandleCloseRange();
        }
        protected override void HandleHoldRange()
        {
            base.HandleHoldRange();
        }
        protected override void HandleWithdraw()
        {
            base.HandleWithdraw();
        }

        public override void OnCommand(Point mousePt, WPP.CommandID CommandID,
            Element eSubject, Element eObject)
        {
            switch (CommandID)
            {
                case WPP.CommandID.Launch:
                    // Each menu command closes the menu before acting on it.
                    OnMenuOut();
                    HandleLaunchButton();
                    break;
                case WPP.CommandID.CloseRange:
                    OnMenuOut();
                    HandleCloseRange();
                    break;
                case WPP.CommandID.HoldRange:
                    OnMenuOut();
                    HandleHoldRange();
                    break;
                case WPP.CommandID.Withdraw:
                    OnMenuOut();
                    HandleWithdraw();
                    break;
                // Ship and squadron selection is absorbed here rather than passed to the base
                // screen. Every other command goes to BattleBoard.
                case WPP.CommandID.SelectShip:
                    break;
                case WPP.CommandID.SelectSquadron:
                    break;
                default:
                    base.OnCommand(mousePt, CommandID, eSubject, eObject);
                    break;
            }
            return;
        }
    }
}
