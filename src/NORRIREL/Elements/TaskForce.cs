/*
 * Models a naval task force: a ship group with a location, a destination and a mission, plus the
 * movement, range and combat-efficiency rules that act on it. Location and destination are stored
 * as names while loading (XML attributes or a binary record) and are resolved to Location objects
 * in PostProcess or the contained-node readers. Route work runs through AStar for paths and a
 * shared PathChecker whose side, location and range fields are set before each check. ReturnToBase
 * and its helpers decide where the force ends a mission, and CalcCombatEfficiency turns the
 * mission path's length and the quality of the bases along it into a per-ship multiplier.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using NORRIREL.AI.AStar;

namespace NORRIREL.Elements
{
    //
    //  tagtype = taskForce
    //  contains shipGroups (each containing vessels) (not a vector container)
    //
    public class TaskForce : ShipGroup, IPathTraveller
	{
        public enum TFType
        {
            None,
            Surface,
            Carrier
        };

        /// <summary>
        /// Passes "taskforce" as the tag to the base; IsTagType extends matching so the force also
        /// answers to "shipgroup".
        /// </summary>
        public TaskForce()
            : base("taskforce")
        {

            IsWithdrawing = false;
            _overrideMaxDistance = 0;
           
            // One PathChecker is kept per task force and reused; every path-check method
            // overwrites its side, location and range before using it, so results from one check
            // do not carry into the next.
            _pathChecker = new PathChecker();
            MissionIsCritical = false;
        }

        private PathChecker _pathChecker;

        //TF Variables
        public uint                                tfID;
        public bool                                MissionIsCritical;
        public bool                                IsWithdrawing;
        /// <summary>
        /// Set by AttemptToReturnToStaringLocation when, after moving to a port, the stored mission
        /// path is still more than 15 days long; this class never sets it back to false.
        /// </summary>
        public bool                                InLimbo;

        //don't serialize this, but we need it for combat costs, because we need the entire path sometimes
        protected IList<IPathable> _missionPath;

        //PathChecker Variables
        protected bool _bAllowTravelThroughEnemyBase;
        /// <summary>
        /// A nonzero value replaces the computed range in MaximumDistance; zero means compute it
        /// from cruise speed and days.
        /// </summary>
        public uint                                    _overrideMaxDistance;

        public override bool IsTaskForce()
        {
            return true;
        }

        public override bool IsTagType(string _tag)
        {
            // Case-insensitive match on "shipgroup" first, so lookups for ship groups also find
            // task forces; any other tag falls back to the base check.
            return (ciCompare.Compare(_tag, "shipgroup") == 0) ? true : base.IsTagType(_tag);
        }

        public override bool IsMissionCritical()
        {
            return MissionIsCritical;
        }

        public override string MissionText(bool bAbbreviate)
        {
            // Uses the destination's name, or the current location's name when there is no
            // destination; with neither, the mission word is followed by an empty string.
            string rval = "";
            string dest = "";
            Location dst = destination;
            Location loc = location;
            if (dst != null)
                dest = dst.name;
            else if (loc != null)
                dest = loc.name;

            if (bAbbreviate)
            {
                // Shortening only applies above 10 characters: the first space-separated word is
                // kept, and if that is still over 10 it is cut to 6. For example "Northern
                // Approaches" becomes "Northern", and "Northernmost Reach" becomes "Northe".
                if (dest.Length > 10)
                {
                    string[] tokens = dest.Split(' ');
                    if (tokens.Length > 0)
                        dest = tokens[0];
                    if (dest.Length > 10)
                        dest = dest.Substring(0, 6);
                }
            }

            switch (Mission)
            {
                case (ShipGroup.MissionType.None):
                    rval = "";
                    break;

                case (ShipGroup.MissionType.Patrol):
                    // A patrol made up only of NumAK ships (nonzero and equal to NumShips) is
                    // labelled as a supply run instead.
                    if (NumAK > 0 && NumAK == NumShips)
                        rval = "Supply " + dest;
                    else
                        rval = "Patrol " + dest;
                    break;

                case (ShipGroup.MissionType.Raid):
                    rval = "Raid " + dest;
                    break;

                case (ShipGroup.MissionType.Invade):
                    rval = "Invade " + dest;
                    break;
            };

            return rval;
        }

        private void SetMission(string value)
        {
            // Names are matched case-insensitively, so both "patrol" and the enum name "Patrol"
            // written by WriteAttributes read back correctly; anything unrecognised becomes None.
            if (ciCompare.Compare(value, "patrol") == 0)
                mission = ShipGroup.MissionType.Patrol;
            else if (ciCompare.Compare(value, "raid") == 0)
                mission = ShipGroup.MissionType.Raid;
            else if (ciCompare.Compare(value, "invade") == 0)
                mission = ShipGroup.MissionType.Invade;
            else
                mission = ShipGroup.MissionType.None;
        }

        public override void SetAttribute(string AttrName, string AttrValue)
        {
            // The base handles its own attributes first; location and destination are kept only as
            // names here and become Location objects in PostProcess.
            base.SetAttribute(AttrName, AttrValue);

            if (ciCompare.Compare(AttrName, "location") == 0)
                locName = AttrValue;

            if (ciCompare.Compare(AttrName, "destination") == 0)
                destName = AttrValue;

            if (ciCompare.Compare(AttrName, "mission") == 0)
                SetMission(AttrValue);

            // bool.Parse and uint.Parse throw on text that is not a valid value, so a malformed
            // attribute stops loading at this point.
            if (ciCompare.Compare(AttrName, "_playerAssignedMissionThisTurn") == 0)
                _playerAssignedMissionThisTurn = bool.Parse(AttrValue);

            if (ciCompare.Compare(AttrName, "ReactionArrivalDay") == 0)
                ReactionArrivalDay = uint.Parse(AttrValue);
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            // The location name is written without a null check, so location must already be
            // resolved when saving; destination and mission are only written when set, and
            // PostProcess can rebuild a missing mission from the destination.
            WriteAttributeNameValue(writer, "location", location.name);
            WriteAttributeNameValue(writer, "ReactionArrivalDay", ReactionArrivalDay.ToString());
            if (destination != null)
                WriteAttributeNameValue(writer, "destination", destination.name);
            if (mission != ShipGroup.MissionType.None)
                WriteAttributeNameValue(writer, "mission", mission.ToString());

            if (_playerAssignedMissionThisTurn)
                WriteAttributeNameValue(writer, "_playerAssignedMissionThisTurn", _playerAssignedMissionThisTurn.ToString());
        }

        protected override void WriteAttributes(BinaryWriter writer)
        {
            base.WriteAttributes(writer);

            // The field order here must match ReadAttributes exactly. ReactionArrivalDay is not
            // part of the binary form, and with no destination the location name is written in its
            // place, so reading back yields destination equal to location.
            writer.Write(tfID);
            writer.Write(location.name);
            if (destination != null)
                writer.Write(destination.name);
            else
                writer.Write(location.name);
            // The mission enum is stored as its numeric value in 16 bits and cast straight back on
            // read, so reordering MissionType changes the meaning of saved data.
            writer.Write((UInt16)mission);
            writer.Write(_playerAssignedMissionThisTurn);
        }

        protected override void ReadAttributes(BinaryReader reader)
        {
            base.ReadAttributes(reader);
            tfID = reader.ReadUInt32();
            locName = reader.ReadString();
            destName = reader.ReadString();
            mission = (ShipGroup.MissionType)reader.ReadUInt16();
            _playerAssignedMissionThisTurn = reader.ReadBoolean();
        }

        public override void PostProcess()
        {
            base.PostProcess();

            // Names read during loading are turned into Location objects here, once the whole tree
            // exists and the location list can be reached from the root.
            GameNode gn = GetRootAsGameNode();
            LocationList locList = gn.GetLocationList();

            if (locList != null)
            {
                location = locList.GetLocationByName(locName);

                if (destName != null)
                {
                    destination = locList.GetLocationByName(destName);
                    if (destination != null)
                    {
                        // When no mission was loaded it is inferred from the destination: a
                        // destination on this side gives Patrol, an enemy one gives Raid when
                        // there are no NumLST ships and Invade when there are.
                        if (mission == ShipGroup.MissionType.None)
                        {
                            if (destination.side == _side)
                                mission = ShipGroup.MissionType.Patrol;
                            else if (NumLST == 0)
                                mission = ShipGroup.MissionType.Raid;
                            else
                                mission = ShipGroup.MissionType.Invade;
                        }

                        // Each loaded force adds one to its destination's invasion or raid
                        // counter; Patrol adds nothing. Loading the same force twice would count
                        // it twice.
                        if (mission == ShipGroup.MissionType.Invade)
                            destination.InvasionTarget++;
                        else if (mission == ShipGroup.MissionType.Raid)
                            destination.RaidTarget++;
                    }
                }
                else
                    destination = null;
            }
        }

        public override void DisconnectFromTree()
        {
            // Location links are dropped before the base detaches the node, so a removed force no
            // longer holds references into the location graph.
            location = null;
            destination = null;

            base.DisconnectFromTree();
        }

        /// <summary>
        /// Builds a fresh task force in the side's OOB at the named location and moves in each ship
        /// whose ID matches one of this node's children; this node only carries the data. It
        /// returns false, creating nothing, if the OOB or either location cannot be found.
        /// </summary>
        public bool PostProcessContainedNode(GameNode gn)
        {
            bool rval = false;

            OOB oob = gn.GetOOB(side);

            LocationList locList = gn.GetLocationList();

            Location loc = locList.GetLocationByName(locName);
            Location dest = locList.GetLocationByName(destName);

            if (oob != null && loc != null && dest != null)
            {
                TaskForce tf = oob.CreateTF(loc, null);
                // Ships are added through the IList<Ship> view of the new force, which is how
                // ships join a group here.
                IList<Ship> tbShipGroup = tf;

                if (tf != null)
                {
                    foreach (Element e in children)
                    {
                        // Children whose ID does not resolve to a Ship in the OOB are skipped
                        // without error.
                        Ship s = oob.FindID(e.ID) as Ship;

                        if (s != null)
                            tbShipGroup.Add(s);
                    }

                    tf.destination = dest;
                    tf.Mission = this.Mission;
                    rval = true;
                }
            }

            return rval;
        }

        /// <summary>
        /// Writes the ship count and then each ship ID as 16-bit values, so counts and IDs above
        /// 65535 cannot be stored in this format.
        /// </summary>
        protected void WriteShipsAsChildNodes(BinaryWriter writer)
        {
            writer.Write((UInt16)ships.Count);

            foreach (Ship s in ships)
                writer.Write((UInt16)s.ID);
        }

        /// <summary>
        /// Record layout is the tag number, then the attributes, then the ship ID list;
        /// ReadContainedNode reads it back in the same order.
        /// </summary>
        protected void WriteContainedNode(BinaryWriter writer)
        {
            UInt16 tag = (UInt16)LookupTag(this.tag);
            
            writer.Write(tag);
            WriteAttributes(writer);
            WriteShipsAsChildNodes(writer);
        }

        protected void UpdateShipToThisTF(UInt16 shipID, OOB oob)
        {
            // Moves a ship from whatever group holds it into this one; removing it from the old
            // group first keeps a ship from being listed in two groups at once.
            Ship s = (Ship)oob.FindID(shipID);

            if (s != null)
            {
                IList<Ship> container = s.currentGroup;

                if (container != null)
                    container.Remove(s);

                container = this;

                if (container != null)
                    container.Add(s);
            }
        }

        protected bool ReadContainedNode(BinaryReader reader, GameNode gn)
        {
            bool rval = false;
            // Only a TaskForce tag is accepted; any other tag returns false after consuming just
            // the tag.
            binaryTag t = (binaryTag)reader.ReadUInt16();
            
            if (t == binaryTag.TaskForce)
            {
                ReadAttributes(reader);

                OOB oob = gn.GetOOB(_side);
                LocationList locList = gn.GetLocationList();
                Location loc = null;

                if (locList != null)
                    loc = locList.GetLocationByName(locName);

                // The force is added to its side's OOB only when that OOB and the named location
                // both exist; otherwise the ship count and IDs are left unread in the stream and
                // false is returned.
                if (oob != null && loc != null)
                {
                    oob.AddChild(this);
                    UInt16 count = reader.ReadUInt16();

                    for (UInt16 i = 0; i < count; ++i)
                    {
                        UInt16 ShipId = reader.ReadUInt16();
                        UpdateShipToThisTF(ShipId, oob);
                    }

                    rval = true;
                }
            }
            
            return rval;
        }

        public bool WriteContainedToStream(Stream stream)
        {
            bool rval = false;
            // The writer is flushed but not disposed, so the caller's stream stays open and
            // positioned after this record.
            BinaryWriter writer = new BinaryWriter(stream);

            if (writer != null)
            {
                WriteContainedNode(writer);
                writer.Flush();
                rval = true;
            }

            return rval;
        }

        public bool ReadContainedFromStream(Stream stream, GameNode gn)
        {
            if (stream == null || gn == null)
                return false;

            BinaryReader reader = new BinaryReader(stream);

            if (reader != null)
                return ReadContainedNode(reader, gn);

            return false;
        }

        //
        //  Locate a ShipGroup stored in the location SG list classifed as "Port"
        //

        private ShipGroup FindInPortList()
        {
            // Returns the first group at the current location whose IsInPortList is true, or null
            // when there is no location or no such group.
            ShipGroup rval = null;

            if (location != null)
            {
                foreach (ShipGroup sg in location.shipGroupsForces)
                {
                    if (sg.IsInPortList())
                    {
                        rval = sg;
                        break;
                    }
                }
            }

            return rval;
        }

        public void Disband()
        {
            // Disbanding hands the ships to the location's port group when one exists, removes the
            // force from the destination's incoming list, clears the mission, and unlinks it from
            // the location and from its parent.
            Nationality = nationality.None;

            ShipGroup port = FindInPortList();

            if (port != null)
            {
                IList<Ship> portShipList = port;
                //Force a copy of the container
                List<Ship> myShipsList = new List<Ship>();

                foreach (Ship s in ships)
                    myShipsList.Add(s);

                foreach (Ship s in myShipsList)
                    portShipList.Add(s);
            }

            // A force whose destination is its own location is not removed from that location's
            // incoming list.
            if (destination != null && destination != location)
                destination.RemoveTFFromListComingHere(this);

            this.Mission = ShipGroup.MissionType.None;

            if (location != null)
                location.shipGroupsForces.Remove(this);

            Element p = parent;

            if (p != null)
                p.RemoveChild(this);
        }

        /// <summary>
        /// Fixed fallback ports by side, used when no better port is found: Japan gets "Home
        /// Islands" and every other side "West Coast".
        /// </summary>
        private Location DefaultPortForSide(LocationList locList, sides sideToCheck)
        {
            if (locList == null)
                return null;

            if (sideToCheck == sides.Japan)
                return locList.GetLocationByName("Home Islands");
            else
                return locList.GetLocationByName("West Coast");
        }

        public void ReturnToNearestFriendlyPort()
        {
            // Searches from the destination, not from the current location, and then clears
            // mission, destination and arrival day.
            location = FindNearestFriendlyPort(this.destination);
            this.ClearMissionParameters();
        }

        private Location FindNearestFriendlyPort(Location locStart, int minPortValue)
        {
            // Location is moved to the start point before searching, because AStar routes with
            // this force as the traveller and CanTFTravelThrough always lets it pass through its
            // own location. The caller then overwrites location with the result.
            location = locStart;
            Location rval = null;
            GameNode gn = GetRootAsGameNode();

            if (gn != null)
            {
                LocationList locList = gn.GetLocationList();

                if (locList != null)
                {
                    rval = DefaultPortForSide(locList, this.side);
                    // The side's default port is the answer unless a reachable qualifying port is
                    // closer; an unreachable port scores UInt32.MaxValue and never beats the
                    // starting minimum.
                    uint minDist = UInt32.MaxValue;
                    uint currentDistance = 0;

                    foreach (Location loc in locList)
                    {
                        if (loc.IsFunctionalPortForSide(this.side))
                        {
                            // A port qualifies if its PortValue meets the minimum, or if invasions
                            // are not allowed there, whatever its value. Ties in distance keep the
                            // port found first.
                            if (loc.PortValue >= minPortValue ||
                                loc.InvasionAllowed == false)
                            {
                                currentDistance = DistanceFromLocToLoc(locStart, loc);

                                if (currentDistance < minDist)
                                {
                                    minDist = currentDistance;
                                    rval = loc;
                                }
                            }
                        }
                    }
                }
            }

            return rval;
        }

        private Location FindNearestFriendlyPort(Location locStart)
        {
            return FindNearestFriendlyPort(locStart, 0);
        }

        protected void ClearMissionParameters()
        {
            this.Mission = ShipGroup.MissionType.None;
            this.destination = null;
            this.ReactionArrivalDay = 0;
        }

        private void AttemptToReturnToStaringLocation()
        {
            if (location != null)
            {
                // The force only moves if its current location is not a working port for its side
                // or lies more than 15 days from the destination; otherwise it stays where it is.
                if (!location.IsFunctionalPortForSide(this.side) ||
                    (DaysFromLocToLoc(location, this.destination) > 15))
                {
                    // Forces with NumBB or NumCV ships need a port value of at least 70; others
                    // accept 15.
                    int iMin = (NumBB > 0 || NumCV > 0) ? 70 : 15;

                    location = FindNearestFriendlyPort(destination, iMin);

                    // DaysToDestination uses the stored mission path, which is not recomputed here
                    // after the location changes.
                    if (this.DaysToDestination() > 15)
                        InLimbo = true;
                }
            }
        }

        private void AttemptToRemainAtDestination()
        {
            // Only a destination held by this force's side can be kept as a base; otherwise the
            // force falls back to returning to a port.
            if (destination != null && destination.side == this.side)
            {
                if (NumBB > 0 || NumCV > 0)
                {
                    // Ships counted in NumBB or NumCV cannot stay at a friendly destination with a
                    // port value under 70 that still allows invasion. They go to the nearest port
                    // of value 70 or more, and the mission is left set on this path.
                    if (destination.PortValue < 70 &&
                        destination.InvasionAllowed == true)
                    {
                        location = FindNearestFriendlyPort(destination, 70);
                        return;
                    }
                }
                location = destination;
                this.ClearMissionParameters();
            }
            else
            {
                AttemptToReturnToStaringLocation();
                this.ClearMissionParameters();
            }
        }

        public void ReturnToBase()
        {
            // A withdrawing force heads for port whatever its mission, and its mission parameters
            // are not cleared.
            if (IsWithdrawing == true)
            {
                AttemptToReturnToStaringLocation();
            }
            else
            {
                switch (this.Mission)
                {
                    case (ShipGroup.MissionType.None):
                        AttemptToReturnToStaringLocation();
                        this.ClearMissionParameters();
                        break;

                    case (ShipGroup.MissionType.Patrol):
                        // A patrol tries to stay at its destination; AttemptToRemainAtDestination
                        // clears the mission itself only when it does stay or falls back to port.
                        AttemptToRemainAtDestination();
                        break;

                    case (ShipGroup.MissionType.Raid):
                        AttemptToReturnToStaringLocation();
                        this.ClearMissionParameters();
                        break;

                    case (ShipGroup.MissionType.Invade):
                        AttemptToRemainAtDestination();
                        this.ClearMissionParameters();
                        break;
                }
            }
            // Every path ends with each ship's combat efficiency reset to 1.0.
            this.ResetCombatEfficiency();
        }

        protected double CalcCombatEfficiency(uint turn, IList<IPathable> path, Location locSource, Location locTarget, nationality nat)
        {
            uint myDist = 0;
            uint toTargetDist = 0;

            double rval = 1.0;

            // The distance scale is 1500, or 2000 when both the force and the source base are USN;
            // a base that does not match the ships' nationality halves it, which doubles every
            // distance penalty.
            double divisor = 1500;

            if (nat == nationality.USN && locSource.EffectiveNationality == nationality.USN)
                divisor = 2000;

            // one penalty if we're in a substandard base
            if (!locSource.DoesShipMatchBaseNationality(nat))
                divisor *= 0.5;

            // Turns 0 and 1 keep full efficiency of 1.0.
            if (turn > 1)
            {
                double divisor2 = 2.0;

                if (path != null)
                {
                    myDist = DistanceToTravelPath(path);

                    Location locLastFriendlyOnPath = FindLastFriendlyLocOnPath(path);
                    
                    Location locLastOnPath = FindLastLocOnPath(path);

                    // When the path's last friendly location is short of the target, the remaining
                    // distance to the target costs 2 divided by that location's PortValue times
                    // distance over the scale, or 2 times distance over the scale when PortValue
                    // is 0. If there is no such location, or it is the target itself, this penalty
                    // is skipped and the main distance penalty uses 4 instead of 2.
                    if (locLastFriendlyOnPath != null && locLastFriendlyOnPath != locTarget)
                    {
                        toTargetDist = DistanceFromLocToLoc(locLastFriendlyOnPath, locTarget);

                        if (locLastFriendlyOnPath.PortValue > 0)
                            rval -= 2.0 / (locLastFriendlyOnPath.PortValue) * (toTargetDist / divisor);
                        else
                            rval -= 2.0 * (toTargetDist / divisor);
                    }
                    else
                        divisor2 = 4.0;
                }

                // Example: scale 1500, path 3000 long ending at a friendly target, source
                // PortValue 80 gives 4/80 × 3000/1500 = 0.1, so 0.9. With a maximum speed of 25,
                // 3000/25 = 120, divided by 100 and 24 gives 0.05, so 0.85.
                if (locSource.PortValue > 0)
                    rval -= divisor2 / (locSource.PortValue) * (myDist / divisor);
                else
                    rval -= divisor2 * (myDist / divisor);

                // myDist and MaxSpeed are both unsigned integers, so their quotient is truncated
                // before the division by 100.0. A force with no speed gets 0, which the floor
                // below raises to 0.5.
                if (MaxSpeed() > 0)
                    rval -= myDist / MaxSpeed() / 100.0 / 24.0;
                else
                    rval = 0;

                // Efficiency never falls below 0.5 once the turn is past 1.
                if (rval < 0.5)
                    rval = 0.5;
            }

            return rval;
        }

        public double CalcCombatEfficiency(uint turn, IList<IPathable> path)
        {
            return CalcCombatEfficiency(turn, path, this.location, this.destination, this._nationality);
        }

        public double CalcCombatEfficiency(uint turn)
        {
            // Uses the stored mission path, which is not saved in either serialized form, so after
            // loading it is null until MissionPath is set again. A null path gives a distance of 0
            // and no distance penalties.
            return CalcCombatEfficiency(turn, _missionPath);
        }

        public void SetCombatEfficiency(uint turn)
        {
            double cb = CalcCombatEfficiency(turn);

            foreach (Ship s in this.ships)
                s.CombatEfficiency = cb;
        }

        public void ResetCombatEfficiency()
        {
            foreach (Ship s in this.ships)
                s.CombatEfficiency = 1.0;
        }

        public bool ValidateTFName(string candidateName)
        {
            // Name uniqueness is only checked when the parent is tagged "oob"; anywhere else every
            // name is accepted.
            if (this.parent != null &&
                ciCompare.Compare("oob", this.parent.tag) == 0)
            {
                OOB oob = this.parent as OOB;
                return !oob.IsTFNameAlreadyInUse(candidateName);
            }

            return true;
        }

        public override string name
        {
            get { return base.name; } 

            set 
            {
                // A name already in use in the OOB is ignored without any error, and the old name
                // stays.
                if (ValidateTFName(value))
                    base.name = value;
            }
        }

        public uint CruiseSpeed()
        {
            return CruiseSpeed(false);
        }

        public uint CruiseSpeed(bool bIgnoreCripples)
        {
            // Cruise speed is 67% of the maximum, truncated, unless that falls below 12, in which
            // case the full maximum is used. For example, max 30 gives 20, while max 15 gives 10,
            // which is below 12, so it becomes 15.
            uint val = (uint)(this.MaxSpeed(bIgnoreCripples) * 0.67);

            if (val < 12)
                val = this.MaxSpeed(bIgnoreCripples);

            // Invasions are capped at 12 knots: a cruise speed of 20 becomes 12.
            if (Mission == ShipGroup.MissionType.Invade)
                return (Math.Min((uint)12, val));
            else
                return (val);
        }

        public uint MaxSpeed()
        {
            return MaxSpeed(false);
        }

        public uint MaxSpeed(bool bIgnoreCripples) 
        {
            uint rval = UInt32.MaxValue;

            // The slowest functional speed among ships that are not sunk sets the force's speed;
            // with bIgnoreCripples, crippled ships are left out of the minimum.
            foreach (Ship s in this.ships)
            {
                if (!s.IsSunk &&
                        s.FunctionalSpeed < rval)
                {
                    if (bIgnoreCripples == false ||
                        s.IsCrippled == false)
                    {
                        rval = s.FunctionalSpeed;
                    }
                }
            }
            
            // No qualifying ships leaves the starting value in place, which is reported as 0, so
            // callers treat 0 as unable to move.
            if (rval == UInt32.MaxValue)
                return 0;
            else
                return rval;           
        }

        public IList<IPathable> MissionPath
        {
            get { return _missionPath; }
            // Setting the path also recomputes ArrivalBearing from it, so the bearing tracks the
            // path that was assigned.
            set { _missionPath = value;
                  if(_pathChecker != null)
                    this.ArrivalBearing = _pathChecker.CalcArrivalBearing(_missionPath);
                }
        }

        public PathStepType CheckEntirePath(IList<IPathable> pathToCheck, Location endLoc)
        {
            _pathChecker._side    = this.side;
            _pathChecker._location = this.location;

            // The range rule is 22 days when NumLST ships are present; 9999 when NumAK equals
            // NumShips, which includes a force with no ships; and otherwise 27 days.
            // MaximumDistance turns the days into distance.
            if (this.NumLST > 0)
                _pathChecker._MaxDistance = MaximumDistance(22);
            else if (this.NumAK == this.NumShips)
                _pathChecker._MaxDistance = 9999;
            else
                _pathChecker._MaxDistance = MaximumDistance();

            PathStepType rval;

            // A force with DissallowOffensiveMissions cannot end on a location held by another
            // side, whatever the path.
            if (this.DissallowOffensiveMissions && endLoc.side != this.side)
                rval = PathStepType.Blocked;
            else
                rval = _pathChecker.CheckEntirePath(pathToCheck, endLoc);

            return rval;
        }

        public Location CheckEntirePathAllowIntercept(IList<IPathable> pathToCheck, Location endLoc)
        {
            // Returns the location where the force should stop: the end location when the path is
            // clear, the force's own location when offensive missions are barred, and otherwise
            // whatever the path checker reports.
            Location rval = endLoc;

            _pathChecker._side    = this.side;
            _pathChecker._location = this.location;
            _pathChecker._firstEnemyBase = null;

            if (this.NumLST > 0)
                _pathChecker._MaxDistance = MaximumDistance(22);
            else if (this.NumShips == this.NumAK)
                _pathChecker._MaxDistance = 9999;

            else
                _pathChecker._MaxDistance = MaximumDistance();

            if (this.DissallowOffensiveMissions && endLoc.side != this.side)
                rval = this.location;
            else
                rval = _pathChecker.CheckEntirePathAllowIntercept(pathToCheck, endLoc);
            
            return rval;
        }

        public void StartPathCheck(IList<IPathable> pathToCheck)
        {
            _pathChecker._side = this.side;
            _pathChecker._location = this.location;
            _pathChecker._firstEnemyBase = null;
            _pathChecker._endLoc = null;
            // Step-by-step checking uses 22 days with NumLST ships and 27 days otherwise; unlike
            // the whole-path checks, there is no 9999 allowance for NumAK-only forces.
            uint iMaxDays = (uint)((this.NumLST > 0) ? 22 : 27);
            _pathChecker._MaxDistance = MaximumDistance(iMaxDays);
            _pathChecker.StartPathCheck(pathToCheck);
        }

        public PathStepType NextStep()
        {
            return _pathChecker.NextStep();
        }

        public Location FindLastFriendlyLocOnPath(IList<IPathable> pathToCheck)
        {
            // The checker's state is reset and reloaded first, so the search starts from this
            // force's side and location.
            this.StartPathCheck(pathToCheck);
            return _pathChecker.FindLastFriendlyLocOnPath(pathToCheck);
        }

        public Location FindLastLocOnPath(IList<IPathable> pathToCheck)
        {
            Location rval = null;

            if (pathToCheck != null && pathToCheck.Count > 0)
            {
                IPathable ipTest = pathToCheck[pathToCheck.Count - 1];

                // Returns the path's last element only if it is a Location; otherwise null, as for
                // an empty or null path.
                if(ipTest != null && ipTest is Location)
                    rval = ipTest as Location;
            }

            return rval;
        }

        public void SetAllowTravelThroughEnemyBase(bool bAllow)
        {
            _bAllowTravelThroughEnemyBase = bAllow;
        }

        public bool CanTFTravelThrough(Location loc)
        {
            // A location can be passed through when it is on this side, is the force's own
            // location, or when either side is None; SetAllowTravelThroughEnemyBase opens every
            // other location as well.
            bool bFriendly = loc.side == this.side ||
                             loc == this.location ||
                             this.side == sides.None ||
                             loc.side == sides.None;

            return (bFriendly || _bAllowTravelThroughEnemyBase);
        }

        public uint DistanceToTravelPath(IList<IPathable> pathToTravel)
        {
            // A null path returns UInt32.MaxValue as "unreachable", while a one-location path
            // returns 0. Each element is cast to Location as the loop runs.
            uint rval = UInt32.MaxValue;
            Location locLast = null;

            if (pathToTravel != null)
            {
                rval = 0;

                foreach (Location loc in pathToTravel)
                {
                    if (locLast != null)
                        rval += locLast.GetRouteDistanceTo(loc);

                    locLast = loc;
                }
            }

            return rval;
        }

        public uint DaysToTravelPath(IList<IPathable> pathToTravel)
        {
            uint myDistance = DistanceToTravelPath(pathToTravel);
            uint daysNumber = 24*this.MaxSpeed();

            if (daysNumber > 0)
            {
                // The first 800 units of distance are free, and any path up to 800 counts as 1
                // unit, so it always takes at least one day. Example: max speed 20 gives 480 per
                // day; a 2000-long path becomes 1200/480 = 2.5, rounded up to 3 days, and NumLST
                // ships add 10 for 13 days.
                if (myDistance > 800)
                    myDistance -= 800;
                else
                    myDistance = 1;

                uint retVal = (uint)Math.Ceiling(((float)myDistance / ((float)daysNumber)));

                if (this.NumLST > 0)
                    retVal += 10;

                return retVal;
            }

            // A force with zero speed reports 0 days, which is the same value as an immediate
            // arrival.
            return 0;
        }

        public uint DistanceFromLocToLoc(Location locStart, Location locEnd)
        {
            AStar fp = new AStar();
            // Routes with this force as the traveller, so which locations can be passed depends on
            // its side, its current location and the enemy-base setting. If no route is found,
            // DistanceToTravelPath reports the maximum value.
            List<IPathable> path = fp.FindPath(locStart, locEnd, this);

            return DistanceToTravelPath(path);
        }

        public uint DaysFromLocToLoc(Location locStart, Location locEnd)
        {
            AStar fp = new AStar();
            List<IPathable> path = fp.FindPath(locStart, locEnd, this);

            return DaysToTravelPath(path);
        }

        public uint DaysToDestination()
        {
            // A force whose destination is its current location is already there and reports 0
            // days without looking at MissionPath.
            if (this.destination == this.location)
                return 0;

            return DaysToTravelPath(this.MissionPath);
        }

        /// <summary>
        /// Unlike DaysToTravelPath there is no 800-unit allowance, so 0 distance gives 0 days, and
        /// zero speed also gives 0 days.
        /// </summary>
        public uint DaysToTravelDistance(uint distance)
        {
            uint retVal = 0;
            uint denom = 24 * this.MaxSpeed();

            if (denom > 0)
            {
                retVal = (uint)Math.Ceiling(((float)distance / ((float)denom)));

                if (this.NumLST > 0)
                    retVal += 10;
            }

            return (retVal);
        }

        public void SetMissionPathForDestination()
        {
            List<IPathable> pathToCheck;
            AStar fp = new AStar();

            pathToCheck = fp.FindPath(location, destination, this);

            if (pathToCheck != null)
            {
                // The check can shorten the route: the full destination keeps the path; the
                // force's own location means it is sent as close as it can get; any other stop
                // becomes a raid on that stop over a new path.
                Location newDest = CheckEntirePathAllowIntercept(pathToCheck, destination);

                if (newDest == destination)
                {
                    this.MissionPath = pathToCheck;
                }
                else if (newDest == location)
                {
                    this.GetAsCloseAsPossibleToDestination();
                }
                else
                {
                    // When no path to the new stop is found, destination, path and mission are all
                    // left unchanged.
                    pathToCheck = fp.FindPath(location, newDest, this);

                    if (pathToCheck != null)
                    {
                        this.destination = newDest;
                        this.MissionPath = pathToCheck;
                        this.Mission = ShipGroup.MissionType.Raid;
                    }
                }
            }
        }

        public Boolean IsMissionPathValid()
        {
            List<IPathable> pathToCheck;
            AStar fp = new AStar();

            pathToCheck = fp.FindPath(location, destination, this);

            if (pathToCheck != null)
            {
                PathStepType chk = CheckEntirePath(pathToCheck, destination);

                // A force made up only of NumAK ships may go beyond range, so BeyondRange counts
                // as valid for it.
                if (NumShips == NumAK && chk == PathStepType.BeyondRange)
                    chk = PathStepType.Ok;

                if (chk == PathStepType.Ok)
                {
                    return true;
                }
            }
            return false;
        }

        public void GetAsCloseAsPossibleToDestination()
        {
            List<IPathable> pathToCheck;
            AStar fp = new AStar();

            pathToCheck = fp.FindPath(location, destination, this);

            if (pathToCheck != null)
            {
                // The destination becomes the last friendly location on the route, or the current
                // location if there is no route or no friendly location on it, and the mission
                // field is set directly to Patrol.
                destination = FindLastFriendlyLocOnPath(pathToCheck);
            }

            if (destination == null)
                destination = location;

            this.mission = ShipGroup.MissionType.Patrol;
        }

        public override void CalcNumShipTypes(bool bChangeMission)
        {
            base.CalcNumShipTypes(bChangeMission);

            if (this.parent != null && this.parent is OOB)
            {
                OOB myOOB = this.parent as OOB;

                // While the owning OOB is post-processing, mission adjustments are skipped, so
                // loaded missions are not changed before their destinations are resolved.
                if (myOOB != null && myOOB._inPostProcess == true)
                    return;
            }

            // Without NumLST ships an invasion becomes a raid; with them, a raid on a location
            // that allows invasion becomes an invasion.
            if (NumLST == 0)
            {
                if (this.Mission == ShipGroup.MissionType.Invade)
                    this.Mission = ShipGroup.MissionType.Raid;
            }
            else if (this.Mission == ShipGroup.MissionType.Raid &&
                this.destination != null &&
                this.destination.InvasionAllowed == true)
            {
                this.Mission = ShipGroup.MissionType.Invade;
            }

            // When asked to, a force whose mission path is no longer valid is kept at its current
            // location on Patrol.
            if (bChangeMission)
                if (NumShips > 0 && this.Mission != MissionType.None && !IsMissionPathValid())
                {
                    this.destination = this.location;
                    this.Mission = MissionType.Patrol;
                }
        }

        public override void CalcNumShipTypes()
        {
            CalcNumShipTypes(false);
        }
        
        public uint MaximumDistance(uint iMaxDays)
        {
            // Example: no override, 27 days and a cruise speed of 20 gives 27 × 24 × 20 = 12960.
            if (this._overrideMaxDistance > 0)
                return this._overrideMaxDistance;
            else
                return iMaxDays * 24 * this.CruiseSpeed();
        }

        public uint MaximumDistance()
        {
            return MaximumDistance(27);
        }
    }
}
