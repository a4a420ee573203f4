using System;
using System.Collections;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using NORRIREL.Elements;
using NORRIREL.Disp;


namespace NORRIREL.Engine.Resolution
{
    public class Utils
    {
        private WPP theApp;

        public Utils(WPP app)
        {
            theApp = app;
        }

        // given a list of ships in a strike then allocate Aircraft Squadrons to be used in the attack.
        public void AllocateCarrierSquadronsForSide(sides side, IList<AirSquadron> sqdList, IList<Ship> shipList, 
            out uint numFighters, out uint numDiveBombers, out uint numTorpedoBombers)
        {
            // The outputs are zeroed first so every return path leaves them defined.
            numFighters       = 0;
            numDiveBombers    = 0;
            numTorpedoBombers = 0;
            if ((sqdList == null) || (sqdList.Count > 0))
            {
                return;
            }

            double sum = 0.0;
            uint n = 0;
            uint turn = theApp.ActiveGame.turn;

            if (shipList != null)
            {
                nationality subNat = nationality.None;
                numFighters = 0;
                numDiveBombers = 0;
                numTorpedoBombers = 0;
                foreach (Ship sh in shipList)
                {
                    // Only carriers at sea that can still fly contribute planes, efficiency and
                    // nationality.
                    if (!sh.IsInPort && sh.IsFunctionalCarrier)
                    {
                        numFighters += sh.NumFunctionalFighters;
                        numDiveBombers += sh.NumFunctionalDiveBombers;
                        numTorpedoBombers += sh.NumFunctionalTorpBombers;
                        sum += sh.CombatEfficiency;
                        n++;
                        // Marks the ship so ReturnCarrierSquadrons later refills it from the
                        // returning planes.
                        sh.SquadronsInAir = true;
                        subNat = CalcForceNationality(subNat, sh.Nationality);
                    }
                }

                // With no contributing carrier the efficiency stays 0.
                if (n > 0)
                {
                    sum /= n;
                }

                // allocate dive and torpedo bombers into a single squadron
                // put fighters in fewer larger number squadrons if possible
                if (numDiveBombers > 0)
                {
                    AirSquadron asqd = new AirSquadron(theApp.ActiveGame, side, subNat, turn, AirSquadron.type.DiveBomber, numDiveBombers);
                    asqd._CombatEfficiency = sum;
                    sqdList.Add(asqd);
                }

                if (numTorpedoBombers > 0)
                {
                    AirSquadron asqd = new AirSquadron(theApp.ActiveGame, side, subNat, turn, AirSquadron.type.TorpedoBomber, numTorpedoBombers);
                    asqd._CombatEfficiency = sum;
                    sqdList.Add(asqd);
                }

                uint sndNum;
                AirSquadron sasqd;

                // Fighters are split three ways, with the last squadron taking the remainder, e.g.
                // 7 gives 2, 2 and 3.
                if (numFighters > 4)
                {
                    // combine in 3 squadrons
                    sndNum = numFighters / 3;

                    sasqd = new AirSquadron(theApp.ActiveGame, side, subNat, turn, AirSquadron.type.CarrierFighter, sndNum);
                    sasqd._CombatEfficiency = sum;
                    sqdList.Add(sasqd);

                    sasqd = new AirSquadron(theApp.ActiveGame, side, subNat, turn, AirSquadron.type.CarrierFighter, sndNum);
                    sasqd._CombatEfficiency = sum;
                    sqdList.Add(sasqd);

                    // remainder
                    sasqd = new AirSquadron(theApp.ActiveGame, side, subNat, turn, AirSquadron.type.CarrierFighter, numFighters - 2 * sndNum);
                    sasqd._CombatEfficiency = sum;
                    sqdList.Add(sasqd);
                }
                else if(numFighters > 2)
                {
                    // combine in 2 squadrons
                    sndNum = 2;

                    sasqd = new AirSquadron(theApp.ActiveGame, side, subNat, turn, AirSquadron.type.CarrierFighter, sndNum);
                    sasqd._CombatEfficiency = sum;
                    sqdList.Add(sasqd);

                    // remainder
                    sasqd = new AirSquadron(theApp.ActiveGame, side, subNat, turn, AirSquadron.type.CarrierFighter, numFighters - sndNum);
                    sasqd._CombatEfficiency = sum;
                    sqdList.Add(sasqd);
                }
                else if (numFighters > 0)
                {
                    // only one
                    sasqd = new AirSquadron(theApp.ActiveGame, side, subNat, turn, AirSquadron.type.CarrierFighter, numFighters);
                    sasqd._CombatEfficiency = sum;
                    sqdList.Add(sasqd);
                }
            }
        }

