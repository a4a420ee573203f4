/*
 * Records one ship firing on another: the two ships, the combat range, the main and secondary gun
 * hits, and the resulting damage. On the computing side, CalcResults rolls hits for each gun type
 * and converts them to damage, checking penetration against the target's belt armor. The record is
 * serialized with ship IDs, either as XML attributes or as fixed 16-bit binary fields. A receiver
 * rebuilds the Ship references with PostProcess, using either the resolving step or a PBEM battle
 * turn. ApplyDamageToShip later moves the damage onto the target ship exactly once.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    public class StSBattle : Battle
    {
        /// <summary>
        /// After deserialization these start null; PostProcess fills them from FiringShipID and
        /// TargetShipID.
        /// </summary>
        public Ship FiringShip = null;
        public Ship TargetShip = null;
        /// <summary>
        /// True when the target's side is the top line group of the battle board.
        /// </summary>
        public bool DefenderTop = false;
        /// <summary>
        /// Selects the penetration band in PenAtRange and lowers the hit chance by 0.001 per unit
        /// before it is scaled.
        /// </summary>
        public uint CombatRange = 0;
        public uint numMainGunHits;
        public uint numSecGunHits;
        public uint damage;

        /// <summary>
        /// Guards ApplyDamageToShip so that a battle's damage lands only once.
        /// </summary>
        public bool bDamageApplied;

        /// <summary>
        /// IDs read from XML or binary. A value of 0 means no ship, which is what the binary writer
        /// emits for a null reference.
        /// </summary>
        private uint FiringShipID;
        private uint TargetShipID;

        public StSBattle(string tag)
            : base(tag)
        {
            bDamageApplied = false;
        }

        public StSBattle()
            : base("STS")
        {
            bDamageApplied = false;
        }

        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);

            // Ships are stored only as IDs here; PostProcess resolves them into references later.
            if (ciCompare.Compare(AttrName, "FiringShip") == 0)
            {
                FiringShipID = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "TargetShip") == 0)
            {
                TargetShipID = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "CombatRange") == 0)
            {
                CombatRange = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "numMainGunHits") == 0)
            {
                numMainGunHits = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "numSecGunHits") == 0)
            {
                numSecGunHits = uint.Parse(AttrValue);
            }
            else if (ciCompare.Compare(AttrName, "damage") == 0)
            {
                damage = uint.Parse(AttrValue);
            }
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            if (FiringShip != null)
                WriteAttributeNameValue(writer, "FiringShip", FiringShip.ID.ToString());
            if (TargetShip != null)
                WriteAttributeNameValue(writer, "TargetShip", TargetShip.ID.ToString());
            WriteAttributeNameValue(writer, "CombatRange", CombatRange.ToString());
            WriteAttributeNameValue(writer, "numMainGunHits", numMainGunHits.ToString());
            WriteAttributeNameValue(writer, "numSecGunHits", numSecGunHits.ToString());
            WriteAttributeNameValue(writer, "damage", damage.ToString());
        }

        protected override void WriteAttributes(System.IO.BinaryWriter writer)
        {
            base.WriteAttributes(writer);

            // Each field is written as an unsigned 16-bit value, in the order ReadAttributes reads
            // them back. A missing ship is written as ID 0.
            if (FiringShip != null)
                writer.Write((UInt16)FiringShip.ID);
            else
                writer.Write((UInt16)0);
            if (TargetShip != null)
                writer.Write((UInt16)TargetShip.ID);
            else
                writer.Write((UInt16)0);
            writer.Write((UInt16)CombatRange);
            writer.Write((UInt16)numMainGunHits);
            writer.Write((UInt16)numSecGunHits);
            writer.Write((UInt16)damage);
        }

        protected override void ReadAttributes(System.IO.BinaryReader reader)
        {
            base.ReadAttributes(reader);                            // read the base class members

            FiringShipID = reader.ReadUInt16();
            TargetShipID = reader.ReadUInt16();
            CombatRange = reader.ReadUInt16();
            numMainGunHits = reader.ReadUInt16();
            numSecGunHits = reader.ReadUInt16();
            damage = reader.ReadUInt16();
        }

        /// <summary>
        /// Copies IDs from any live references and takes the sides from the ships. It returns true
        /// if either ship is known by reference or by a nonzero ID, and false when neither is.
        /// </summary>
        public override bool PreProcess()
        {
            bool bResult = false;

            if (FiringShip != null)
            {
                FiringShipID = FiringShip.ID;
                // Setting AttackerSide also sets DefenderSide to the opposite side; the target
                // block below may then overwrite it with the target's actual side.
                AttackerSide = FiringShip._side;
                bResult = true;
            }
            else if (FiringShipID > 0)
            {
                bResult = true;
            }

            if (TargetShip != null)
            {
                TargetShipID = TargetShip.ID;
                DefenderSide = TargetShip._side;
                bResult = true;
            }
            else if(TargetShipID > 0)
            {
                bResult = true;
            }

            return bResult;
        }

        /// <summary>
        /// Post process and establish ship references for battle where possible.
        /// </summary>
        /// <param name="battleTurn"></param>
        public override void PostProcess(PBEM_BattleTurn battleTurn)
        {
            if (battleTurn != null)
            {
                // Only surface and torpedo turns resolve ships; any other action type just marks
                // post-processing as complete.
                switch (battleTurn._actionType)
                {
                    case PBEM_BattleTurn.ActionType.surf:
                    case PBEM_BattleTurn.ActionType.torpedo:
                        if (FiringShipID > 0)
                        {
                            // The firer is looked up among the attacker side's ships and the
                            // target among the defender side's, so the deserialized DefenderSide
                            // must already be correct.
                            IList<Ship> interactingShips = battleTurn.GetShipsForSide(AttackerSide);
                            if (interactingShips != null && FiringShipID != 0)
                            {
                                foreach (Ship ship in interactingShips)
                                {
                                    if (ship.ID == FiringShipID)
                                    {
                                        FiringShip = ship;
                                        break;
                                    }
                                }
                            }
                        }

                        if (TargetShipID != 0)
                        {
                            IList<Ship> interactingShips = battleTurn.GetShipsForSide(DefenderSide);
                            if (interactingShips != null)
                            {
                                foreach (Ship ship in interactingShips)
                                {
                                    if (ship.ID == TargetShipID)
                                    {
                                        TargetShip = ship;
                                        break;
                                    }
                                }
                            }
                            // DefenderTop is copied from the turn only when a target ID is
                            // present.
                            DefenderTop = battleTurn.DefenderTop;
                        }
                        break;
                    default:
                        break;
                }
            }
            _postProcessComplete = true;
        }

        /// <summary>
        /// Post process and establish ship references where possible.
        /// </summary>
        /// <param name="resStep"></param>
        public override void PostProcess(ResolutionStep resStep)
        {
            if (resStep is ResolveShipToShip)
            {
                ResolveShipToShip rStoS = resStep as ResolveShipToShip;

                // Uses the step's ship lists, so the step's SetShipLists has to have run first; a
                // ship whose ID is not found stays null.
                if (rStoS.firingShips != null && FiringShipID != 0)
                {
                    foreach (Ship ship in rStoS.firingShips)
                    {
                        if (ship.ID == FiringShipID)
                        {
                            FiringShip = ship;
                            break;
                        }
                    }
                }

                if (rStoS.targetShips != null && TargetShipID != 0)
                {
                    foreach (Ship ship in rStoS.targetShips)
                    {
                        if (ship.ID == TargetShipID)
                        {
                            TargetShip = ship;
                            break;
                        }
                    }
                }

                // The side comes from the firer when it was found, otherwise from the target. When
                // neither was found, DefenderSide keeps its deserialized value.
                if (FiringShip != null)
                {
                    AttackerSide = FiringShip._side;
                }
                else if (TargetShip != null)
                {
                    DefenderSide = TargetShip.side;
                }

                // Same rule as ResolveShipToShip.CalcResults: the defender is on top when the
                // bottom group fires.
                DefenderTop = !rStoS._bUpperStrike;
            }
        }

        /// <summary>
        /// Returns 30 plus the turn, and Japan gets a further 20 minus the turn before turn 20.
        /// Example: at turn 5 the Allies get 35 and Japan gets 50; from turn 20 onward both sides
        /// get the same value.
        /// </summary>
        private uint YearAdjustmentToHit(sides firingSide, uint turn)
        {
            uint uiResult = 30 + turn;
            if (firingSide == sides.Japan && turn < 20)
            {
                uiResult += (20 - turn);
            }
            return uiResult;
        }

        private uint FireGuns(NavalGun guns,uint numGuns,GameNode gameNode)
        {
            // Chance per shot = (22 + year adjustment + 0.012*tonnage - 0.6*speed - 0.001*range) /
            // 1000 * CombatEfficiency. Example: Allies at turn 10 (40), a 10000-ton target (+120),
            // speed 30 (-18) and range 12000 (-12) give 22+40+120-18-12=152, which is 0.152 before
            // efficiency.
            double successProb = 22;
                                                                                        // the target is more vulnerable in later years
            successProb += YearAdjustmentToHit(FiringShip.side,gameNode.turn);          // gives a bit of an edge to the Allies as the game progresses (Japan starts off ahead in most areas)
            successProb += .012 * TargetShip.Tonnage;                                   // bigger targets are easier to hit

            successProb -= .6 * TargetShip.FunctionalSpeed;                             // faster targets are harder to hit

            successProb -= .001 * CombatRange;                                          // harder to hit at range
            successProb /= 1000;
            successProb *= FiringShip.CombatEfficiency;

            // Ten shots per unit of rate of fire per working gun, truncated to a whole number. For
            // example, ROF 2 with 8 guns gives 160 independent rolls. A null gun type fires
            // nothing.
            uint numFires = (guns != null) ? (uint)(10 * guns.ROF * numGuns) : 0;
            uint uiResult = 0;
            for (int i = 0; i < (int)numFires; i++)
            {
                // A chance at or below 0 produces no hits, and a chance at or above 1 makes every
                // shot hit.
                if (gameNode.rand.NextDouble() < successProb)
                {
                    uiResult++;
                }
            }
            return uiResult;
        }

        /// <summary>
        /// Ranges below 10000 use PenAt5k, 10000 to 19999 use PenAt15k, and 20000 or more use
        /// PenAt25k.
        /// </summary>
        private double PenAtRange(NavalGun gun)
        {
            if (CombatRange < 10000)
            {
                return gun.PenAt5k;
            }
            else if (CombatRange < 20000)
            {
                return gun.PenAt15k;
            }
            return gun.PenAt25k;
        }

        private uint CalcDamageForGun(NavalGun gun, uint hits)
        {
            uint uiResult = 0;
            if (gun != null)
            {
                double damageToApply = gun.Damage;
                // Penetration below the belt armor cuts the damage per hit to a third, while equal
                // values count as penetrating. Example: gun damage 9 with 4 hits gives 36 when
                // penetrating and 12 when not; the product is truncated to a uint.
                if (PenAtRange(gun) < TargetShip.BeltArmor)
                {
                    // don't penetrate armor so do a third of the damage
                    damageToApply /= 3;
                }
                uiResult += (uint)(hits * damageToApply);
            }
            return uiResult;
        }

        private void CalcDamage()
        {
            // The total is main plus secondary gun damage; a null gun type contributes 0.
            damage = 0;
            damage += CalcDamageForGun(FiringShip.MainGunType, numMainGunHits);
            damage += CalcDamageForGun(FiringShip.SecGunType, numSecGunHits);
        }

        public virtual void CalcResults(GameNode gameNode)
        {
            // Without both ships, hits and damage keep their current values: zero on a new battle,
            // or whatever was deserialized.
            if (FiringShip != null && TargetShip != null)
            {
                numMainGunHits = FireGuns(FiringShip.MainGunType, FiringShip.FunctionalMainGuns, gameNode);
                numSecGunHits = FireGuns(FiringShip.SecGunType, FiringShip.FunctionalSecGuns, gameNode);
                CalcDamage();
            }
        }

        /// <summary>
        /// Once resolution of battles is compete then the actual apply of damage to recorded ships is required (typically not until after animation is complete for SST battles).
        /// </summary>
        public virtual void ApplyDamageToShip()
        {
            // Runs once per battle. Damage goes to the target's pending damage, and only main gun
            // hits are added to ShellHits.
            if (TargetShip != null && bDamageApplied == false)
            {
                TargetShip.AddPendingDamage(damage);
                TargetShip.ShellHits += numMainGunHits;
                TargetShip.ShowDamageRecap = true;                         // I want see how much damage I did in individual combat segments!
                if (TargetShip.DisplayButton != null)
                {
                    TargetShip.DisplayButton.UpdateDamageRecapDisplay();
                    TargetShip.DisplayButton.UpdateDisplay();
                }
                if (TargetShip._battleLink != null && FiringShip != null && FiringShip.MainGunType != null)
                {
                    // Main gun hits count as heavy when the main gun's Damage is 5 or more and as
                    // medium otherwise; secondary hits are not tallied here.
                    if (FiringShip.MainGunType.Damage >= 5)
                    {
                        TargetShip._battleLink._HeavyShellHits += (int)numMainGunHits;
                    }
                    else
                    {
                        TargetShip._battleLink._MediumShellHits += (int)numMainGunHits;
                    }
                }
                bDamageApplied = true;
            }
        }
    }
}
