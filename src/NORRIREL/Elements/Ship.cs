using System;
using System.IO;

using Microsoft.Xna.Framework;
using System.Collections.Generic;
using NORRIREL.Engine;
using System.Xml;

namespace NORRIREL.Elements
{
    /// <summary>
    /// Implements a single warship element of the OBVITEC game object model.
    /// 
    /// Ships are the lowest-level units that can engage in combat during the game. A ship
    /// may take its attributes from a prototype ship named by its class, and is placed in
    /// a port, a task force, the reinforcement lists, or the sunk or withdrawn lists.
    /// </summary>
    public class Ship : Element
    {

        public enum type { none, CV, CVL, BB, BC, CA, CL, DD, LST, AK };

        /// <summary>
        /// Ship grid assignment.
        /// </summary>
        public ShipGrid.type _gridAssignment = ShipGrid.type.none;

        /// <summary>
        /// Implementation behind the IsInactive boolean
        /// </summary>
        public bool _isInactive = false;

        /// <summary>
        /// Set when a battle star has been awarded to this ship during the current turn.
        /// </summary>
        public bool _battleStarAwardedThisTurn = false;
        /// <summary>
        /// Implements the BattleStars property
        /// </summary>
        public uint _battleStars = 0;

        /// <summary>
        /// Set to true if this sunk ship's name has already been given to another ship.
        /// </summary>
        public bool _Memorialized = false;

        /// <summary>
        /// On withdrawn ships only, stores the turn number that the ship was withdrawn.
        /// </summary>
        public uint TurnWithdrawnFromTheater = 0;

        // Damage that will apply at the end of the phase
        protected uint _pendingDamage = 0;

        /// <summary>
        /// Ship type grouping, e.g. CV, CVL, BB, etc.
        /// </summary>
        public type Type;

        /// <summary>
        /// Name (or class name of Basic ships) denoting individual ships of this type.
        /// Examples would be "Akagi" for a ClassShip and "CVL-23" for a Basic ship.
        /// </summary>
        public string ClassName;

        /// <summary>
        /// Name of the display artwork associated with this ship.
        /// </summary>
        public string ImageName;

        /// <summary>
        /// Displacement. Expressed as an integer value of tons.
        /// </summary>
        public uint Tonnage;

        /// <summary>
        /// Damage that has already been taken. This is used for computing damage percentage.
        /// </summary>
        public uint Damage;

        /// <summary>
        /// Maximum speed under ideal conditions.
        /// </summary>
        public uint Speed;

        /// <summary>
        /// Size of belt (side) armor in mm.
        /// </summary>
        public uint BeltArmor;

        /// <summary>
        /// Size of deck armor in mm.
        /// </summary>
        public uint DeckArmor;

        /// <summary>
        /// Number of main batter guns installed.
        /// </summary>
        public uint NumMainGuns;

        /// <summary>
        /// Main battery gun information -- rate of fire, range, etc.
        /// </summary>
        public NavalGun MainGunType;
        private string MainGunTypeAsString;

        /// <summary>
        /// Number of secondary guns installed.
        /// </summary>
        public uint NumSecGuns;

        /// <summary>
        /// Secondary gun information -- rate of fire, range, etc.
        /// </summary>
        public NavalGun SecGunType;
        private string SecGunTypeAsString;

        /// <summary>
        /// Anti-Aircraft strength
        /// </summary>
        public uint AAValue;

        /// <summary>
        /// Number of torpedo tubes installed
        /// </summary>
        public uint NumTT;

        /// <summary>
        /// Greatest number of aircraft that can be stored on board.
        /// </summary>
        public uint MaxAircraft;

        /// <summary>
        /// Indicates whether the ship's squadrons are in the air.
        /// </summary>
        public bool SquadronsInAir;

        /// <summary>
        /// Whether this ship has had its squadrons allocated yet.
        /// </summary>
        public bool SquadronsAllocated;

        /// <summary>
        /// Turn on which the ship arrives in play.
        /// </summary>
        public uint Arrives;

        /// <summary>
        /// Name of the location or task force the ship is assigned to.
        /// </summary>
        public string locName;

        public double CombatEfficiency;

        public uint TroopStrength;

        /// <summary>
        /// Group (task force or in-port list) the ship currently belongs to.
        /// </summary>
        public ShipGroup currentGroup;

        public uint ShellHits;
        public uint TorpedoHits;
        public uint BombHits;

        /// <summary>
        /// Name of the location where the ship was sunk.
        /// </summary>
        public string locSunk;

        /// <summary>
        /// Turn on which the ship was sunk; zero if it has not been sunk.
        /// </summary>
        public uint TurnSunk;

        public bool IsScuttled;

        public uint BombardmentValue;

        /// <summary>
        /// Default constructor. Also used from other constructors as part
        /// of the standard initialization.
        /// </summary>
        public Ship()
            : base("ship")
        {
            SquadronsAllocated = false;
            TurnSunk = 0;
            TroopStrength = 100;
            _pendingDamage = 0;
            _Memorialized = false;
            IsScuttled = false;
            CombatEfficiency = 1.0;
            _isFrozen = false;
        }

