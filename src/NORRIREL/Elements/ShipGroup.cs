/*
 * Keeps a sorted linked list of ships, from which it derives per-type counts, nationality, combat
 * totals and an AI strength value. Any change to the list recalculates those counts. The
 * destination, Mission and DoReactionMove members keep the target counters on Location objects in
 * step: each undoes the old mission's contribution at the old destination before adding the new
 * one. A pending reaction destination overrides both the reported destination and mission until
 * DoReactionMove turns it into a patrol. The cached oldAIShipValue links the AI value to the
 * patrol bookkeeping, so the order of calls to AIShipValue matters.
 */
using System;
using System.Collections.Generic;
using NORRIREL.Engine;

namespace NORRIREL.Elements
{
    /// <summary>
    /// A group of ships that also acts as a list of them. Add and Remove maintain each ship's
    /// currentGroup back-reference, so a ship belongs to at most one group reached through Add.
    /// </summary>
    public class ShipGroup : Element, IList<Ship>
    {
        public enum MissionType { None, Raid, Invade, Patrol };
        /// <summary>
        /// Set true only when the Mission setter accepts a valid mission, and reset to false when
        /// it falls back to None.
        /// </summary>
        public bool _playerAssignedMissionThisTurn;

        protected double _dArrivingFromBearing;
        /// <summary>
        /// Becomes true the first time ArrivalBearing is assigned and is never cleared here.
        /// </summary>
        protected bool _bArrivalBearingSet;
        /// <summary>
        /// Recomputed by CalcNumShipTypes: true when any non-sunk ship is an LST. The Mission
        /// setter requires it for Invade.
        /// </summary>
        public bool IsInvasionForce = false;

        private UInt16 _numCV = 0;
        private UInt16 _numCVL = 0;
        private UInt16 _numBB = 0;
        private UInt16 _numCA = 0;
        private UInt16 _numLST = 0;
        private UInt16 _numAK = 0;
        /// <summary>
        /// Cache of the last AIShipValue result. CalcNumShipTypes uses it to find how much the
        /// value changed, and AIShipValueAsShipEquivalent reads it without recomputing.
        /// </summary>
        protected double oldAIShipValue = 0d;

        public ShipGrid Grid;

        public ShipGroup(string tag)
            : base(tag)
        {
            this.ships = new LinkedList<Ship>();
            _dArrivingFromBearing = 0.0;
            _bArrivalBearingSet = false;
            _playerAssignedMissionThisTurn = false;
        }

        public ShipGroup()
            : base("shipgroup")
        {
            this.ships = new LinkedList<Ship>();
        }

        public virtual bool IsTaskForce()
        {
            return false;
        }

        public virtual bool IsInPortList()
        {
            return false;
        }

        public virtual bool IsMissionCritical()
        {
            return false;
        }

        public virtual string MissionText(bool bAbbreviate)
        {
            return "";
        }

        public double ArrivalBearing
        {
            get { return _dArrivingFromBearing; }
            set { _dArrivingFromBearing = value; _bArrivalBearingSet = true; }
        }

        /// <summary>
        /// Rebuilds all type counters, IsInvasionForce and nationality from the non-sunk ships, so
        /// callers can run it after any change to the list. BC is counted with BB and CL with CA.
        /// Ship types outside the six listed count nowhere, so they are left out of NumShips.
        /// </summary>
        public virtual void CalcNumShipTypes(bool bChangeMission)
        {
            _nationality = nationality.None;
            _numCV = 0;
            _numCVL = 0;
            _numBB = 0;
            _numCA = 0;
            _numLST = 0;
            _numAK = 0;
            IsInvasionForce = false;
            foreach (Ship ship in ships)
            {
                if (ship.IsSunk == false)
                {
                    if (ship.Type == Ship.type.CV)
                    {
                        _numCV++;
                    }
                    else if (ship.Type == Ship.type.CVL) { _numCVL++; }
                    else if (ship.Type == Ship.type.BB || ship.Type == Ship.type.BC)
                    {
                        _numBB++;
                    }
                    else if (ship.Type == Ship.type.CA || ship.Type == Ship.type.CL)
                    {
                        _numCA++;
                    }
                    else if (ship.Type == Ship.type.LST)
                    {
                        IsInvasionForce = true;
                        _numLST++;
                    }
                    else if (ship.Type == Ship.type.AK)
                    {
                        _numAK++;
                    }

                    // set nationality
                    if (this.Nationality == nationality.None)
                    {
                        this.Nationality = ship.Nationality;
                    }
                    else if (this.Nationality != ship.Nationality)
                    {
                        this.Nationality = nationality.MIXED;
                    }
                }
            }

            // The unary minus reads the old cache before AIShipValue() overwrites it, so this is
            // new value minus previous value. With an old value of 10 and a new one of 14,
            // deltaVal is 4.
            double deltaVal = -this.oldAIShipValue + this.AIShipValue();

            // A patrolling group adds its value to its destination's PatrolTarget, so the target
            // is shifted by the change to stay consistent. Math.Max clamps at zero before the
            // cast. With PatrolTarget 3 and a delta of -5, the result is 0.
            if (this.mission == MissionType.Patrol && this._dest != null)
            {
                this._dest.PatrolTarget = (UInt16)Math.Max(0, this._dest.PatrolTarget + deltaVal);
            }
        }

