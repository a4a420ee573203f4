/*
 * Models one squadron of aircraft for a side. It tracks how many planes it has, how many are still
 * attacking, losses that are staged but not yet applied, and a profile of combat stats. Stats such
 * as attack, defense, range and ordnance are not written by this class's save methods.
 * SetValuesForSquadron rebuilds them by branching on side, then aircraft type, then nationality,
 * then a turn threshold. The constructor, PostProcess and ApplySnapshot all run that rebuild after
 * the stored fields are set, so side, nationality, type and turn must be filled first. CalcDropOut
 * thins the attackers before a strike, using the squadron's random source, and TakeLosses applies
 * losses to the counts.
 */
using System;
using System.Linq;
using System.Xml;
using System.IO;
using System.Globalization;
using Microsoft.Xna.Framework;

using NORRIREL.Engine;

namespace NORRIREL.Elements
{
    public class AirSquadron : Element
    {
        /// <summary>
        /// The numeric values matter. The binary writer stores _type as its underlying number, so
        /// reordering or renumbering members changes how saved data reads back. SetAttribute
        /// matches the names produced by _type.ToString(). The value none matches no stat profile,
        /// so a squadron of that type keeps whatever stats it already had.
        /// </summary>
        public enum type { none = 0, CarrierFighter = 1, DiveBomber, TorpedoBomber, LandFighter, LevelBomber };

        /// <summary>
        /// CopyValuesFrom sets this to false after copying rather than taking the source's value.
        /// </summary>
        public bool _flaggedMustCopyToLive = false;

        public AirSquadron.type _type;
        public string _aircraftDescription;
        /// <summary>
        /// _numPlanes is the squadron's full strength, and _numAttacking is the part of it still
        /// flying the current strike. The constructor starts them equal, and CalcDropOut and
        /// TakeLosses reduce _numAttacking. Both are unsigned, so every subtraction in this class
        /// is guarded to stop at zero.
        /// </summary>
        public UInt32 _numPlanes = 0;
        public UInt32 _numAttacking = 0;
        /// <summary>
        /// This field is read back from XML and binary. When saving, the attached grid's GridType
        /// is written in its place.
        /// </summary>
        public AircraftGrid.type _gridAssignment = AircraftGrid.type.none;
        public UInt32 _attack;
        public UInt32 _defense;
        public UInt32 _speed;
        public UInt32 _maxRange;         //this is in nm.  
        public string _Ordnance;
        public UInt32 _Penetration;
        public UInt32 _Damage;
        /// <summary>
        /// Only bomber profiles set _Accuracy. Fighter profiles leave it at whatever value it
        /// already held.
        /// </summary>
        public double _Accuracy = 0.0;
        /// <summary>
        /// A value of 1.0 means full effectiveness. Each 0.1 below 1 adds ten percentage points to
        /// the per-plane drop-out chance in CalcDropOut. Land-based profiles set it back to 1.0
        /// every time stats are rebuilt.
        /// </summary>
        public double _CombatEfficiency = 1;
        public string _Name;
        public string _Image;

        public UInt32 _turnNo;

        /// <summary>
        /// Holds losses that have been assigned but not yet applied. NumEffectivePlanes subtracts
        /// it without changing state, and TakeLosses() folds it into the counts and clears it.
        /// </summary>
        public UInt32 PendingLosses = 0;
        public bool ShowAALosses = false;

        /// <summary>
        /// When this is set, its GridType is what both writers save as the grid assignment.
        /// </summary>
        public AircraftGrid _airGrid = null;
        /// <summary>
        /// Each stat profile sets this, to 0 for fighters, and CopyValuesFrom carries it over. It
        /// is neither saved nor read back, so it returns only through a stat rebuild.
        /// </summary>
        private double _toHitNumerator = 0;
        /// <summary>
        /// CalcDropOut compares this directly with _maxRange, so both must be in the same unit.
        /// </summary>
        public UInt32 _strikeRange = 0;

        public AircraftButton _display = null;
        public Point _ScreenPos;

        /// <summary>
        /// Each instance gets its own generator by default. The full constructor replaces it with
        /// the root game's rand when a game is given, so squadrons built that way draw from one
        /// shared sequence.
        /// </summary>
        private Random rand = new Random();
        

        /// <summary>
        /// Sets no side, type or counts, so no stat profile is applied here. Stats keep their field
        /// defaults until PostProcess or ApplySnapshot calls SetValuesForSquadron after the stored
        /// fields are filled.
        /// </summary>
        public AirSquadron() : base("airsquadron")
        {
        }


        /// <summary>
        /// Every squadron built this way starts with all planes attacking, no pending losses, no
        /// grid assignment and full efficiency. With a null _rootGame, the ID stays at whatever the
        /// base gives it and the squadron keeps its own Random.
        /// </summary>
        public AirSquadron(GameNode _rootGame, sides sqdSide, nationality nat, UInt32 turn, type aircrafttype, UInt32 numPlanes) : base("airsquadron")
        {
            side = sqdSide;
            _nationality = nat;
            _turnNo = turn;
            _type = aircrafttype;
            _numPlanes = numPlanes;
            // The whole squadron starts out attacking. CalcDropOut and losses reduce this count
            // from here.
            _numAttacking = _numPlanes;
            PendingLosses = 0;
            _gridAssignment = AircraftGrid.type.none;
            _CombatEfficiency = 1.0;

            if (_rootGame != null)
                ID = _rootGame.GetNextID();

            // Must run after side, _nationality, _type and _turnNo are set, because the choice of
            // profile depends on all four. It does not use rand, so setting rand afterwards has no
            // effect on it.
            SetValuesForSquadron();

            if (_rootGame != null)
                rand = _rootGame.rand;
            
            return;
        }

