/*
 * Records one ship's part in a battle. The constructor captures the ship's damage, aircraft count
 * and in-port state when it joins, damage steps such as StSTorpedoAttack add hit counts through
 * the ship's _battleLink, and RecordEndOfBattle copies the final damage, aircraft count and sunk
 * flag. The same fields are saved and loaded either as XML attributes or in a fixed binary order.
 * After loading, SetShipLink must run before the participant is tied to a live ship again.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;

namespace NORRIREL.Elements
{
    /// <summary>
    /// One ship's line in a BattleReport: its state when it joined the battle,
    /// the hits it took and its state at the end. Saved with the report; the ship
    /// itself is saved by ID and linked again by SetShipLink.
    /// </summary>
    public class BattleParticipant : Element
    {
        /// <summary>
        /// Live ship reference. It is null after loading until SetShipLink resolves _shipID.
        /// </summary>
        public Ship _ship;
        /// <summary>
        /// Ship ID kept for saving. It is refreshed from _ship whenever a link exists, and 0 means
        /// there is no ship to link.
        /// </summary>
        private uint _shipID;

        public double _startingDamagePct;
        public double _endingDamagePct;
        public uint _endingAC;
        public bool _bInPort;
        public bool _sunkInBattle;

        public int _numBombHits;
        public int _numTorpHits;
        public int _HeavyShellHits;
        public int _MediumShellHits;

        public BattleParticipant()
            : base("BattleParticipant")
        {
        }

        public BattleParticipant(Ship s)
            : base("BattleParticipant")
        {
            _ship = s;
            _shipID = s.ID;
            _startingDamagePct = s.DamagePct;
            // Ending damage starts equal to starting damage, so a report read before
            // RecordEndOfBattle shows no change.
            _endingDamagePct = _startingDamagePct;
            _endingAC = s.NumAircraft;
            _bInPort = s.IsInPort;
            // The back link is what lets ApplyDamageToShip in the attack steps add their hit
            // counts to this participant.
            s._battleLink = this;
        }

        /// <summary>
        /// Links a loaded participant to its ship (and the ship back to it).
        /// </summary>
        public void SetShipLink()
        {
            // Lookup happens only when not already linked and an ID was loaded. If the found node
            // is not a Ship, the cast yields null and no back link is set.
            if (_ship == null && _shipID != 0)
            {
                GameNode gn = GetRootAsGameNode();
                if (gn != null)
                    _ship = gn.FindID(_shipID) as Ship;
            }
            if (_ship != null)
                _ship._battleLink = this;
        }

        /// <summary>
        /// Call this after the battle's damage is applied. Without a linked ship, the end values
        /// stay as constructed or loaded.
        /// </summary>
        public void RecordEndOfBattle()
        {
            if (_ship != null)
            {
                _endingDamagePct = _ship.DamagePct;
                _endingAC = _ship.NumAircraft;
                _sunkInBattle = _ship.IsSunk;
            }
        }

        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);

            // Names match through ciCompare, and any other name is left to the base call. Doubles
            // use the invariant culture, matching how they are written, so a save reads back the
            // same on any locale.
            if (ciCompare.Compare(AttrName, "_shipID") == 0)
                _shipID = UInt32.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "_startingDamagePct") == 0)
                _startingDamagePct = Double.Parse(AttrValue, CultureInfo.InvariantCulture);
            else if (ciCompare.Compare(AttrName, "_endingDamagePct") == 0)
                _endingDamagePct = Double.Parse(AttrValue, CultureInfo.InvariantCulture);
            else if (ciCompare.Compare(AttrName, "_endingAC") == 0)
                _endingAC = UInt32.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "_bInPort") == 0)
                _bInPort = Boolean.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "_sunkInBattle") == 0)
                _sunkInBattle = Boolean.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "_numBombHits") == 0)
                _numBombHits = Int32.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "_numTorpHits") == 0)
                _numTorpHits = Int32.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "_HeavyShellHits") == 0)
                _HeavyShellHits = Int32.Parse(AttrValue);
            else if (ciCompare.Compare(AttrName, "_MediumShellHits") == 0)
                _MediumShellHits = Int32.Parse(AttrValue);
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            // The ID is taken from the live ship so the saved value matches its current ID.
            if (_ship != null)
                _shipID = _ship.ID;
            WriteAttributeNameValue(writer, "_shipID", _shipID.ToString());
            WriteAttributeNameValue(writer, "_startingDamagePct", _startingDamagePct.ToString(CultureInfo.InvariantCulture));
            WriteAttributeNameValue(writer, "_endingDamagePct", _endingDamagePct.ToString(CultureInfo.InvariantCulture));
            WriteAttributeNameValue(writer, "_endingAC", _endingAC.ToString());
            WriteAttributeNameValue(writer, "_bInPort", _bInPort.ToString());
            WriteAttributeNameValue(writer, "_sunkInBattle", _sunkInBattle.ToString());
            WriteAttributeNameValue(writer, "_numBombHits", _numBombHits.ToString());
            WriteAttributeNameValue(writer, "_numTorpHits", _numTorpHits.ToString());
            WriteAttributeNameValue(writer, "_HeavyShellHits", _HeavyShellHits.ToString());
            WriteAttributeNameValue(writer, "_MediumShellHits", _MediumShellHits.ToString());
        }

        protected override void WriteAttributes(BinaryWriter writer)
        {
            base.WriteAttributes(writer);

            if (_ship != null)
                _shipID = _ship.ID;
            // The ID, aircraft count and four hit counters are stored as 16-bit values, so the
            // binary form holds them only within 0 to 65535.
            writer.Write((ushort)_shipID);
            writer.Write(_startingDamagePct);
            writer.Write(_endingDamagePct);
            writer.Write((ushort)_endingAC);
            writer.Write(_bInPort);
            writer.Write(_sunkInBattle);
            writer.Write((ushort)_numBombHits);
            writer.Write((ushort)_numTorpHits);
            writer.Write((ushort)_HeavyShellHits);
            writer.Write((ushort)_MediumShellHits);
        }

        protected override void ReadAttributes(BinaryReader reader)
        {
            base.ReadAttributes(reader);

            // Fields are read in exactly the order WriteAttributes(BinaryWriter) writes them.
            // Changing one order without the other misaligns every later field.
            _shipID = reader.ReadUInt16();
            _startingDamagePct = reader.ReadDouble();
            _endingDamagePct = reader.ReadDouble();
            _endingAC = reader.ReadUInt16();
            _bInPort = reader.ReadBoolean();
            _sunkInBattle = reader.ReadBoolean();
            _numBombHits = reader.ReadUInt16();
            _numTorpHits = reader.ReadUInt16();
            _HeavyShellHits = reader.ReadUInt16();
            _MediumShellHits = reader.ReadUInt16();
        }
    }
}