        // return the number of planes in the LBA list
        private uint CalcNumPlanesInListOfLBASquadrons(IList<AirSquadron> squadronList)
        {
            uint totalAirplanes = 0;

            if (squadronList != null)
            {
                foreach (AirSquadron sqd in squadronList)
                {
                    totalAirplanes += sqd._numPlanes;
                }
            }

            return totalAirplanes;
        }


        // brings all nominal air squadrons back to the home port.
        // when returning squadrons the ready CVs will increase their planes up to their max while those that arrive
        // will take whatever is left, the squadrons can never exceed their max planes.
        public void ReturnAllSquadrons(Location _location, IList<Ship> _AlliedShips, IList<Ship> _JapaneseShips)
        {
            // the surviving aircraft
            if (_location.LBAInAir)
            {
                uint resPlanes = 0;

                // all of the planes in the air squadrons have returned to base, the planes in the
                // nominal air squadrons remain off base, we need to count all planes that are in the
                // air squadrons and add them to the base localAirplanes count
                if (_location.side == sides.Japan)
                {
                    // The squadron list is summed before it is cleared, otherwise the count would
                    // be lost.
                    resPlanes = CalcNumPlanesInListOfLBASquadrons(_location.JapaneseLBASquadronsPresent);
                    _location.JapaneseLBASquadronsPresent.Clear();
                }
                else
                {
                    resPlanes = CalcNumPlanesInListOfLBASquadrons(_location.AlliedLBASquadronsPresent);
                    _location.AlliedLBASquadronsPresent.Clear();
                }

                // The base count becomes exactly the total flown back.
                _location.Airplanes = resPlanes;
            }

            // sets which allocate CVs with planes, and then returns any squadrons that couldn't fit.
            if (_location.CBAInAir)
            {
                // Both sides are returned whatever the location's side, since carriers of either
                // side may be present.
                ReturnCarrierSquadrons(sides.Allies, _location, _location.AlliedCarrierSquadrons, _AlliedShips);
                ReturnCarrierSquadrons(sides.Japan,  _location, _location.JapaneseCarrierSquadrons, _JapaneseShips);
                _location.CBAInAir = false;
            }
        }