        //copy everything from another object
        public void CopyValuesFrom(AirSquadron otherSquadron)
        {
            // A null source leaves this squadron unchanged. The copy includes the derived stats,
            // but not _airGrid, _strikeRange, _display or _ScreenPos, so the links to the grid and
            // the screen stay with this object.
            if (otherSquadron != null)
            {
                side = otherSquadron.side;
                _nationality = otherSquadron._nationality;
                _turnNo = otherSquadron._turnNo;
                _type = otherSquadron._type;
                _numPlanes = otherSquadron._numPlanes;
                _numAttacking = otherSquadron._numAttacking;
                PendingLosses = otherSquadron.PendingLosses;
                _gridAssignment = otherSquadron._gridAssignment;
                _CombatEfficiency = otherSquadron._CombatEfficiency;

                // After this line both objects carry the same identifier.
                ID = otherSquadron.ID;
                _attack = otherSquadron._attack;
                _defense = otherSquadron._defense;
                _speed = otherSquadron._speed;
                _maxRange = otherSquadron._maxRange;
                _Ordnance = otherSquadron._Ordnance;
                _Penetration = otherSquadron._Penetration;
                _Damage = otherSquadron._Damage;
                _Accuracy = otherSquadron._Accuracy;
                _CombatEfficiency = otherSquadron._CombatEfficiency;
                _Name = otherSquadron._Name;
                _Image = otherSquadron._Image;
                PendingLosses = otherSquadron.PendingLosses;
                ShowAALosses = otherSquadron.ShowAALosses;

                _toHitNumerator = otherSquadron._toHitNumerator;

                _aircraftDescription = otherSquadron._aircraftDescription;

                // The copy always ends unflagged, whatever the source's flag was.
                _flaggedMustCopyToLive = false;
            }
        }

        /// <summary>
        /// Any side other than Allies or Japan leaves the stats unchanged. Each profile overwrites
        /// the stat fields in place, so calling this again after _turnNo changes moves the squadron
        /// to the profile for the new turn.
        /// </summary>
        protected void SetValuesForSquadron()
        {
            switch (side)
            {
                case sides.Allies:
                    this.SetValuesForAlliedSquadron();
                    break;
                case sides.Japan:
                    this.SetValuesForJapaneseSquadron();
                    break;
                default:
                    break;
            }            
        }

        /// <summary>
        /// Only the two texts Strike and Base are recognised, each tested with ciCompare. Any other
        /// text gives none.
        /// </summary>
        protected AircraftGrid.type ParseGridAssignment(string gridAsString)
        {
            AircraftGrid.type result = AircraftGrid.type.none;

            if (ciCompare.Compare(gridAsString, "Strike") == 0)
            {
                result = AircraftGrid.type.Strike;
            }
            else if (ciCompare.Compare(gridAsString, "Base") == 0)
            {
                result = AircraftGrid.type.Base;
            }

            return result;
        }

