using System;
using System.Collections.Generic;
using NORRIREL.Engine.Resolution;
using NORRIREL.Elements;

namespace NORRIREL.AI
{
    /// <summary>
    /// Tactical AI for one Location. It picks whether a side closes, holds or withdraws, and splits
    /// the squadrons and ships present into CAP/strike and line/screen groups.
    /// </summary>
    public class PBEM_Tactical
    {
        private WPP _theApp;
        private System.Random rand = new Random();
        public Location loc;
        public List<AirSquadron> defendingCAP = new List<AirSquadron>();
        public List<AirSquadron> defendingStrike = new List<AirSquadron>();
        public List<AirSquadron> attackingCAP = new List<AirSquadron>();
        public List<AirSquadron> attackingStrike = new List<AirSquadron>();
        public List<Ship> defendingScreen = new List<Ship>();
        public List<Ship> defendingLine = new List<Ship>();
        public List<Ship> attackingScreen = new List<Ship>();
        public List<Ship> attackingLine = new List<Ship>();
        private double dTheirAirThreat;
        private double dOurAirThreat;
        private double dAlliedAT;
        private double dJapaneseAT;

        public PBEM_Tactical(WPP theApp)
        {
            _theApp = theApp;
            // With an active game, the generator is seeded from the game's PBEM seed, so a given
            // seed always replays the same rolls. Without one, it stays on the unseeded Random
            // from the field initializer.
            if (_theApp.ActiveGame != null)
                rand = new Random(_theApp.ActiveGame.PBEM_randseed);
        }

        /// <summary>
        /// Mean of three uniform draws. The result stays in [0,1) but clusters around 0.5, e.g.
        /// 0.1, 0.5 and 0.9 give 0.5.
        /// </summary>
        protected double Bell3()
        {
            return (rand.NextDouble() + rand.NextDouble() + rand.NextDouble()) / 3.0;
        }

        /// <summary>
        /// Totals one side's ships. Strength is scaled by the fraction left undamaged, and Math.Max
        /// makes DamagePct of 1 or more count as zero. For example, 10000 tons at DamagePct 0.25
        /// adds 7500 to dTotal.
        /// </summary>
        protected void SumValues(SortedShipList shipList,out double dAir,out double dSurf,out double dTotal,out UInt16 numLineShips,out UInt16 numScreenShips)
        {
            dAir = 0;
            dSurf = 0;
            dTotal = 0.1;   // avoid DIV by 0
            numLineShips = 0;
            numScreenShips = 0;

            foreach (Ship shp in shipList)
            {
                switch(shp.Type)
                {
                    case Ship.type.CV:
                    case Ship.type.CVL:
                        dAir += shp.NumAircraft;
                        dSurf += 0;
                        dTotal += shp.Tonnage * Math.Max(0, 1 - shp.DamagePct);
                        // Carriers raise the screen count, which MakeActionDecision receives as
                        // its CV count.
                        ++numScreenShips;
                        break;
                    case Ship.type.BB:
                    case Ship.type.BC:
                    case Ship.type.CA:
                    case Ship.type.CL:
                        dSurf += shp.AIValue * Math.Max(0, 1 - shp.DamagePct);
                        // A heavy ship counts as line only while below 80% damage.
                        // MakeScreenLineAllocations uses 0.75 instead.
                        if (shp.DamagePct < 0.8)
                            ++numLineShips;
                        else
                            ++numScreenShips;
                        dTotal += shp.Tonnage * Math.Max(0,1-shp.DamagePct);
                        break;
                    // Destroyers add neither strength nor ship counts.
                    case Ship.type.DD:
                        break;
                    case Ship.type.LST:
                        ++numScreenShips;
                        break;
                    case Ship.type.AK:
                        ++numScreenShips;
                        break;
                }
            }
        }

