/*
 * Resolves strike aircraft attacking ships. AllocateBombers splits each non-fighter squadron's
 * attacking planes into groups and gives each group a ship chosen at random, weighted by
 * AirTargetWeight, giving one AtSBattle per group. CalcAAFire rolls per-plane losses to
 * anti-aircraft fire, and CalcBombingResults rolls hits and damage by bomber type, using speed
 * bands and the port, LST and armour rules. Targets come from SetTargetList, or on a network
 * client from SetSquadronLists, according to _bUpperStrike. ApplyResults applies the damage, and
 * Wrapup restores the squadrons and checks both sides for sunk ships.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    public class ResolveAirToShip : ResolveAirToSurface
    {
        /// <summary>
        /// Ships that can be attacked, chosen from the playing side or the other side by
        /// _bUpperStrike.
        /// </summary>
        public SortedShipList targets;

        /// <summary>
        /// Attack groups built from the strike squadrons; each becomes one battle.
        /// </summary>
        List<AirSquadronElement> bombers;
        /// <summary>
        /// Total planes attacking across all non-fighter squadrons.
        /// </summary>
        uint _numBombers;

        public ResolveAirToShip() : base("ResolveAirToShip") { }
        public ResolveAirToShip(GameNode gameNode, Location loc, uint dayOfAction, bool bUpperStrike) : base("ResolveAirToShip", gameNode, loc, dayOfAction, bUpperStrike) { }

        protected bool IncludeShipInTargets(Ship s)
        {
            // Every ship is currently eligible; the target-weight total and SelectShip both pass
            // through this check, so they stay in step.
            return true;
        }

        Ship SelectShip(uint TotatlTargetWeight)
        {
            // Weighted pick: a random number below the total weight has each eligible ship's
            // weight taken off in turn, and the ship that takes it below zero is chosen. For
            // example, with weights 10, 30 and 60 (total 100) and a draw of 45: 45-10=35, 35-30=5,
            // and 5-60 is negative, so the third ship is picked.
            int rnd = (int)(_gameNode.rand.NextDouble() * TotatlTargetWeight);
            foreach (Ship ship in this.targets)
            {
                if (ship.IsSunk) continue;
                if (!IncludeShipInTargets(ship))
                    continue;
                rnd -= (int)ship.AirTargetWeight;
                if (rnd < 0)
                    return ship;
            }
            // Reached only when the draw is never used up; the first ship in the list is returned.
            return this.targets[0];
        }
        protected override void AllocateBombers()
        {
            bombers = new List<AirSquadronElement>();
            this._numBombers = 0;

            // largest is the biggest attacking count in any single bomber squadron, and it sets
            // the group size below.
            uint largest = 0;
            foreach (AirSquadron squad in _Strike)
            {
                if (!squad.IsFighter)
                {
                    if (squad._numAttacking > largest) largest = squad._numAttacking;
                    _numBombers += squad._numAttacking;
                }
            }

            // Max number of attackers on a bomber
            uint maxBombers = 0;
            uint restInGroup;
            uint dispatchHere;
            AirSquadronElement ase;
            uint totalWeight;
            // Group size is a quarter of the largest squadron, at least 4, plus one when four
            // groups would not cover it. For example, largest 18 gives 4, and since 16 < 18 it
            // becomes 5; largest 40 gives exactly 10.
            maxBombers = largest / 4;
            if (maxBombers < 4)
            {
                maxBombers = 4;
            }
            if (maxBombers * 4 < largest)
            {
                maxBombers++;
            }
            if (_numBombers > 0)
            {
                // Send all bombers to attack - remember CAP may already be in place
                foreach (AirSquadron squad in _Strike)
                {
                    if (!squad.IsFighter)
                    {
                        restInGroup = squad._numAttacking;
                        dispatchHere = 0;
                        // A squadron of 18 with group size 5 becomes groups of 5, 5, 5 and 3.
                        while (restInGroup > 0)
                        {
                            // Make each supergroup no  largger then 
                            dispatchHere = System.Math.Min(maxBombers, restInGroup);
                            ase = CreateAirSquadronElementForAttack(squad, dispatchHere);
                            bombers.Add(ase);
                            restInGroup -= dispatchHere;
                        }
                    }
                }

                // The weight total is computed once, skipping sunk and excluded ships exactly as
                // SelectShip does, so every group draws from the same range.
                totalWeight = 0;
                foreach (Ship ship in targets)
                {
                    if (ship.IsSunk || !IncludeShipInTargets(ship)) continue;
                    totalWeight += ship.AirTargetWeight;
                }
                foreach (AirSquadronElement b in bombers)
                {
                    AtSBattle newBattle = new AtSBattle();

                    newBattle.Attacker = b;
                    newBattle.NumAttackerAC = b._numPlanes;
                    newBattle.TargetShip = SelectShip(totalWeight);
                    // Defender placement is the opposite of the strike's upper flag.
                    newBattle.DefenderTop = !_bUpperStrike;
                    _BattleList.Add(newBattle);
                }
            }
            // Set even when there are no bombers and so no battles.
            bBattleListSet = true;
        }
        protected override void CalcAAFire()
        {
            // First need to calc weighted AA total from all the ships.

            double totalAA = 0.0;
            // All afloat ships pool one-eighth of their AA into a shared base, and each battle
            // adds its own target's full AA on top. For example, with ships of AA 40 and 24 the
            // base is 8; a group attacking the 24 ship faces 32, and with a defense of 100 each
            // plane is lost with probability 0.32.
            foreach (Ship ship in targets)
            {
                if (!ship.IsSunk) totalAA += ship.AAValue;
            }
            totalAA /= 8;

            double AABase;
            double toBeShot;
            int a;
            foreach (AtSBattle ats in this._BattleList)
            {
                AABase = totalAA;
                if (ats.TargetShip != null)
                    AABase += ats.TargetShip.AAValue;
                if (ats.Attacker != null)
                {
                    toBeShot = AABase / ats.Attacker._defense;
                    // AttackerLoses is reset each time, but PendingLosses on the attacker only
                    // grows, so losses from repeated calls build up there.
                    ats.AttackerLoses = 0;
                    for (a = 0; a < ats.Attacker.NumEffectivePlanes; a++)
                    {
                        if (_gameNode.rand.NextDouble() < toBeShot)
                        {
                            ats.AttackerLoses++;
                            ats.Attacker.PendingLosses++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Torpedo attacks: ships in port get a to-hit drawn at random from 0 to 0.5, once per
        /// battle; LSTs get 0.40; all others use speed bands from 0.15 above 30 knots up to 0.50 at
        /// 6 or below. The chance is then scaled by the attacker's accuracy.
        /// </summary>
        private void CalcTorpedoBombingResults(AtSBattle ats)
        {
            if (ats.TargetShip != null)
            {
                double toHit = 0.0;
                if (ats.TargetShip.IsInPort)
                {
                    toHit = _gameNode.rand.NextDouble() / 2;
                }
                else if (ats.TargetShip.Type == Ship.type.LST)
                {
                    toHit = 0.40;
                }
                else if (ats.TargetShip.FunctionalSpeed > 30)
                {
                    toHit = 0.15;
                }
                else if (ats.TargetShip.FunctionalSpeed > 22)
                {
                    toHit = 0.20;
                }
                else if (ats.TargetShip.FunctionalSpeed > 14)
                {
                    toHit = 0.25;
                }
                else if (ats.TargetShip.FunctionalSpeed > 6)
                {
                    toHit = 0.35;
                }
                else
                {
                    toHit = 0.50;
                }
                toHit *= ats.Attacker._Accuracy;
                for (int a = 0; a < ats.Attacker.NumEffectivePlanes; a++)
                {
                    if (_gameNode.rand.NextDouble() < toHit)
                    {
                        double armorEff = 1.0;
                        if (ats.TargetShip.BeltArmor > 1)
                            armorEff = 1 + System.Math.Log(ats.TargetShip.BeltArmor, System.Math.E);
                        ats.TorpedoHits++;
                        double damage = 2.0 * ats.Attacker._Damage;
                        if (armorEff > 0)
                            damage /= armorEff;
                        // A ship in port that is already more than 70% damaged takes only a tenth
                        // of the damage.
                        if (ats.TargetShip.IsInPort && ats.TargetShip.DamagePct > 0.7)
                            damage = damage / 10.0;
                        // The per-hit damage is scaled by a bell-curve dice roll and truncated to
                        // a whole number before it is added.
                        ats.DefenderDamage += (uint)(_gameNode.BellCurve2Dice() * damage);
                    }
                }
            }
        }

        private void CalcBombingHits(AtSBattle ats, double dToHit)
        {
            // In port the to-hit chance is doubled, and against LSTs it is raised by half, before
            // the accuracy scaling.
            if (ats.TargetShip.IsInPort)
            {
                dToHit = 2.0 * dToHit * ats.Attacker._Accuracy;
            }
            else if (ats.TargetShip.Type == Ship.type.LST)
            {
                dToHit = 1.50 * dToHit * ats.Attacker._Accuracy;
            }
            else
            {
                dToHit *= ats.Attacker._Accuracy;
            }

            for (int a = 0; a < ats.Attacker.NumEffectivePlanes; a++)
            {
                if (_gameNode.rand.NextDouble() < dToHit)
                {
                    ats.BombHits++;
                    double dmg = 0.0;
                    // A bomb whose penetration is at least the deck armour does the full damage;
                    // otherwise half the damage is scaled by a bell-curve roll and truncated.
                    if (ats.Attacker._Penetration >= ats.TargetShip.DeckArmor)
                    {
                        dmg += ats.Attacker._Damage;
                    }
                    else
                    {
                        double initDamage = ats.Attacker._Damage / 2.0;
                        dmg += (uint)(_gameNode.BellCurve2Dice() * initDamage);
                    }
                    // A ship in port that is more than 80% damaged takes only a tenth of each hit.
                    if (ats.TargetShip.IsInPort && ats.TargetShip.DamagePct > 0.8)
                    {
                        dmg /= 10.0;
                    }
                    ats.DefenderDamage += (uint)dmg;
                }
            }
        }

        private void CalcDiveBombingResults(AtSBattle ats)
        {
            // Dive bombing uses speed bands from 0.15 above 30 knots to 0.50 at 6 or below; the
            // port and LST adjustments are made in CalcBombingHits.
            if (ats.TargetShip != null)
            {
                double toHit = 0.0;
                if (ats.TargetShip.FunctionalSpeed > 30)
                {
                    toHit = 0.15;
                }
                else if (ats.TargetShip.FunctionalSpeed > 22)
                {
                    toHit = 0.20;
                }
                else if (ats.TargetShip.FunctionalSpeed > 14)
                {
                    toHit = 0.25;
                }
                else if (ats.TargetShip.FunctionalSpeed > 6)
                {
                    toHit = 0.35;
                }
                else
                {
                    toHit = 0.50;
                }
                CalcBombingHits(ats, toHit);
            }
        }

        private void CalcLevelBombingResults(AtSBattle ats)
        {
            // Level bombing is 0.05 less accurate than dive bombing in each speed band, except for
            // the slowest ships, which stay at 0.50.
            if (ats.TargetShip != null)
            {
                double toHit = 0.0;
                if (ats.TargetShip.FunctionalSpeed > 30)
                {
                    toHit = 0.1;
                }
                else if (ats.TargetShip.FunctionalSpeed > 22)
                {
                    toHit = 0.15;
                }
                else if (ats.TargetShip.FunctionalSpeed > 14)
                {
                    toHit = 0.20;
                }
                else if (ats.TargetShip.FunctionalSpeed > 6)
                {
                    toHit = 0.25;
                }
                else
                {
                    toHit = 0.50;
                }
                CalcBombingHits(ats, toHit);
            }
        }

        protected override void CalcBombingResults()
        {
            foreach (AtSBattle ats in this._BattleList)
            {
                if (ats.Attacker != null)
                {
                    // Fighters and any other type produce no bombing results.
                    switch (ats.Attacker._type)
                    {
                        case AirSquadron.type.DiveBomber:
                            CalcDiveBombingResults(ats);
                            break;
                        case AirSquadron.type.LevelBomber:
                            CalcLevelBombingResults(ats);
                            break;
                        case AirSquadron.type.TorpedoBomber:
                            CalcTorpedoBombingResults(ats);
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        public override void AddBattle(Battle battle)
        {
            // Battles that are not AtSBattle are ignored; each accepted battle is also queued as
            // an incremental step and has its AA damage applied to the attacker at once.
            if (battle is AtSBattle)
            {
                AtSBattle atsBattle = battle as AtSBattle;
                _BattleList.Add(atsBattle);

                IncAirToShip incsBattle = new IncAirToShip(atsBattle, this, _gameNode);
                this._subStepQueue.Enqueue(incsBattle);
                atsBattle.ApplyAADamageToAttacker();
            }
        }

        protected override void CreateResultsDisplay()
        {
        }

        /// <summary>
        /// On a network client the targets are chosen here, before the base sets up the squadron
        /// lists.
        /// </summary>
        protected override void SetSquadronLists()
        {
            if (IsNetClient)
            {
                // Since the ships were on the opposite side as reported by the X message (it herd this side as the sender)
                // We need to flip the side back to the PlayingSide in north the _bUpperStrike is true
                // otherwise we need to use the OtherSide
                if (_bUpperStrike)
                {
                    this.targets = this._location.ShipsPresentForSide(this._gameNode.PlayingSide);
                }
                else
                {
                    this.targets = this._location.ShipsPresentForSide(this._gameNode.OtherSide);
                }
            }
            base.SetSquadronLists();
        }

        protected override void CreateIncrementalsFromBattleList()
        {
            // Each battle gets one incremental step and has its AA damage applied to the attacker
            // before the base class adds its own steps.
            foreach (AtSBattle battle in this._BattleList)
            {
                IncAirToShip incs = new IncAirToShip(battle, this, this._gameNode);
                this._subStepQueue.Enqueue(incs);
                battle.ApplyAADamageToAttacker();
            }
            //This will push the incAA, damages to aircraft
            base.CreateIncrementalsFromBattleList();
        }
        public virtual void SetTargetList()
        {
            // An upper strike targets the playing side's ships; otherwise it targets the other
            // side's ships.
            if (_bUpperStrike)
            {
                targets = _location.ShipsPresentForSide(_gameNode.PlayingSide);
            }
            else
            {
                targets = _location.ShipsPresentForSide(_gameNode.OtherSide);
            }
        }
        public override void CalcBattles()
        {
            base.CalcBattles();
        }
        protected override void CalcResults()
        {
            // Targets are refreshed before the base class computes the results.
            SetTargetList();
            base.CalcResults();
        }
        protected override void Wrapup()
        {
            // Squadrons are restored first, then each side is checked for sunk ships.
            RestoreParentSquadrons();
            CheckForSunkenShips(sides.Allies);
            CheckForSunkenShips(sides.Japan);
        }
        public override void ApplyResults()
        {
            // Applies each battle's damage to its target; the flag is set inside the loop, so an
            // empty battle list leaves it unchanged.
            foreach (AtSBattle ats in base._BattleList)
            {
                ats.ApplyDamageToTarget();
                _location.ShipsSunkThisRound = true;
            }
        }
    }
}
