using System;
using System.Collections.Generic;
using NORRIREL.Elements;
using NORRIREL.AI.AStar;

namespace NORRIREL.AI
{
    public class AIIJNGetPearlScript:AIScript
    {
        Location locMarianas;
        Location locTarawa;
        Location locKwaj;
        Location locTruk;
        Location locPalmyra;
        Location locMidway;
        Location locPearl;

        public AIIJNGetPearlScript(GameNode gn)
            : base(gn, sides.Japan)
        {
            ScriptName = "Take Hawaii";
        }
        //We check to see if Hawaii is Allied-controlled, and Iwyo Jima and Okinawa ARE in IJA hands to make sure
        //we should still activate this script. Note the division between the island groups should be the
        //Marianas Islands.
        public override bool IsAppropriate()
        {
            // If any of the three places is missing from the list, only the oil, bombing and
            // sea-lane flags decide.
            bool bRetVal = false;
            UpdateSituationFlags();
            bRetVal = !_isOilCritical && !_isBombingCritcalForJapan && !_isSeaLanesCritical;
            Location hawaii = this._locList.GetLocationByName("Hawaiian Is");
            Location iwojima = this._locList.GetLocationByName("Iwo Jima");
            Location okinawa = this._locList.GetLocationByName("Okinawa");
            if (hawaii != null && iwojima != null && okinawa != null)
            {
                bRetVal &= (hawaii.side != sides.Japan) && (iwojima.side == sides.Japan) && (okinawa.side == sides.Japan);
            }

            return bRetVal;
        }
        /// <summary>
        /// Reads the location fields filled by ScoreLocations, so it must run after their null
        /// checks. Without Home Islands or the Aleutians it returns and leaves TargetList empty.
        /// </summary>
        protected void PickRoute()
        {
            Location loc = _locList.GetLocationByName("Home Islands");
            Location aleu = _locList.GetLocationByName("Aleutian Is");
            if (loc == null || aleu == null)
                return;

            UInt32 wMidwayNoInvade = 20;            //Goes through Midway but doesn't invade
            UInt32 wMidwayInvade = 5;               //Goes through Midway and invades
            UInt32 wAleutians = 10;                 //Goes through Aleutians but hits Hawaii first
            UInt32 wTrukKwaj = 15;                  //Takes the southeast route
            UInt32 wTrukKwajPalm = 10;              //Takes the southeast route but stops at palmyra
            UInt32 wTrukTarawaPalm = 5;             //Takes the northeast route, through Tarawa, then at Palmyra

            // Midway held by Japan makes the two Midway routes more likely; Truk not held by Japan
            // zeroes the three southern routes.
            if (locMidway.side == sides.Japan)
            {
                wMidwayNoInvade += 10;
                wMidwayInvade += 10;
            }
            if (locTruk.side != sides.Japan)
            {
                wTrukKwaj = 0;
                wTrukKwajPalm = 0;
                wTrukTarawaPalm = 0;
            }
            if (locKwaj.side == sides.Japan)
            {
                wTrukKwaj += 5;
                wTrukKwajPalm += 5;
            }
            if (locPalmyra.side == sides.Japan)
            {
                wTrukKwajPalm += 5;
                wTrukTarawaPalm += 5;
            }

            // With no adjustments the weights sum to 65, so e.g. a roll of 27 falls past 20 and
            // below 25 and picks the Midway-Aleutians route.
            UInt32 totalWeight = wMidwayNoInvade + wMidwayInvade + wAleutians + wTrukKwaj + wTrukKwajPalm + wTrukTarawaPalm;
            double roll = _gn.rand.NextDouble() * totalWeight;
            // Each branch adds targets in travel order, ending at Hawaii.
            if (roll < wMidwayNoInvade)
            {
                TargetList.Add(loc);          //Home is
                TargetList.Add(locMidway);
                TargetList.Add(locPearl);
            }
            else if (roll < wMidwayNoInvade + wMidwayInvade)
            {
                TargetList.Add(loc);          //Home is
                TargetList.Add(locMidway);
                TargetList.Add(aleu);
                TargetList.Add(locPearl);
            }
            else if (roll < wMidwayNoInvade + wMidwayInvade + wAleutians)
            {
                TargetList.Add(loc);          //Home is
                TargetList.Add(aleu);
                TargetList.Add(locPearl);
            }
            else if (roll < wMidwayNoInvade + wMidwayInvade + wAleutians + wTrukKwaj)
            {
                TargetList.Add(locTruk);          //Truk
                TargetList.Add(locKwaj);          //Kwaj
                TargetList.Add(locPearl);
            }
            else if (roll < wMidwayNoInvade + wMidwayInvade + wAleutians + wTrukKwaj + wTrukKwajPalm)
            {
                TargetList.Add(locTruk);          //Truk
                TargetList.Add(locKwaj);          //Kwaj
                TargetList.Add(locPalmyra);  //Palmyra
                TargetList.Add(locPearl);
            }
            else
            {
                TargetList.Add(locTruk);          //Truk
                TargetList.Add(locTarawa);          //Tarawa
                TargetList.Add(locPalmyra);  //Palmyra
                TargetList.Add(locPearl);
            }
        }
        public override void ScoreLocations()
        {
            if (_locList != null)
            {
                this.ClearLocScores();
                this.locMarianas = _locList.GetLocationByName("Marianas Is");
                this.locTarawa = _locList.GetLocationByName("Tarawa");
                this.locKwaj = _locList.GetLocationByName("Kwajalein");
                this.locTruk = _locList.GetLocationByName("Truk");
                this.locPalmyra = _locList.GetLocationByName("Palmyra");
                this.locMidway = _locList.GetLocationByName("Midway");
                this.locPearl = _locList.GetLocationByName("Hawaiian Is");

                if (locTarawa == null || locKwaj == null || locTruk == null || locPalmyra == null ||
                    locMidway == null || locPearl == null || locMarianas == null)
                    return;


                OOB oob = _gn.GetOOB(sides.Japan);
                if (oob == null)
                    return;

                // When true the first good forward base on the route is kept; when false the last
                // one found wins.
                bool dynamicBase = _gn.rand.NextDouble() < 0.5;
                this._locForwardBase = locMarianas;

                //Set up the target strength and ship choices
                if (TargetList == null)
                {
                    //Call BellCurve3Dice rather than BellCurve2Dice because current
                    //strengths are already about half what they were pre-v1.0.3.43
                    //BellCurve3Dice is abour 10% stronger than the old BellCurve2Dice
                    double numForces = _gn.BellCurve3Dice();
                    // The dice result scales the forces Japan could field, giving the strength
                    // this script aims to send.
                    _dDesiredForces = numForces * _gn._stratAI.PotentialForcesForSide(sides.Japan);

                    TargetList = new List<Location>(8);
                    PickRoute();
                }

                FindFirstTarget();

                foreach(Location loc in TargetList)
                {
                    if (IsGoodForwardBase(loc))
                    {
                        _locForwardBase = loc;
                        if (dynamicBase == true) //50% chance we use the first good base found...
                            break;
                    }
                }
                if (_locForwardBase == null) //What, no good forward base?
                    _locForwardBase = _locList.GetLocationByName("Home Islands");

                ScoreTargetList();

            }
        }
        public override void Deactivate()
        {
            // Clearing the list makes the next activation roll a fresh strength and route.
            this.TargetList = null;
            base.Deactivate();
        }
    }
}