        /// <summary>
        /// Adds to the running totals the caller passes in, so the caller must initialise them.
        /// Unlike SumValues, it counts no ships.
        /// </summary>
        protected void SumValuesForTF(TaskForce tf, ref double dAir, ref double dSurf, ref double dTotal)
        {
            foreach (Ship shp in tf)
            {
                switch (shp.Type)
                {
                    case Ship.type.CV:                        
                    case Ship.type.CVL:
                        dAir += shp.NumAircraft;
                        dSurf += 0;
                        dTotal += shp.Tonnage * Math.Max(0, 1 - shp.DamagePct);
                        break;
                    case Ship.type.BB:
                    case Ship.type.BC:
                    case Ship.type.CA:
                    case Ship.type.CL:                        
                        dSurf += shp.AIValue * Math.Max(0, 1 - shp.DamagePct);
                        dTotal += shp.Tonnage * Math.Max(0, 1 - shp.DamagePct);
                        break;
                    case Ship.type.DD:
                        break;
                    case Ship.type.LST:
                        break;
                    case Ship.type.AK:
                        break;
                }
            }
        }

        /// <summary>
        /// Second look at a withdraw decision using totals that include arriving reactions. It
        /// returns hold if either the air test or the surface test passes; otherwise withdraw
        /// stands. The threshold parameters are filled positionally by MakeActionDecision from its
        /// aggressiveness values.
        /// </summary>
        protected Location.ActionDecision VerifyWithdrawWithReactionForces(double dTotalOurAir, double dTotalOurSurf, double dTotalOurTons, double dTheirAir, double dTheirSurf, double dTheirTons, double dMaxAirThreat, double dMinAirOdds, double dMinSurfOdds, double dMinOurAirThreat)
        {
            Location.ActionDecision ad = Location.ActionDecision.withdraw;
            double dTheirRawAirPower = dTheirAir;
            // dTotalOurTons starts from at least 0.2 when built by MakeActionDecision, so this
            // never divides by zero. With 30 planes against 30000 tons, 3*30/30000 = 0.003.
            double dActualAT = 3 * dTheirRawAirPower / dTotalOurTons;   // "Air Threat" for their planes against our air or surface forces
            double dOurAT = 3 * dTotalOurAir / dTheirTons;      // Our AT

            // The 99 sentinel makes the odds test pass whenever the enemy has nothing of that
            // kind.
            double dAirOdds = 99.0;         // if they have NO air power
            if (dTheirAir > 0)
                dAirOdds = dTotalOurAir / dTheirAir;

            double dSurfOdds = 99.0;        // If they have no surface ships
            if (dTheirSurf > 0)
                dSurfOdds = dTotalOurSurf / dTheirSurf;

            if (dAirOdds > dMinAirOdds && dOurAT > dMinOurAirThreat && dActualAT < dMaxAirThreat)
                ad = Location.ActionDecision.hold;
            else if (dSurfOdds > dMinSurfOdds)
                ad = Location.ActionDecision.hold;

            return ad;
        }

