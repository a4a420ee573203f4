/*
 * Copies a Ship's damage, fighter, dive-bomber and torpedo-bomber counts and troop strength into a
 * snapshot, and writes and reads them as XML attributes. On replay, UpdateListMembership sets
 * _bAttackList by looking for the ship in its side's screen list of the battle turn.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace NORRIREL.Elements
{
    /// <summary>
    /// A ship's damage, aircraft and troops at the start of a PBEM battle turn.
    /// </summary>
    public class ShipSnapshot : ElementSnapshot
    {
        public uint Damage;
        public uint NumFighters;
        public uint NumDiveBombers;
        public uint NumTorpBombers;
        public uint TroopStrength;

        /// <summary>
        /// With no ship, IDAppliesTo, side and the counts keep their defaults until SetAttribute
        /// fills them.
        /// </summary>
        public ShipSnapshot()
            : base("ShipSnapshot", null)
        {
        }

        /// <summary>
        /// s must not be null: the base accepts null, but reading s.Damage here would throw.
        /// </summary>
        public ShipSnapshot(Ship s)
            : base("ShipSnapshot", s)
        {
            Damage = s.Damage;
            NumFighters = s.NumFighters;
            NumDiveBombers = s.NumDiveBombers;
            NumTorpBombers = s.NumTorpBombers;
            TroopStrength = s.TroopStrength;
        }

        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);

            // UInt32.Parse throws on a negative or non-numeric value. Names not listed here are
            // left to the base class.
            if (ciCompare.Compare(AttrName, "Damage") == 0)
                Damage = UInt32.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "NumFighters") == 0)
                NumFighters = UInt32.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "NumDiveBombers") == 0)
                NumDiveBombers = UInt32.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "NumTorpBombers") == 0)
                NumTorpBombers = UInt32.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "TroopStrength") == 0)
                TroopStrength = UInt32.Parse(AttrValue);
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            // These names must match those SetAttribute recognises so that a snapshot survives the
            // round trip.
            WriteAttributeNameValue(writer, "Damage", Damage.ToString());
            WriteAttributeNameValue(writer, "NumFighters", NumFighters.ToString());
            WriteAttributeNameValue(writer, "NumDiveBombers", NumDiveBombers.ToString());
            WriteAttributeNameValue(writer, "NumTorpBombers", NumTorpBombers.ToString());
            WriteAttributeNameValue(writer, "TroopStrength", TroopStrength.ToString());
        }

        /// <summary>
        /// A ship goes back to its side's line unless it was screening.
        /// </summary>
        public override void UpdateListMembership(PBEM_BattleTurn bt)
        {
            // A null battle turn leaves _bAttackList unchanged.
            if (bt != null)
            {
                // Allies use the Allied screen list, and any other side uses the Japanese list.
                List<Ship> screen = side == sides.Allies ? bt._AlliedScreenShips : bt._JapaneseScreenShips;
                // The flag is true unless the ID is found. For example, an Allied snapshot with
                // IDAppliesTo 12, where _AlliedScreenShips holds a ship with ID 12, ends with
                // _bAttackList false.
                _bAttackList = true;
                if (screen != null)
                {
                    foreach (Ship s in screen)
                    {
                        if (s.ID == IDAppliesTo)
                            _bAttackList = false;
                    }
                }
            }
        }
    }
}