        public virtual void CalcNumShipTypes()
        {
            CalcNumShipTypes(false);
        }

        public UInt32 NumShips
        {
            // Each count is widened to UInt32 before adding, so the sum cannot wrap at the 16-bit
            // limit.
            get { return (UInt32)_numCV + (UInt32)_numCVL + (UInt32)_numBB + (UInt32)_numCA + (UInt32)_numLST + (UInt32)_numAK; }
        }

        public UInt16 NumCV
        {
            get { return _numCV; }
        }
        public UInt16 NumCVL
        {
            get { return _numCVL; }
        }
        public UInt16 NumCarriers
        {
            get { return (UInt16)((UInt16)_numCV + (UInt16)_numCVL); }
        }
        public UInt16 NumBB
        {
            get { return _numBB; }
        }
        public UInt16 NumCA
        {
            get { return _numCA; }
        }
        public UInt16 NumLST
        {
            get { return _numLST; }
        }
        public UInt16 NumAK
        {
            get { return _numAK; }
        }

        /// <summary>
        /// Totals only ships that are at sea and not sunk.
        /// </summary>
        public double SurfaceCombatValue
        {
            get
            {
                double rtnVal = 0;
                foreach (Ship ship in ships)
                {
                    if (!ship.IsInPort && !ship.IsSunk)
                    {
                        rtnVal += ship.SurfaceCombatValue;
                    }
                }
                return rtnVal;
            }
        }

        /// <summary>
        /// Excludes ships in port but, unlike SurfaceCombatValue, does not skip sunk ships.
        /// </summary>
        public double AirCombatValue
        {
            get
            {
                double rtnVal = 0;
                foreach (Ship ship in ships)
                {
                    if (!ship.IsInPort)
                    {
                        rtnVal += ship.AirCombatValue;
                    }
                }
                return rtnVal;
            }
        }

        /// <summary>
        /// Sums FunctionalAircraft of every CV and CVL in the list, whether in port or sunk.
        /// </summary>
        public UInt32 NumAircraft
        {
            get
            {
                UInt32 rtnVal = 0;
                foreach (Ship ship in ships)
                {
                    if (ship.Type == Ship.type.CV || ship.Type == Ship.type.CVL)
                    {
                        rtnVal += ship.FunctionalAircraft;
                    }
                }
                return rtnVal;
            }
        }

        /// <summary>
        /// Recomputes the value from all ships with DamagePct below 0.61, and stores it in
        /// oldAIShipValue as a side effect. Each call therefore resets the baseline that
        /// CalcNumShipTypes compares against.
        /// </summary>
        public double AIShipValue()
        {
            double aiValue = 0;
            foreach (Ship ship in ships)
            {
                if (ship.DamagePct < 0.61)  // ignore ships if more than 40% damaged
                {
                    aiValue += ship.AIValue;
                }
            }
            this.oldAIShipValue = aiValue;
            return this.oldAIShipValue;
        }

        public string NameWithValue()
        {
            if (this.AIShipValueAsShipEquivalent > 0)
            {
                return name + " (pv = " + this.AIShipValueAsShipEquivalent.ToString() + ")";
            }
            return name;
        }

        /// <summary>
        /// Halves the cached value and rounds it with Math.Round's default to-even rule. A value of
        /// 7 gives 3.5, which rounds to 4, and a value of 5 gives 2.5, which rounds to 2. It
        /// reflects the last AIShipValue call, not the current ships.
        /// </summary>
        public int AIShipValueAsShipEquivalent
        {
            get
            {
                return (int)Math.Round(oldAIShipValue / 2.0, 0);
            }
        }