        public Location.ActionDecision MakeActionDecision(sides ourSide)
        {
            Location.ActionDecision ad = Location.ActionDecision.close;
            double dRAir;
            double dRSurf;
            double dRTons;

            ushort uMissAgg = (ourSide == sides.Allies) ? loc.AlliedMissionAggressiveness : loc.JapaneseMissionAggressiveness;
            Location.ActionOptions our_options = (loc._side == ourSide) ? loc.DefenderActionOptions : loc.AttackerActionOptions;
            // Forced withdrawal skips all evaluation.
            if (our_options == Location.ActionOptions.mustWithdraw)
                return Location.ActionDecision.withdraw;

            sides theirSide = (ourSide == sides.Allies) ? sides.Japan : sides.Allies;
            Location.ActionOptions their_options = (loc._side == theirSide) ? loc.DefenderActionOptions : loc.AttackerActionOptions;

            SortedShipList our_ships = loc.ShipsPresentForSide(ourSide);
            SortedShipList their_ships = loc.ShipsPresentForSide(theirSide);

            dRAir = dRSurf = 0;
            dRTons = 0.1;

            // estimate reactions for resolutions two days in the future
            List<TaskForce> tf_reactions = loc.ReactionArriving(loc.DaysOfAction+1);
            if(tf_reactions != null )
            {
                foreach (TaskForce tf in tf_reactions)
                {
                    if(tf.side == ourSide)
                        SumValuesForTF(tf, ref dRAir, ref dRSurf, ref dRTons);
                }
            }

            double dOurAir = 0;
            double dOurSurf = 0;
            double dOurTons = 0.1;
            UInt16 ourLineShips = 0;
            UInt16 ourCVs = 0;

            double dTheirAir = 0;
            double dTheirSurf = 0;
            double dTheirTons = 0.1;
            UInt16 theirLineShips = 0;
            UInt16 theirCVs = 0;

            SumValues(our_ships,          out dOurAir,   out dOurSurf,   out dOurTons,   out ourLineShips, out ourCVs);

            // Half of the location's airplanes are credited to whichever side holds it.
            if (loc._side == ourSide)
                dOurAir += loc.Airplanes / 2;
            // If the enemy must withdraw, its totals stay at 0 air, 0 surface and 0.1 tons. Its
            // threat against us is then zero, and our odds take the 99 sentinel.
            if (their_options != Location.ActionOptions.mustWithdraw)
                SumValues(their_ships, out dTheirAir, out dTheirSurf, out dTheirTons, out theirLineShips, out theirCVs);
            if (loc._side == theirSide)
                dTheirAir += loc.Airplanes / 2;

            double dOurNumAirconPerTon = 3 * dTheirAir / dOurTons;	// est. Number of enemy a/c flying at each ton of our ships
            double dTheirNumAirconPerTon = 3 * dOurAir / dTheirTons;	// est. Number of our a/c flying at each ton of enemy ships

            // The per-side threat fields are stored by nationality, not by our/their, so the pair
            // swaps with ourSide.
            if (ourSide == sides.Allies)
            {
                dAlliedAT = dTheirNumAirconPerTon;
                dJapaneseAT = dOurNumAirconPerTon;
            }
            else
            {
                dAlliedAT = dOurNumAirconPerTon;
                dJapaneseAT = dTheirNumAirconPerTon;
            }

            double dSurfOdds = 99.0;
            if (dTheirSurf > 0)
                dSurfOdds = dOurSurf / dTheirSurf;

            double dAirOdds = 99.0;
            if (dTheirAir > 0)
                dAirOdds = dOurAir / dTheirAir;
            // Aggressiveness sets the thresholds. Bolder settings tolerate more enemy aircraft per
            // ton before withdrawing (dMinCombatOdds), and accept worse air and surface odds
            // (dFavorableOdds, dWinningOdds).
            Specific_Aggressiveness se = (Specific_Aggressiveness)uMissAgg;

            double dMinCombatOdds;
            double dFavorableOdds;
            double dWinningOdds;
            double dThreatracio;

            switch (se)
            {
                case Specific_Aggressiveness.CowardlyAttackers:
                    dMinCombatOdds = 0.25;
                    dFavorableOdds = 2.0;
                    dWinningOdds = 2.0;
                    dThreatracio = 0.4;
                    break;

                case Specific_Aggressiveness.CautiousAttackers:
                    dMinCombatOdds = 0.5;
                    dFavorableOdds = 1.5;
                    dWinningOdds = 1.5;
                    dThreatracio = 0.3;
                    break;

                default:
                // Values outside the named cases fall through to Balanced.
                case Specific_Aggressiveness.Balanced:
                    dMinCombatOdds = 1.0;
                    dFavorableOdds = 0.75;
                    dWinningOdds = 0.75;
                    dThreatracio = 0.2;
                    break;

                case Specific_Aggressiveness.AggressiveAttackers:
                    dMinCombatOdds = 1.5;
                    dFavorableOdds = 0.5;
                    dWinningOdds = 0.5;
                    dThreatracio = 0.1;
                    break;

                case Specific_Aggressiveness.VeryAggressiveAttackers:
                    dMinCombatOdds = 2.0;
                    dFavorableOdds = 0.1;
                    dWinningOdds = 0.1;
                    dThreatracio = 0.01;
                    break;
            }

            // The first matching rule decides. Heavy enemy air threat against our tonnage forces
            // withdrawal regardless of odds.
            if (dOurNumAirconPerTon > dMinCombatOdds)
                ad = Location.ActionDecision.withdraw;
            else if ((dAirOdds < dFavorableOdds || (dTheirNumAirconPerTon < dThreatracio && dOurNumAirconPerTon > 0.2)) && dSurfOdds < dWinningOdds)
                ad = Location.ActionDecision.withdraw;
            else if ((dAirOdds > dFavorableOdds) && (dTheirNumAirconPerTon > dThreatracio))
            {
                if (dSurfOdds < dWinningOdds)
                    ad = Location.ActionDecision.hold;
                else if (loc.InvadingTFPresent() && loc.DaysOfAction > 2)
                {
                    if (dSurfOdds > dAirOdds || dSurfOdds >= 2)
                        ad = Location.ActionDecision.close;
                    else
                    {
                        // The surface odds needed to close rise with air superiority and fall as
                        // days pass. With dWinningOdds 0.75, dAirOdds 2 and DaysOfAction 3: 0.75 +
                        // 1*2 = 2.75, so surface odds under 2.75 give hold.
                        double x = dWinningOdds + (dAirOdds - 1) * (5 - loc.DaysOfAction);
                        if (dSurfOdds < x)
                            ad = Location.ActionDecision.hold;
                        else
                            ad = Location.ActionDecision.close;
                    }
                }
                else
                {
                    if ((dTheirNumAirconPerTon > dOurNumAirconPerTon || dAirOdds > dSurfOdds) && dSurfOdds < 3)
                        ad = Location.ActionDecision.hold;
                    else
                        ad = Location.ActionDecision.close;
                }
            }
            else if (dSurfOdds > dWinningOdds)
                ad = Location.ActionDecision.close;
            else
                ad = Location.ActionDecision.withdraw;

            if (ad == Location.ActionDecision.withdraw)
            {
                // Only a withdraw result is rechecked, so reaction forces can only turn withdraw
                // into hold, never change close or hold.
                ad = VerifyWithdrawWithReactionForces((dOurAir + dRAir), (dOurSurf + dRSurf), (dOurTons + dRTons), dTheirAir, dTheirSurf, dTheirTons, dMinCombatOdds, dFavorableOdds, dWinningOdds, dThreatracio);
            }

            return ad;
        }

