/*
 * Captures a squadron's plane count, type, turn, attackers, pending losses and combat efficiency,
 * and saves them as XML attributes. SetAttribute reads them back by case-insensitive name after
 * the base class has handled the shared attributes. For air battle turns it marks the snapshot as
 * an attack target unless the squadron sits in its own side's CAP list. A snapshot can also build
 * a new AirSquadron that carries the snapshot's ID.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using System.Xml;
using System.Globalization;
using NORRIREL.Elements;


namespace NORRIREL.Elements
{
    public class AirSquadronSnapshot : ElementSnapshot
    {
        public uint _numPlanes;
        public AirSquadron.type _type;
        public uint _turnNo;
        public uint _numAttacking;
        public uint PendingLosses;
        public double _CombatEfficiency;
        /// <summary>
        /// Used when loading. The source element is null, and the fields keep their default values
        /// until SetAttribute fills them in.
        /// </summary>
        public AirSquadronSnapshot() : base("ShipSnAirSquadronSnapshotapshot", null)
        {
        }
        public AirSquadronSnapshot(AirSquadron squadron) : base("AirSquadronSnapshot", squadron)
        {
            this._numPlanes = squadron._numPlanes;
            this._type = squadron._type;
            this._turnNo = squadron._turnNo;
            this._numAttacking = squadron._numAttacking;
            this.PendingLosses = squadron.PendingLosses;
            this._CombatEfficiency = squadron._CombatEfficiency;
        }

        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);

            // An unrecognised type name leaves _type unchanged.
            if (ciCompare.Compare(AttrName, "_type") == 0)
            {
                if (ciCompare.Compare(AttrValue, "CarrierFighter") == 0)
                    this._type = AirSquadron.type.CarrierFighter;
                else if (ciCompare.Compare(AttrValue, "DiveBomber") == 0)
                    this._type = AirSquadron.type.DiveBomber;
                else if (ciCompare.Compare(AttrValue, "TorpedoBomber") == 0)
                    this._type = AirSquadron.type.TorpedoBomber;
                else if (ciCompare.Compare(AttrValue, "LandFighter") == 0)
                    this._type = AirSquadron.type.LandFighter;
                else if (ciCompare.Compare(AttrValue, "LevelBomber") == 0)
                    this._type = AirSquadron.type.LevelBomber;

            }
            else if (ciCompare.Compare(AttrName, "_turnNo") == 0)
            {
                // Counts are parsed with UInt32.Parse, which throws on a negative or non-numeric
                // value.
                this._turnNo = UInt32.Parse(AttrValue);

            }
            else if (ciCompare.Compare(AttrName, "_numPlanes") == 0)
            {
                this._numPlanes = UInt32.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_numAttacking") == 0)
            {
                this._numAttacking = UInt32.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "PendingLosses") == 0)
            {
                this.PendingLosses = UInt32.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "_CombatEfficiency") == 0)
            {
                // Combat efficiency is read and written with the invariant culture, so saved files
                // parse the same under any locale.
                this._CombatEfficiency = Double.Parse(AttrValue, CultureInfo.InvariantCulture);
            }
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            this.WriteAttributeNameValue(writer, "_type", this._type.ToString());
            this.WriteAttributeNameValue(writer, "_turnNo", this._turnNo.ToString());
            this.WriteAttributeNameValue(writer, "_numPlanes", this._numPlanes.ToString());
            this.WriteAttributeNameValue(writer, "_numAttacking", this._numAttacking.ToString());
            this.WriteAttributeNameValue(writer, "PendingLosses", this.PendingLosses.ToString());
            this.WriteAttributeNameValue(writer, "_CombatEfficiency", this._CombatEfficiency.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// A null list counts as not containing the ID.
        /// </summary>
        protected bool IsSquadIDInList(UInt32 idToCheck, List<AirSquadron> listToCheck)
        {
            if (listToCheck != null)
            {
                foreach (AirSquadron squad in listToCheck)
                {
                    if (squad.ID == idToCheck)
                        return true;
                }
            }
            return false;
        }
        public override void UpdateListMembership(PBEM_BattleTurn bt)
        {
            // Outside air turns, and when bt is null, _bAttackList keeps its previous value.
            if (bt != null && bt._actionType == PBEM_BattleTurn.ActionType.air)
            {
                AirSquadron sq = _elementCreatedFrom as AirSquadron;
                // Allies check the allied CAP list and any other side checks the Japanese one.
                List<AirSquadron> trustList = this.side == sides.Allies ? bt._AlliedAirSquadronsCAP:bt._JapaneseAirSquadronsCAP;
                // A snapshot not made from an AirSquadron always goes on the attack list.
                if (sq != null && IsSquadIDInList(sq.ID, trustList))
                    _bAttackList = false;
                else
                    _bAttackList = true;
            }
        }
        /// <summary>
        /// The ID comes from IDAppliesTo. The result is null when ApplySnapshot reports failure, so
        /// callers must check for null.
        /// </summary>
        public AirSquadron CreateSquadronFromSnapshot()
        {
            AirSquadron sq = new AirSquadron();
            sq.ID = IDAppliesTo;
            if (sq.ApplySnapshot(this))
                return sq;
            else
                return null;
        }
    }
}
