//------------------------------------------------------------------------------//
//                        File: LocationSnapshot.cs                             //
//                        Project: WPP                                          //
//                        Classes: LocationSnapshot                             //
//                                                                              //
// 																				//
//------------------------------------------------------------------------------//
//                         Desc                                                 //
// 	Snapshot class for WPPSL.											 		//
//                                                                              //
//------------------------------------------------------------------------------//
//                        Includes                                              //
using System;
using System.Xml;

namespace NORRIREL.Elements
{
    /// <summary>
    /// Records a Location's state as flat public fields that can be filled from a live Location or
    /// from attribute name/value strings, and written back out as XML attributes; the base
    /// ElementSnapshot is given the element name "LocationSnapshot".
    /// </summary>
    internal class LocationSnapshot : ElementSnapshot
    {
        /// <summary>
        /// Stored and read back by member name through ToString and Enum.Parse, so renaming a sides
        /// member stops earlier written values from being read.
        /// </summary>
        public sides NewSide;

        public uint Airplanes;
        public uint KnockedOut;
        /// <summary>
        /// Written and read under the attribute name "DefenseValue", not "PortValue"; both
        /// directions use that name, so they must change together.
        /// </summary>
        public uint PortValue;
        public uint oldPortValue;
        public uint PatrolRequired;

        public uint BombHits;
        public uint BaseDamage;
        public bool AttackedByAir;

        /// <summary>
        /// Copied and parsed independently of MaxDaysOfAction; nothing here keeps one at or below
        /// the other.
        /// </summary>
        public uint DaysOfAction;
        public uint MaxDaysOfAction;
        public bool bRaidInProgress;
        public bool _raidComplete;

        public uint InvasionProgress;
        public ushort InvasionTarget;
        public bool InvasionFailedThisTurn;
        public bool InvasionPostponedThisTurn;
        /// <summary>
        /// Average combat efficiency of the attacking ships as a whole number on a step of 5; stays
        /// 0 when the location reports no attackers.
        /// </summary>
        public ushort AttackerCE;

        public bool _bAttackersWithdrew;
        public bool _bDefendersWithdrew;
        public Location.ActionDecision DefenderActionDecision;
        public Location.ActionDecision AttackerActionDecision;

        /// <summary>
        /// Both values are ushort, so ushort.Parse rejects negative or over-65535 text when they
        /// are read back.
        /// </summary>
        public ushort AlliedMissionAggressiveness;
        public ushort JapaneseMissionAggressiveness;

        /// <summary>
        /// Creates a snapshot with no source location; every field keeps its default (0, false, or
        /// the enum's zero value) until SetAttribute assigns it.
        /// </summary>
        public LocationSnapshot()
            : base("LocationSnapshot", null)
        {
        }
        /// <summary>
        /// Copies each field straight from the given Location, whose members are read directly, so
        /// loc must not be null; RaidComplete, AttackersWithdrew and DefendersWithdrew land in the
        /// underscore-named fields.
        /// </summary>
        public LocationSnapshot(Location loc)
            : base("LocationSnapshot", loc)
        {
            NewSide = loc.NewSide;
            Airplanes = loc.Airplanes;
            KnockedOut = loc.KnockedOut;
            PortValue = loc.PortValue;
            oldPortValue = loc.oldPortValue;
            PatrolRequired = loc.PatrolRequired;
            DaysOfAction = loc.DaysOfAction;
            MaxDaysOfAction = loc.MaxDaysOfAction;
            BombHits = loc.BombHits;
            BaseDamage = loc.BaseDamage;
            AttackedByAir = loc.AttackedByAir;
            bRaidInProgress = loc.bRaidInProgress;
            _raidComplete = loc.RaidComplete;
            InvasionProgress = loc.InvasionProgress;
            InvasionTarget = loc.InvasionTarget;
            InvasionFailedThisTurn = loc.InvasionFailedThisTurn;
            InvasionPostponedThisTurn = loc.InvasionPostponedThisTurn;
            // AttackerCE is only assigned when AttackingShipsPresent returns a list; with null it
            // keeps its default of 0.
            SortedShipList attackers = loc.AttackingShipsPresent();
            if (attackers != null)
            {
                double CE = attackers.AvgCombatEfficiency();
                // Scales the average by 20, rounds to the nearest whole number (Math.Round sends
                // exact halves to the even integer), then multiplies by 5: 0.87 * 20 = 17.4,
                // rounds to 17, times 5 gives 85.
                int CEroundedDown = (int)Math.Round(CE * 20.0, 0);
                CEroundedDown *= 5;
                AttackerCE = (ushort)CEroundedDown;
            }

            _bAttackersWithdrew = loc.AttackersWithdrew;
            _bDefendersWithdrew = loc.DefendersWithdrew;
            DefenderActionDecision = loc.DefenderActionDecision;
            AttackerActionDecision = loc.AttackerActionDecision;
            AlliedMissionAggressiveness = loc.AlliedMissionAggressiveness;
            JapaneseMissionAggressiveness = loc.JapaneseMissionAggressiveness;
        }