        /// <summary>
        /// A plain mean over every ship, sunk ones included. It returns 0 for an empty group
        /// instead of dividing by zero.
        /// </summary>
        public double AvgCombatEfficiency()
        {
            double avgCombatEff = 0;
            foreach (Ship ship in ships)
            {
                avgCombatEff += ship.CombatEfficiency;
            }
            if (ships.Count > 0)
            {
                return avgCombatEff / ships.Count;
            }
            return 0;
        }

        /// <summary>
        /// True as soon as any ship has DamagePct below 1.0. An empty group returns false.
        /// </summary>
        public bool HasSurvivingShips()
        {
            foreach (Ship ship in ships)
            {
                if (ship.DamagePct < 1.0)
                {
                    return true;
                }
            }
            return false;
        }


        //////////////////////////////////////////
        // List<Ship> property
        //////////////////////////////////////////
        protected LinkedList<Ship> ships;
        /// <summary>
        /// Empties the list, resets nationality and recounts, which leaves every counter at zero.
        /// </summary>
        public virtual void Clear()
        {
            ships.Clear();
            this.Nationality = nationality.None;
            CalcNumShipTypes();
        }
        int IList<Ship>.IndexOf(Ship xShip)
        {
            throw (new NotImplementedException("ShipGroup doesnt implement IndexOf"));
        }

        /// <summary>
        /// Walks to the node at the given position and inserts before it. An index that is negative
        /// or at least the count never matches a node, so the ship is appended. Unlike Add, this
        /// ignores the type ordering.
        /// </summary>
        void IList<Ship>.Insert(int index, Ship xShip)
        {
            int i = 0;
            LinkedListNode<Ship> nd = ships.First;

            while (nd != null)
            {
                if (i == index)
                {
                    break;
                }
                nd = nd.Next;
                i++;
            }

            if (nd != null)
            {
                LinkedListNode<Ship> newNode = new LinkedListNode<Ship>(xShip);
                ships.AddBefore(nd, newNode);
            }
            else
            {
                ships.AddLast(xShip);
            }
        }

        void IList<Ship>.RemoveAt(int index)
        {
            throw (new NotImplementedException("ShipGroup doesnt implement RemoveAt"));
        }

        /// <summary>
        /// A linear walk from the head, so each access costs O(index). An out-of-range index
        /// returns null instead of throwing.
        /// </summary>
        public Ship this[int index]
        {
            get
            {
                Ship rtn = null;
                int i = 0;
                LinkedListNode<Ship> nd = ships.First;

                while (nd != null)
                {
                    if (i == index)
                    {
                        rtn = nd.Value;
                        break;
                    }
                    nd = nd.Next;
                    i++;
                }
                return rtn;
            }

            // Assignment ignores the index and appends the value to the end.
            set { ships.AddLast(value); }
        }

        /// <summary>
        /// A null item is ignored. A ship already in some group, including this one, is first
        /// removed through that group's Remove, which recounts that group and clears the
        /// back-reference. A ship therefore cannot appear twice.
        /// </summary>
        public void Add(Ship item)
        {
            if (item != null)
            {
                if (item.currentGroup != null)
                {
                    IList<Ship> oldList = item.currentGroup;
                    oldList.Remove(item);
                }
                // add this ship to our group in sorted order.  bigger ships are at the beginning
                bool bAdded = false;
                int i = 0;
                LinkedListNode<Ship> nd = ships.First;

                while (nd != null)
                {
                    // Inserts before the first ship whose Type enum value is greater, so the list
                    // stays ordered by ascending Type value. A ship of the same type as existing
                    // ones goes after them.
                    if (nd.Value != null && (int)nd.Value.Type > (int)item.Type)
                    {
                        ships.AddBefore(nd, item);
                        bAdded = true;
                        break;
                    }
                    nd = nd.Next;
                    i++;
                }
                // if we havent been able to add ship in sorted order, then
                // add to the end
                if (bAdded == false)
                {
                    ships.AddLast(item);
                }
                item.currentGroup = this;

                CalcNumShipTypes(true);
            }
        }

        void ICollection<Ship>.Clear()
        {
            ships.Clear();
            CalcNumShipTypes();
        }

        bool ICollection<Ship>.Contains(Ship item)
        {
            return ships.Contains(item);
        }

