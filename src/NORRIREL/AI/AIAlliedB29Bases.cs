/*
 * Builds an Allied route through named Pacific locations and turns it into AI location scores,
 * boosting any location with a B29Base value. IsAppropriate refreshes the situation flags, and the
 * script applies only while Allied bombing is critical and the sea lanes are not. Each turn
 * ScoreLocations resets the shared scores through AIScript and picks a random route once per
 * activation, keeping it in TargetList. It then chooses a forward base along that route and lets
 * ScoreTargetList and ExtraScore adjust the scores. Deactivate drops the route, so the next
 * activation rolls a new one from the chained random choices in the PickPartTwo methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NORRIREL.Elements;

namespace NORRIREL.AI
{
    public class AIAlliedB29Bases:AIScript
    {
        /// <summary>
        /// Looked up by name on every ScoreLocations call, and the lookup result is stored as is,
        /// with no null check.
        /// </summary>
        Location locWestCoast;
        Location locHawaii;
        Location locMidway;
        Location locWake;
        Location locMarianas;
        Location locFormosa;
        Location locIwo;
        Location locOkinawa;
        Location locKwaj;
        Location locTruk;
        Location locLuzon;
        Location locPalmyra;
        Location locSamoa;
        Location locFiji;
        Location locEspiritu;
        Location locGuadalcanal;
        Location locRabaul;
        Location locHollandia;
        Location locLeyte;
        public AIAlliedB29Bases(GameNode gn) : base(gn, sides.Allies)
        {
            ScriptName = "Alliled B29 Bases";
        }

        public override bool IsAppropriate()
        {
            // Must run first: the test below reads the flags it sets, and ScoreLocations later
            // relies on the _locList and _ourCriticallity cached here.
            UpdateSituationFlags();
            bool bIsAppropriate = false;
            bIsAppropriate = (_isBombingCriticalForAllies && !_isSeaLanesCritical);
            return bIsAppropriate;
        }
        protected override void UpdateSituationFlags()
        {
            base.UpdateSituationFlags();
            // Replaces the zero the base method leaves in _ourCriticallity. This value later
            // scales desired forces, the B29 bonus and the suppression chance in ExtraScore.
            _ourCriticallity = _gn.BombingCriticallityForAllies();

        }
        /// <summary>
        /// Appends the three given locations to TargetList with the Japanese-held ones first, each
        /// group keeping Samoa, Fiji, Espiritu order. For example, only Fiji Japanese gives Fiji,
        /// Samoa, Espiritu. The parameters hide the same-named fields, so the arguments are what
        /// get added.
        /// </summary>
        private void SetSeaLanesOrder(Location locSamoa,Location locFiji,Location locEspiritu)
        {
            bool bSamoa = false;
            bool bFiji = false;
            bool bEspirtu = false;
            if (locSamoa.side == sides.Japan)
            {
                TargetList.Add(locSamoa);
                bSamoa =  true;
            }
            if (locFiji.side == sides.Japan)
            {
                TargetList.Add(locFiji);
                bFiji = true;
            }
            if (locEspiritu.side == sides.Japan)
            {
                TargetList.Add(locEspiritu);
                bEspirtu = true;
            }
            if (!bSamoa)
            {
                TargetList.Add(locSamoa);
            }
            if (!bFiji)
            {
                TargetList.Add(locFiji);
            }
            if (!bEspirtu)
            {
                TargetList.Add(locEspiritu);
            }
        }
        /// <summary>
        /// Appends the same four northern locations in one of two orders, with roughly even odds.
        /// </summary>
        private void PickPartTwoA()
        {
            double pick2 = _gn.rand.NextDouble();
            if(pick2 > .5)
            {
                TargetList.Add(locMarianas);
                TargetList.Add(locIwo);
                TargetList.Add(locFormosa);
                TargetList.Add(locOkinawa);
            }
            else
            {
                TargetList.Add(locIwo);
                TargetList.Add(locMarianas);
                TargetList.Add(locOkinawa);
                TargetList.Add(locFormosa);
            }
        }
        /// <summary>
        /// About half the time appends Iwo Jima then Okinawa, about a quarter of the time Formosa
        /// alone, and otherwise Luzon alone, so this tail is one or two entries long.
        /// </summary>
        private void PickPartTwoB()
        {
            double pick2 = _gn.rand.NextDouble();
            if(pick2 > .5)
            {
                TargetList.Add(locIwo);
                TargetList.Add(locOkinawa);
            }
            else if (pick2 > .25)
            {
                TargetList.Add(locFormosa);
            }
            else
            {
                TargetList.Add(locLuzon);
            }
        }
        /// <summary>
        /// Either Truk and Marianas followed by PickPartTwoA, which adds Marianas a second time, or
        /// Hollandia followed by PickPartTwoD. A duplicate entry is scored once per occurrence by
        /// the loops in ScoreTargetList.
        /// </summary>
        private void PickPartTwoC()
        {
            double pick2 = _gn.rand.NextDouble();
            if (pick2 > .5)
            {
                TargetList.Add(locTruk);
                TargetList.Add(locMarianas);
                PickPartTwoA();
            }
            else
            {
                TargetList.Add(locHollandia);
                PickPartTwoD();
            }
        }
        /// <summary>
        /// Either Marianas plus a PickPartTwoB tail, or the fixed Leyte, Luzon, Formosa, Okinawa
        /// sequence.
        /// </summary>
        private void PickPartTwoD()
        {
            double pick2 = _gn.rand.NextDouble();
            if(pick2 > .5)
            {
                TargetList.Add(locMarianas);
                PickPartTwoB();
            }
            else
            {
                TargetList.Add(locLeyte);
                TargetList.Add(locLuzon);
                TargetList.Add(locFormosa);
                TargetList.Add(locOkinawa);
            }
        }
        /// <summary>
        /// Runs after route scoring and layers its changes on top. Locations with a B29Base still
        /// under 20 Allied points get 100 times the criticality; for example, 0.6 adds 60.
        /// Japanese-held invadable locations that are not already-scored route targets are wiped
        /// with probability equal to the criticality, which pulls invasion interest toward the
        /// route.
        /// </summary>
        public void ExtraScore()
        {
            if (_locList != null)
            {
                double aScore;
                double oScore = _ourCriticallity;
                foreach (Location loc in _locList)
                {
                    aScore = loc.AIScoreForSide(sides.Allies);
                    if (loc.B29Base > 0)
                    {
                        if (aScore < 20)
                        {
                            loc.AddAIScore(sides.Allies, 100 * _ourCriticallity);
                        }
                    }
                    else if (loc.InvasionAllowed)
                    {
                        // Route targets that already have a positive Allied score are exempt, so
                        // the route keeps its priority.
                        if (!((aScore > 0) && (TargetList != null) && TargetList.Contains(loc)))
                        {
                            // oScore is used as a probability here, so at 1 or more every such
                            // location is wiped.
                            if ((loc.side == sides.Japan) && (_gn.rand.NextDouble() < oScore))
                            {
                                loc.ClearAIScores();
                                // One time in five the wiped location gets back a fifth of its old
                                // score; for example, 50 becomes 10.
                                if (_gn.rand.NextDouble() < .2)
                                {
                                    loc.AddAIScore(sides.Allies, (aScore / 5));
                                }
                            }
                        }
                    }
                }
            }

        }
        public override void ScoreLocations()
        {
            base.ScoreLocations();
            if (_locList != null)
            {
                // Keeps own-side attack and enemy defend scores and resets the rest before this
                // turn's scoring is added.
                ClearLocScores();
                locWestCoast = _locList.GetLocationByName("West Coast");
                locHawaii = _locList.GetLocationByName("Hawaiian Is");
                locMidway = _locList.GetLocationByName("Midway");
                locWake = _locList.GetLocationByName("Wake");
                locMarianas = _locList.GetLocationByName("Marianas Is");
                locFormosa = _locList.GetLocationByName("Formosa");
                locIwo = _locList.GetLocationByName("Iwo Jima");
                locOkinawa = _locList.GetLocationByName("Okinawa");
                locKwaj = _locList.GetLocationByName("Kwajalein");
                locTruk = _locList.GetLocationByName("Truk");
                locLuzon = _locList.GetLocationByName("Luzon");
                locPalmyra = _locList.GetLocationByName("Palmyra");
                locSamoa = _locList.GetLocationByName("Samoa");
                locFiji = _locList.GetLocationByName("Fiji");
                locEspiritu= _locList.GetLocationByName("Espiritu Santo");
                locGuadalcanal = _locList.GetLocationByName("Guadalcanal");
                locRabaul = _locList.GetLocationByName("Rabaul");
                locHollandia = _locList.GetLocationByName("Hollandia");
                locLeyte = _locList.GetLocationByName("Leyte");
                try
                {
                    // Starting point for the forward-base search below, since IsBetterForwardBase
                    // compares each candidate against whatever is stored here.
                    _locForwardBase = locWestCoast;
                    // The route is built only when none exists, so it is reused on later turns
                    // until Deactivate clears it.
                    if (TargetList == null)
                    {
                        // The share of all Allied potential forces is the larger of a dice roll
                        // and the criticality.
                        double bof = _gn.BellCurve3Dice();
                        if (_ourCriticallity > bof)
                        {
                            bof = _ourCriticallity;
                        }
                        _dDesiredForces = bof * _gn._stratAI.PotentialForcesForSide(sides.Allies);
                        TargetList = new List<Location>(8);
                        // About 40% take the central route through Midway and Wake, 40% go through
                        // Kwajalein and Truk, and 20% take the southern route through Samoa, Fiji
                        // and Rabaul.
                        double pick1 = _gn.rand.NextDouble();
                        if (pick1 > .6)
                        {
                            TargetList.Add(locWestCoast);
                            TargetList.Add(locHawaii);
                            TargetList.Add(locMidway);
                            TargetList.Add(locWake);
                            PickPartTwoA();
                        }
                        else if (pick1 > .2)
                        {
                            TargetList.Add(locWestCoast);
                            TargetList.Add(locHawaii);
                            TargetList.Add(locKwaj);
                            TargetList.Add(locTruk);
                            TargetList.Add(locMarianas);
                            PickPartTwoB();
                        }
                        else
                        {
                            TargetList.Add(locWestCoast);
                            TargetList.Add(locPalmyra);
                            TargetList.Add(locSamoa);
                            TargetList.Add(locFiji);
                            TargetList.Add(locEspiritu);
                            TargetList.Add(locGuadalcanal);
                            TargetList.Add(locRabaul);
                            PickPartTwoC();
                        }
                    }
                    // Must follow the route build, because it needs TargetList and sets
                    // _locFirstEnemyBase, which IsBetterForwardBase uses for its path check.
                    FindFirstTarget();
                    // With every route location already Allied there is nothing to stage for, so
                    // only ExtraScore's adjustments apply.
                    if (_locFirstEnemyBase == null)
                    {
                        ExtraScore();
                        return;
                    }
                    // Each candidate is tested against the base chosen so far, so a later entry
                    // can replace an earlier one. The result is the last candidate that beat its
                    // predecessor.
                    foreach (Location loc in TargetList)
                    {
                        if (IsGoodForwardBase(loc))
                        {
                            _locForwardBase = loc;
                        }
                    }
                    if (_locForwardBase == null)
                    {
                        _locForwardBase = locWestCoast;
                    }
                    // Scores the route relative to the chosen forward base; ExtraScore then
                    // adjusts those scores.
                    ScoreTargetList();
                    ExtraScore();
                }
                catch (Exception)
                {

                }
            }
        }
        public override void Deactivate()
        {
            // Dropping the route makes ScoreLocations roll a new one on the next activation.
            TargetList = null;
            base.Deactivate();
        }
    }
}