        private sides OtherSide(sides ourSide) 
        {
            if (ourSide == sides.Allies) return sides.Japan;

            return sides.Allies;
        }

        /// <summary>
        /// Squadrons of loc.side always land in the defending lists, and the other side's in the
        /// attacking lists. The swap below handles a location held by Japan. Types other than
        /// fighters and bombers are dropped.
        /// </summary>
        public void MakeAirAllocations(AirSquadronList asl)
        {
            SortedShipList our_ships = loc.ShipsPresentForSide(loc.side);
            SortedShipList their_ships = loc.ShipsPresentForSide(OtherSide(loc.side));

            defendingCAP.Clear();
            defendingStrike.Clear();
            attackingCAP.Clear();
            attackingStrike.Clear();

            IList<AirSquadron> defCap;
            IList<AirSquadron> defStr;
            IList<AirSquadron> attCap;
            IList<AirSquadron> attStr;

            if (loc.side == sides.Allies)
            {
                defCap = defendingCAP;
                defStr = defendingStrike;
                attCap = attackingCAP;
                attStr = attackingStrike;
            }
            else
            {
                defCap = attackingCAP;
                defStr = attackingStrike;
                attCap = defendingCAP;
                attStr = defendingStrike;
            }

            foreach(AirSquadron azz in asl)
            {
                IList<AirSquadron> addn = null;
                switch(azz._type)
                {
                    case AirSquadron.type.CarrierFighter:
                    case AirSquadron.type.LandFighter:
                        addn = (azz.side == sides.Allies) ? defCap : attCap;
                        break;

                    case AirSquadron.type.DiveBomber:
                    case AirSquadron.type.TorpedoBomber:
                    case AirSquadron.type.LevelBomber:
                        addn = (azz.side == sides.Allies) ? defStr : attStr;
                        break;

                    default:
                        addn = null;
                        break;
                }
                if(addn != null)
                    addn.Add(azz);
            }

            bool attReassign = false;
            bool defReassign = false;
            List<AirSquadron> all_squadrons = new List<AirSquadron>();
            Utils ut = new Utils(_theApp);

            // Squadrons reported back in all_squadrons are moved from strike to CAP. A side that
            // had any moved skips the random rebalancing below.
            ut.ValidateStrikeRange(loc, all_squadrons, attackingStrike);
            foreach (AirSquadron az in all_squadrons)
            {
                attackingStrike.Remove(az);     // remove if found
                attackingCAP.Add(az);           // add to the CAP category
                attReassign = true;
            }

            all_squadrons.Clear();
            ut.ValidateStrikeRange(loc, all_squadrons, defendingStrike);
            foreach (AirSquadron azz in all_squadrons)
            {
                defendingStrike.Remove(azz);    // remove if found
                defendingCAP.Add(azz);          // add to the CAP category
                defReassign = true;
            }

            // How much defending CAP is kept depends on the attacker's CAP count. Each attacking
            // CAP squadron has about a 67% chance of lowering the keep count, with a floor of 1.
            // If the attacker has no strike, the keep count is 0 and all defending CAP turns to
            // strike. For example, 3 attacking CAP with 2 successful rolls keeps the first 1
            // defending CAP.
            if(!defReassign && attackingCAP.Count > 0)
            {
                int numdefCAP = attackingCAP.Count;
                if (attackingStrike.Count == 0)
                    numdefCAP = 0;
                else
                {
                    for (int i = 0; i < attackingCAP.Count; i++)
                    {
                        if (rand.NextDouble() > 0.33)
                            numdefCAP--;
                    }
                    numdefCAP = Math.Max(numdefCAP, 1);
                }

                // Extra squadrons are removed from the end, so earlier list entries stay as CAP.
                for(int i = defendingCAP.Count-1; i >= numdefCAP; --i)
                {
                    if(i < defendingCAP.Count)
                    {
                        AirSquadron azz = defendingCAP[i];
                        defendingCAP.RemoveAt(i);
                        defendingStrike.Add(azz);
                    }
                }
            }

            // This block runs after the defending lists were changed above, so it sees the updated
            // defendingCAP and defendingStrike counts.
            if(!attReassign && defendingCAP.Count > 0)
            {
                int numattCAP = defendingCAP.Count;
                if (defendingStrike.Count == 0)
                    numattCAP = 0;
                else
                {
                    for (int i = 0; i < defendingCAP.Count; i++)
                    {
                        if (rand.NextDouble() > 0.33)
                            numattCAP--;
                    }
                    numattCAP = Math.Max(numattCAP, 1);
                }

                for (int i = attackingCAP.Count - 1; i >= numattCAP; --i)
                {
                    if (i < attackingCAP.Count)
                    {
                        AirSquadron azz = attackingCAP[i];
                        attackingCAP.RemoveAt(i);
                        attackingStrike.Add(azz);
                    }
                }
            }
        }