        void ICollection<Ship>.CopyTo(Ship[] array, int arrayIndex)
        {
            throw (new NotImplementedException("ShipGroup doesnt implement CopyTo"));
        }

        /// <summary>
        /// The back-reference is cleared even if the ship was not in this list. The return value is
        /// whatever LinkedList.Remove reports, and the counts are rebuilt either way.
        /// </summary>
        public bool Remove(Ship item)
        {
            if (item != null) { item.currentGroup = null; }
            bool rtnVal = ships.Remove(item);
            CalcNumShipTypes(true);
            return rtnVal;
        }

        int ICollection<Ship>.Count
        {
            get { return ships.Count; }
        }

        bool ICollection<Ship>.IsReadOnly
        {
            get { return false; }
        }

        IEnumerator<Ship> IEnumerable<Ship>.GetEnumerator()
        {
            return ships.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ships.GetEnumerator();
        }


        //////////////////////////////////////////
        // Location "parent" property
        //////////////////////////////////////////

        protected string locName;
        protected Location TFloc;
        /// <summary>
        /// Moving a group updates both locations' shipGroupsForces lists, so each location sees
        /// only the groups currently at it. Assigning the same location again does nothing.
        /// Assigning null detaches the group but keeps the old locName.
        /// </summary>
        public Location location
        {
            get { return TFloc; }
            set
            {
                if (value != TFloc)
                {
                    if (TFloc != null)
                    {
                        TFloc.shipGroupsForces.Remove(this);
                    }
                    this.TFloc = value;
                    if (value != null)
                    {
                        this.TFloc.shipGroupsForces.Add(this);
                        this.locName = TFloc.name;
                        if (this.IsInPortList())
                        {
                            // In-port groups take their location's name with "In Port" appended
                            // directly, with no separator added.
                            name = locName + "In Port";
                        }
                    }
                }
            }
        }

        public bool DissallowOffensiveMissions = false;

        protected string destName;
        protected Location _dest;
        protected MissionType mission;
        protected Location _reactionDestination;
        public UInt32 ReactionDays;
        public UInt32 ReactionArrivalDay;

        /// <summary>
        /// While a reaction move is pending, callers see the reaction location instead of the
        /// ordinary destination.
        /// </summary>
        public Location destination
        {
            get
            {
                if (_reactionDestination != null)
                {
                    return _reactionDestination;
                }
                return _dest;
            }
            // The current mission's claim moves from the old destination to the new one. Invade
            // and Raid adjust counters by one, while Patrol moves this group's truncated
            // AIShipValue. Task forces are also moved between the two locations' lists of incoming
            // forces.
            set
            {
                if (this._dest != null)
                {
                    // if we're invading or raiding, then decrement target count
                    if (this.mission == MissionType.Invade)
                    {
                        this._dest.DecrementInvasionTarget();
                    }
                    else if (this.mission == MissionType.Raid)
                    {
                        this._dest.DecrementRaidTarget();
                    }
                    else if (this.mission == MissionType.Patrol)
                    {
                        this._dest.PatrolTarget -= (UInt16)this.AIShipValue();
                    }
                    // remove ship from arrival list
                    if (this.IsTaskForce() == true)
                    {
                        this._dest.RemoveTFFromListComingHere(this as TaskForce);
                    }
                }

                this._dest = value;

                if (this._dest != null)
                {
                    // if we're invading or raiding, then increment target count
                    if (this.mission == MissionType.Invade)
                    {
                        this._dest.InvasionTarget++;
                    }
                    else if (this.mission == MissionType.Raid)
                    {
                        this._dest.RaidTarget++;
                    }
                    else if (this.mission == MissionType.Patrol)
                    {
                        this._dest.PatrolTarget += (UInt16)this.AIShipValue();
                    }
                    // add TF from arrival list for the given day
                    if ( this.IsTaskForce() == true )
                    {
                        this._dest.AddTFToListComingHere(this as TaskForce);
                    }
                }
            }
        }

