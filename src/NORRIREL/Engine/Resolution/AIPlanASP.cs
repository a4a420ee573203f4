/*
 * Runs the AI's one-time planning for a battle location as a resolution step. On its first Update
 * it shows the battle board with input frozen. Outside net games it then lets the AI choose to
 * withdraw, hold or close, may send reacting groups, and splits the squadrons between the upper
 * base and strike pools. It pushes two ResolveAirtoAir steps, revalidates strike ranges, unfreezes
 * input and marks itself complete. The decisions read fields that CalcFactors sets for each side
 * (strike aircraft, gunnery and screening), and AirOdds, SurfaceOdds and AirThreat derive ratios
 * from them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using NORRIREL.Disp;
using NORRIREL.Elements;

namespace NORRIREL.Engine.Resolution
{
    public class AIPlanASP : ResolutionStep
    {
        /// <summary>
        /// Strike aircraft and gunnery totals for the player (PlayingSide) and the AI (OtherSide),
        /// reset and recomputed by each CalcFactors call.
        /// </summary>
        protected UInt32 _uPlayerStrikeAC;
        protected UInt32 _uAIStrikeAC;
        protected UInt32 _uPlayerGunnery;
        protected UInt32 _uAIGunnery;
        /// <summary>
        /// _ScreenFactor is the AI's line-of-battle ship count over the player's, or 99 when the
        /// player has none. The two flags record whether each side has unsunk ships that aren't
        /// line-of-battle.
        /// </summary>
        private double _SurfaceOdds;
        private double _ScreenFactor;
        private bool _AIHasShipsToScreen;
        private bool _PlayerHasShipsToScreen;
        
        public AIPlanASP()
            : base("AIPlanASP")
        {
        }

        public AIPlanASP(GameNode gameNode, Location loc, UInt32 dayOfAction)
            : base("AIPlanASP", gameNode, loc, dayOfAction)
        {
        }

        /// <summary>
        /// Every call advances the timer, but all the work happens on the first call, which also
        /// ends the step.
        /// </summary>
        public override void Update(GameTime gameTime)
        {   
            TimerUpdate();
            if (bFirstUpdate)
            {
                _location.EnsureASP(_gameNode.theApp);
                ShowBattleBoard(false);
                FreezeBattleBoardInput();
                if (!IsNetGame)
                {
                    AIMakeActionDecision();
                    AIMakeReactionDecision();
                }

                // Distance is refreshed after the decisions and before the allocation, which
                // compares squadron range against CurrentDistanceOfAttackers.
                _location.UpdateDistanceOfAction();
                // In net games these get saved and re-loaded as part of the location data structures
                if (!IsNetGame)
                {
                    PlanAirAllocation();
                }
                // Two air-to-air steps are queued: one built with true and the defence pass built
                // with false.
                ResolveAirtoAir atoa = new ResolveAirtoAir(_gameNode, _location, _dayOfAction, true);
                _gameNode.PushResolutionStep(atoa);

                ResolveAirtoAir atoaDefense = new ResolveAirtoAir(_gameNode, _location, _dayOfAction, false);
                _gameNode.PushResolutionStep(atoaDefense);
                // If we pushed ToAirtoAir, we will drop assigned squadron back to the base.
                // This cleans that up
                ASP.ValidateStrikeRanges();
                // Input is unfrozen only after both pools and the info box are up to date.
                ASP.UpdateLocationInfoBox();
                UnfreezeBattleBoardInput();
                bFirstUpdate = false;
                MarkComplete();
            }
        }

        /// <summary>
        /// Returns the chance that each fighter is kept at base in PlanAirAllocation. When
        /// defending it is 0.5 with player carriers present and 1.0 without, so every fighter
        /// stays. When attacking it is 0.75 with player carriers and 0.5 without.
        /// </summary>
        private double CapOdds(bool bDefending, bool bPlayerCarriersPresent)
        {
            double dCapCombatOdds;
            if (bDefending)
            {
                if (bPlayerCarriersPresent)
                {
                    dCapCombatOdds = 0.5; // 2:1 cap
                }
                else
                {
                    dCapCombatOdds = 1.0; // 1:1 cap
                }
            }
            else
            {
                if (bPlayerCarriersPresent)
                {
                    dCapCombatOdds = 0.75; // 1.33:1 cap
                }
                else
                {
                    dCapCombatOdds = 0.5; // 2:1 cap
                }
            }
            return dCapCombatOdds;
        }

        /// <summary>
        /// Moves each squadron from toSort into fighters or bombers, then empties toSort so the
        /// pool can be refilled from scratch.
        /// </summary>
        private void SortExistingSquadrons(List<AirSquadron> fighters, List<AirSquadron> bombers,
                                IList<AirSquadron> toSort)
        {
            foreach (AirSquadron sq in toSort)
            {
                if (sq.IsFighter)
                {
                    fighters.Add(sq);
                }
                else
                {
                    bombers.Add(sq);
                }
            }
            toSort.Clear();
        }

        /// <summary>
        /// Puts the bombers that can reach the attackers into the upper strike and
        /// the rest into the upper base. Fighters go to the strike only if a strike
        /// is possible, they are in range and the cap odds roll allows it.
        /// </summary>
        protected virtual void PlanAirAllocation()
        {
            // The location's owner not being the playing side counts as defending.
            bool bDefending = (_location.side != _gameNode.PlayingSide);
            
            SortedShipList friendlyShips = _location.ShipsPresentForSide(_gameNode.PlayingSide);
            SortedShipList enemyShips = _location.ShipsPresentForSide(_gameNode.OtherSide);
            bool bPlayerCarriersPresent = (friendlyShips.NumCarriers > 0);
            
            double dCapCombatOdds = CapOdds(bDefending, bPlayerCarriersPresent);

                        
            List<AirSquadron> existingFighters = new List<AirSquadron>();
            List<AirSquadron> existingBombers = new List<AirSquadron>();
            
            // Both pools are emptied first, and every squadron is then placed back into exactly
            // one of them.
            SortExistingSquadrons(existingFighters, existingBombers, ASP.UpperBase.SquadronList);
            SortExistingSquadrons(existingFighters, existingBombers, ASP.UpperStrike.SquadronList);
            
            bool bAnyStrikeCapable = false;
            // A bomber is strike-capable when its _maxRange reaches the attackers' distance: range
            // 250 against distance 200 goes to the strike.
            foreach (AirSquadron b in existingBombers)
            {
                if (b._maxRange >= _location.CurrentDistanceOfAttackers)
                {
                    bAnyStrikeCapable = true;
                    ASP.UpperStrike.AddSquadron(b);
                }
                else
                {
                    ASP.UpperBase.AddSquadron(b);
                }
            }
            // A fighter joins the strike only when some bomber is going, the fighter can reach,
            // and the random draw is at least the cap odds. With odds 0.75, about one fighter in
            // four joins.
            foreach (AirSquadron f in existingFighters)
            {
                if (!bAnyStrikeCapable || (f._maxRange < _location.CurrentDistanceOfAttackers) ||
                    (_gameNode.rand.NextDouble() < dCapCombatOdds))
                {
                    // no other strike option, or force too great
                    ASP.UpperBase.AddSquadron(f);
                }
                else
                {
                    ASP.UpperStrike.AddSquadron(f);
                }
            }

            // Both lists are recalculated after all moves so their displays match the new
            // allocation.
            ASP.UpperBase.RecalcList();
            ASP.UpperStrike.RecalcList();
        }

        /// <summary>
        /// Returns true if any AI-side ship belongs to a mission-critical group. Otherwise, above
        /// 0.5 criticality it returns true with probability 2*(c - 0.3): c = 0.6 gives 0.6, and c =
        /// 0.8 or more always passes. At 0.5 or below it is never critical this way.
        /// </summary>
        protected bool IsCriticalForAI()
        {
            // Locations are breakpoints in strategic game if critical
            SortedShipList fts = _location.ShipsPresentForSide(_gameNode.OtherSide);
            foreach (Ship s in fts)
            {
                
                if (s.currentGroup != null && s.currentGroup.IsMissionCritical())
                {
                    return true;
                }
            }
            if (_location.dCriticallityForAI > 0.5 &&
                _gameNode.rand.NextDouble() < (2 * (_location.dCriticallityForAI - 0.3)))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// For each side, strike aircraft are dive plus torpedo bombers on unsunk carriers. Gunnery
        /// sums SurfaceCombatValue times remaining strength over unsunk line-of-battle ships, e.g.
        /// value 10 at 30% damage adds 7, and the total is truncated to an integer. A ship passing
        /// both tests counts in both.
        /// </summary>
        protected void CalcFactors()
        {
            _uPlayerStrikeAC = 0;
            _uAIStrikeAC = 0;
            _uPlayerGunnery = 0;
            _uAIGunnery = 0;
            UInt32 numLOB = 0;
            UInt32 numEnemyLOB = 0;
            _PlayerHasShipsToScreen = false;
            _AIHasShipsToScreen = false;

            double dPlayerSurfaceCV = 0;
            double dAISurfaceCV = 0;
            // Surface gunnery
            SortedShipList playerShips = _location.ShipsPresentForSide(_gameNode.PlayingSide);
            SortedShipList aiShips = _location.ShipsPresentForSide(_gameNode.OtherSide);
            foreach (Ship s in playerShips)
            {
                if (s.IsCarrier && !s.IsSunk)
                {
                    _uPlayerStrikeAC += s.NumDiveBombers + s.NumTorpBombers;
                }
                if (s.IsLineOfBattleType && !s.IsSunk)
                {
                    ++numLOB;
                    dPlayerSurfaceCV += s.SurfaceCombatValue * (1.0 - s.DamagePct);
                }
                else if (!s.IsSunk)
                {
                    _PlayerHasShipsToScreen = true;
                }
            }
            _uPlayerGunnery = (UInt32)dPlayerSurfaceCV;
            
            foreach (Ship s in aiShips)
            {
                if (s.IsCarrier && !s.IsSunk)
                {
                    _uAIStrikeAC += s.NumDiveBombers + s.NumTorpBombers;
                }
                if (s.IsLineOfBattleType && !s.IsSunk)
                {
                    ++numEnemyLOB;
                    dAISurfaceCV += s.SurfaceCombatValue * (1.0 - s.DamagePct);
                }
                else if (!s.IsSunk)
                {
                    _AIHasShipsToScreen = true;
                }
            }
            _uAIGunnery = (UInt32)dAISurfaceCV;
            // The location's own aircraft add an integer half to its owner's strike total: 25
            // planes add 12.
            if (_location.side == _gameNode.PlayingSide)
            {
                _uPlayerStrikeAC += (_location.Airplanes / 2);
            }
            else
            {
                _uAIStrikeAC += (_location.Airplanes / 2);
            }

            // Example: 3 AI line ships against 2 player ones give 1.5.
            if (numLOB > 0)
            {
                _ScreenFactor = (double)numEnemyLOB / numLOB;
            }
            else
            {
                _ScreenFactor = 99;
            }
        }

        /// <summary>
        /// AI strike aircraft per player strike aircraft: 30 against 20 gives 1.5. With no player
        /// strike aircraft the result is 9999.
        /// </summary>
        protected double AirOdds()
        {
            double dAirOdds = 1.0;
            if (_uPlayerStrikeAC != 0)
            {
                dAirOdds = (double)_uAIStrikeAC / (double)_uPlayerStrikeAC;
            }
            else
            {
                dAirOdds = 9999.0;
            }
            return dAirOdds;
        }

        /// <summary>
        /// Player strike aircraft per 12 points of AI gunnery: 60 aircraft against gunnery 10 gives
        /// 0.5. Zero AI gunnery gives 0, not a large value.
        /// </summary>
        protected double AirThreat()
        {
            double dThreat = 0.0;
            if (_uAIGunnery > 0)
            {
                dThreat = _uPlayerStrikeAC / (12.0 * _uAIGunnery);
            }
            return dThreat;
        }

        /// <summary>
        /// AI gunnery over player gunnery, or 9999 when the player has none; the result is also
        /// stored in _SurfaceOdds.
        /// </summary>
        protected double SurfaceOdds()
        {
            double dSurfaceOdds = 1.0;
            if (_uPlayerGunnery != 0)
            {
                dSurfaceOdds = (double)_uAIGunnery / (double)_uPlayerGunnery;
            }
            else
            {
                dSurfaceOdds = 9999.0;
            }
            _SurfaceOdds = dSurfaceOdds;
            return dSurfaceOdds;
        }

        /// <summary>
        /// It exits early in three cases: forced withdrawal, no defending forces (close), or a
        /// failed invasion at a location the playing side owns (withdraw). Otherwise air and
        /// surface odds are scaled by dBalance and compared with thresholds built from the
        /// location's two AI option values.
        /// </summary>
        private Location.ActionDecision MakeActionDecision(Location.ActionOptions options, bool bAttacking)
        {
            if (options == Location.ActionOptions.mustWithdraw)
            {
                return Location.ActionDecision.withdraw;
            }

            Location.ForcesPresent defForces = _location.DefenderForcesPresent();
            if (defForces == Location.ForcesPresent.none)
            {
                return Location.ActionDecision.close;
            }
            bool bCriticalForAI = IsCriticalForAI();

            if (_location.InvasionFailedThisTurn && _location.side == _gameNode.PlayingSide)
            {
                return Location.ActionDecision.withdraw;
            }

            // dBalance is the square root of OffenseDefenseBalance with a floor of 0.5: 4 gives 2,
            // and 0.16 gives 0.5 rather than 0.4.
            double dBalance = Math.Max(0.5, Math.Sqrt(_gameNode._stratAI.OffenseDefenseBalance));
            // Add more weight to relative ASC strength in favor of AI
            // Offense defense balance = playerASC/AIASC
            // dForceBalance = AIASC/PlayerASC
            // ASC balance is actually AIASC^2 / (PlayerASC * AIASC) = AIASC^2/(PlayerASC/AIASC)
            double dForceBalance = _gameNode.dAIForceBalance(_gameNode._stratAI._sideToPlanFor);
            // A force balance below 1 raises the AI thresholds, e.g. 0.7 becomes 1.3; at 1 or
            // above it becomes 1. aiFactor and aiLowOptionBonus are the location's option values
            // times this.
            if (dForceBalance < 1.0)
            {
                dForceBalance = 2.0 - dForceBalance;
            }
            else
            {
                dForceBalance = 1.0;
            }
            dForceBalance = Math.Max(dForceBalance, 0.1);
            double aiFactor = dForceBalance * _location._AIOptionValue1;
            double aiLowOptionBonus = dForceBalance * _location._AIOptionValue2;

            // Must run before AirOdds, SurfaceOdds and AirThreat, which read the fields it sets.
            CalcFactors();

            Location.ActionDecision decision;

            double dAirOdds = AirOdds() * dBalance;
            double dSurfaceOdds = SurfaceOdds() * dBalance;
            double dBestOdds = 1.0;

            // Invading or Blocking
            if (options == Location.ActionOptions.hold)
            {
                // Under the hold option, overwhelming surface odds (above 5) with fair air odds
                // (above 0.8) close. Poor surface odds (below 0.5) hold only when critical or when
                // air odds beat aiFactor + 0.6, and withdraw otherwise.
                double dSurfaceDaysOdds = 0.0;
                if ((dSurfaceOdds > 5.0) && (dAirOdds > 0.8))
                {
                    decision = Location.ActionDecision.close;
                }
                else if (dSurfaceOdds < 0.5)
                {
                    // Hide!! Don't stay and fight
                    if (bCriticalForAI || ((aiFactor + 0.6) < dAirOdds))
                    {
                        decision = Location.ActionDecision.hold;
                    }
                    else
                    {
                        decision = Location.ActionDecision.withdraw;
                    }
                }
                else
                {
                    if (dSurfaceOdds > 0.0)
                    {
                        // Compares air odds to surface odds, e.g. air 2 and surface 1 give 2.
                        dSurfaceDaysOdds = dAirOdds / dSurfaceOdds;
                    }
                    else
                    {
                        dSurfaceDaysOdds = 9.9;
                    }
                    // Scales the hold threshold. It doubles with an invading force present. With
                    // fewer AI line ships and AI screening ships it shrinks, e.g. 2 * (0.5 - 0.3)
                    // = 0.4. With more AI line ships and player screening ships it grows by the
                    // factor.
                    double invadeAdjFactor = 1.0;
                    if (_location.InvadingTFPresent())
                    {
                        invadeAdjFactor = 2.0;
                    }
                    if (_ScreenFactor < 1.0 && _AIHasShipsToScreen)
                    {
                        // player has more LOB, be more aggressive
                        invadeAdjFactor *= _ScreenFactor - 0.3;
                    }
                    else if (_ScreenFactor > 1.0 && _PlayerHasShipsToScreen)
                    {
                        // AI has more LOB, be less aggressive
                        invadeAdjFactor *= _ScreenFactor;
                    }
                    if (bCriticalForAI)
                    {
                        if (bAttacking && _location.InvadingTFPresent())
                        {
                            // Applies when critical and attacking with an invasion force. More
                            // than two days of action sets the factor to 1000 against a zero
                            // ratio; with a non-negative aiFactor the hold test below then fails,
                            // and because the critical flag blocks every withdraw branch the
                            // result is close. Exactly two days multiplies the factor by 10.
                            if (_location.DaysOfAction > 2)
                            {
                                dSurfaceDaysOdds = 0.0;
                                invadeAdjFactor = 1000.0;
                            }
                            else if (_location.DaysOfAction > 1)
                            {
                                invadeAdjFactor *= 10.0;
                            }
                        }
                    }
                    // If air odds outweigh surface odds by more than the threshold, the AI holds.
                    // It withdraws instead when not critical and air odds are below
                    // aiLowOptionBonus + 0.4.
                    if ((aiFactor * invadeAdjFactor) < dSurfaceDaysOdds)
                    {
                        if (((aiLowOptionBonus + 0.4) > dAirOdds) && !bCriticalForAI)
                        {
                            decision = Location.ActionDecision.withdraw;
                        }
                        else
                        {
                            decision = Location.ActionDecision.hold;
                        }
                    }
                    else if (dAirOdds < 0.5)
                    {
                        // Air AC will get wiped out. Very bad
                        double dDared = AirThreat();
                        // If we have no A/C, our code in ShipGroup.cs, we use the
                        // enemy cap odds. In general ensure that we will use A/C
                        // tommorrow.
                        if (_uAIStrikeAC == 0)
                        {
                            // Lowering the threat by 0.3 makes the withdraw test just below harder
                            // to meet when the AI has no strike aircraft.
                            dDared -= 0.3;
                        }
                        // When not critical, the AI withdraws if the player's air threat exceeds
                        // aiLowOptionBonus or if surface odds are below aiLowOptionBonus + 0.4;
                        // otherwise it closes.
                        if ((aiLowOptionBonus < dDared && !bCriticalForAI))
                        {
                            decision = Location.ActionDecision.withdraw;
                        }
                        else if (((aiLowOptionBonus + 0.4) > dSurfaceOdds) && !bCriticalForAI)
                        {
                            decision = Location.ActionDecision.withdraw;
                        }
                        else
                        {
                            decision = Location.ActionDecision.close;
                        }
                    }
                    else
                    {
                        if (((aiLowOptionBonus + 0.4) > dSurfaceOdds) && !bCriticalForAI)
                        {
                            decision = Location.ActionDecision.withdraw;
                        }
                        else
                        {
                            decision = Location.ActionDecision.close;
                        }
                    }
                }
            }
            else
            {
                // Under the other options, weak air odds repeat the threat and surface tests.
                // Otherwise the AI closes when critical or when the better of its odds beats
                // aiLowOptionBonus + 0.4: 0.3 + 0.4 = 0.7 against 1.2 closes.
                if (dAirOdds < 0.5)
                {
                    if (aiLowOptionBonus < AirThreat() && !bCriticalForAI)
                    {
                        decision = Location.ActionDecision.withdraw;
                    }
                    else if (((aiLowOptionBonus + 0.4) > dSurfaceOdds) && !bCriticalForAI)
                    {
                        decision = Location.ActionDecision.withdraw;
                    }
                    else
                    {
                        decision = Location.ActionDecision.close;
                    }
                }
                else
                {
                    dBestOdds = Math.Max(dAirOdds, dSurfaceOdds);
                    if (bCriticalForAI || ((aiLowOptionBonus + 0.4) < dBestOdds))
                    {
                        decision = Location.ActionDecision.close;
                    }
                    else
                    {
                        decision = Location.ActionDecision.withdraw;
                    }
                }
            }
            return decision;
        }

        private Location.ActionDecision MakeAttackerActionDecision()
        {
            return MakeActionDecision(_location.AttackerActionOptions, true);
        }

        private Location.ActionDecision MakeDefenderActionDecision()
        {
            return MakeActionDecision(_location.DefenderActionOptions, false);
        }
        /// <summary>
        /// Decide if AI will withdraw, hold, or close, on AI phase as attacker or defender
        /// </summary>
        private void AIMakeActionDecision()
        {
            // If the playing side owns the location, the AI decides as attacker from
            // AttackerActionOptions; otherwise it decides as defender. The ship grids are then
            // refreshed to show the choice.
            if (!IsNetGame)
            {
                if (_location.side == _gameNode.PlayingSide)
                {
                    _location.AttackerActionDecision = MakeAttackerActionDecision();
                }
                else
                {
                    _location.DefenderActionDecision = MakeDefenderActionDecision();
                }
                _battleBoard.UpdateShipGrids();
            }
        }

        /// <summary>
        /// Should a reaction be made if the player is the attacker or defender
        /// </summary>
        private void AIMakeReactionDecision()
        {
            // Runs only when the location's side isn't the side the app plays as and a reaction is
            // possible.
            if (_location.side != _gameNode.theApp.PlayAs && _location.ReactionPossible())
            {
                CalcFactors();
                double dAirOdds = AirOdds();
                double dSurfaceOdds = SurfaceOdds();
                double dOdds = ((dAirOdds > dSurfaceOdds) ? dAirOdds : dSurfaceOdds);
                // A zero value would make reactProb divide by zero.
                if (dOdds == 0)
                {
                    dOdds = 0.1;
                }
                double aiInTopX = _location.AIScoreForSide(_gameNode.theApp.OtherSide);
                double reactionToX, reactProb;
                foreach (ShipGroup group in _location._reactionChioces)
                {
                    if (group.destination != null)
                    {
                        // reactProb is 0.5 / dOdds times this location's AI score over the
                        // destination's score, with the destination score floored at 1. A group
                        // reacts when the draw exceeds reactProb: odds 1 with scores 2 and 4 give
                        // 0.25, so it reacts about 75% of the time. A reactProb of 1 or more never
                        // reacts.
                        reactionToX = Math.Max(1.0, group.destination.AIScoreForSide(_gameNode.theApp.OtherSide));
                        reactProb = 0.5 / dOdds * (aiInTopX / reactionToX);
                        if (_gameNode.rand.NextDouble() > reactProb)
                        {
                            // candidate for reaction
                            group.ReactionDestination = _location;
                            // The group is pointed at this location before it moves.
                            group.DoReactionMove();
                        }
                    }
                }
            }
        }
    }
}