        // fill the carriers back up first by sampling the number returning from each ship
        // so that each ship gets a percentage of its lost planes filled back up, then
        // put planes onto and left at any ship that can hold them.
        private void ReturnCarrierSquadrons(sides side, Location _loc, IList<AirSquadron> sqdList, IList<Ship> shipList)
        {
            if (sqdList == null)
            {
                return;
            }

            uint totalFighters, totalDivebombers, totalTorpedoBombers;
            // These location totals are the functional planes launched, used as the base for each
            // ship's share.
            if (side == sides.Allies)
            {
                totalFighters = _loc.numAlliedCBAF;
                totalDivebombers = _loc.numAlliedCBADB;
                totalTorpedoBombers = _loc.numAlliedCBATB;
            }
            else
            {
                totalFighters = _loc.numJapaneseCBAF;
                totalDivebombers = _loc.numJapaneseCBADB;
                totalTorpedoBombers = _loc.numJapaneseCBATB;
            }

            uint returningFighters       = 0;
            uint returningDivebombers    = 0;
            uint returningTorpedoBombers = 0;

            foreach (AirSquadron sqd in sqdList)
            {
                if (sqd._type == AirSquadron.type.CarrierFighter)
                {
                    returningFighters += sqd._numPlanes;
                }
                else if (sqd._type == AirSquadron.type.DiveBomber)
                {
                    returningDivebombers += sqd._numPlanes;
                }
                else if (sqd._type == AirSquadron.type.TorpedoBomber)
                {
                    returningTorpedoBombers += sqd._numPlanes;
                }
            }

            // Returning planes now live only in the rem counters until they are placed on ships.
            sqdList.Clear();

            uint remFighters       = returningFighters;
            uint remDivebombers    = returningDivebombers;
            uint remTorpedoBombers = returningTorpedoBombers;

            // First, pass, pass one adds back the percentage of lost aircraft
            foreach (Ship sh in shipList)
            {
                // Only carriers that launched in this strike take part in the proportional pass.
                if (sh.IsCarrier && sh.SquadronsInAir)
                {
                    if (sh.IsFunctionalCarrier)
                    {
                        double sf;

                        if (totalFighters > 0)
                        {
                            // A ship's share is its part of the launched total, e.g. 6 of 12
                            // fighters with 8 returning gives it 4.
                            sf = ((double)sh.NumFunctionalFighters) / ((double)totalFighters);
                        }
                        else
                        {
                            sf = 0;
                        }

                        // Capped by what is left, so rounding can never hand out more planes than
                        // returned.
                        uint toReturn = Math.Min(remFighters, (uint)(returningFighters * sf));
                        sh.NumFighters = toReturn;
                        remFighters -= toReturn;

                        if (totalDivebombers > 0)
                        {
                            sf = ((double)sh.NumFunctionalDiveBombers) / ((double)totalDivebombers);
                        }
                        else
                        {
                            sf = 0;
                        }

                        toReturn = Math.Min(remDivebombers, (uint)(returningDivebombers * sf));
                        sh.NumDiveBombers = toReturn;
                        remDivebombers -= toReturn;

                        if (totalTorpedoBombers > 0)
                        {
                            sf = ((double)sh.NumFunctionalTorpBombers) / ((double)totalTorpedoBombers);
                        }
                        else
                        {
                            sf = 0;
                        }

                        toReturn              = Math.Min(remTorpedoBombers, (uint)(returningTorpedoBombers * sf));
                        sh.NumTorpBombers     = toReturn;
                        remTorpedoBombers    -= toReturn;
                        
                    }
                    else
                    {
                        // A carrier that can no longer operate aircraft loses all of its planes.
                        sh.NumFighters       = 0;
                        sh.NumDiveBombers    = 0;
                        sh.NumTorpBombers    = 0;
                    }

                    sh.SquadronsInAir = false;
                }
            }

            // Second, pass, fill back up to max
            if (remFighters > 0 || remDivebombers > 0 || remTorpedoBombers > 0)
            {
                // Any non-sunk carrier may take leftovers here, including ones that did not
                // launch.
                foreach (Ship sh in shipList)
                {
                    if (sh.IsCarrier && !sh.IsSunk)
                    {
                        // NumAircraft rises after each add, so fighters fill free space before
                        // dive bombers, then torpedo bombers.
                        uint toReturn = Math.Min(remFighters, (uint)(sh.MaxAircraft - sh.NumAircraft));
                        sh.NumFighters += toReturn;
                        remFighters -= toReturn;

                        toReturn = Math.Min(remDivebombers, (uint)(sh.MaxAircraft - sh.NumAircraft));
                        sh.NumDiveBombers += toReturn;
                        remDivebombers -= toReturn;

                        toReturn = Math.Min(remTorpedoBombers, (uint)(sh.MaxAircraft - sh.NumAircraft));
                        sh.NumTorpBombers += toReturn;
                        // Planes still unplaced after this pass go nowhere, since the squadron
                        // list was already cleared.
                        remTorpedoBombers -= toReturn;
                    }
                }
            }
        }

        // copy all of the elements in one list into another
        public void CopyElementsBetweenLists(IList<Ship> fromList, IList<Ship> toList)
        {
            // check for null
            if (fromList != null && toList != null)
            {
                // Appends without clearing toList; either list being null makes this a no-op.
                foreach (Ship shp in fromList)
                {
                    toList.Add(shp);
                }
            }
        }

        /// <summary>
        /// Folds ship nationalities into one force value: the first ship sets it, a match keeps it,
        /// and any difference gives MIXED.
        /// </summary>
        nationality CalcForceNationality(nationality curNat, nationality shipNat)
        {
            if (curNat == nationality.None)
            {
                return shipNat;
            }
            else if (curNat == shipNat)
            {
                return curNat;
            }
            else
            {
                return nationality.MIXED;
            }
        }

        // given a nominal air squadron list validate to that all of the squadrons are within
        // the strike range of the target.  The nationality of the defender determines whose CPL
        // and distance of action should be used.
        public void ValidateStrikeRange(Location loc, IList<AirSquadron> outOfRange, IList<AirSquadron> strikeSqd)
        {
            // The result list is rebuilt from scratch on each call.
            outOfRange.Clear();
            uint cpl;

            foreach (AirSquadron sqd in strikeSqd)
            {
                // Squadrons on the location's own side use its distance of action, the others use
                // the attackers' current distance.
                if (sqd.side == loc.side)
                {
                    cpl = loc.DistanceOfAction;
                }
                else
                {
                    cpl = loc.CurrentDistanceOfAttackers;
                }

                if (sqd._maxRange <= cpl)
                {
                    outOfRange.Add(sqd);
                }
            }
        }
    }
}