        public override void SetAttribute(string AttrName, string AttrValue)
        {
            // The base handles the attributes it shares with other elements first, and the name is
            // then matched here. Stats are not rebuilt on this path; they wait for PostProcess.
            base.SetAttribute(AttrName, AttrValue);

            if (ciCompare.Compare(AttrName, "_type") == 0)
            {
                // An unrecognised type name matches no branch and leaves _type as it was.
                if (ciCompare.Compare(AttrValue, "CarrierFighter") == 0)
                {
                    _type = type.CarrierFighter;
                }
                else if (ciCompare.Compare(AttrValue, "DiveBomber") == 0)
                {
                    _type = type.DiveBomber;
                }
                else if (ciCompare.Compare(AttrValue, "TorpedoBomber") == 0)
                {
                    _type = type.TorpedoBomber;
                }
                else if (ciCompare.Compare(AttrValue, "LandFighter") == 0)
                {
                    _type = type.LandFighter;
                }
                else if (ciCompare.Compare(AttrValue, "LevelBomber") == 0)
                {
                    _type = type.LevelBomber;
                }
            }
            else if (ciCompare.Compare(AttrName, "_turnNo") == 0)
            {
                // UInt32.Parse throws on negative or non-numeric text, and the same holds for the
                // counts below.
                _turnNo = UInt32.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_numPlanes") == 0)
            {
                _numPlanes = UInt32.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_numAttacking") == 0)
            {
                _numAttacking = UInt32.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "PendingLosses") == 0)
            {
                PendingLosses = UInt32.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_gridAssignment") == 0)
            {
                _gridAssignment = ParseGridAssignment(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_CombatEfficiency") == 0)
            {
                // Uses the invariant culture, as the writer does, so a value saved as 0.85 reads
                // back the same on a machine whose locale uses a decimal comma.
                _CombatEfficiency = double.Parse(AttrValue, CultureInfo.InvariantCulture);
            }
            return;
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            // Only the stored inputs are written here. The derived stats are rebuilt after
            // loading.
            base.WriteAttributes(writer);
            WriteAttributeNameValue(writer, "_type", _type.ToString());
            WriteAttributeNameValue(writer, "_turnNo", _turnNo.ToString());
            WriteAttributeNameValue(writer, "_numPlanes", _numPlanes.ToString());
            WriteAttributeNameValue(writer, "_numAttacking", _numAttacking.ToString());
            WriteAttributeNameValue(writer, "PendingLosses", PendingLosses.ToString());
            WriteAttributeNameValue(writer, "_CombatEfficiency", _CombatEfficiency.ToString(CultureInfo.InvariantCulture));

            // The grid assignment is written only when a grid is attached. Without one, a reload
            // leaves _gridAssignment at its field default, none.
            if (_airGrid != null)
            {
                WriteAttributeNameValue(writer, "_gridAssignment", _airGrid.GridType.ToString());
            }
        }

        protected override void WriteAttributes(BinaryWriter writer)
        {
            // Field order and widths must match ReadAttributes exactly: five 16-bit values, one
            // double, then a 16-bit grid type.
            base.WriteAttributes(writer);

            writer.Write((ushort)_type);
            writer.Write((ushort)_turnNo);
            writer.Write((ushort)_numPlanes);
            writer.Write((ushort)_numAttacking);
            writer.Write((ushort)PendingLosses);
            writer.Write(_CombatEfficiency);

            if (_airGrid != null)
            {
                writer.Write((ushort)_airGrid.GridType);
            }
            else
            {
                // A slot is written even with no grid so the record keeps the same length;
                // ReadAttributes always reads this slot.
                writer.Write((ushort)0);
            }
        }

        protected override void ReadAttributes(BinaryReader reader)
        {
            // Reads in the same order that WriteAttributes(BinaryWriter) writes. No stats are
            // read, so a SetValuesForSquadron call is still needed afterwards.
            base.ReadAttributes(reader);

            _type = (type)reader.ReadUInt16();
            _turnNo = reader.ReadUInt16();
            _numPlanes = reader.ReadUInt16();
            _numAttacking = reader.ReadUInt16();
            PendingLosses = reader.ReadUInt16();
            _CombatEfficiency = reader.ReadDouble();
            // Unlike the XML path, the grid type is always present in binary data.
            _gridAssignment = (AircraftGrid.type)reader.ReadUInt16();
        }

        #region Post Process

        public override void PostProcess()
        {
            // Runs first so shared element state is settled before the profile rebuild.
            base.PostProcess();

            // Rebuilds the stat profile from the loaded type, turn, side and nationality, since
            // neither save format carries the stats. For land-based types, this also sets
            // _CombatEfficiency to 1.0.
            this.SetValuesForSquadron();
        }

        #endregion

        #region getFunctions

        /// <summary>
        /// LandFighter and LevelBomber count as land-based. None and the three carrier types do
        /// not.
        /// </summary>
        public bool IsLandBased
        {
            get
            {
                return ((_type == type.LandFighter) || (_type == type.LevelBomber));
            }
        }

        /// <summary>
        /// CarrierFighter and LandFighter count as fighters, and every other type does not.
        /// </summary>
        public bool IsFighter
        {
            get
            {
                return ((_type == type.CarrierFighter) || (_type == type.LandFighter));
            }
        }

        /// <summary>
        /// A virtual hook behind NumDisplayPlanes. Here it returns the full strength, so planes
        /// that dropped out or carry pending losses are still counted.
        /// </summary>
        virtual protected UInt32 _numDisplayPlanes()
        {
            return _numPlanes;
        }

        public UInt32 NumDisplayPlanes
        {
            get { return _numDisplayPlanes(); }
        }

        /// <summary>
        /// Applies the staged losses to both counts, stopping each at zero, then clears the stage.
        /// For example, 5 pending with 3 attacking and 10 planes leaves 0 attacking, 5 planes and 0
        /// pending.
        /// </summary>
        public void TakeLosses()
        {
            if (PendingLosses < _numAttacking)
                _numAttacking -= PendingLosses;
            else
                _numAttacking = 0;

            if (PendingLosses < _numPlanes)
                _numPlanes -= PendingLosses;
            else
                _numPlanes = 0;

            // Clearing the stage keeps a second call from applying the same losses again.
            PendingLosses = 0;
        }

        /// <summary>
        /// Applies an explicit loss count to both counts and also takes that many off
        /// PendingLosses. That way, losses already staged are not applied twice if TakeLosses()
        /// runs later.
        /// </summary>
        public void TakeLosses(UInt32 numLoses)
        {
            if (numLoses < _numAttacking)
                _numAttacking -= numLoses;
            else
                _numAttacking = 0;

            if (numLoses < _numPlanes)
                _numPlanes -= numLoses;
            else
                _numPlanes = 0;

            // For example, losing 4 with 6 pending leaves 2 pending, while losing 4 with 3 pending
            // leaves 0.
            if (numLoses < PendingLosses)
            {
                PendingLosses -= numLoses;
            }
            else
            {
                PendingLosses = 0;
            }
        }

        /// <summary>
        /// Gives the planes that will still attack once the staged losses land, without changing
        /// any state. For example, 12 attacking with 4 pending gives 8, and 3 attacking with 5
        /// pending gives 0 rather than wrapping.
        /// </summary>
        public UInt32 NumEffectivePlanes
        {
            get
            {
                UInt32 result;
                
                if (PendingLosses < _numAttacking)
                    result = _numAttacking - PendingLosses;
                else
                    result = 0;

                return(result);
            }
        }
        #endregion

        #region Set Values by nationality
        /// <summary>
        /// Routes Allied squadrons by aircraft type, and each type method then routes by
        /// nationality. The type none falls to the default case and leaves the stats as they were.
        /// </summary>
        private void SetValuesForAlliedSquadron()
        {
            switch(_type)
            {
                case type.CarrierFighter:
                    this.SetValuesForAlliedCarrierFighter();
                    break;
                case type.DiveBomber:
                    this.SetValuesForAlliedDiveBomber();
                    break;
                case type.TorpedoBomber:
                    this.SetValuesForAlliedTorpedoBomber();
                    break;
                case type.LandFighter:
                    this.SetValuesForAlliedLandFighter();
                    break;
                case type.LevelBomber:
                    this.SetValuesForAlliedLevelBomber();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Japanese profiles depend only on type and turn; nationality is not consulted.
        /// </summary>
        private void SetValuesForJapaneseSquadron()
        {
            switch (_type)
            {
                case type.CarrierFighter:
                    this.SetValuesForJapaneseCarrierFighter();
                    break;
                case type.DiveBomber:
                    this.SetValuesForJapaneseDiveBomber();
                    break;
                case type.TorpedoBomber:
                    this.SetValuesForJapaneseTorpedoBomber();
                    break;
                case type.LandFighter:
                    this.SetValuesForJapaneseLandFighter();
                    break;
                case type.LevelBomber:
                    this.SetValuesForJapaneseLevelBomber();
                    break;
                default:
                    break;
            }
        }
        #endregion

        #region Allied CarrierFighter
        /// <summary>
        /// Turn 20 is the last turn of the early profile. From turn 21, attack rises from 15 to 35
        /// and defense from 80 to 100, while speed and range stay the same.
        /// </summary>
        private void SetValuesForUSNCarrierFighter()
        {
            if (_turnNo <= 20)
            {
                this._attack = 15;
                this._defense = 80;
                this._speed = 140;
                this._maxRange = 300;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _aircraftDescription = "Fighter";

                _Image = "Content\\Aircraft\\F4F";
                _Name = "Fighter";
            }
            else
            {
                this._attack = 35;
                this._defense = 100;
                this._speed = 140;
                this._maxRange = 300;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _aircraftDescription = "Fighter";

                _Image = "Content\\Aircraft\\F4F";
                _Name = "Fighter";
            }
        }

        private void SetValuesForRNCarrierFighter()
        {
            // Uses a strict less-than, so turn 7 is the last early turn and turn 8 switches. Here
            // defense falls from 90 to 75 while attack rises from 12 to 30.
            if (_turnNo < 8)
            {
                this._attack = 12;
                this._defense = 90;
                this._speed = 140;
                this._maxRange = 300;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _aircraftDescription = "Fighter";

                _Image = "Content\\Aircraft\\F4F";
                _Name = "Fighter";
            }
            else
            {
                this._attack = 30;
                this._defense = 75;
                this._speed = 140;
                this._maxRange = 300;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _aircraftDescription = "Fighter";

                _Image = "Content\\Aircraft\\F4F";
                _Name = "Fighter";
            }
        }

        /// <summary>
        /// Same figures and the same turn-20 threshold as the USN profile.
        /// </summary>
        private void SetValuesForOtherAlliedCarrierFighter()
        {
            if (_turnNo <= 20)
            {
                this._attack = 15;
                this._defense = 80;
                this._speed = 140;
                this._maxRange = 300;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _aircraftDescription = "Fighter";

                _Image = "Content\\Aircraft\\F4F";
                _Name = "Fighter";
            }
            else
            {
                this._attack = 35;
                this._defense = 100;
                this._speed = 140;
                this._maxRange = 300;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _aircraftDescription = "Fighter";

                _Image = "Content\\Aircraft\\F4F";
                _Name = "Fighter";
            }
        }

        /// <summary>
        /// RN and RAN share one profile. MIXED and every nationality without its own case take the
        /// fallback.
        /// </summary>
        private void SetValuesForAlliedCarrierFighter()
        {
            switch (this._nationality)
            {
                case nationality.USN:
                    this.SetValuesForUSNCarrierFighter();
                    break;
                case nationality.RN:
                case nationality.RAN:
                    this.SetValuesForRNCarrierFighter();
                    break;
                case nationality.MIXED:
                default:
                    this.SetValuesForOtherAlliedCarrierFighter();
                    break;
            }
        }
        #endregion

        #region Allied DiveBomber
        /// <summary>
        /// Turns up to 25 use the early figures. Only attack (2 to 4) and defense (85 to 100)
        /// change; ordnance, penetration, damage and accuracy stay fixed.
        /// </summary>
        private void SetValuesForUSNDiveBomber()
        {
            if (_turnNo <= 25)
            {
                this._attack = 2;
                this._defense = 85;
                this._speed = 120;
                this._maxRange = 300;
                this._Ordnance = "1,000 lb bomb";
                this._Penetration = 6;
                this._Accuracy = 1.0;
                this._Damage = 36;
                this._toHitNumerator = 3.0;
                _Image = "Content\\Aircraft\\SBD";
                _Name = "Dive";
                _aircraftDescription = "DiveB";
            }
            else
            {
                this._attack = 4;
                this._defense = 100;
                this._speed = 120;
                this._maxRange = 300;
                this._Ordnance = "1,000 lb bomb";
                this._Penetration = 6;
                this._Accuracy = 1.0;
                this._Damage = 36;
                this._toHitNumerator = 3.0;
                _Image = "Content\\Aircraft\\SBD";
                _Name = "Dive";
                _aircraftDescription = "DiveB";
            }
        }

        /// <summary>
        /// Same figures as the USN profile, but the switch comes after turn 37 instead of 25.
        /// </summary>
        private void SetValuesForOtherAlliedDiveBomber()
        {
            if (_turnNo <= 37)
            {
                this._attack = 2;
                this._defense = 85;
                this._speed = 120;
                this._maxRange = 300;
                this._Ordnance = "1,000 lb bomb";
                this._Penetration = 6;
                this._Accuracy = 1.0;
                this._Damage = 36;
                this._toHitNumerator = 3.0;
                _Image = "Content\\Aircraft\\SBD";
                _Name = "Dive";
                _aircraftDescription = "DiveB";
            }
            else
            {
                this._attack = 4;
                this._defense = 100;
                this._speed = 120;
                this._maxRange = 300;
                this._Ordnance = "1,000 lb bomb";
                this._Penetration = 6;
                this._Accuracy = 1.0;
                this._Damage = 36;
                this._toHitNumerator = 3.0;
                _Image = "Content\\Aircraft\\SBD";
                _Name = "Dive";
                _aircraftDescription = "DiveB";
            }
        }

        /// <summary>
        /// Only USN has its own dive-bomber profile. Every other listed case and the default fall
        /// through to the shared one.
        /// </summary>
        private void SetValuesForAlliedDiveBomber()
        {
            switch (this._nationality)
            {
                case nationality.USN:
                    this.SetValuesForUSNDiveBomber();
                    break;
                case nationality.RN:
                case nationality.RNZN:
                case nationality.DN:
                case nationality.IJN:
                case nationality.MIXED:
                default:
                    this.SetValuesForOtherAlliedDiveBomber();
                    break;
            }
        }
        #endregion

        #region Allied TorpedoBomber
        /// <summary>
        /// Switches after turn 7, raising attack from 1 to 3, defense from 50 to 105 and accuracy
        /// from 0.5 to 0.8. Damage of 150 and penetration of 0 stay constant.
        /// </summary>
        private void SetvaluesForUSNTorpedoBomber()
        {
            if (_turnNo <= 7)
            {
                this._attack = 1;
                this._defense = 50;
                this._speed = 130;
                this._maxRange = 300;
                this._Ordnance = "Mk 13 Torpedo";
                this._Penetration = 0;
                this._Damage = 150;
                this._Accuracy = 0.5;
                this._toHitNumerator = 1.0;
                _Image = "Content\\Aircraft\\TBF";
                _Name = "TBD";
                _aircraftDescription = "TorpedoB";
            }
            else
            {
                this._attack = 3;
                this._defense = 105;
                this._speed = 130;
                this._maxRange = 300;
                this._Ordnance = "Mk 13 Torpedo";
                this._Penetration = 0;
                this._Damage = 150;
                this._Accuracy = 0.8;
                this._toHitNumerator = 1.0;
                _Image = "Content\\Aircraft\\TBF";
                _Name = "TBF";
            _aircraftDescription = "TorpedoB";
            }

            // Replaces the name set in either branch, so _Name always ends as the generic label
            // Torpedo.
            _Name = "Torpedo";
        }

        /// <summary>
        /// Switches after turn 17: attack goes from 1 to 2, defense from 50 to 100 and accuracy
        /// from 0.8 to 0.9.
        /// </summary>
        private void SetvaluesForRNTorpedoBomber()
        {
            if (_turnNo <= 17)
            {
                this._attack = 1;
                this._defense = 50;
                this._speed = 130;
                this._maxRange = 300;
                this._Ordnance = "18in Torpedo";
                this._Penetration = 0;
                this._Damage = 150;
                this._Accuracy = 0.8;
                this._toHitNumerator = 1.0;
                _Image = "Content\\Aircraft\\TBF";
                _Name = "Swordfish";
                _aircraftDescription = "TorpedoB";
            }
            else
            {
                this._attack = 2;
                this._defense = 100;
                this._speed = 130;
                this._maxRange = 300;
                this._Ordnance = "18in Torpedo";
                this._Penetration = 0;
                this._Damage = 150;
                this._Accuracy = 0.9;
                this._toHitNumerator = 1.0;
                _Image = "Content\\Aircraft\\TBF";
                _Name = "Barracuda";
                _aircraftDescription = "TorpedoB";
            }

            _Name = "Torpedo";
        }

        /// <summary>
        /// Accuracy stays 0.6 in both bands; the turn-17 switch changes only attack and defense.
        /// </summary>
        private void SetvaluesForOtherAlliedTorpedoBomber()
        {
            if (_turnNo <= 17)
            {
                this._attack = 1;
                this._defense = 50;
                this._speed = 130;
                this._maxRange = 300;
                this._Ordnance = "Mk 13 Torpedo";
                this._Penetration = 0;
                this._Damage = 150;
                this._Accuracy = 0.6;
                this._toHitNumerator = 1.0;
                _Image = "Content\\Aircraft\\TBF";
                _Name = "Torpedo";
                _aircraftDescription = "TorpedoB";
            }
            else
            {
                this._attack = 2;
                this._defense = 105;
                this._speed = 130;
                this._maxRange = 300;
                this._Ordnance = "Mk 13 Torpedo";
                this._Penetration = 0;
                this._Damage = 150;
                this._Accuracy = 0.6;
                this._toHitNumerator = 1.0;
                _Image = "Content\\Aircraft\\TBF";
                _Name = "Torpedo";
                _aircraftDescription = "TorpedoB";
            }
            _Name = "Torpedo";
        }

        /// <summary>
        /// USN and RN have their own profiles. RAN, DN, IJN, MIXED and any other nationality share
        /// the fallback.
        /// </summary>
        private void SetValuesForAlliedTorpedoBomber()
        {
            switch (this._nationality)
            {
                case nationality.USN:
                    this.SetvaluesForUSNTorpedoBomber();
                    break;
                case nationality.RN:
                    this.SetvaluesForRNTorpedoBomber();
                    break;
                case nationality.RAN:
                case nationality.DN:
                case nationality.IJN:
                case nationality.MIXED:
                default:
                    this.SetvaluesForOtherAlliedTorpedoBomber();
                    break;
            }
        }
        #endregion

        #region Allied LandFighter
        /// <summary>
        /// Turn 11 is the last early turn. Like every land-based profile, this one also sets
        /// _CombatEfficiency to 1.0, so rebuilding stats discards any efficiency that was stored.
        /// </summary>
        private void SetValuesForUSLandFighter()
        {
            if (_turnNo <= 11)
            {
                this._attack = 10;
                this._defense = 75;
                this._speed = 190;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\P40";
                _Name = "P-40";
               _aircraftDescription = "Fighter";
            }
            else
            {
                this._attack = 20;
                this._defense = 110;
                this._speed = 190;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\P40";
                _Name = "P-38";
                _aircraftDescription = "Fighter";
            }

            // The generic label replaces the model name chosen in the branch above.
            _Name = "Fighter";
            _CombatEfficiency = 1.0;
        }

        /// <summary>
        /// Switches after turn 7; attack rises from 15 to 20 while defense falls from 90 to 75.
        /// </summary>
        private void SetValuesForBritishLandFighter()
        {
            if (_turnNo <= 7)
            {
                this._attack = 15;
                this._defense = 90;
                this._speed = 190;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\P40";
                _Name = "Hurricane";
                _aircraftDescription = "Fighter";
            }
            else
            {
                this._attack = 20;
                this._defense = 75;
                this._speed = 190;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\P40";
                _Name = "Spitfire";
                _aircraftDescription = "Fighter";
            }
            _Name = "Fighter";
            _CombatEfficiency = 1.0;
        }

        /// <summary>
        /// Switches after turn 14; attack goes from 10 to 18 and defense from 100 to 110.
        /// </summary>
        private void SetValuesForAustralianLandFighter()
        {
            if (_turnNo <= 14)
            {
                this._attack = 10;
                this._defense = 100;
                this._speed = 190;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\P40";
                _Name = "Wirraway";
                _aircraftDescription = "Fighter";
            }
            else
            {
                this._attack = 18;
                this._defense = 110;
                this._speed = 190;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\P40";
                _Name = "Boomerang";
                _aircraftDescription = "Fighter";
            }
            _Name = "Fighter";
            _CombatEfficiency = 1.0;
        }

        /// <summary>
        /// Switches after turn 20; attack goes from 10 to 15 and defense from 75 to 80.
        /// </summary>
        private void SetValuesForDutchLandFighter()
        {
            if (_turnNo <= 20)
            {
                this._attack = 10;
                this._defense = 75;
                this._speed = 190;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\P40";
                _Name = "Brewster";
                _aircraftDescription = "Fighter";
            }
            else
            {
                this._attack = 15;
                this._defense = 80;
                this._speed = 190;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\P40";
                _Name = "Kittyhawk";
                _aircraftDescription = "Fighter";
            }
            _Name = "Fighter";
            _CombatEfficiency = 1.0;
        }

        /// <summary>
        /// Same figures and the same turn-11 threshold as the US profile.
        /// </summary>
        private void SetValuesForOtherAlliedLandFighter()
        {
            if (_turnNo <= 11)
            {
                this._attack = 10;
                this._defense = 75;
                this._speed = 190;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\P40";
                _Name = "Fighter";
                _aircraftDescription = "Fighter";
            }
            else
            {
                this._attack = 20;
                this._defense = 110;
                this._speed = 190;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\P40";
                _Name = "Fighter";
                _aircraftDescription = "Fighter";
            }
            _Name = "Fighter";
            _CombatEfficiency = 1.0;
        }

        /// <summary>
        /// RN and RNZN share the British profile, and RAN and DN each have their own. MIXED and any
        /// nationality not listed use the fallback.
        /// </summary>
        private void SetValuesForAlliedLandFighter()
        {
            switch (this._nationality)
            {
                case nationality.USN:
                    this.SetValuesForUSLandFighter();
                    break;
                case nationality.RN:
                case nationality.RNZN:
                    this.SetValuesForBritishLandFighter();
                    break;
                case nationality.RAN:
                    this.SetValuesForAustralianLandFighter();
                    break;
                case nationality.DN:
                    this.SetValuesForDutchLandFighter();
                    break;
                case nationality.MIXED:
                default:
                    this.SetValuesForOtherAlliedLandFighter();
                    break;
            }
        }
        #endregion

        #region allied LevelBombers
        /// <summary>
        /// After turn 7, damage rises from 24 to 36, accuracy from 0.8 to 1.0 and _toHitNumerator
        /// from 1 to 2, while defense falls from 200 to 180. Their range of 800 is twice the land
        /// fighters' 400, which matters for the range cutoff in CalcDropOut.
        /// </summary>
        private void SetValuesForUSLevelBomber()
        {
            if (_turnNo <= 7)
            {
                this._attack = 4;
                this._defense = 200;
                this._speed = 200;
                this._maxRange = 800;
                this._Ordnance = "1,000 lb bombs";
                this._Penetration = 6;
                this._Damage = 24;
                this._Accuracy = 0.8;
                this._toHitNumerator = 1.0;
                _Image = "Content\\Aircraft\\B24";
                _Name = "B-17";
                _aircraftDescription = "Bomber";
            }
            else
            {
                this._attack = 4;
                this._defense = 180;
                this._speed = 200;
                this._maxRange = 800;
                this._Ordnance = "1,000 lb bombs";
                this._Penetration = 6;
                this._Damage = 36;
                this._Accuracy = 1.0;
                this._toHitNumerator = 2.0;
                _Image = "Content\\Aircraft\\B24";
                _Name = "B-24";
            _aircraftDescription = "Bomber";
            }
            _Name = "Bomber";
            _CombatEfficiency = 1.0;
        }

        /// <summary>
        /// Switches after turn 14: defense goes from 100 to 180, damage from 18 to 24 and accuracy
        /// from 0.8 to 1.0.
        /// </summary>
        private void SetValuesForBritishLevelBomber()
        {
            if (_turnNo <= 14)
            {
                this._attack = 3;
                this._defense = 100;
                this._speed = 200;
                this._maxRange = 800;
                this._Ordnance = "1,000 lb bombs";
                this._Penetration = 6;
                this._Damage = 18;
                this._Accuracy = 0.8;
                this._toHitNumerator = 1.0;
                _Image = "Content\\Aircraft\\B24";
                _Name = "Blenheim";
                _aircraftDescription = "Bomber";
            }
            else
            {
                this._attack = 4;
                this._defense = 180;
                this._speed = 200;
                this._maxRange = 800;
                this._Ordnance = "1,000 lb bombs";
                this._Penetration = 6;
                this._Damage = 24;
                this._Accuracy = 1.0;
                this._toHitNumerator = 2.0;
                _Image = "Content\\Aircraft\\B24";
                _Name = "Liberator";
                _aircraftDescription = "Bomber";
            }
            _Name = "Bomber";
            _CombatEfficiency = 1.0;
        }

        /// <summary>
        /// Switches after turn 14. Damage stays at 18, while attack jumps from 3 to 15 and defense
        /// from 100 to 140.
        /// </summary>
        private void SetValuesForAustralianLevelBomber()
        {
            if (_turnNo <= 14)
            {
                this._attack = 3;
                this._defense = 100;
                this._speed = 200;
                this._maxRange = 800;
                this._Ordnance = "1,000 lb bombs";
                this._Penetration = 6;
                this._Damage = 18;
                this._Accuracy = 0.8;
                this._toHitNumerator = 1.0;
                _Image = "Content\\Aircraft\\B24";
                _Name = "Hudson";
                _aircraftDescription = "Bomber";
            }
            else
            {
                this._attack = 15;
                this._defense = 140;
                this._speed = 200;
                this._maxRange = 800;
                this._Ordnance = "1,000 lb bombs";
                this._Penetration = 6;
                this._Damage = 18;
                this._Accuracy = 1.0;
                this._toHitNumerator = 2.0;
                _Image = "Content\\Aircraft\\B24";
                _Name = "Beaufort";
                _aircraftDescription = "Bomber";
            }
            _Name = "Bomber";
            _CombatEfficiency = 1.0;
        }

        /// <summary>
        /// Switches after turn 14. _toHitNumerator stays at 1 in both bands, unlike the other
        /// Allied level bombers.
        /// </summary>
        private void SetValuesForDutchLevelBomber()
        {
            if (_turnNo <= 14)
            {
                this._attack = 2;
                this._defense = 150;
                this._speed = 200;
                this._maxRange = 800;
                this._Ordnance = "1,000 lb bombs";
                this._Penetration = 6;
                this._Damage = 18;
                this._Accuracy = 0.7;
                this._toHitNumerator = 1.0;
                _Image = "Content\\Aircraft\\B24";
                _Name = "Martin";
                _aircraftDescription = "Bomber";
            }
            else
            {
                this._attack = 3;
                this._defense = 100;
                this._speed = 200;
                this._maxRange = 800;
                this._Ordnance = "1,000 lb bombs";
                this._Penetration = 6;
                this._Damage = 18;
                this._Accuracy = 0.9;
                this._toHitNumerator = 1.0;
                _Image = "Content\\Aircraft\\B24";
                _Name = "Hudson";
                _aircraftDescription = "Bomber";
            }
            _Name = "Bomber";
            _CombatEfficiency = 1.0;
        }

        /// <summary>
        /// Same figures as the US profile, but the switch comes after turn 11 rather than turn 7.
        /// </summary>
        private void SetValuesForOtherAlliedLevelBomber()
        {
            if (_turnNo <= 11)
            {
                this._attack = 4;
                this._defense = 200;
                this._speed = 200;
                this._maxRange = 800;
                this._Ordnance = "1,000 lb bombs";
                this._Penetration = 6;
                this._Damage = 24;
                this._Accuracy = 0.8;
                this._toHitNumerator = 1.0;
                _Image = "Content\\Aircraft\\B24";
                _Name = "Bomber";
                _aircraftDescription = "Bomber";
            }
            else
            {
                this._attack = 4;
                this._defense = 180;
                this._speed = 200;
                this._maxRange = 800;
                this._Ordnance = "1,000 lb bombs";
                this._Penetration = 6;
                this._Damage = 36;
                this._Accuracy = 1.0;
                this._toHitNumerator = 2.0;
                _Image = "Content\\Aircraft\\B24";
                _Name = "Bomber";
                _aircraftDescription = "Bomber";
            }
            _Name = "Bomber";
            _CombatEfficiency = 1.0;
        }

        private void SetValuesForAlliedLevelBomber()
        {
            switch (this._nationality)
            {
                case nationality.USN:
                    this.SetValuesForUSLevelBomber();
                    break;
                case nationality.RN:
                case nationality.RNZN:
                    this.SetValuesForBritishLevelBomber();
                    break;
                case nationality.RAN:
                    this.SetValuesForAustralianLevelBomber();
                    break;
                case nationality.DN:
                    this.SetValuesForDutchLevelBomber();
                    break;
                case nationality.MIXED:
                default:
                    this.SetValuesForOtherAlliedLevelBomber();
                    break;
            }
            // Sets the generic name again after dispatch; each profile already ends on this same
            // value.
            _Name = "Bomber";
        }
        #endregion

        #region Japanese CarrierFighter
        /// <summary>
        /// Has three bands: up to turn 6, turns 7 to 22, and turn 23 on. Attack goes 40, 30, 35
        /// across them, while defense 60, speed 200 and range 400 stay fixed. _CombatEfficiency is
        /// not touched, so a loaded efficiency survives a rebuild.
        /// </summary>
        private void SetValuesForJapaneseCarrierFighter()
        {
            if (_turnNo <= 6)
            {
                this._attack = 40;
                this._defense = 60;
                this._speed = 200;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\Zero";
                _Name = "Zero";
                _aircraftDescription = "Fighter";
            }
            else if (_turnNo <= 22)
            {
                this._attack = 30;
                this._defense = 60;
                this._speed = 200;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\Zero";
                _Name = "Zero";
                _aircraftDescription = "Fighter";
            }
            else
            {
                this._attack = 35;
                this._defense = 60;
                this._speed = 200;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\Zero";
                _Name = "Zero";
                _aircraftDescription = "Fighter";
            }

            _Name = "Fighter";
        }
        #endregion

        #region Japanese DiveBomber
        /// <summary>
        /// Accuracy is 1.3 up to turn 6 and 1.0 after that. After turn 24, attack rises from 1 to 2
        /// and defense from 75 to 80. Penetration 4 and damage 13 hold throughout.
        /// </summary>
        private void SetValuesForJapaneseDiveBomber()
        {
            if (_turnNo <= 6)
            {
                this._attack = 1;
                this._defense = 75;
                this._speed = 160;
                this._maxRange = 400;
                this._Ordnance = "550 lb bomb";
                this._Penetration = 4;
                this._Damage = 13;
                this._Accuracy = 1.3;
                this._toHitNumerator = 3.0;
                _Image = "Content\\Aircraft\\Val";
                _Name = "Val";
                _aircraftDescription = "DiveB";
            }
            else if (_turnNo <= 24)
            {
                this._attack = 1;
                this._defense = 75;
                this._speed = 160;
                this._maxRange = 400;
                this._Ordnance = "550 lb bomb";
                this._Penetration = 4;
                this._Damage = 13;
                this._Accuracy = 1.0;
                this._toHitNumerator = 3.0;
                _Image = "Content\\Aircraft\\Val";
                _Name = "Val";
                _aircraftDescription = "DiveB";
            }
            else
            {
                this._attack = 2;
                this._defense = 80;
                this._speed = 160;
                this._maxRange = 400;
                this._Ordnance = "550 lb bomb";
                this._Penetration = 4;
                this._Damage = 13;
                this._Accuracy = 1.0;
                this._toHitNumerator = 3.0;
                _Image = "Content\\Aircraft\\Val";
                _Name = "Judy";
                _aircraftDescription = "DiveB";
            }

            _Name = "Dive";
        }
        #endregion

        #region Japanese TorpedoBomber
        /// <summary>
        /// The bands end at turns 6 and 25. Accuracy is 1.3 and then 1.0, and the last band raises
        /// attack to 2 and defense to 100. _toHitNumerator stays at 1.5 in all three.
        /// </summary>
        private void SetValuesForJapaneseTorpedoBomber()
        {
            if (_turnNo <= 6)
            {
                this._attack = 1;
                this._defense = 75;
                this._speed = 140;
                this._maxRange = 400;
                this._Ordnance = "Type 91 Torpedo";
                this._Penetration = 0; 
                this._Damage = 150;
                this._Accuracy = 1.3;
                this._toHitNumerator = 1.5;
                _Image = "Content\\Aircraft\\Kate";
                _Name = "Kate";
                _aircraftDescription = "TorpedoB";
            }
            else if (_turnNo <= 25)
            {
                this._attack = 1;
                this._defense = 75;
                this._speed = 140;
                this._maxRange = 400;
                this._Ordnance = "Type 91 Torpedo";
                this._Penetration = 0;
                this._Damage = 150;
                this._Accuracy = 1.0;
                this._toHitNumerator = 1.5;
                _Image = "Content\\Aircraft\\Kate";
                _Name = "Kate";
                _aircraftDescription = "TorpedoB";
            }
            else
            {
                this._attack = 2;
                this._defense = 100;
                this._speed = 140;
                this._maxRange = 400;
                this._Ordnance = "Type 91 Torpedo";
                this._Penetration = 0;
                this._Damage = 150;
                this._Accuracy = 1.0;
                this._toHitNumerator = 1.5;
                _Image = "Content\\Aircraft\\Kate";
                _Name = "Jill";
                _aircraftDescription = "TorpedoB";
            }

            _Name = "Torpedo";
        }
        #endregion


        #region Japanese LandFighter
        /// <summary>
        /// A single switch after turn 33 raises attack from 28 to 40, with everything else
        /// constant. Efficiency is set back to 1.0.
        /// </summary>
        private void SetValuesForJapaneseLandFighter()
        {
            if (_turnNo <= 33)
            {
                this._attack = 28;
                this._defense = 75;
                this._speed = 200;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\Frank";
                _Name = "Oscar";
                _aircraftDescription = "Fighter";
            }
            else
            {
                this._attack = 40;
                this._defense = 75;
                this._speed = 200;
                this._maxRange = 400;
                this._Ordnance = "none";
                this._Penetration = 0;
                this._Damage = 0;
                this._toHitNumerator = 0.0;
                _Image = "Content\\Aircraft\\Frank";
                _Name = "Frank";
                _aircraftDescription = "Fighter";
            }

            _Name = "Fighter";
            _CombatEfficiency = 1.0;
        }
        #endregion

        #region Japanese LevelBomber
        /// <summary>
        /// Has the longest range of any profile here, 1000. After turn 20, defense goes from 110 to
        /// 120, damage from 20 to 30, accuracy from 0.9 to 1.1 and _toHitNumerator from 1.5 to 2.5.
        /// </summary>
        private void SetValuesForJapaneseLevelBomber()
        {
            if (_turnNo <= 20)
            {
                this._attack = 2;
                this._defense = 110;
                this._speed = 170;
                this._maxRange = 1000;
                this._Ordnance = "1,700lb bomb";
                this._Penetration = 10;
                this._Damage = 20;
                this._Accuracy = 0.9;
                this._toHitNumerator = 1.5;
                _Image = "Content\\Aircraft\\Betty";
                _Name = "Betty";
                _aircraftDescription = "Bomber";
            }
            else
            {
                this._attack = 2;
                this._defense = 120;
                this._speed = 170;
                this._maxRange = 1000;
                this._Ordnance = "1,700lb bomb";
                this._Penetration = 10;
                this._Damage = 30;
                this._Accuracy = 1.1;
                this._toHitNumerator = 2.5;
                _Image = "Content\\Aircraft\\Betty";
                _Name = "Betty";
                _aircraftDescription = "Bomber";
            }

            _Name = "Bomber";
            _CombatEfficiency = 1.0;
        }
        #endregion

        /// <summary>
        /// Thins _numAttacking for a strike flown at _strikeRange. Nothing here resets
        /// _numAttacking to _numPlanes, so reductions from earlier calls carry over into later
        /// ones.
        /// </summary>
        public void CalcDropOut()
        {
            double dropOutBasePct;

            // A range exactly equal to _maxRange still flies; only a strictly greater range
            // cancels the attack.
            if (_strikeRange > _maxRange)
            {
                _numAttacking = 0;
                return;
            }

            // Gives 0.02 percent per unit of range; for example, a 300 nm strike gives 0.06.
            dropOutBasePct = (0.02 * _strikeRange) / 100.0;
            // At efficiency 1.0 this adds nothing. A 200 nm strike at efficiency 0.9 gives 0.04 +
            // 0.1 = 0.14 per plane. If the total reaches 1 or more, every roll succeeds, since
            // NextDouble stays below 1.
            dropOutBasePct += (1.0 - _CombatEfficiency);


            // Rolls once for every plane in the squadron, not once per attacker. The _numAttacking
            // > 0 test stops the unsigned count from going below zero when more rolls succeed than
            // there are planes still attacking.
            for (int i = 0; i < (int)_numPlanes; ++i)
            {
                if (rand.NextDouble() < dropOutBasePct && _numAttacking > 0)
                {
                    _numAttacking = _numAttacking - 1;
                }
            }
        }


        public override bool ApplySnapshot(ElementSnapshot snapshot)
        {
            bool result = false;

            // A snapshot of any other type gives false and changes nothing.
            AirSquadronSnapshot snap = snapshot as AirSquadronSnapshot;
            if (snap != null)
            {
                // Squadron fields are written only if the base accepts the snapshot.
                // _gridAssignment, _airGrid and _strikeRange are not touched.
                result = base.ApplySnapshot(snapshot);

                if (result)
                {
                    _numPlanes = snap._numPlanes;
                    _type = snap._type;
                    _turnNo = snap._turnNo;
                    _numAttacking = snap._numAttacking;
                    PendingLosses = snap.PendingLosses;
                    _CombatEfficiency = snap._CombatEfficiency;

                    // Needed because the snapshot carries only the stored inputs, not the derived
                    // stats, so the profile must be rebuilt for the snapshot's type and turn.
                    SetValuesForSquadron();
                }
            }

            return result;
        }
    }
}