        /// <summary>
        /// Assigns at most one field from a named attribute string. Names are tested in sequence
        /// and the first match returns; a name matching none leaves this snapshot unchanged.
        /// </summary>
        public override void SetAttribute(string AttrName, string AttrValue)
        {
            // The base class sees every attribute, whether or not a branch below also matches it.
            base.SetAttribute(AttrName, AttrValue);

            // A Compare result of 0 counts as a match. uint.Parse throws on empty, non-numeric,
            // negative or over-range text, so a bad value raises an exception rather than leaving
            // the field at a default.
            if (ciCompare.Compare(AttrName, "airplanes") == 0)
            {
                Airplanes = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "NewSide") == 0)
            {
                // Enum.Parse accepts the member name that ToString wrote, or a numeric string, and
                // throws ArgumentException on an unknown name.
                NewSide = (sides)System.Enum.Parse(typeof(sides), AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "KnockedOut") == 0)
            {
                KnockedOut = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "DaysOfAction") == 0)
            {
                DaysOfAction = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "MaxDaysOfAction") == 0)
            {
                MaxDaysOfAction = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "DefenseValue") == 0)
            {
                PortValue = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "oldPortValue") == 0)
            {
                oldPortValue = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "PatrolRequired") == 0)
            {
                PatrolRequired = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "BombHits") == 0)
            {
                BombHits = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "BaseDamage") == 0)
            {
                BaseDamage = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "AttackedByAir") == 0)
            {
                // Boolean.Parse accepts "True" or "False" in any letter case, which matches the
                // bool.ToString output written out, and throws on anything else.
                AttackedByAir = Boolean.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "bRaidInProgress") == 0)
            {
                bRaidInProgress = Boolean.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "InvasionFailedThisTurn") == 0)
            {
                InvasionFailedThisTurn = Boolean.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "InvasionPostponedThisTurn") == 0)
            {
                InvasionPostponedThisTurn = Boolean.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "InvasionProgress") == 0)
            {
                InvasionProgress = uint.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "InvasionTarget") == 0)
            {
                // ushort.Parse limits the value to 0..65535; a larger stored number throws
                // OverflowException.
                InvasionTarget = ushort.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "AttackerCE") == 0)
            {
                AttackerCE = ushort.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "_bAttackersWithdrew") == 0)
            {
                _bAttackersWithdrew = Boolean.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "_bDefendersWithdrew") == 0)
            {
                _bDefendersWithdrew = Boolean.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "DefenderActionDecision") == 0)
            {
                // Both decisions use the nested Location.ActionDecision enum and round-trip by
                // member name, so they follow the same renaming rule as NewSide.
                DefenderActionDecision = (Location.ActionDecision)System.Enum.Parse(typeof(Location.ActionDecision), AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "AttackerActionDecision") == 0)
            {
                AttackerActionDecision = (Location.ActionDecision)System.Enum.Parse(typeof(Location.ActionDecision), AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "_raidComplete") == 0)
            {
                _raidComplete = Boolean.Parse(AttrValue);
                return;
            }
            if (ciCompare.Compare(AttrName, "AlliedMissionAggressiveness") == 0)
            {
                AlliedMissionAggressiveness = ushort.Parse(AttrValue);
                return;
            }
            // JapaneseMissionAggressiveness is the last name tested, so any unmatched attribute
            // falls through here and the method ends without a change.
            if (ciCompare.Compare(AttrName, "JapaneseMissionAggressiveness") == 0)
            {
                JapaneseMissionAggressiveness = ushort.Parse(AttrValue);
                return;
            }
        }

        /// <summary>
        /// Writes all 24 fields as name/value attributes, using the same names SetAttribute tests
        /// for; SetAttribute matches by name, so the order of these calls does not matter to it.
        /// </summary>
        protected override void WriteAttributes(XmlWriter writer)
        {
            // Runs first so the base attributes are emitted before this class's own.
            base.WriteAttributes(writer);

            // Numbers and bools use the default ToString, giving forms such as "42" and "True"
            // that the matching Parse calls in SetAttribute accept.
            WriteAttributeNameValue(writer, "NewSide", NewSide.ToString());
            WriteAttributeNameValue(writer, "KnockedOut", KnockedOut.ToString());
            WriteAttributeNameValue(writer, "DefenseValue", PortValue.ToString());
            WriteAttributeNameValue(writer, "oldPortValue", oldPortValue.ToString());
            WriteAttributeNameValue(writer, "PatrolRequired", PatrolRequired.ToString());
            WriteAttributeNameValue(writer, "airplanes", Airplanes.ToString());
            WriteAttributeNameValue(writer, "BombHits", BombHits.ToString());
            WriteAttributeNameValue(writer, "BaseDamage", BaseDamage.ToString());
            WriteAttributeNameValue(writer, "AttackedByAir", AttackedByAir.ToString());
            WriteAttributeNameValue(writer, "bRaidInProgress", bRaidInProgress.ToString());
            WriteAttributeNameValue(writer, "_raidComplete", _raidComplete.ToString());
            WriteAttributeNameValue(writer, "DaysOfAction", DaysOfAction.ToString());
            WriteAttributeNameValue(writer, "MaxDaysOfAction", MaxDaysOfAction.ToString());
            WriteAttributeNameValue(writer, "AttackerCE", AttackerCE.ToString());
            WriteAttributeNameValue(writer, "InvasionFailedThisTurn", InvasionFailedThisTurn.ToString());
            WriteAttributeNameValue(writer, "InvasionPostponedThisTurn", InvasionPostponedThisTurn.ToString());
            WriteAttributeNameValue(writer, "InvasionProgress", InvasionProgress.ToString());
            WriteAttributeNameValue(writer, "InvasionTarget", InvasionTarget.ToString());
            WriteAttributeNameValue(writer, "_bAttackersWithdrew", _bAttackersWithdrew.ToString());
            WriteAttributeNameValue(writer, "_bDefendersWithdrew", _bDefendersWithdrew.ToString());
            // Enums are written by member name, so reading them back needs the same member names
            // to still exist in Location.ActionDecision.
            WriteAttributeNameValue(writer, "DefenderActionDecision", DefenderActionDecision.ToString());
            WriteAttributeNameValue(writer, "AttackerActionDecision", AttackerActionDecision.ToString());
            WriteAttributeNameValue(writer, "AlliedMissionAggressiveness", AlliedMissionAggressiveness.ToString());
            WriteAttributeNameValue(writer, "JapaneseMissionAggressiveness", JapaneseMissionAggressiveness.ToString());
        }
    }
}
