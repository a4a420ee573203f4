/*
 * Replays one recorded battle turn at a map location for play-by-email games, and saves and
 * reloads that turn as XML. On load, SetAttribute takes in the attributes, AddChild takes the
 * snapshots and Battle children, and PostProcess rebuilds the ship lists from the ship snapshots.
 * At replay, Update is called each frame. It first flashes the location's map name; then
 * ChangeState applies the snapshots and opens the matching battle board; after Go is pressed, the
 * queued Incremental steps play one at a time until the queue is empty and _isComplete is set.
 * Most methods reach the board through _location, so _parentBattle must be set before any of them
 * run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml;
using Microsoft.Xna.Framework;
using NORRIREL.Disp;
using NORRIREL.Elements;
using NORRIREL.Engine;
using NORRIREL.Engine.Resolution;

namespace NORRIREL.Elements
{
    public class PBEM_BattleTurn : Element
    {
        /// <summary>
        /// Chooses which board EnsureBattleBoard opens and what Update plays. With none, Update
        /// only applies the snapshots; with torpedo, a delayed klaxon and flash come before the
        /// steps play.
        /// </summary>
        public enum ActionType { none, air, surf, torpedo, invasion };

        /// <summary>
        /// _location reads this battle's _loc, so any method that uses _location throws a
        /// NullReferenceException when this is unset.
        /// </summary>
        public PBEM_Battle _parentBattle = null;
        //-------------------------------------------------
        public uint _sequence = 0;
        public uint _dayOfAction = 0;
        /// <summary>
        /// Saved attack and defence distances; ApplySnapshots writes them back onto the location
        /// right after the location snapshot is applied.
        /// </summary>
        public uint _distOfAttackers = 0;
        public uint _distOfDefenders = 0;
        /// <summary>
        /// Parsed with Enum.Parse on load, so the saved text must be one of the ActionDecision
        /// names.
        /// </summary>
        public Location.ActionDecision _attackerAD = Location.ActionDecision.hold;
        public Location.ActionDecision _defenderAD = Location.ActionDecision.hold;
        /// <summary>
        /// FetchTroops subtracts this amount from each troop-carrying ship of the side that does
        /// not own the location, separately for each ship, not once in total.
        /// </summary>
        public uint _troopsFetched = 0;
        /// <summary>
        /// Passed to the location's TakeBombardment during board setup; zero skips both the damage
        /// and its display.
        /// </summary>
        public uint _bombardmentDamage = 0;
        /// <summary>
        /// When true, the location changes sides during board setup and its in-port ships are added
        /// to arrivals.
        /// </summary>
        public bool _invasionSucceeded = false;
        public PBEM_BattleTurn.ActionType _actionType = PBEM_BattleTurn.ActionType.none;
        //-------------------------------------------------
        // The list of Allied ships present can be used to set the (Allied) Location::AlliedShipsPresent. 
        // A player must supply at least Japanese _JapaneseShipsPresent list.
        public List<Ship> _AlliedShipsPresent = null;
        /// <summary>
        /// PostProcess rebuilds both present lists from the ship snapshots after loading; if the
        /// root or either OOB is missing, they stay null.
        /// </summary>
        public List<Ship> _JapaneseShipsPresent = null;
        //-------------------------------------------------
        public List<uint> _AlliedTFsPresent = null;
        public List<uint> _JapaneseTFsPresent = null;
        //-------------------------------------------------
        public List<Ship> _AlliedScreenShips = null;
        /// <summary>
        /// SortShipsIntoLine keeps these ships out of the line lists; a null screen list excludes
        /// nothing.
        /// </summary>
        public List<Ship> _JapaneseScreenShips = null;
        //-------------------------------------------------
        // These lists are more about internal ordering/cataloging, and
        // won't necessarily be written to disk, or have public accessors.
        public SortedShipList _AlliedLineShips = null;
        public SortedShipList _JapaneseLineShips = null;
        // This list is used during initial initialization to set
        // entries on the battle board. The actual lists of attacking
        // aircraft are handled as IncAirToXXXX objects.
        public List<AirSquadron> _AlliedAirSquadronsStrike = null;
        /// <summary>
        /// ApplySnapshots clears these lists and refills them with new squadron objects built from
        /// snapshots, which is why AddSquadronToProperList repoints AtABattle members to them.
        /// </summary>
        public List<AirSquadron> _AlliedAirSquadronsCAP = null;
        public List<AirSquadron> _JapaneseAirSquadronsStrike = null;
        public List<AirSquadron> _JapaneseAirSquadronsCAP = null;
        //-------------------------------------------------
        public List<Battle> _BattleList = null;
        /// <summary>
        /// Set by ChangeState; once true, Update stops cycling the map-name flash.
        /// </summary>
        private bool bStateChanged = false;
        //-------------------------------------------------
        public bool _isComplete = false;

        /// <summary>
        /// Counts map-name toggles: even values show the name, odd values hide it, and at 5 the
        /// flash ends.
        /// </summary>
        protected int _flashBaseNameCycle = 0;
        /// <summary>
        /// Milliseconds between flash toggles, measured against real time rather than game time.
        /// </summary>
        const int cycles = 250;
        /// <summary>
        /// Real-time millisecond deadline for the next flash toggle.
        /// </summary>
        protected double _dNextMSCycle = 0.0;
        /// <summary>
        /// Set by Go; until then DoIncrementals does nothing, so the board waits on the Go button.
        /// </summary>
        protected bool _bGo = false;
        /// <summary>
        /// Skip command routed to the battle board while the animation plays; a non-null value also
        /// tells Go it has already been installed.
        /// </summary>
        private CmdRouter _FastForwardClick = null;
        /// <summary>
        /// Pending animation steps in battle order; CreateIncrementals fills it and GetSubStep
        /// drains it.
        /// </summary>
        protected Queue<Incremental> _subStepQueue = null;
        /// <summary>
        /// The step being played; GetSubStep replaces it only after it reports IsComplete.
        /// </summary>
        protected Incremental _curSubStep = null;
        /// <summary>
        /// Set by SetTopAndBottom; true when the viewing side does not own the location.
        /// </summary>
        public bool DefenderTop = false;
        /// <summary>
        /// Zero means the torpedo presentation has not started; any other value is the game time
        /// after which the steps may play.
        /// </summary>
        private TimeSpan startDisplayTime = System.TimeSpan.Zero;
        /// <summary>
        /// Set at the end of ShowBattleBoard, so Update builds the board only once per replay.
        /// </summary>
        private bool bBBInitialized = false;
        /// <summary>
        /// True until the first Update, which either starts the name flash or, for a turn with no
        /// action, finishes the turn.
        /// </summary>
        private bool bFirstUpdate = true;


        /// <summary>
        /// Only the step queue is created here. The ship and squadron lists stay null until
        /// loading, ApplySnapshots or the Ensure helpers create them.
        /// </summary>
        public PBEM_BattleTurn(): base("PBEM_BattleTurn")
        {
            _isComplete = false;
            bFirstUpdate = true;
            _flashBaseNameCycle = 0;
            _dNextMSCycle = 0.0;
            bStateChanged = false;
            _subStepQueue = new Queue<Incremental>();
        }

        /// <summary>
        /// Returns the field itself, which may still be null; any side other than Allies gets the
        /// Japanese list.
        /// </summary>
        public IList<AirSquadron> GetStrikeForSide(sides side)
        {
            if (side == sides.Allies)
            {
                return _AlliedAirSquadronsStrike;
            }
            return _JapaneseAirSquadronsStrike;
        }

        /// <summary>
        /// Uses the same side selection as GetStrikeForSide, applied to the CAP lists.
        /// </summary>
        public IList<AirSquadron> GetCAPForSide(sides side)
        {
            if (side == sides.Allies)
            {
                return _AlliedAirSquadronsCAP;
            }
            return _JapaneseAirSquadronsCAP;
        }

        /// <summary>
        /// Returns the present-ship list, which PostProcess fills after loading and which may be
        /// null before that.
        /// </summary>
        public IList<Ship> GetShipsForSide(sides side)
        {
            if (side == sides.Allies)
            {
                return _AlliedShipsPresent;
            }
            return _JapaneseShipsPresent;
        }

        /// <summary>
        /// The returned element is not added to the squadron or the board here; the caller places
        /// it.
        /// </summary>
        public AirSquadronElement CreateAirSquadronElementForAttack(AirSquadron s, uint numAC)
        {
            AirSquadronElement e = new AirSquadronElement(s, numAC);
            // Doing this next little clump because this is only for mock battle display
            // and when that's going on, we actually want the aircraft we create to be
            // in the location of the original (parked) version. 
            if (s._display != null)
            {
                e._ScreenPos = s._display.ScreenPos;
                s._display.ShowNumberOfPlanes = false;
            }
            return e;
        }

        /// <summary>
        /// Snapshots of the location, ships and squadrons for this turn; they are written as child
        /// nodes and replayed by ApplySnapshots in list order.
        /// </summary>
        public List<ElementSnapshot> _snapShots = new List<ElementSnapshot>();

        /// <summary>
        /// Keeps only snapshots and Battle objects. Children of any other type are dropped, and the
        /// base AddChild is not called for them.
        /// </summary>
        public override void AddChild(Element child)
        {
            if (child is ElementSnapshot)
            {
                _snapShots.Add(child as ElementSnapshot);
            }
            else if (child is Battle)
            {
                if (_BattleList == null)
                {
                    _BattleList = new List<Battle>();
                }
                _BattleList.Add(child as Battle);
            }
        }

        /// <summary>
        /// Writes the base children, then every snapshot, then every battle, so a reload reads them
        /// back in that order.
        /// </summary>
        protected override void WriteChildren(XmlWriter writer)
        {
            base.WriteChildren(writer);

            foreach (ElementSnapshot esSnap in _snapShots)
            {
                // Each snapshot re-reads its list membership from this turn just before it is
                // written, so the saved value reflects the lists as they stand now.
                esSnap.UpdateListMembership(this);
                esSnap.WriteNode(writer);
            }
            if (_BattleList != null)
            {
                foreach (Battle b in _BattleList)
                {
                    b.WriteNode(writer);
                }
            }
        }

        /// <summary>
        /// Rebuilds both line lists from scratch. A present ship joins its side's line if it is a
        /// line-of-battle type and is not in that side's screen. Both present lists must be
        /// non-null, since foreach over a null list throws.
        /// </summary>
        public void SortShipsIntoLine()
        {
            _AlliedLineShips = new SortedShipList();
            // Ships are added through the IList<Ship> view of SortedShipList.
            IList<Ship> line = _AlliedLineShips as IList<Ship>;
            foreach (Ship s in _AlliedShipsPresent)
            {
                if (s.IsLineOfBattleType && (_AlliedScreenShips == null || !_AlliedScreenShips.Contains(s)))
                {
                    line.Add(s);
                }
            }

            _JapaneseLineShips = new SortedShipList();
            line = _JapaneseLineShips as IList<Ship>;
            foreach (Ship s in _JapaneseShipsPresent)
            {
                if (s.IsLineOfBattleType && (_JapaneseScreenShips == null || !_JapaneseScreenShips.Contains(s)))
                {
                    line.Add(s);
                }
            }

        }

        /// <summary>
        /// Replaces all snapshots with fresh ones, in this order: the location, Allied ships,
        /// Japanese ships, then Allied strike, Allied CAP, Japanese strike and Japanese CAP
        /// squadrons. Null lists are skipped, and ApplySnapshots later walks the snapshots in this
        /// same order.
        /// </summary>
        public void CreateSnapshotsForAllParticpants()
        {
            _snapShots.Clear();
            // Don't forget to create (and save) a Location snapshot.
            LocationSnapshot loc_snap = new LocationSnapshot(_parentBattle._loc);
            _snapShots.Add(loc_snap);

            if (_AlliedShipsPresent != null)
            {
                foreach (Ship s in _AlliedShipsPresent)
                {
                    ShipSnapshot shipsnap = new ShipSnapshot(s);
                    // Records which of this turn's lists the ship belongs to, so ApplySnapshots
                    // can put it back in the line or screen list; the squadron snapshots below do
                    // the same for strike versus CAP.
                    shipsnap.UpdateListMembership(this);
                    _snapShots.Add(shipsnap);
                }
            }
            if (_JapaneseShipsPresent != null)
            {
                foreach (Ship s in _JapaneseShipsPresent)
                {
                    ShipSnapshot shipsnap = new ShipSnapshot(s);
                    shipsnap.UpdateListMembership(this);
                    _snapShots.Add(shipsnap);
                }
            }

            if (_AlliedAirSquadronsStrike != null)
            {
                foreach (AirSquadron s in _AlliedAirSquadronsStrike)
                {
                    AirSquadronSnapshot assnap = new AirSquadronSnapshot(s);
                    assnap.UpdateListMembership(this);
                    _snapShots.Add(assnap);
                }
            }
            if (_AlliedAirSquadronsCAP != null)
            {
                foreach (AirSquadron s in _AlliedAirSquadronsCAP)
                {
                    AirSquadronSnapshot assnap = new AirSquadronSnapshot(s);
                    assnap.UpdateListMembership(this);
                    _snapShots.Add(assnap);
                }
            }
            if (_JapaneseAirSquadronsStrike != null)
            {
                foreach (AirSquadron s in _JapaneseAirSquadronsStrike)
                {
                    AirSquadronSnapshot assnap = new AirSquadronSnapshot(s);
                    assnap.UpdateListMembership(this);
                    _snapShots.Add(assnap);
                }
            }
            if (_JapaneseAirSquadronsCAP != null)
            {
                foreach (AirSquadron s in _JapaneseAirSquadronsCAP)
                {
                    AirSquadronSnapshot assnap = new AirSquadronSnapshot(s);
                    assnap.UpdateListMembership(this);
                    _snapShots.Add(assnap);
                }
            }
       }


        /// <summary>
        /// Returns the side's line list when bLine is true, otherwise its screen list, creating an
        /// empty one on first use. Any side other than Allies maps to the Japanese lists; line
        /// lists are SortedShipList and screen lists are plain List.
        /// </summary>
        protected IList<Ship> EnsureProperShipList(sides side, bool bLine)
        {
            if (side == sides.Allies)
            {
                if (bLine)
                {
                    if (_AlliedLineShips == null)
                    {
                        _AlliedLineShips = new SortedShipList();
                    }
                    return _AlliedLineShips;
                }
                else
                {
                    if (_AlliedScreenShips == null)
                    {
                        _AlliedScreenShips = new List<Ship>();
                    }
                    return _AlliedScreenShips;
                }
            }
            else
            {
                if (bLine)
                {
                    if (_JapaneseLineShips == null)
                    {
                        _JapaneseLineShips = new SortedShipList();
                    }
                    return _JapaneseLineShips;
                }
                else
                {
                    if (_JapaneseScreenShips == null)
                    {
                        _JapaneseScreenShips = new List<Ship>();
                    }
                    return _JapaneseScreenShips;
                }
            }
        }

        /// <summary>
        /// Creates the squadron lists lazily in the same way: bStrike true picks the strike list,
        /// false picks the CAP list.
        /// </summary>
        protected IList<AirSquadron> EnsureProperAirSquadronList(sides side, bool bStrike)
        {
            if (side == sides.Allies)
            {
                if (bStrike)
                {
                    if (_AlliedAirSquadronsStrike == null)
                    {
                        _AlliedAirSquadronsStrike = new List<AirSquadron>();
                    }
                    return _AlliedAirSquadronsStrike;
                }
                else
                {
                    if (_AlliedAirSquadronsCAP == null)
                    {
                        _AlliedAirSquadronsCAP = new List<AirSquadron>();
                    }
                    return _AlliedAirSquadronsCAP;
                }
            }
            else
            {
                if (bStrike)
                {
                    if (_JapaneseAirSquadronsStrike == null)
                    {
                        _JapaneseAirSquadronsStrike = new List<AirSquadron>();
                    }
                    return _JapaneseAirSquadronsStrike;
                }
                else
                {
                    if (_JapaneseAirSquadronsCAP == null)
                    {
                        _JapaneseAirSquadronsCAP = new List<AirSquadron>();
                    }
                    return _JapaneseAirSquadronsCAP;
                }
            }
        }

        /// <summary>
        /// Files the ship under its own side, so the caller only chooses line versus screen.
        /// </summary>
        protected void AddShipToProperList(Ship s, bool bLine)
        {
            IList<Ship> shipsp = EnsureProperShipList(s.side, bLine);
            if (shipsp != null)
            {
                shipsp.Add(s);
            }
        }

        /// <summary>
        /// Files the squadron under its own side, then repoints any AtABattle that refers to a
        /// squadron with the same ID.
        /// </summary>
        protected void AddSquadronToProperList(AirSquadron squad, bool bStrike)
        {
            IList<AirSquadron> squadsp = EnsureProperAirSquadronList(squad.side, bStrike);
            if (squadsp != null)
            {
                squadsp.Add(squad);
            }
            if (_BattleList != null)
            {
                // If I spawn Battles from squadrons, I now have two copies of that same squad:
                // one here in the various squadron lists; another as a member of the attacking (or defending)
                // part of a Battle object. Need to go ahead and "reconnect" them.
                foreach (Battle b in _BattleList)
                {
                    if (b is AtABattle)
                    {
                        AtABattle atab = b as AtABattle;
                        // When both members are objects, their IDs are compared; otherwise the
                        // stored AttackerID and DefenderID are compared.
                        if (atab.Attacker != null && atab.Defender != null)
                        {
                            // The attacker is tested first, so a squadron that matches the
                            // attacker is never also set as the defender.
                            if (atab.Attacker.ID == squad.ID)
                            {
                                atab.Attacker = squad;
                            }
                            else if (atab.Defender.ID == squad.ID)
                            {
                                atab.Defender = squad;
                            }
                        }
                        else
                        {
                            if (atab.AttackerID == squad.ID)
                            {
                                atab.Attacker = squad;
                            }
                            else if (atab.DefenderID == squad.ID)
                            {
                                atab.Defender = squad;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the location and this turn's lists from the snapshots, and does nothing without
        /// a game root. The four squadron lists are cleared first, because every squadron snapshot
        /// creates a new squadron object; ships are looked up by ID in the root and updated in
        /// place.
        /// </summary>
        public void ApplySnapshots()
        {
            GameNode root = _location.GetRootAsGameNode();
            if (root == null)
            {
                return;
            }

            if (_AlliedAirSquadronsStrike != null)
            {
                _AlliedAirSquadronsStrike.Clear();
            }
            if (_AlliedAirSquadronsCAP != null)
            {
                _AlliedAirSquadronsCAP.Clear();
            }
            if (_JapaneseAirSquadronsStrike != null)
            {
                _JapaneseAirSquadronsStrike.Clear();
            }
            if (_JapaneseAirSquadronsCAP != null)
            {
                _JapaneseAirSquadronsCAP.Clear();
            }

            foreach (ElementSnapshot e in _snapShots)
            {
                if (e is LocationSnapshot)
                {
                    _location.ApplySnapshot(e as LocationSnapshot);
                    // I lose the attack distance if I don't do this. Not sure why
                    // the apply snapshot call isn't handling it? But, I know it's
                    // not. :-) So, I do this...
                    _location.CurrentDistanceOfAttackers = _distOfAttackers;
                    _location.CurrentDistanceOfDefenders = _distOfDefenders;
                }
                else if (e is ShipSnapshot)
                {
                    // A ship whose ID is not found in the tree is skipped and goes into no list.
                    Ship s = root.FindID(e.IDAppliesTo) as Ship;
                    if (s != null)
                    {
                        s.ApplySnapshot(e as ShipSnapshot);
                        // For ships, _bAttackList true means the line list and false means the
                        // screen list.
                        AddShipToProperList(s, e._bAttackList);
                    }
                }
                else if (e is AirSquadronSnapshot)
                {
                    AirSquadronSnapshot asnshot = e as AirSquadronSnapshot;
                    AirSquadron s = asnshot.CreateSquadronFromSnapshot();
                    // For squadrons, _bAttackList true means strike and false means CAP; the new
                    // squadron also replaces the matching member of any AtABattle.
                    AddSquadronToProperList(s, e._bAttackList);
                }
            }
            // The location's present-ship lists are replaced with this turn's present ships; a
            // null turn list leaves the location's list empty.
            _location.AlliedShipsPresent.Clear();
            {
                IList<Ship> aShips = _location.AlliedShipsPresent as IList<Ship>;
                if (_AlliedShipsPresent != null)
                {
                    foreach (Ship s in _AlliedShipsPresent)
                    {
                        aShips.Add(s);
                    }
                }

                _location.JapaneseShipsPresent.Clear();
                aShips = _location.JapaneseShipsPresent as IList<Ship>;
                if (_JapaneseShipsPresent != null)
                {
                    foreach (Ship s in _JapaneseShipsPresent)
                    {
                        aShips.Add(s);
                    }
                }
            }

        }

        /// <summary>
        /// Rebuilds the location's four squadron lists from this turn's strike and CAP lists. Each
        /// squadron is stamped with its grid assignment and filed as land-based or carrier. When
        /// the board is an AirStrikePanel, the same squadron objects are then handed to it.
        /// </summary>
        protected void SetASPLists(WPP theApp)
        {
            // Reset these lists.
            _location.AlliedLBASquadronsPresent.Clear();
            _location.AlliedCarrierSquadrons.Clear();
            _location.JapaneseLBASquadronsPresent.Clear();
            _location.JapaneseCarrierSquadrons.Clear();

            if (_AlliedAirSquadronsStrike != null)
            {
                foreach (AirSquadron sq in _AlliedAirSquadronsStrike)
                {
                    sq._gridAssignment = AircraftGrid.type.Strike;
                    if (sq.IsLandBased)
                    {
                        _location.AlliedLBASquadronsPresent.Add(sq);
                    }
                    else
                    {
                        _location.AlliedCarrierSquadrons.Add(sq);
                    }
                }
            }
            if (_AlliedAirSquadronsCAP != null)
            {
                foreach (AirSquadron sq in _AlliedAirSquadronsCAP)
                {
                    sq._gridAssignment = AircraftGrid.type.CAP;
                    if (sq.IsLandBased)
                    {
                        _location.AlliedLBASquadronsPresent.Add(sq);
                    }
                    else
                    {
                        _location.AlliedCarrierSquadrons.Add(sq);
                    }
                }
            }
            if (_JapaneseAirSquadronsStrike != null)
            {
                foreach (AirSquadron sq in _JapaneseAirSquadronsStrike)
                {
                    sq._gridAssignment = AircraftGrid.type.Strike;
                    if (sq.IsLandBased)
                    {
                        _location.JapaneseLBASquadronsPresent.Add(sq);
                    }
                    else
                    {
                        _location.JapaneseCarrierSquadrons.Add(sq);
                    }
                }
            }
            if (_JapaneseAirSquadronsCAP != null)
            {
                foreach (AirSquadron sq in _JapaneseAirSquadronsCAP)
                {
                    sq._gridAssignment = AircraftGrid.type.CAP;
                    if (sq.IsLandBased)
                    {
                        _location.JapaneseLBASquadronsPresent.Add(sq);
                    }
                    else
                    {
                        _location.JapaneseCarrierSquadrons.Add(sq);
                    }
                }
            }

            AirStrikePanel asp = _location._battleBoard as AirStrikePanel;
            if (asp != null)
            {
                IList<AirSquadron> defCAP;
                IList<AirSquadron> defStrike;
                IList<AirSquadron> offCAP;
                IList<AirSquadron> offStrike;

                // The viewing side's squadrons go in as the offensive lists and the other side's
                // as the defensive lists. For example, playing as Japan makes the Allied CAP and
                // strike lists defCAP and defStrike.
                if (theApp.PlayAs == sides.Allies)
                {
                    defCAP = _JapaneseAirSquadronsCAP;
                    defStrike = _JapaneseAirSquadronsStrike;
                    offCAP = _AlliedAirSquadronsCAP;
                    offStrike = _AlliedAirSquadronsStrike;
                }
                else
                {
                    defCAP = _AlliedAirSquadronsCAP;
                    defStrike = _AlliedAirSquadronsStrike;
                    offCAP = _JapaneseAirSquadronsCAP;
                    offStrike = _JapaneseAirSquadronsStrike;
                }
                asp.SetNewSquadronLists(defCAP, defStrike, offCAP, offStrike);
            }
        }

        /// <summary>
        /// SetBattleBoardLists calls this only when the board is a SurfaceActionBoard, so the cast
        /// does not yield null there.
        /// </summary>
        protected void SetSABLists()
        {
            SurfaceActionBoard sab = _location._battleBoard as SurfaceActionBoard;
            sab.SetScreens();
        }

        /// <summary>
        /// Fills the board's lists according to its type, then lets any existing board recalculate;
        /// a board of any other type gets only the recalculation.
        /// </summary>
        protected void SetBattleBoardLists(WPP theApp)
        {
            if (_location._battleBoard is AirStrikePanel)
            {
                SetASPLists(theApp);
            }
            else if (_location._battleBoard is SurfaceActionBoard)
            {
                SetSABLists();
            }
            if (_location._battleBoard != null)
            {
                _location._battleBoard.RecalcAllLists();
            }
        }

        /// <summary>
        /// Null when there is no parent battle.
        /// </summary>
        public Location _location
        {
            get
            {
                if (_parentBattle != null)
                {
                    return _parentBattle._loc;
                }
                return null;
            }
        }

        /// <summary>
        /// Starts playback, so DoIncrementals runs from now on. The first call installs the skip
        /// command as the board's hit-test override and clears its current step. Grids are
        /// unfrozen, and board input stays frozen until ClearFastForwardButton runs.
        /// </summary>
        public void Go()
        {
            _bGo = true;
            // When played back, create a command object to
            // be put on display in the middle of the screen to allow
            // the player to skip this animation.
            if (_FastForwardClick == null)
            {
                _FastForwardClick = new CmdRouter();
                _FastForwardClick.cmdID = WPP.CommandID.SkipAnimation;
                _FastForwardClick.cmdTarget = _location._battleBoard;
                _location._battleBoard.OverrideHitTestTarget = _FastForwardClick;
                _location._battleBoard.CurrentStep = null;
            }
            _location._battleBoard.FreezeGrids(false);
            _location._battleBoard.FreezeInput = true;
        }

        /// <summary>
        /// Undoes the override set by Go, and always unfreezes input, even when no skip command was
        /// installed.
        /// </summary>
        private void ClearFastForwardButton()
        {
            if (_FastForwardClick != null)
            {
                _location._battleBoard.CurrentStep = null;
                _location._battleBoard.OverrideHitTestTarget = null;
                _FastForwardClick = null;
            }
            _location._battleBoard.FreezeInput = false;
        }

        /// <summary>
        /// WrapUp runs before the end-of-turn display reset.
        /// </summary>
        protected void RestoreDisplays()
        {
            BattleBoard bb = _location._battleBoard;
            if (bb != null)
            {
                bb.WrapUp();
                bb.ResetDisplaysForEndOfPBEMTurn();
            }
        }

        /// <summary>
        /// Removes up to _troopsFetched troops from each troop-carrying ship of the side that does
        /// not own the location. Example: with _troopsFetched at 5, a ship with 3 troops loses
        /// Min(3, 5) = 3 and ends at zero, while one with 8 ends at 3.
        /// </summary>
        protected void FetchTroops()
        {
            IList<Ship> ships = null;
            if (_location.side == sides.Allies)
            {
                ships = _location.JapaneseShipsPresent;
            }
            else
            {
                ships = _location.AlliedShipsPresent;
            }

            foreach (Ship s in ships)
            {
                if (s.TroopStrength > 0)
                {
                    s.TroopStrength -= Math.Min(s.TroopStrength, _troopsFetched);
                }
            }
        }

        /// <summary>
        /// Troops are fetched before a successful invasion flips the owner, because FetchTroops
        /// picks the fleet by the location's current side. The invasion then changes sides and adds
        /// in-port ships to arrivals, and any bombardment damage is applied and shown on the board
        /// last.
        /// </summary>
        protected void HandleInvasionBombardmentAttempt()
        {
            if (_troopsFetched > 0)
	        {
                FetchTroops();
            }
            if (_invasionSucceeded)
            {
                _location.ChangeSidesAfterRound();
                _location.AddShipsInPortToArrivals();
            }
            if (_bombardmentDamage > 0)
            {
                _location.TakeBombardment(_bombardmentDamage);
                _location._battleBoard.DisplayBombardmentDamage();
            }
        }

        /// <summary>
        /// For each battle, runs PreProcess, and PostProcess only when PreProcess returns true. It
        /// then turns the battle into one animation step according to its type and queues it, in
        /// _BattleList order. A null _BattleList queues nothing, and battles of other types get no
        /// step.
        /// </summary>
        protected void CreateIncrementals(WPP theApp)
        {
            _curSubStep = null;

            if (_BattleList == null)
            {
                return;
            }

            foreach (Battle b in _BattleList)
            {
                Incremental increm = null;
                if (b.PreProcess())
                {
                    b.PostProcess(this);
                }
                if (b is AtABattle)
                {
                    increm = new IncAirToAir(b as AtABattle, null, theApp.ActiveGame);
                }
                else if (b is AtSBattle)
                {
                    AtSBattle atsb = b as AtSBattle;
                    // The defender is drawn on top unless it is the viewing side.
                    atsb.DefenderTop = atsb.DefenderSide == theApp.PlayAs ? false : true;
                    if (atsb.TargetShip != null)
                    {
                        // A target ship means an attack on that ship; without one, the strike goes
                        // against the base.
                        increm = new IncAirToShip(b as AtSBattle, null, theApp.ActiveGame);
                    }
                    else
                    {
                        increm = new IncAirToBase(b as AtSBattle, null, theApp.ActiveGame);
                    }
                    // AA damage is applied to the attackers after their step has been created.
                    atsb.ApplyAADamageToAttacker();
                }
                else if (b is StSTorpedoAttack)
                {
                    StSTorpedoAttack ststa = b as StSTorpedoAttack;
                    ststa.DefenderTop = ststa.DefenderSide == theApp.PlayAs ? false : true;
                    // Note the torpedo attack really doesn't have to have any animation
                    // at all, but I'm doing it as an incremental to have it be a part of
                    // the entire animation process.
                    increm = new IncTorpedoAttack(ststa, null, theApp.ActiveGame);
                }
                else if (b is StSBattle)
                {
                    // Only battles that are not StSTorpedoAttack reach this branch, since that
                    // test comes first.
                    StSBattle stsb = b as StSBattle;
                    stsb.DefenderTop = stsb.DefenderSide == theApp.PlayAs ? false : true;
                    increm = new IncShipToShip(stsb, null, theApp.ActiveGame);
                }
                if (increm != null)
                {
                    // Each step is given the turn's location before it is queued.
                    increm._loc = _location;
                    _subStepQueue.Enqueue(increm);
                }
            }
        }

        /// <summary>
        /// Keeps the current step until it reports IsComplete, then takes the next one from the
        /// queue. Returns null once the queue is empty and the last step is done.
        /// </summary>
        protected Incremental GetSubStep()
        {
            if (_curSubStep == null || _curSubStep.IsComplete)
            {
                if (_subStepQueue.Count > 0)
                {
                    _curSubStep = _subStepQueue.Dequeue();
                }
                else
                {
                    _curSubStep = null;
                }
            }
            return _curSubStep;
        }

        /// <summary>
        /// Does nothing before Go. After Go, it updates one step per call; the first call that
        /// finds no step marks the turn complete, removes the skip command and restores the board
        /// displays.
        /// </summary>
        protected void DoIncrementals(WPP theApp, GameTime gameTime)
        {
            if (_bGo)
            {
                Incremental increm = GetSubStep();
                if (increm != null)
                {
                    increm.Update(gameTime);
                }
                else
                {
                    _isComplete = true;
                    ClearFastForwardButton();
                    RestoreDisplays();
                }
            }
        }

        /// <summary>
        /// Tells every step still waiting in the queue to skip its animation, then removes the skip
        /// command and unfreezes input; the steps are still played out through DoIncrementals.
        /// </summary>
        public void SkipAnimation()
        {
            foreach (Incremental i in _subStepQueue)
            {
                i.SkipAnimation();
            }
            ClearFastForwardButton();
        }

        /// <summary>
        /// Example: playing as Allies at a Japanese-held location sets DefenderTop to true.
        /// </summary>
        protected void SetTopAndBottom(sides playingSide)
        {
            DefenderTop = playingSide == _location.side ? false : true;
        }

        /// <summary>
        /// Starts the name flash; CycleBaseNameFlash acts only once real time passes the deadline
        /// set here.
        /// </summary>
        protected void PrepareBaseNameFlash(WPP theApp, GameTime gameTime)
        {
            theApp.ShowMainMap(false);
            _dNextMSCycle = gameTime.TotalRealTime.TotalMilliseconds + (double)cycles;
        }

        /// <summary>
        /// Each time the deadline passes, the name is shown on even counts and hidden on odd ones,
        /// and the deadline moves 250 ms forward. Counts 0 to 4 give show, hide, show, hide, show;
        /// the next expiry hides the name and calls ChangeState, so about 1.5 s of real time pass
        /// after PrepareBaseNameFlash.
        /// </summary>
        protected void CycleBaseNameFlash(WPP theApp, GameTime gameTime)
        {
            if (_dNextMSCycle < gameTime.TotalRealTime.TotalMilliseconds)
            {
                if (_flashBaseNameCycle < 5)
                {
                    if (_flashBaseNameCycle % 2 == 0)
                    {
                        _location.SetMapText(true);
                    }
                    else
                    {
                        _location.SetMapText(false);
                    }
                    ++_flashBaseNameCycle;
                    _dNextMSCycle = gameTime.TotalRealTime.TotalMilliseconds + (double)cycles;
                }
                else
                {
                    _location.SetMapText(false);
                    ChangeState(theApp);
                }
            }
        }

        /// <summary>
        /// Marks combat for this game turn, adds arrivals up to the first action day, stops the
        /// flash and forces the board to be built. ShowBattleBoard also sets theApp._curReplayLoc
        /// to this location, which moves Update into its replay branch.
        /// </summary>
        public virtual void ChangeState(WPP theApp)
        {
            theApp.ActiveGame._CombatThisTurn = true;
            _location.AddAllArrivalsUpToDayOfFirstAction();
            bStateChanged = true;
            ShowBattleBoard(theApp, true);
        }

        /// <summary>
        /// Snapshots are applied before any board is ensured. An air turn calls EnsureASP, surface
        /// and torpedo turns call EnsureSAB, and invasion or none falls to the location's
        /// EnsureBattleBoard.
        /// </summary>
        protected void EnsureBattleBoard(WPP theApp)
        {
            SetTopAndBottom(theApp.PlayAs);

            ApplySnapshots();

            switch (_actionType)
            {
                case PBEM_BattleTurn.ActionType.air:
                    _location.EnsureASP(theApp);
                    break;

                case PBEM_BattleTurn.ActionType.surf:
                case PBEM_BattleTurn.ActionType.torpedo:
                    _location.EnsureSAB(theApp);
                    break;

                default:
                    _location.EnsureBattleBoard(theApp);
                    break;
            }
        }

        /// <summary>
        /// The board waits behind this button with its grids frozen until Go unfreezes them.
        /// </summary>
        protected void SetGoButton()
        {
            _location._battleBoard.SetGoButtonDisplay("Go",true);
            _location._battleBoard.FreezeGrids(true);
        }

        /// <summary>
        /// Builds the board in order: ensure it (which applies snapshots), make it the current
        /// state and initialize it if needed, fill its lists, queue the steps, apply invasion and
        /// bombardment results, then show Go. Initialize runs when the board is not yet the current
        /// state, or when forced even if it is; _curReplayLoc is set in both cases.
        /// </summary>
        protected void ShowBattleBoard(WPP theApp, bool bForceInitialize)
        {
            EnsureBattleBoard(theApp);
            if (theApp.CurrentState() != _location._battleBoard)
            {
                theApp.SetCurrentState(_location._battleBoard);
                theApp._curReplayLoc = _location;
                _location._battleBoard.Initialize();
            }
            else if (bForceInitialize)
            {
                theApp._curReplayLoc = _location;
                _location._battleBoard.Initialize();
            }
            SetBattleBoardLists(theApp);
            CreateIncrementals(theApp);

            HandleInvasionBombardmentAttempt();

            SetGoButton();
            bBBInitialized = true;
        }

        /// <summary>
        /// The first call starts the presentation. With battles, the klaxon plays, the board
        /// flashes the torpedo attack, and the steps wait 2.5 s of game time; with no battles, the
        /// start time is now. Example: a first call at game time 10 s sets 12.5 s, and the steps
        /// begin on the first call after that.
        /// </summary>
        protected void DisplayTorpedoResults(WPP theApp, GameTime gameTime)
        {
            if (startDisplayTime == System.TimeSpan.Zero)
            {
                if (_BattleList != null && _BattleList.Count > 0)
                {
                    theApp.PlayCue(WPP.AudioCues.Klaxon);
                    _location._battleBoard.FlashTorpedoAttack();
                    startDisplayTime = gameTime.TotalGameTime + new TimeSpan(0, 0, 0, 0, 2500);
                }
                else
                {
                    startDisplayTime = gameTime.TotalGameTime;
                }
            }
            else if (startDisplayTime < gameTime.TotalGameTime)
            {
                DoIncrementals(theApp, gameTime);
            }
        }

        /// <summary>
        /// Per-frame driver. While this location is not the replay location, it starts and then
        /// cycles the name flash until ChangeState. Once it is, a turn with no action just applies
        /// the snapshots and completes; other turns build the board once and then play their steps,
        /// and torpedo turns first go through the delay in DisplayTorpedoResults.
        /// </summary>
        public void Update(WPP theApp, GameTime gameTime)
        {
            if (theApp._curReplayLoc == _location)
            {
                if (_actionType == ActionType.none)
                {
                    ApplySnapshots();
                    bFirstUpdate = false;
                    _isComplete = true;
                }
                else
                {
                    if (!bBBInitialized)
                    {
                        ShowBattleBoard(theApp, true);
                    }
                    else
                    {
                        if (_actionType == ActionType.torpedo)
                        {
                            DisplayTorpedoResults(theApp, gameTime);
                        }
                        else
                        {
                            DoIncrementals(theApp,gameTime);
                        }
                    }
                }
            }
            else
            {
                if (bFirstUpdate)
                {
                    PrepareBaseNameFlash(theApp, gameTime);
                    bFirstUpdate = false;
                }
                else
                {
                    if (!bStateChanged)
                    {
                        CycleBaseNameFlash(theApp, gameTime);
                    }
                }
            }
        }

        /// <summary>
        /// Base attributes are set first. The names below are matched through ciCompare and parsed
        /// with uint.Parse, bool.Parse or Enum.Parse, which throw on text they cannot parse; names
        /// that do not match are left to the base.
        /// </summary>
        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);
            if (ciCompare.Compare(AttrName, "_sequence") == 0)
            {
                _sequence = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_dayOfAction") == 0)
            {
                _dayOfAction = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_distOfAttackers") == 0)
            {
                _distOfAttackers = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_distOfDefenders") == 0)
            {
                _distOfDefenders = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_attackerAD") == 0)
            {
                _attackerAD = (Location.ActionDecision)Enum.Parse(typeof(Location.ActionDecision), AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_defenderAD") == 0)
            {
                _defenderAD = (Location.ActionDecision)Enum.Parse(typeof(Location.ActionDecision), AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_troopsFetched") == 0)
            {
                _troopsFetched = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_bombardmentDamage") == 0)
            {
                _bombardmentDamage = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_invasionSucceeded") == 0)
            {
                _invasionSucceeded = bool.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_actionType") == 0)
            {
                _actionType = (PBEM_BattleTurn.ActionType)Enum.Parse(typeof(PBEM_BattleTurn.ActionType), AttrValue);
            }
        }

        /// <summary>
        /// Writes the same names that SetAttribute reads. Enum and bool values go out through
        /// ToString, whose output Enum.Parse and bool.Parse accept on reload.
        /// </summary>
        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);
            WriteAttributeNameValue(writer, "_sequence", _sequence.ToString());
            WriteAttributeNameValue(writer, "_dayOfAction", _dayOfAction.ToString());
            WriteAttributeNameValue(writer, "_distOfAttackers", _distOfAttackers.ToString());
            WriteAttributeNameValue(writer, "_distOfDefenders", _distOfDefenders.ToString());
            WriteAttributeNameValue(writer, "_attackerAD", _attackerAD.ToString());
            WriteAttributeNameValue(writer, "_defenderAD", _defenderAD.ToString());
            WriteAttributeNameValue(writer, "_troopsFetched", _troopsFetched.ToString());
            WriteAttributeNameValue(writer, "_bombardmentDamage", _bombardmentDamage.ToString());
            WriteAttributeNameValue(writer, "_invasionSucceeded", _invasionSucceeded.ToString());
            WriteAttributeNameValue(writer, "_actionType", _actionType.ToString());
        }

        /// <summary>
        /// After loading, rebuilds both present-ship lists from the ship snapshots, looking each ID
        /// up in that side's OOB and skipping IDs that are not found. Without a root or either OOB,
        /// it returns before touching the lists.
        /// </summary>
        public override void PostProcess()
        {
            base.PostProcess();
            GameNode root = GetRootAsGameNode();
            if (root == null)
            {
                return;
            }
            OOB aOOB = root.GetOOB(sides.Allies);
            OOB jOOB = root.GetOOB(sides.Japan);

            if (aOOB == null || jOOB == null)
            {
                return;
            } 
            _AlliedShipsPresent = new List<Ship>();
            _JapaneseShipsPresent = new List<Ship>();
            // Only ship snapshots count here; squadron snapshots are left for ApplySnapshots.
            foreach (ElementSnapshot e in _snapShots)
            {
                if (e is ShipSnapshot)
                {
                    // A snapshot whose side is not Allies is looked up in the Japanese OOB.
                    if (e.side == sides.Allies)
                    {
                        Ship s = aOOB.FindID(e.IDAppliesTo) as Ship;
                        if (s != null)
                        {
                            _AlliedShipsPresent.Add(s);
                        }
                    }
                    else
                    {
                        Ship s = jOOB.FindID(e.IDAppliesTo) as Ship;
                        if (s != null)
                        {
                            _JapaneseShipsPresent.Add(s);
                        }
                    }
                }
            }
        }
    }
}