        // Conversion helper methods
        private type ParseTypeValue(string typeAsString)
        {
            if (ciCompare.Compare(typeAsString, "CV") == 0)
                return type.CV;
            if (ciCompare.Compare(typeAsString, "CVL") == 0)
                return type.CVL;
            if (ciCompare.Compare(typeAsString, "BB") == 0)
                return type.BB;
            if (ciCompare.Compare(typeAsString, "BC") == 0)
                return type.BC;
            if (ciCompare.Compare(typeAsString, "CA") == 0)
                return type.CA;
            if (ciCompare.Compare(typeAsString, "CL") == 0)
                return type.CL;
            if (ciCompare.Compare(typeAsString, "DD") == 0)
                return type.DD;
            if (ciCompare.Compare(typeAsString, "LST") == 0)
                return type.LST;
            if (ciCompare.Compare(typeAsString, "AK") == 0)
                return type.AK;

            return type.none;
        }


        private NavalGun ParseGunType(string CaliberAsString)
        {
            NavalGun aNavalGun = null;

            GameNode theRoot = GetRootAsGameNode();
            if (theRoot != null)
            {
                aNavalGun = theRoot.LookupGunByCaliber(CaliberAsString);
            }
            return aNavalGun;
        }

        protected ShipGrid.type ParseGridAssignment(string gridAsString)
        {
            if (ciCompare.Compare(gridAsString, "Line") == 0)
                return ShipGrid.type.Line;
            if (ciCompare.Compare(gridAsString, "Screen") == 0)
                return ShipGrid.type.Screen;

            return ShipGrid.type.none;
        }
        
