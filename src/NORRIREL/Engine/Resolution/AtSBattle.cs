/*
 * Records one air-to-surface attack: a squadron element striking either a ship or a base, with the
 * losses, damage, and torpedo and bomb hits that attack produced. The record is saved to XML
 * attributes or a binary stream by ID only. PreProcess fills the IDs and sides from live objects
 * before writing. After reading, a PostProcess overload rebuilds the live attacker and target from
 * those IDs, using either an air-to-surface resolution step or a play-by-email battle turn. Once
 * the live objects are bound, the apply methods push the stored damage onto the target ship and
 * the stored losses onto the attacking squadron.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;
using NORRIREL.Elements;
using NORRIREL.Disp;

namespace NORRIREL.Engine.Resolution
{
    public class AtSBattle : Battle
    {
        public AirSquadronElement Attacker;
        /// <summary>
        /// Set during PostProcess: the inverse of a resolution step's upper-strike flag, or copied
        /// from a battle turn.
        /// </summary>
        public bool DefenderTop;
        public MoveEffect meAttacker;
        public MoveEffect AttackerLossesMove;
        public MoveEffect DefenderLosesMove;
        /// <summary>
        /// Planes lost by the attacker; added to the rebuilt element's PendingLosses during
        /// PostProcess.
        /// </summary>
        public uint AttackerLoses;
        public uint DefenderDamage;
        public uint TorpedoHits;
        public uint BombHits;
        public AircraftButton _attackerButton;
        public Location TargetBase;
        public Ship TargetShip;
        /// <summary>
        /// Squadron ID in saved form; 0 means no attacker is recorded, and PostProcess then skips
        /// the squadron lookup.
        /// </summary>
        protected uint AttackerID;
        public uint NumAttackerAC;
        protected uint DefenderID;
        /// <summary>
        /// Tells PostProcess whether DefenderID names a ship or refers to the base at the location.
        /// </summary>
        protected bool DefenderIsShip;

        /// <summary>
        /// Zeroes the loss and damage counts; the IDs and hit counts keep the default value of
        /// zero.
        /// </summary>
        public AtSBattle()
            : base("ATS")
        {
            AttackerLoses = 0;
            DefenderDamage = 0;
        }

        /// <summary>
        /// Lets the base class handle the attribute first, then matches names without regard to
        /// case; unknown names are ignored here. uint.Parse and bool.Parse throw on malformed text.
        /// </summary>
        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);

            if (String.Compare(AttrName, "Attacker", true) == 0)
            {
                AttackerID = uint.Parse(AttrValue);
            }
            else if (String.Compare(AttrName, "NumAttackerAC", true) == 0)
            {
                NumAttackerAC = uint.Parse(AttrValue);
            }
            else if (String.Compare(AttrName, "Defender", true) == 0)
            {
                DefenderID = uint.Parse(AttrValue);
            }
            else if (String.Compare(AttrName, "DefenderIsShip", true) == 0)
            {
                DefenderIsShip = bool.Parse(AttrValue);
            }
            else if (String.Compare(AttrName, "AttackerLoses", true) == 0)
            {
                AttackerLoses = uint.Parse(AttrValue);
            }
            else if (String.Compare(AttrName, "DefenderDamage", true) == 0)
            {
                DefenderDamage = uint.Parse(AttrValue);
            }
            else if (String.Compare(AttrName, "TorpedoHits", true) == 0)
            {
                TorpedoHits = uint.Parse(AttrValue);
            }
            else if (String.Compare(AttrName, "BombHits", true) == 0)
            {
                BombHits = uint.Parse(AttrValue);
            }
        }

        /// <summary>
        /// Attacker and defender attributes are written only when the live objects are set, so a
        /// record read from XML and not yet post-processed writes neither pair. A base target takes
        /// precedence over a ship target.
        /// </summary>
        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            if (Attacker != null)
            {
                WriteAttributeNameValue(writer, "Attacker", Attacker._parentAirSquadron.ID.ToString());
                WriteAttributeNameValue(writer, "NumAttackerAC", Attacker._numPlanes.ToString());
            }

            if (TargetBase != null)
            {
                WriteAttributeNameValue(writer, "Defender", TargetBase.ID.ToString());
                WriteAttributeNameValue(writer, "DefenderIsShip", "false");
            }
            else if (TargetShip != null)
            {
                WriteAttributeNameValue(writer, "Defender", TargetShip.ID.ToString());
                WriteAttributeNameValue(writer, "DefenderIsShip", "true");
            }

            WriteAttributeNameValue(writer, "AttackerLoses", AttackerLoses.ToString());
            WriteAttributeNameValue(writer, "DefenderDamage", DefenderDamage.ToString());
            WriteAttributeNameValue(writer, "TorpedoHits", TorpedoHits.ToString());
            WriteAttributeNameValue(writer, "BombHits", BombHits.ToString());
        }

        /// <summary>
        /// Returns true if at least one party can be identified, either from a live object or from
        /// a nonzero stored ID. Live objects overwrite the stored IDs and sides. Example: with no
        /// Attacker, AttackerID 0 and TargetShip set, the result is still true.
        /// </summary>
        public override bool PreProcess()
        {
            bool bValid = false;

            if (Attacker != null)
            {
                AttackerID = Attacker._parentAirSquadron.ID;
                AttackerSide = Attacker._side;
                bValid = true;
            }
            else if (AttackerID > 0)
            {
                bValid = true;
            }

            if (TargetBase != null)
            {
                DefenderID = TargetBase.ID;
                DefenderSide = TargetBase.side;
                DefenderIsShip = false;
                bValid = true;
            }
            else if (TargetShip != null)
            {
                DefenderID = TargetShip.ID;
                DefenderSide = TargetShip.side;
                DefenderIsShip = true;
                bValid = true;
            }
            else if (DefenderID > 0)
            {
                bValid = true;
            }

            return bValid;
        }

        /// <summary>
        /// Fixed layout: attacker ID and plane count, then defender ID plus a ship flag, then
        /// losses, damage, torpedo hits and bomb hits. Missing objects are written as zeros, so the
        /// size does not vary. Each value has to fit in 16 bits, since the ushort casts drop any
        /// higher bits.
        /// </summary>
        protected override void WriteAttributes(BinaryWriter writer)
        {
            base.WriteAttributes(writer);

            if (Attacker != null)
            {
                writer.Write((ushort)Attacker._parentAirSquadron.ID);
                writer.Write((ushort)Attacker._numPlanes);
            }
            else
            {
                writer.Write((ushort)0);
                writer.Write((ushort)0);
            }

            if (TargetBase != null)
            {
                writer.Write((ushort)TargetBase.ID);
                writer.Write(false);
            }
            else if (TargetShip != null)
            {
                writer.Write((ushort)TargetShip.ID);
                writer.Write(true);
            }
            else
            {
                writer.Write((ushort)0);
                writer.Write(false);
            }

            writer.Write((ushort)AttackerLoses);
            writer.Write((ushort)DefenderDamage);
            writer.Write((ushort)TorpedoHits);
            writer.Write((ushort)BombHits);
        }

        /// <summary>
        /// Has to read in exactly the order the binary writer writes. Attacker, TargetShip and
        /// TargetBase stay unset until PostProcess.
        /// </summary>
        protected override void ReadAttributes(BinaryReader reader)
        {
            base.ReadAttributes(reader);

            AttackerID = reader.ReadUInt16();
            NumAttackerAC = reader.ReadUInt16();
            DefenderID = reader.ReadUInt16();
            DefenderIsShip = reader.ReadBoolean();
            AttackerLoses = reader.ReadUInt16();
            DefenderDamage = reader.ReadUInt16();
            TorpedoHits = reader.ReadUInt16();
            BombHits = reader.ReadUInt16();
        }

        /// <summary>
        /// Finds the squadron whose ID matches AttackerID in the step's strike and builds an attack
        /// element with the stored plane count, carrying the stored losses as pending. A ship
        /// defender is searched for only when the step targets ships; in every other case the
        /// step's location becomes the target base.
        /// </summary>
        public override void PostProcess(ResolutionStep resStep)
        {
            if (resStep is ResolveAirToSurface)
            {
                ResolveAirToSurface airToSurface = resStep as ResolveAirToSurface;

                if (airToSurface._Strike != null && AttackerID != 0)
                {
                    foreach (AirSquadron squadron in airToSurface._Strike)
                    {
                        if (squadron.ID == AttackerID)
                        {
                            Attacker = airToSurface.CreateAirSquadronElementForAttack(squadron, NumAttackerAC);
                            Attacker.PendingLosses += AttackerLoses;
                            break;
                        }
                    }
                }

                if (DefenderID != 0)
                {
                    if (DefenderIsShip && airToSurface is ResolveAirToShip)
                    {
                        ResolveAirToShip airToShip = airToSurface as ResolveAirToShip;

                        if (airToShip.targets != null)
                        {
                            foreach (Ship ship in airToShip.targets)
                            {
                                if (ship.ID == DefenderID)
                                {
                                    TargetShip = ship;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        TargetBase = airToSurface._location;
                    }

                    // Only set when a defender ID was stored.
                    DefenderTop = !airToSurface._bUpperStrike;
                }
            }

            // Refreshes a side from the first bound object, checked in this order: attacker, then
            // ship, then base.
            if (Attacker != null)
            {
                AttackerSide = Attacker._side;
            }
            else if (TargetShip != null)
            {
                DefenderSide = TargetShip.side;
            }
            else if (TargetBase != null)
            {
                DefenderSide = TargetBase.side;
            }

            // Set even when the step is not an air-to-surface step and nothing was bound.
            _postProcessComplete = true;
        }

        /// <summary>
        /// Does the same rebinding for play-by-email, using air turns only. The strike is looked up
        /// for AttackerSide and the ships for DefenderSide, so both sides must already hold their
        /// recorded values before this runs.
        /// </summary>
        public override void PostProcess(PBEM_BattleTurn battleTurn)
        {
            if (battleTurn != null && battleTurn._actionType == PBEM_BattleTurn.ActionType.air)
            {
                IList<AirSquadron> strike = battleTurn.GetStrikeForSide(AttackerSide);

                if (strike != null && AttackerID != 0)
                {
                    foreach (AirSquadron squadron in strike)
                    {
                        if (squadron.ID == AttackerID)
                        {
                            Attacker = battleTurn.CreateAirSquadronElementForAttack(squadron, NumAttackerAC);
                            Attacker.PendingLosses += AttackerLoses;
                            break;
                        }
                    }
                }

                if (DefenderID != 0)
                {
                    if (DefenderIsShip)
                    {
                        IList<Ship> ships = battleTurn.GetShipsForSide(DefenderSide);

                        if (ships != null)
                        {
                            foreach (Ship ship in ships)
                            {
                                if (ship.ID == DefenderID)
                                {
                                    TargetShip = ship;
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        TargetBase = battleTurn._location;
                    }

                    DefenderTop = battleTurn.DefenderTop;
                }
            }

            _postProcessComplete = true;
        }

        /// <summary>
        /// True when there is no target ship, as with a base or unbound target, or when the ship is
        /// not going to sink.
        /// </summary>
        public bool TargetStillExists()
        {
            return TargetShip == null || !TargetShip.WillBeSunk;
        }

        /// <summary>
        /// Requires TargetShip to be set, which ApplyDamageToTarget checks. Adds the stored damage
        /// and hit counts to the ship, refreshes its damage display when it has a button, and adds
        /// the hits to its battle-link counters.
        /// </summary>
        public void ApplyDamageToShip()
        {
            TargetShip.ApplyDamage(DefenderDamage);
            TargetShip.TorpedoHits += TorpedoHits;
            TargetShip.BombHits += BombHits;

            if (TargetShip.DisplayButton != null)
            {
                TargetShip.ShowDamageRecap = true;
                TargetShip.DisplayButton.UpdateDamageRecapDisplay();
                TargetShip.DisplayButton.UpdateDisplay();
            }

            if (TargetShip._battleLink != null)
            {
                TargetShip._battleLink._numBombHits += (int)BombHits;
                TargetShip._battleLink._numTorpHits += (int)TorpedoHits;
            }
        }

        public void ApplyDamageToTarget()
        {
            if (TargetShip != null)
            {
                ApplyDamageToShip();
            }
        }

        /// <summary>
        /// Does nothing without an attacker; otherwise TakeLosses runs before the losses are passed
        /// up to the parent squadron.
        /// </summary>
        public void ApplyAADamageToAttacker()
        {
            if (Attacker != null)
            {
                Attacker.TakeLosses();
                Attacker.ApplyLosesToParent();
            }
        }
    }
}