        /// <summary>
        /// A pending reaction destination reports Patrol regardless of the stored mission.
        /// </summary>
        public MissionType Mission
        {
            get
            {
                if (this._reactionDestination != null)
                {
                    return MissionType.Patrol;
                }
                return this.mission;
            }
            // Validity is judged against destination, which may be the reaction location, while
            // the counters are adjusted on _dest. Invade needs an enemy location that allows
            // invasion, an LST in the group and offensive missions permitted. Raid needs an enemy
            // location and offensive missions permitted. Patrol is always accepted. None, or any
            // value when there is no destination, ends up as None.
            set
            {
                bool bValidMission = false;

                if (this.destination != null)
                {
                    switch (value)
                    {
                        case MissionType.Invade:
                            if (this.destination.side != this.side && this.destination.InvasionAllowed == true && this.IsInvasionForce == true && this.DissallowOffensiveMissions == false)
                            {
                                bValidMission = true;
                            }
                            break;
                        case MissionType.Raid:
                            if (this.destination.side != this.side && this.DissallowOffensiveMissions == false)
                            {
                                bValidMission = true;
                            }
                            break;
                        case MissionType.Patrol:
                            bValidMission = true;
                            break;
                    }

                    // if we're invading or raiding, then decrement target count
                    if (this._dest != null && this.mission == MissionType.Invade)
                    {
                        this._dest.DecrementInvasionTarget();
                    }
                    else if (this._dest != null && this.mission == MissionType.Raid)
                    {
                        this._dest.DecrementRaidTarget();
                    }
                    else if (this._dest != null && this.mission == MissionType.Patrol)
                    {
                        this._dest.PatrolTarget -= (UInt16)this.AIShipValue();
                    }
                }

                if (bValidMission == false)
                {
                    this.mission = MissionType.None;
                    this._playerAssignedMissionThisTurn = false;
                }
                else
                {
                    this.mission = value;
                    this._playerAssignedMissionThisTurn = true;
                }

                // Adds the claim for the mission that was actually stored, so a rejected request
                // leaves no counter raised.
                if (this._dest != null && this.mission == MissionType.Invade)
                {
                    this._dest.InvasionTarget++;
                }
                else if (this._dest != null && this.mission == MissionType.Raid)
                {
                    this._dest.RaidTarget++;
                }
                else if (this._dest != null && this.mission == MissionType.Patrol)
                {
                    this._dest.PatrolTarget += (UInt16)this.AIShipValue();
                }
            }
        }

        /// <summary>
        /// Only a friendly location or null is stored. An enemy location clears any pending
        /// reaction instead.
        /// </summary>
        public Location ReactionDestination
        {
            get { return this._reactionDestination; }
            set
            {
                if (value == null || value.side == this.side)
                {
                    this._reactionDestination = value;
                }
                else
                {
                    this._reactionDestination = null;
                }
            }
        }

        /// <summary>
        /// Does anything only for a TaskForce with a pending reaction destination. It withdraws the
        /// old mission's claim and arrival entry, schedules arrival at the reaction location, and
        /// makes that location a patrol destination. It then reduces combat efficiency for the days
        /// spent reacting.
        /// </summary>
        public void DoReactionMove()
        {
            if (this._reactionDestination != null && this is TaskForce)
            {
                // set the ReactionArrivalDay based on current day at reaction location + reaction delay
                this.ReactionArrivalDay = this._reactionDestination.CurrentDayOfAction + this.ReactionDays;
                if (this._dest != null)
                {
                    if (this.mission == MissionType.Invade)
                    {
                        this._dest.DecrementInvasionTarget();
                    }
                    else if (this.mission == MissionType.Raid)
                    {
                        this._dest.DecrementRaidTarget();
                    }
                    else if (this.mission == MissionType.Patrol)
                    {
                        this._dest.PatrolTarget -= (UInt16)this.AIShipValue();
                    }
                    this._dest.RemoveTFFromArrivals(this as TaskForce);
                }
                this._reactionDestination.AddTFToArrivalsForDay(this as TaskForce, this.ReactionArrivalDay);
                // The field is written directly, bypassing the destination setter. The patrol
                // claim and the arrival entry are therefore added by hand around it.
                this._dest = this._reactionDestination;
                this._reactionDestination = null;
                // Assigning the field skips the Mission setter's validation and its counter
                // updates, which the next line performs instead.
                this.mission = MissionType.Patrol;
                this._dest.PatrolTarget += (UInt16)this.AIShipValue();
                // Each reaction day multiplies efficiency by 0.9. Three days give 0.729, so an
                // efficiency of 80 drops to 58.32. Zero days leave it unchanged.
                double fEffectPenalty = 1.00;
                for (int i = 0; i < this.ReactionDays; i++)
                {
                    fEffectPenalty *= 0.90;
                }
                foreach (Ship ship in this.ships)
                {
                    ship.CombatEfficiency *= fEffectPenalty;
                }
            }
        }
    }
}