        /// <summary>
        /// For initial creation from XML file or from Binary Stream
        /// </summary>
        public override void SetAttribute(string AttrName, string AttrValue)
        {

            if ((ciCompare.Compare(AttrName, "ID") == 0 && AttrValue == "153") || (ID == 153))
            {
                base.SetAttribute("ID", "153");
            }
            base.SetAttribute(AttrName, AttrValue);

            if (ciCompare.Compare(AttrName, "type") == 0)
            {
                Type = ParseTypeValue(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "name") == 0)
            {
                // The XML specifies either <class> or <name>. Only set ClassName the first
                // time through. Once XML specifies <class>, let that take precendence with
                // subsequent sets.
                if ((ClassName == null) || (ClassName.Length == 0))
                {
                    ClassName = AttrValue;
                }
            }
            else if (ciCompare.Compare(AttrName, "class") == 0)
            {
                ClassName = AttrValue;
            }
            else if (ciCompare.Compare(AttrName, "tons") == 0)
            {
                Tonnage = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "speed") == 0)
            {
                Speed = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "beltarmor") == 0)
            {
                BeltArmor = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "deckarmor") == 0)
            {
                DeckArmor = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "nummainguns") == 0)
            {
                NumMainGuns = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "typemainguns") == 0)
            {
                MainGunTypeAsString = AttrValue;
            }
            else if (ciCompare.Compare(AttrName, "numsecguns") == 0)
            {
                NumSecGuns = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "typesecguns") == 0)
            {
                SecGunTypeAsString = AttrValue;
            }
            else if (ciCompare.Compare(AttrName, "aavalue") == 0)
            {
                AAValue = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "maxac") == 0)
            {
                MaxAircraft = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "numtt") == 0)
            {
                NumTT = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "image") == 0)
            {
                ImageName = AttrValue;
            }
            else if (ciCompare.Compare(AttrName, "arrives") == 0)
            {
                Arrives = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "location") == 0)
            {
                locName = AttrValue;
            }
            else if (ciCompare.Compare(AttrName, "numFighters") == 0)
            {
                NumFighters = uint.Parse(AttrValue);
                SquadronsAllocated = true;
            }
            else if (ciCompare.Compare(AttrName, "numDivebombers") == 0)
            {
                NumDiveBombers = uint.Parse(AttrValue);
                SquadronsAllocated = true;
            }
            else if (ciCompare.Compare(AttrName, "numTorpBombers") == 0)
            {
                NumTorpBombers = uint.Parse(AttrValue);
                SquadronsAllocated = true;
            }
            else if (ciCompare.Compare(AttrName, "damage") == 0)
            {
                Damage = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "turnsunk") == 0)
            {
                TurnSunk = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "locationSunk") == 0)
            {
                locSunk = AttrValue;
            }
            else if (ciCompare.Compare(AttrName, "TroopStrength") == 0)
            {
                TroopStrength = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "Memorialized") == 0)
            {
                _Memorialized = true; // not parsed, just checked for existence
            }
            else if (ciCompare.Compare(AttrName, "_gridAssignment") == 0)
            {
                _gridAssignment = this.ParseGridAssignment(AttrValue);
            } 
            else if (ciCompare.Compare(AttrName, "_battleStarAwardedThisTurn") == 0)
            {
                _battleStarAwardedThisTurn = bool.Parse(AttrValue);
            } 
            else if (ciCompare.Compare(AttrName, "_battleStars") == 0)
            {
                _battleStars = uint.Parse(AttrValue);
            } 
            else if (ciCompare.Compare(AttrName, "WithdrawnFromTheater") == 0)
            {
                this.TurnWithdrawnFromTheater = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "Frozen") == 0)
            {
                this._isFrozen = bool.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_isInactive") == 0)
            {
                _isInactive = bool.Parse(AttrValue);
            }
        }

        /// <summary>
        /// Helper method for writing the ship's location and current group.
        /// If we are arriving in a later turn or we have no group assignment, we use
        /// the base location. Otherwise we set the value based on what the current group is.
        /// </summary>
        private void WriteShipLocation(XmlWriter writer)
        {
            GameNode root = GetRootAsGameNode();

            if (this.Arrives > root.turn)
            {
                WriteAttributeNameValue(writer, "location", locName);
            }
            else if (currentGroup != null)
            {
                if (currentGroup.IsTaskForce())
                {
                    WriteAttributeNameValue(writer, "location", currentGroup.name);
                }
                else if (currentGroup.IsInPortList())
                {
                    InPortList list = currentGroup as InPortList;
                    WriteAttributeNameValue(writer, "location", list.location.name);
                }
                else
                {
                    WriteAttributeNameValue(writer, "location", "???");
                }
            }
            else
            {
                WriteAttributeNameValue(writer, "location", locName);
            }
        }

        
        
        /// <summary>
        /// Serializes to XML
        /// </summary>
        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            WriteAttributeNameValue(writer, "type", Type.ToString());
            WriteAttributeNameValue(writer, "class", ClassName);
            WriteAttributeNameValue(writer, "tons", Tonnage.ToString());
            WriteAttributeNameValue(writer, "speed", Speed.ToString());
            WriteAttributeNameValue(writer, "beltarmor", BeltArmor.ToString());
            WriteAttributeNameValue(writer, "deckarmor", DeckArmor.ToString());
            WriteAttributeNameValue(writer, "nummainguns", NumMainGuns.ToString());
            WriteAttributeNameValue(writer, "typemainguns", MainGunType.Caliber);
            WriteAttributeNameValue(writer, "numsecguns", NumSecGuns.ToString());
            WriteAttributeNameValue(writer, "typesecguns", SecGunType.Caliber);
            WriteAttributeNameValue(writer, "aavalue", AAValue.ToString());
            WriteAttributeNameValue(writer, "maxac", MaxAircraft.ToString());
            WriteAttributeNameValue(writer, "numtt", NumTT.ToString());
            WriteAttributeNameValue(writer, "image", ImageName);
            WriteAttributeNameValue(writer, "arrives", Arrives.ToString());
            WriteAttributeNameValue(writer, "_battleStarAwardedThisTurn", _battleStarAwardedThisTurn.ToString());
            WriteAttributeNameValue(writer, "_battleStars", _battleStars.ToString());

            if (this.TurnWithdrawnFromTheater > 0)
                WriteAttributeNameValue(writer, "WithdrawnFromTheater", this.TurnWithdrawnFromTheater.ToString());
            
            // Note: Task Force ships and in-port ships always save their locations. In-transit 
            // ships only save their destination.
            WriteShipLocation(writer);

            if (Type == type.LST)
            {
                WriteAttributeNameValue(writer, "TroopStrength", TroopStrength.ToString());
            }

            if (MaxAircraft > 0 && SquadronsAllocated)
            {
                WriteAttributeNameValue(writer, "numFighters", NumFighters.ToString());
                WriteAttributeNameValue(writer, "numDivebombers", NumDiveBombers.ToString());
                WriteAttributeNameValue(writer, "numTorpBombers", NumTorpBombers.ToString());
            }
            if (Damage > 0)
            {
                WriteAttributeNameValue(writer, "damage", Damage.ToString());
            }
            if (WasSunk)
            {
                 WriteAttributeNameValue(writer, "turnsunk", TurnSunk.ToString());
                if (locSunk == null)
                    locSunk = locName;
                WriteAttributeNameValue(writer, "locationSunk", locSunk);

                // Persist whether the sunk ship's name has already been reused.
                if (_Memorialized)
                    WriteAttributeNameValue(writer, "Memorialized", "true");
            }
            if (_gridAssignment != ShipGrid.type.none)
            {
                WriteAttributeNameValue(writer, "_gridAssignment", _gridAssignment.ToString());
            }
            if (_isFrozen)
            {
                WriteAttributeNameValue(writer, "Frozen", _isFrozen.ToString());
            }
            if (_isInactive)
            {
                WriteAttributeNameValue(writer, "_isInactive", _isInactive.ToString());
            }
        }

        /// <summary>
        /// Helper method for writing the ship's location to a binary stream.
        /// </summary>
        private void WriteShipLocation(BinaryWriter writer)
        {
            GameNode root = GetRootAsGameNode();

            if (Arrives > root.turn)
            {
                writer.Write(locName);
            }
            else if (currentGroup != null)
            {
                if (currentGroup.IsTaskForce())
                {
                    writer.Write(currentGroup.name);
                }
                else if (currentGroup.IsInPortList())
                {
                    InPortList list = currentGroup as InPortList;
                    writer.Write(list.location.name);
                }
                else
                {
                    writer.Write("???");
                }
            }
            else
            {
                writer.Write(locName);
            }
        }

        /// <summary>
        /// Serializes to binary stream
        /// </summary>
        protected override void WriteAttributes(BinaryWriter writer)
        {
            base.WriteAttributes(writer);

            writer.Write((UInt16)Type);
            writer.Write(ClassName);
            writer.Write((UInt16)Tonnage);
            writer.Write((UInt16)Speed);
            writer.Write((UInt16)BeltArmor);
            writer.Write((UInt16)DeckArmor);

            writer.Write((UInt16)NumMainGuns);
            writer.Write(MainGunType.Caliber);

            writer.Write((UInt16)NumSecGuns);
            writer.Write(SecGunType.Caliber);

            writer.Write((UInt16)AAValue);
            writer.Write((UInt16)MaxAircraft);
            writer.Write((UInt16)NumTT);
            writer.Write(ImageName);
            writer.Write((UInt16)Arrives);
            writer.Write(_battleStarAwardedThisTurn);
            writer.Write((UInt16)_battleStars);
            writer.Write((UInt16)this.TurnWithdrawnFromTheater);

            // Note: Task Force ships and in-port ships always save their locations. 
            // In-transit ships only save their destination.
            WriteShipLocation(writer);
            
            writer.Write((UInt16)TroopStrength);
            writer.Write(SquadronsAllocated);
            if (SquadronsAllocated)
            {
                writer.Write((UInt16)NumFighters);
                writer.Write((UInt16)NumDiveBombers);
                writer.Write((UInt16)NumTorpBombers);
            }
            writer.Write((UInt16)Damage);

            writer.Write(WasSunk);
            if (WasSunk)
            {
                writer.Write((UInt16)TurnSunk);
                if (locSunk == null)
                    locSunk = locName;
                writer.Write(locSunk);

                writer.Write(this._Memorialized);
            }

            writer.Write((UInt16)_gridAssignment);
            writer.Write(_isFrozen);
            writer.Write(_isInactive);
        }

        protected override void ReadAttributes(BinaryReader reader)
        {
            base.ReadAttributes(reader);

            Type = (type)reader.ReadUInt16();
            ClassName = reader.ReadString();
            Tonnage = reader.ReadUInt16();
            Speed = reader.ReadUInt16();
            BeltArmor = reader.ReadUInt16();
            DeckArmor = reader.ReadUInt16();
            NumMainGuns = reader.ReadUInt16();
            MainGunTypeAsString = reader.ReadString();
            NumSecGuns = reader.ReadUInt16();
            SecGunTypeAsString = reader.ReadString();
            AAValue = reader.ReadUInt16();
            MaxAircraft = reader.ReadUInt16();
            NumTT = reader.ReadUInt16();
            ImageName = reader.ReadString();

            Arrives = reader.ReadUInt16();
            this._battleStarAwardedThisTurn = reader.ReadBoolean();
            this._battleStars = reader.ReadUInt16();
            this.TurnWithdrawnFromTheater = reader.ReadUInt16();
            
            locName = reader.ReadString();

            TroopStrength = reader.ReadUInt16();
            SquadronsAllocated = reader.ReadBoolean();
            if (SquadronsAllocated)
            {
                NumFighters = reader.ReadUInt16();
                NumDiveBombers = reader.ReadUInt16();
                NumTorpBombers = reader.ReadUInt16();
            }
            Damage = reader.ReadUInt16();
            
            bool bWasSunk = reader.ReadBoolean();
            if (bWasSunk)
            {
                TurnSunk = reader.ReadUInt16();
                locSunk = reader.ReadString();
                this._Memorialized = reader.ReadBoolean();
            }
            _gridAssignment = (ShipGrid.type)reader.ReadUInt16();
            _isFrozen = reader.ReadBoolean();
            _isInactive = reader.ReadBoolean();
        }
        
        /// <summary>
        /// Called to finalize parsing of XML or binary. At this point the
        /// node ID references should've been resolved, and the ClassName should be looked up.
        /// </summary>
        public override void PostProcess()
        {
            base.PostProcess();

            GameNode root = GetRootAsGameNode();
            if (root != null)
            {
                LocationList locations = root.GetLocationList();
                OOB oob = root.GetOOB(side);
                if (locations == null || oob == null)
                    return;

                MainGunType = ParseGunType(MainGunTypeAsString);
                SecGunType = ParseGunType(SecGunTypeAsString);

                IList<Ship> group = null;
                if (Arrives > root.MaxTurnNumber)
                {
                    Arrives = root.MaxTurnNumber;
                }
                if (Arrives > root.turn)
                {
                    // Ship is a reinforcement arriving in a later turn
                    group = root.reinforcementsByTurn[Arrives];

                    if (group == null)
                    {
                        root.reinforcementsByTurn[Arrives] = new ReinforcementList();
                        group = root.reinforcementsByTurn[Arrives];
                    }
                }
                else if (this.WasSunk)
                {
                    root.AddSunkenShip(this);
                }
                else if (this.TurnWithdrawnFromTheater > 0)
                {
                    root.AddWithdrawnShip(this);
                }
                else if (!_isInactive)
                {
                    Location location = locations.GetLocationByName(locName);
                    if (location != null)
                    {
                        group = location.ShipsInPort;
                    }
                    else
                    {
                        TaskForce tf = oob.FindChildByNameAndType(locName, "taskforce") as TaskForce;
                        if (tf != null)
                        {
                            group = tf;
                        }
                    }
                }

                if (ClassName != null)
                {
                    Ship prototypeShip = oob.FindChildByNameAndType(ClassName, "ship") as Ship;
                    if (prototypeShip != null)
                    {
                        Type = prototypeShip.Type;
                        Tonnage = prototypeShip.Tonnage;
                        Speed = prototypeShip.Speed;
                        BeltArmor = prototypeShip.BeltArmor;
                        DeckArmor = prototypeShip.DeckArmor;
                        NumMainGuns = prototypeShip.NumMainGuns;
                        MainGunType = prototypeShip.MainGunType;
                        NumSecGuns = prototypeShip.NumSecGuns;
                        SecGunType = prototypeShip.SecGunType;
                        AAValue = prototypeShip.AAValue;
                        MaxAircraft = prototypeShip.MaxAircraft;
                        NumTT = prototypeShip.NumTT;
                        ImageName = prototypeShip.ImageName;
                    }
                }
                if (group != null)
                {
                    group.Add(this);
                }
                if (ImageName == null)
                {
                    ImageName = "Generic";
                }

                // Late-alloc aircraft for intermediate class assignments
                if (MaxAircraft > 0 && !SquadronsAllocated)
                {
                    AllocateSquadrons(MaxAircraft);
                }

                // Make sure that any specific targeting attributes are superceded
                // by the defaults for particular types of ship
                switch (Type)
                {
                    case type.CV:
                        _airTargetWeight = 16;
                        _surfaceTargetWeight = 6;
                        TroopStrength = 0;
                        BombardmentValue = 0;
                        break;
                    case type.CVL:
                        _airTargetWeight = 10;
                        _surfaceTargetWeight = 4;
                        TroopStrength = 0;
                        BombardmentValue = 0;
                        break;
                    case type.BB:
                        _airTargetWeight = 6;
                        _surfaceTargetWeight = 16;
                        TroopStrength = 0;
                        BombardmentValue = 10;
                        break;
                    case type.BC:
                        _airTargetWeight = 6;
                        _surfaceTargetWeight = 14;
                        TroopStrength = 0;
                        BombardmentValue = 10;
                        break;
                    case type.CA:
                        _airTargetWeight = 1;
                        _surfaceTargetWeight = 10;
                        TroopStrength = 0;
                        BombardmentValue = 5;
                        break;
                    case type.CL:
                        _airTargetWeight = 1;
                        _surfaceTargetWeight = 6;
                        TroopStrength = 0;
                        BombardmentValue = 2;
                        break;
                    case type.DD:
                        _airTargetWeight = 1;
                        _surfaceTargetWeight = 2;
                        TroopStrength = 0;
                        BombardmentValue = 1;
                        break;
                    case type.LST:
                        _airTargetWeight = 10;
                        _surfaceTargetWeight = 6;
                        break;
                    case type.AK:
                        _airTargetWeight = 10;
                        _surfaceTargetWeight = 6;
                        break;
                }
            }
        }

        /// <summary>
        /// Removes the ship from any container it might be in. Overrides the generic 
        /// GameNode implementation.
        /// </summary>
        public override void DisconnectFromTree()
        {
            IList<Ship> list = null;
            GameNode root = GetRootAsGameNode();
            if (Arrives > root.MaxTurnNumber)
            {
                Arrives = root.MaxTurnNumber;
            }

            if (Arrives > root.turn)
            {
                list = root.reinforcementsByTurn[Arrives];
            } 
            else if (WasSunk)
            {
                // Sunk ships are not housed in any currentGroup, so they all need to 
                // be removed here.
                root.RemoveSunkenShip(this);
            }
            else if (this.TurnWithdrawnFromTheater > 0)
            {
                root.RemoveWithdrawn(this);
            }
            else
            {
                list = currentGroup;
            }

            if (list != null)
            {
                list.Remove(this);
            }
            base.DisconnectFromTree();
        }
        
        public Location GetLocation(bool bDest)
        {
            GameNode root = GetRootAsGameNode();
            LocationList locations = root.GetLocationList();
            OOB oob = root.GetOOB(side);

            Location location = locations.GetLocationByName(locName);
            if (location == null)
            {
                TaskForce group = oob.FindChildByNameAndType(locName, "taskforce") as TaskForce;
                if (group != null)
                {
                    if (bDest & (group.destination != null))
                        location = group.destination;
                    else
                        location = group.location;
                }
            }
            return location;
        }

        protected bool _isFrozen = false;
        public bool IsFrozen
        {
            get { return _isFrozen; }
            set { _isFrozen = value; }
        }
        
        /// <summary>
        /// Returns true if this ship is a carrier of any kind
        /// </summary>
        public bool IsCarrier
        {
            get
            { 
                return (Type == Ship.type.CV || Type == Ship.type.CVL);
            }
        }

        /// <summary>
        /// Returns true if this ship is a battleship or cruiser
        /// </summary>
        public bool IsLineOfBattleType
        {
            get
            {
                return (Type == Ship.type.BB || Type == Ship.type.BC || 
                    Type == Ship.type.CA || Type == Ship.type.CL);
            }
        }

        protected uint _airTargetWeight = 0;
        /// <summary>
        /// Relative weight for choosing this ship as the target of air attacks.
        /// A sunk ship has zero weight.
        /// </summary>
        public uint AirTargetWeight
        {
            get
            {
                // If target is sunk, zero chance of getting hit.
                if (this.IsSunk)
                    return 0;
                return _airTargetWeight;
            }
        }

        protected uint _surfaceTargetWeight = 0;
        /// <summary>
        /// Relative weight for choosing this ship as the target of surface attacks.
        /// </summary>
        public uint SurfaceTargetWeight
        {
            get
            {
                return _surfaceTargetWeight;
            }
        }

        public bool IsInPlay( uint turn )
        {
            return !this.WasSunk && !this.IsWithdrawn && ((this.Arrives <= turn) ? true : false);
        }

        public void TakeReplacementAircraft(GameNode gameNode)
        {
            uint currentAC = this.NumFighters+NumDiveBombers+NumTorpBombers;
            uint RepMean = (uint)(System.Math.Max(20, 0.4 * this.MaxAircraft));
            uint RepSD = (uint)(RepMean*gameNode.BellCurve3Dice());
            currentAC = System.Math.Min(this.MaxAircraftForTimeFrame, currentAC + RepSD);
            AllocateSquadrons(currentAC);
        }

        /// <summary>
        /// Returns the maximum allowable aircraft for the current turn. Allied ships
        /// are limited to 78 aircraft before turn 20.
        /// </summary>
        public uint MaxAircraftForTimeFrame
        {
            get
            {
                GameNode rootNode = GetRootAsGameNode();

                if ( side == sides.Allies && (rootNode.turn < 20 ) )
                {
                    return (uint)System.Math.Min(MaxAircraft, 78);
                }
                else
                {
                    return MaxAircraft;
                }
            }
        }

        /// <summary>
        /// Break up a total number of aircraft into fighters, dive bombers and torpedo bombers
        /// according to side, nationality and turn.
        /// </summary>
        /// <param name="numAircraft">total number of aircraft to allocate</param>
        public void AllocateSquadrons(uint numAircraft)
        {
            GameNode rootNode = GetRootAsGameNode();
            if ( side == sides.Allies )
            {
                if (rootNode.turn < 20)
                {
                    if (_nationality == nationality.USN)
                    {
                        NumTorpBombers = numAircraft / 4;
                        NumDiveBombers = numAircraft / 2;
                    }
                    else
                    {
                        NumTorpBombers = numAircraft / 3;
                        NumDiveBombers = 0;
                    }

                    if (NumTorpBombers > 18)
                        NumTorpBombers = 18;
                    if (NumDiveBombers > 36)
                        NumDiveBombers = 36;

                    NumFighters = numAircraft - (NumTorpBombers + NumDiveBombers);
                    if (NumFighters > 24)
                        NumFighters = 24;
                }
                else
                {
                    if (_nationality == nationality.USN)
                    {
                        NumTorpBombers = numAircraft / 6;
                        NumDiveBombers = 2 * NumTorpBombers;
                    }
                    else
                    {
                        NumTorpBombers = (uint)(5.0f * numAircraft / 11.0f);
                        NumDiveBombers = 0;
                    }

                    NumFighters = numAircraft - (NumTorpBombers + NumDiveBombers);
                    if (NumFighters > 46)
                        NumFighters = 46;

                    if (numAircraft > NumFighters + NumDiveBombers + NumTorpBombers)
                        NumDiveBombers = numAircraft - (NumFighters + NumTorpBombers);
                }
            }
            else
            {
                NumTorpBombers = numAircraft / 4;
                NumDiveBombers = numAircraft / 2;
                NumFighters = numAircraft - (NumTorpBombers + NumDiveBombers);
            }

            this.SquadronsAllocated = true;
        }


        /// <summary>
        /// Finalize the display name of this ship. If the name holds the "###" placeholder and the
        /// ship belongs to an OOB, it is named after the first sunk ship of the same type and
        /// nationality whose name has not been reused yet, with " 2" appended.
        /// </summary>
        /// <param name="bTrim">true to trim the leading '#' placeholder characters when no
        /// sunk ship name was taken.</param>
        public void FinalizeName(bool bTrim)
        {
            if (name.Contains("###"))
            {
                if (this.parent is OOB)
                {
                    OOB oobparent = this.parent as OOB;
                    List<Ship> sunkenList = oobparent.SunkenShipList;
                    foreach (Ship sunkenShip in sunkenList)
                    {
                        if (sunkenShip.Type == this.Type &&
                            sunkenShip.Nationality == this.Nationality &&
                            !sunkenShip._Memorialized &&
                            !sunkenShip.name.Contains("2"))
                        {
                            name = sunkenShip.name + " 2";
                            sunkenShip._Memorialized = true;
                            return;
                        }
                    }
                }
                if (bTrim)
                    name = name.TrimStart('#'); 
            }
        }

        public void FinalizeName()
        {
            FinalizeName(true);
        }
        
        /// <summary>
        /// Name after finalization. A name that still holds the "###" placeholder is
        /// returned without it, enclosed in question marks.
        /// </summary>
        protected string SemiFinalizedName
        {
            get
            {
                // The name may not have been finalized yet, so try it first.
                FinalizeName(false);
                if (name.Contains("###"))
                    return "?" + name.TrimStart('#') + "?";
                else
                    return name;
            }
        }

        public string FullName()
        {
            if (this.Type == type.LST)
            {
                return name;
            }
            if (this.Type == type.AK)
            {
                return "Convoy";
            }
            else
            {
                return this.Type.ToString() + " " + this.SemiFinalizedName;
            }
        }

        // Damage
        public double DamagePct
        {
            get
            {
                if (Tonnage > 0)
                {
                    return ((float)(Damage)) / ((float)(Tonnage));
                }
                return 1.0;
            }
        }
        public double PendingDamagePct
        {
            get
            {
                if (Tonnage > 0)
                {
                    return ((float)(Damage + _pendingDamage)) / ((float)(Tonnage));
                }
                return 1.0;
            }
        }
        public void ApplyDamage(uint newDamage)
        {
            Damage += newDamage;
            if (TroopStrength > 0)
            {
                uint reduceTroops = (uint)(100.0 * newDamage / Tonnage);
                if (reduceTroops < TroopStrength)
                    TroopStrength -= reduceTroops;
                else
                    TroopStrength = 0;
            }
        }

        public void AddPendingDamage(uint newDamage)
        {
            _pendingDamage += newDamage;
        }

        /// <summary>
        /// Applies the pending damage
        /// </summary>
        public void ApplyAllPendingDamage()
        {
            ApplyDamage(_pendingDamage);
            _pendingDamage = 0;
        }

        /// <summary>
        /// Reduce the Damage counter to represent repairs. This method only alters the damage taken
        /// member variable, which only effects the damage factor calculations.
        /// </summary>
        /// <param name="repairCapacity">How many points of damage may be retired.</param>
        /// <returns>How many points of repair capacity were used on this ship.</returns>
        public uint AttemptRepairs(uint repairCapacity)
        {
            uint usedRepairCapacity = 0;
            if (Damage > repairCapacity)
                usedRepairCapacity = repairCapacity;
            else
                usedRepairCapacity = Damage;

            // Ships with 80% damage or more repair only half of the capacity used.
            if (this.DamagePct < 0.8)
            {
                Damage -= usedRepairCapacity;
            }
            else
            {
                Damage -= usedRepairCapacity/2;
            }
            return usedRepairCapacity;
        }

        protected uint CalcDamagedSpeed(double dDamagePct)
        {
            if (dDamagePct < 1.0)
            {
                return (uint)(Speed * (1.0 - dDamagePct));
            }
            else
            {
                return 0;
            }
        }
        public uint FunctionalSpeed
        {
            get
            {
                if (Type == type.LST || Type == Ship.type.AK)
                {
                    return Speed; // LST's are immune to the effects of damage.
                }
                return CalcDamagedSpeed(DamagePct);
            }
        }
        public uint PendingFunctionalSpeed
        {
            get
            {
                if (Type == type.LST || Type == Ship.type.AK)
                {
                    return Speed; // LST's are immune to the effects of damage.
                }
                return CalcDamagedSpeed(PendingDamagePct);
            }
        }
        public bool IsCrippled
        {
            get
            {
                return (DamagePct > 0.6 && FunctionalSpeed < 10);
            }
        }
        public uint FunctionalMainGuns
        {
            get
            {
                if (DamagePct < 1.0)
                {
                    return (uint)(NumMainGuns * (1.0 - DamagePct));
                }
                else
                    return 0;
            }
        }

        public uint FunctionalSecGuns
        {
            get
            {
                if (DamagePct < 1.0)
                {
                    return (uint)(NumSecGuns * (1.0 - DamagePct));
                }
                else
                    return 0;
            }
        }

        public uint NumAircraft
        {
            get
            {
                return NumFighters + NumDiveBombers + NumTorpBombers;
            }
        }

        protected uint _numFighters = 0;
        /// <summary>
        /// Number of fighters on the ship. Not to be confused with NumFunctionalFighters.
        /// </summary>
        public uint NumFighters
        {
            get
            {
                return _numFighters;
            }
            set
            {
                _numFighters = value;
            }
        }

        /// <summary>
        /// Number of fighters counted as functional during airstrike combat.
        /// </summary>
        public uint NumFunctionalFighters
        {
            get
            {
                return _numFighters;
            }
        }

        protected uint _numDiveBombers = 0;
        public uint NumDiveBombers
        {
            get
            {
                return _numDiveBombers;
            }
            set
            {
                _numDiveBombers = value;
            }
        }
        public uint NumFunctionalDiveBombers
        {
            get
            {
                return _numDiveBombers;
            }
        }

        protected uint _numTorpBombers = 0;
        public uint NumTorpBombers
        {
            get
            {
                return _numTorpBombers;
            }
            set
            {
                _numTorpBombers = value;
            }
        }
        public uint NumFunctionalTorpBombers
        {
            get
            {
                return _numTorpBombers;
            }
        }
        public bool IsFunctionalCarrier
        {
            get
            {
                return (IsCarrier && !IsSunk && (FunctionalSpeed >= 10));
            }
        }
        public uint FunctionalAircraft
        {
            get
            {
                if (MaxAircraft == 0 || FunctionalSpeed < 10)
                {
                    return 0;
                }
                else
                {
                    return (NumFunctionalFighters + NumFunctionalDiveBombers + NumFunctionalTorpBombers);
                }
            }
        }
        public void ResetHits()
        {
            TorpedoHits = 0;
            BombHits = 0;
        }

        protected bool _showDamageRecap = false;
        /// <summary>
        /// Whether the damage recap should be shown for this ship.
        /// </summary>
        public bool ShowDamageRecap
        {
            get
            {
                return _showDamageRecap;
            }
            set
            {
                _showDamageRecap = value;
            }
        }

        public bool WasSunk
        {
            get { return TurnSunk != 0; }
        }

        public bool IsSunk
        {
            get
            {
                return DamagePct >= 1.0 || IsScuttled;
            }
        }
        public bool WillBeSunk
        {
            get
            {
                return PendingDamagePct >= 1.0 || IsScuttled;
            }
        }

        /// <summary>
        /// Returns whether this ship has been withdrawn from the theater, removing it
        /// from play as a combatant without counting it as sunk.
        /// </summary>
        public bool IsWithdrawn
        {
            get
            {
                return this.TurnWithdrawnFromTheater != 0;
            }
        }

        /// <summary>
        /// Retrieves the mission type of the task force this ship belongs to.
        /// </summary>
        public ShipGroup.MissionType Mission
        {
            get 
            {
                if (currentGroup != null)
                {
                    if (this.currentGroup.IsTaskForce())
                    {
                        return currentGroup.Mission;
                    }
                }
                return ShipGroup.MissionType.None;
            }
        }

        public bool IsInPort
        {
            get
            {
                if (currentGroup == null || currentGroup.IsInPortList())
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Field for storing relationship to displayed button in case ready access is needed.
        /// </summary>
        protected ShipButton _displayButton;
        public ShipButton DisplayButton
        {
            get { return _displayButton; }
            set 
            { 
                _displayButton = value;
                if (_displayButton != null)
                {
                    _displayButton.Selected = _isSelected;
                }
            }
        }

        /// <summary>
        /// Link to this ship's participant record in battle.
        /// </summary>
        public BattleParticipant _battleLink;

        /// <summary>
        /// Screen position set by display code.
        /// </summary>
        public Point _ScreenPos;
        
        protected bool _isSelected;
        public bool IsSelected
        {
            get
            {
                return _isSelected;
            }
            set
            {
                _isSelected = value;
                if (DisplayButton != null)
                {
                    DisplayButton.Selected = _isSelected;
                }
            }
        }
        /// <summary>
        /// Helper method to toggle selection on/off.
        /// </summary>
        public void ToggleSelect()
        {
            IsSelected = !IsSelected;
        }

        public double SurfaceCombatValue
        {
            get
            {
                double value = 0;

                switch (this.Type)
                {
                    case type.CV:
                        value = 1;
                        break;
                    case type.CVL:
                        value = 0;
                        break;
                    case type.BB:
                        value = 6;
                        break;
                    case type.BC:
                        value = 4;
                        break;
                    case type.CA:
                        value = 2;
                        break;
                    case type.CL:
                        value = 1;
                        break;
                    case type.DD:
                        value = 0;
                        break;
                    case type.LST:
                        value = 0;
                        break;
                    default:
                        value = 0;
                        break;
                }
                if ( this.side == sides.Japan )
                {
                    value += 1;
                }
                return value * (1 - this.DamagePct/2) * CombatEfficiency;
            }
        }

        public double AirCombatValue
        {
            get
            {
                return this.FunctionalAircraft * this.CombatEfficiency;
            }
        }

        /// <summary>
        /// Returns the strategic value of this ship by its type.
        /// </summary>
        public double AIValue
        {
            get
            {
                switch (Type)
                {
                    case type.CV:
                        return 16;
                    case type.CVL:
                        return 8;
                    case type.BB:
                        return 8;
                    case type.BC:
                        return 6;
                    case type.CA:
                        return 4;
                    case type.CL:
                        return 2;
                    case type.DD:
                        return 0;
                    case type.LST:
                    case type.AK:
                        return 0.10;
                    default:
                        return 0;
                }
            }
        }

        public static double AIValueOfType(type shiptype)
        {
            switch (shiptype)
            {
                case type.CV:
                    return 18;
                case type.CVL:
                    return 6;
                case type.BB:
                    return 6;
                case type.BC:
                    return 4;
                case type.CA:
                    return 2;
                case type.CL:
                    return 1;
                case type.DD:
                    return 0;
                case type.LST:
                case type.AK:
                    return 0.10;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Overrides the base ApplySnapshot. Restores the ship's damage, and its
        /// aircraft or troop strength, from a ship snapshot.
        /// </summary>
        public override bool ApplySnapshot(ElementSnapshot snapshot)
        {
            bool bApplied = false;

            // Get the right type of snapshot for this type of elment.
            ShipSnapshot shipSnap= snapshot as ShipSnapshot;
            if ( shipSnap != null )
            {
                bApplied = base.ApplySnapshot( snapshot );
                if ( bApplied )
                {
                    if ( this.IsCarrier )
                    {
                        this.NumFighters= shipSnap.NumFighters;
                        this.NumDiveBombers = shipSnap.NumDiveBombers;
                        this.NumTorpBombers = shipSnap.NumTorpBombers;
                    }
                    else if ( this.Type == type.LST )
                    {
                        this.TroopStrength= shipSnap.TroopStrength;
                    }
                    
                    this.Damage = shipSnap.Damage;
                    this._pendingDamage =  0;
                }
            }
            return bApplied;    
        }
    }
}
