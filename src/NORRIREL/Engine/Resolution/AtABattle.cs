/*
 * Models one air-to-air engagement between an attacking and a defending AirSquadron, and saves it
 * to XML or binary. Squadrons are held by reference while live, but serialization keeps only their
 * IDs. After loading, one of the PostProcess overloads must look those IDs up in the matching
 * strike and CAP lists to restore Attacker and Defender, and _defenderIsCAP decides which list
 * each ID is searched in. CalcResults runs two or three ResolveBattle rounds; their losses add up
 * in AttackersDestroyed and DefendersDestroyed and are also added to each squadron's
 * PendingLosses.
 */
using System;
using System.Xml;
using System.Collections.Generic;
using System.IO;

using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    public class AtABattle : Battle
    {
        /// <summary>
        /// Live squadron references; they stay null after deserialization until PostProcess finds
        /// them by AttackerID and DefenderID.
        /// </summary>
        public AirSquadron Attacker;
        public AirSquadron Defender;
        /// <summary>
        /// Running totals across every ResolveBattle round of this engagement, not per round.
        /// </summary>
        public uint AttackersDestroyed;
        public uint DefendersDestroyed;

        /// <summary>
        /// True when the defender flies CAP and the attacker is in the strike; false when CAP
        /// fighters attack strike bombers. PostProcess uses it to pick the list in which each ID is
        /// searched.
        /// </summary>
        protected bool _defenderIsCAP;

        /// <summary>
        /// IDs as read from XML or binary, or copied from the squadrons by PreProcess; zero means
        /// no squadron.
        /// </summary>
        public uint AttackerID;
        public uint DefenderID;

        #region AirToAirBattleConstructor
        /// <summary>
        /// Empty instance for deserialization; its fields are filled by SetAttribute or
        /// ReadAttributes.
        /// </summary>
        public AtABattle()
            : base("ATA")
        {
        }

        public AtABattle(AirSquadron attacker, AirSquadron defender, bool bDefenderIsCAP)
            : base("ATA")
        {
            Attacker = attacker;
            Defender = defender;
            AttackersDestroyed = 0;
            DefendersDestroyed = 0;

            _defenderIsCAP = bDefenderIsCAP;

            // Only one side is set here: the attacker's when there is an attacker, otherwise the
            // defender's.
            if (attacker != null)
            {
                AttackerSide = attacker._side;
            }
            else if (defender != null)
            {
                DefenderSide = defender.side;
            }
        }
        #endregion AirToAirBattleConstructor

        #region Serialize
        public override void SetAttribute(string AttrName, string AttrValue)
        {
            // The base class handles its own attributes first; names that match no branch below
            // are ignored here.
            base.SetAttribute(AttrName, AttrValue);

            // Squadrons are stored as IDs only; uint.Parse and bool.Parse throw on text that is
            // not a number or a boolean.
            if (ciCompare.Compare(AttrName, "Attacker") == 0)
            { AttackerID = uint.Parse(AttrValue); }
            else if (ciCompare.Compare(AttrName, "Defender") == 0)
            { DefenderID = uint.Parse(AttrValue); }
            else if (ciCompare.Compare(AttrName, "AttackersDestroyed") == 0)
            { AttackersDestroyed = uint.Parse(AttrValue); }
            else if (ciCompare.Compare(AttrName, "DefendersDestroyed") == 0)
            { DefendersDestroyed = uint.Parse(AttrValue); }
            else if (ciCompare.Compare(AttrName, "_defenderIsCAP") == 0)
            { _defenderIsCAP = bool.Parse(AttrValue); }
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);

            // A missing squadron leaves out its attribute, so a reload leaves that ID at zero.
            if (Attacker != null)
            {
                WriteAttributeNameValue(writer, "Attacker", Attacker.ID.ToString());
            }
            if (Defender != null)
            {
                WriteAttributeNameValue(writer, "Defender", Defender.ID.ToString());
            }
            WriteAttributeNameValue(writer, "AttackersDestroyed", AttackersDestroyed.ToString());
            WriteAttributeNameValue(writer, "DefendersDestroyed", DefendersDestroyed.ToString());
            WriteAttributeNameValue(writer, "_defenderIsCAP", _defenderIsCAP.ToString());
        }

        protected override void WriteAttributes(BinaryWriter writer)
        {
            base.WriteAttributes(writer);

            // Field order here must match ReadAttributes exactly: attacker ID, defender ID, the
            // two loss counts, then the CAP flag. Each number is cast to UInt16, so values above
            // 65535 keep only their low 16 bits.
            if (Attacker != null)
            {
                writer.Write((UInt16)Attacker.ID);
            }
            else
            {
                // Zero stands for no squadron, the same value that PreProcess and PostProcess
                // treat as absent.
                writer.Write((UInt16)0);
            }

            if(Defender != null)
            {
                writer.Write((UInt16)Defender.ID);
            }
            else
            {
                writer.Write((UInt16)0);
            }

            writer.Write((UInt16)AttackersDestroyed);
            writer.Write((UInt16)DefendersDestroyed);

            writer.Write(_defenderIsCAP);
        }

        protected override void ReadAttributes(BinaryReader reader)
        {
            base.ReadAttributes(reader);

            // Only IDs come back; Attacker and Defender keep their current values until
            // PostProcess relinks them.
            AttackerID = reader.ReadUInt16();
            DefenderID = reader.ReadUInt16();
            AttackersDestroyed = reader.ReadUInt16();
            DefendersDestroyed = reader.ReadUInt16();

            _defenderIsCAP = reader.ReadBoolean();
        }
        #endregion Serialize

        /// <summary>
        /// Returns true when at least one side is known, either by a live squadron or by a nonzero
        /// ID; it returns false only when both are missing.
        /// </summary>
        public override bool PreProcess()
        {
            bool bSuccesfulPreProc = false;

            if (Attacker != null)
            {
                // Refresh ID and side from the live squadron so that a later save writes current
                // values.
                AttackerID = Attacker.ID;
                AttackerSide = Attacker._side;

                bSuccesfulPreProc = true;
            }
            else if (AttackerID > 0)
            {
                bSuccesfulPreProc = true;
            }


            if (Defender != null)
            {
                DefenderID = Defender.ID;
                DefenderSide = Defender._side;

                bSuccesfulPreProc = true;
            }
            else if (DefenderID > 0)
            {
                bSuccesfulPreProc = true;
            }

            return bSuccesfulPreProc;
        }

        // This is a version to match PBEM_BattleTurns
        public override void PostProcess(PBEM_BattleTurn battleTurn)
        {
            // Only air turns carry the squadron lists; for any other turn, or for null, the
            // references are left alone but the step is still marked complete.
            if (battleTurn != null && battleTurn._actionType == PBEM_BattleTurn.ActionType.air)
            {
                IList<AirSquadron> srchAtk;
                IList<AirSquadron> srchDef;

                // With a CAP defender, the attacker is searched in its own side's strike list and
                // the defender in the enemy CAP; otherwise the roles swap. Example: an Allied
                // attacker with _defenderIsCAP true searches _AlliedAirSquadronsStrike and
                // _JapaneseAirSquadronsCAP.
                if (_defenderIsCAP)
                {
                    // The side comes from the live attacker if it is linked, else from the stored
                    // AttackerSide.
                    if ((Attacker != null ? Attacker._side : AttackerSide) == sides.Allies)
                    {
                        srchAtk = battleTurn._AlliedAirSquadronsStrike;
                        srchDef = battleTurn._JapaneseAirSquadronsCAP;
                    }
                    else
                    {
                        srchAtk = battleTurn._JapaneseAirSquadronsStrike;
                        srchDef = battleTurn._AlliedAirSquadronsCAP;
                    }
                }
                else
                {
                    if ((Attacker != null ? Attacker._side : AttackerSide) == sides.Allies)
                    {
                        srchAtk = battleTurn._AlliedAirSquadronsCAP;
                        srchDef = battleTurn._JapaneseAirSquadronsStrike;
                    }
                    else
                    {
                        srchAtk = battleTurn._JapaneseAirSquadronsCAP;
                        srchDef = battleTurn._AlliedAirSquadronsStrike;
                    }
                }

                // The first squadron with a matching ID wins; if none matches, the current
                // reference is kept.
                if (srchAtk != null && AttackerID != 0)
                {
                    foreach (AirSquadron sqd in srchAtk)
                    {
                        if (sqd.ID == AttackerID)
                        {
                            Attacker = sqd;
                            break;
                        }
                    }
                }

                if (srchDef != null && DefenderID != 0)
                {
                    foreach (AirSquadron sqd in srchDef)
                    {
                        if (sqd.ID == DefenderID)
                        {
                            Defender = sqd;
                            break;
                        }
                    }
                }

                if (Attacker != null)
                {
                    AttackerSide = Attacker._side;
                }
                else if (Defender != null)
                {
                    DefenderSide = Defender.side;
                }
            }

            _postProcessComplete = true;
        }

        // This is a version to match ResolveAirtoAir
        public override void PostProcess(ResolutionStep resStep)
        {
            // ResolveAirtoAir already holds one strike list and one CAP list, so there is no split
            // by side, only the role swap by _defenderIsCAP. Unlike the PBEM overload, this one
            // does not set _postProcessComplete.
            if (resStep is ResolveAirtoAir)
            {
                ResolveAirtoAir raa = resStep as ResolveAirtoAir;

                IList<AirSquadron> srchAtk;
                IList<AirSquadron> srchDef;
                
                if (_defenderIsCAP)
                {
                    srchAtk = raa._Strike;
                    srchDef = raa._CAP;
                }
                else
                {
                    srchAtk = raa._CAP;
                    srchDef = raa._Strike;
                }

                if (srchAtk != null && AttackerID != 0)
                {
                    foreach (AirSquadron sqd in srchAtk)
                    {
                        if (sqd.ID == AttackerID)
                        {
                            Attacker = sqd;
                            break;
                        }
                    }
                }

                if (srchDef != null && DefenderID != 0)
                {
                    foreach (AirSquadron sqd in srchDef)
                    {
                        if (sqd.ID == DefenderID)
                        {
                            Defender = sqd;
                            break;
                        }
                    }
                }
            }
            // Runs whatever the step type, so the side is refreshed from whichever squadron is
            // linked.
            if (Attacker != null)
            {
                AttackerSide = Attacker._side;
            }
            else if (Defender != null)
            {
                DefenderSide = Defender.side;
            }
        }

        /// <summary>
        /// Needs both Attacker and Defender set; each round reads current plane counts and adds to
        /// the running totals.
        /// </summary>
        public void CalcResults(Random rand)
        {
            ResolveBattle(rand);

            // A second time to simulate a rough that AS vs. AS battle
            ResolveBattle(rand);

            // Torpedo bomber defenders face a third round, so they can take losses in up to three
            // rounds.
            if (Defender._type == AirSquadron.type.TorpedoBomber)
            {
                // A third to simulate a battle over the torp drop itself.
                ResolveBattle(rand);
            }
        }

        private void ResolveBattle(Random rand)
        {
            // Counts are taken fresh each round; if either side has no effective planes, the round
            // does nothing.
            uint AttackerCount = Attacker.NumEffectivePlanes;
            uint DefenderCount = Defender.NumEffectivePlanes;

            if (AttackerCount > 0 && DefenderCount > 0)
            {
                uint prevAttackersDestroyed = AttackersDestroyed;
                uint prevDefendersDestroyed = DefendersDestroyed;
                // Each probability is one side's attack over the other side's defense. Example:
                // attack 3 against defense 6 gives 0.5 per roll, and a ratio of 1 or more means
                // every roll hits. A zero defense gives infinity (every roll hits), or NaN if
                // attack is also zero (no roll hits).
                double DefProb = ((double)Attacker._attack / (double)Defender._defense);
                double AtkProb = ((double)Defender._attack / (double)Attacker._defense);

                // Every attacking plane rolls once. The cap compares the cumulative
                // DefendersDestroyed with this round's DefenderCount, so kills from earlier rounds
                // count toward it.
                for (int i = 0; i < AttackerCount; i++)
                {
                    if (rand.NextDouble() <= DefProb && DefendersDestroyed < DefenderCount)
                    {
                        DefendersDestroyed++;
                    }
                }

                // The defender fires at most as many shots as there are attacking planes. Example:
                // 4 defenders against 10 attackers fire 4 times.
                for (int i = 0; i < Math.Min(DefenderCount, AttackerCount); i++)
                {
                    if (rand.NextDouble() <= AtkProb && AttackersDestroyed < AttackerCount)
                    {
                        AttackersDestroyed++;
                    }
                }

                // Only this round's new losses are added, found by subtracting the totals saved
                // before the rolls.
                Attacker.PendingLosses += AttackersDestroyed - prevAttackersDestroyed;
                Defender.PendingLosses += DefendersDestroyed - prevDefendersDestroyed;
            }
        }
    }
}