        /// <summary>
        /// Line or screen for each ship present. Damaged heavy ships and all carriers, transports
        /// and LSTs go to screen. Destroyers are placed in neither list.
        /// </summary>
        public void MakeScreenLineAllocations()
        {
            SortedShipList our_ships = loc.ShipsPresentForSide(loc.side);
            SortedShipList their_ships = loc.ShipsPresentForSide(OtherSide(loc.side));

            defendingScreen.Clear();
            defendingLine.Clear();
            attackingScreen.Clear();
            attackingLine.Clear();

            foreach (Ship shp in our_ships)
            {
                switch (shp.Type)
                {
                    case Ship.type.BB:
                    case Ship.type.BC:
                    case Ship.type.CA:
                    case Ship.type.CL:
                        if (shp.DamagePct < 0.75)
                            defendingLine.Add(shp);
                        else
                            defendingScreen.Add(shp);
                        break;

                    case Ship.type.CV:
                    case Ship.type.CVL:
                    case Ship.type.LST:
                    case Ship.type.AK:
                        defendingScreen.Add(shp);
                        break;
                }
            }

            foreach (Ship shp in their_ships)
            {
                switch (shp.Type)
                {
                    case Ship.type.BB:
                    case Ship.type.BC:
                    case Ship.type.CA:
                    case Ship.type.CL:
                        if (shp.DamagePct < 0.75)
                            attackingLine.Add(shp);
                        else
                            attackingScreen.Add(shp);
                        break;

                    case Ship.type.CV:
                    case Ship.type.CVL:
                    case Ship.type.LST:
                    case Ship.type.AK:
                        attackingScreen.Add(shp);
                        break;
                }
            }

            bool attReassign = false;
            bool defReassign = false;
            // A side reinforces its line only when the enemy line is more than double its own. At
            // most one flag can be true.
            attReassign = attackingLine.Count > 2 * defendingLine.Count;
            defReassign = defendingLine.Count > 2 * attackingLine.Count;
            if(attReassign)
            {
                // Number of screen ships to promote: half the enemy line minus our line. With 6
                // enemy and 1 own, that is 3 - 1 = 2.
                int nLocalAttacker = attackingLine.Count / 2;
                nLocalAttacker -= defendingLine.Count;

                List<Ship> swapships = new List<Ship>();
                // Line-of-battle types are taken first, then CVLs fill any remainder.
                foreach(Ship shp in defendingScreen)
                {
                    if(nLocalAttacker <= 0)
                        break;
                    if(shp.IsLineOfBattleType)
                    {
                        swapships.Add(shp);
                        --nLocalAttacker;
                    }
                }

                foreach (Ship shp in defendingScreen)
                {
                    if (nLocalAttacker <= 0)
                        break;
                    if (shp.Type == Ship.type.CVL)
                    {
                        swapships.Add(shp);
                        --nLocalAttacker;
                    }
                }

                // Moves happen after the scans because a collection cannot be changed while
                // foreach iterates over it.
                foreach (Ship shp in swapships)
                {
                    defendingScreen.Remove(shp);
                    defendingLine.Add(shp);
                }
            }

            if (defReassign)
            {
                int nLocalDefender = defendingLine.Count / 2;
                nLocalDefender -= attackingLine.Count;

                List<Ship> swapships = new List<Ship>();
                foreach (Ship shp in attackingScreen)
                {
                    if (nLocalDefender <= 0)
                        break;
                    if (shp.IsLineOfBattleType)
                    {
                        swapships.Add(shp);
                        --nLocalDefender;
                    }
                }

                foreach (Ship shp in attackingScreen)
                {
                    if (nLocalDefender <= 0)
                        break;
                    if (shp.Type == Ship.type.CVL)
                    {
                        swapships.Add(shp);
                        --nLocalDefender;
                    }
                }

                foreach (Ship shp in swapships)
                {
                    attackingScreen.Remove(shp);
                    attackingLine.Add(shp);
                }
            }
        }
    }
}
