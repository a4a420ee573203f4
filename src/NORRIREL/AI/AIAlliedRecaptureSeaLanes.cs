/*
 * An Allied AI script that wins back the island chain guarding the sea lanes when the game reports
 * those lanes as critical. IsAppropriate refreshes situation flags and decides whether the script
 * should run. ScoreLocations then scores map locations: on its first call after construction or
 * Deactivate it randomly picks one of four target plans and fixes the desired force size. The plan
 * is kept in TargetList across calls, and Deactivate discards it so the next activation rolls a
 * new one. ExtraScore adds separate bonuses to Japanese-held sea-lane islands and to the
 * Palmyra–Hawaii–Tarawa route.
 */
using System;
using System.Collections.Generic;
using NORRIREL.Elements;

namespace NORRIREL.AI
{
    public class AIAlliedRecaptureSeaLanes : AIScript
    {
        /// <summary>
        /// Binds the script to the Allied side through the base constructor.
        /// </summary>
        public AIAlliedRecaptureSeaLanes(GameNode gn)
            : base(gn,sides.Allies)
        {
            ScriptName = "Alliled Sea Lanes Recapture";
        }

        public override bool IsAppropriate()
        {
            // The flags are refreshed first so the answer reflects the current game state and not
            // the last scoring pass.
            UpdateSituationFlags();

            bool bOk = false;
            bOk = _isSeaLanesCritical;

            return bOk;
        }

        protected override void UpdateSituationFlags()
        {
            base.UpdateSituationFlags();
            // Stores the sea-lane criticality after the base update; ScoreLocations uses it as a
            // floor on the share of forces it requests.
            _ourCriticallity = _gn.SeaLanesCriticallity();
        }

        /// <summary>
        /// Appends the three sea-lane islands to TargetList with Japanese-held ones first, each
        /// group keeping Samoa, Fiji, Espiritu order. If only Fiji is Japanese, the order is Fiji,
        /// Samoa, Espiritu.
        /// </summary>
        private void SetSeaLanesOrder(Location locSamoa, Location locFiji, Location locEspiritu)
        {
            bool bFlag1 = false;
            bool bFlag2 = false;
            bool bFlag3 = false;

            if (locSamoa.side == sides.Japan)
            {
                TargetList.Add(locSamoa);
                bFlag1 = true;
            }

            if (locFiji.side == sides.Japan)
            {
                TargetList.Add(locFiji);
                bFlag2 = true;
            }

            if (locEspiritu.side == sides.Japan)
            {
                TargetList.Add(locEspiritu);
                bFlag3 = true;
            }

            if (!bFlag1)
                TargetList.Add(locSamoa);

            if (!bFlag2)
                TargetList.Add(locFiji);

            if (!bFlag3)
                TargetList.Add(locEspiritu);
        }

        public void ExtraScore()
        {
            if(_locList != null)
            {
                Location locEspiritu = _locList.GetLocationByName("Espiritu Santo");
                Location locFiji = _locList.GetLocationByName("Fiji");
                Location locSamoa = _locList.GetLocationByName("Samoa");
                Location locTarawa = _locList.GetLocationByName("Tarawa");
                Location locGuadalcanal = _locList.GetLocationByName("Guadalcanal");
                Location locRabaul = _locList.GetLocationByName("Rabaul");
                Location locKwajalein = _locList.GetLocationByName("Kwajalein");
                Location locWestCoast = _locList.GetLocationByName("West Coast");
                Location locPalmyra = _locList.GetLocationByName("Palmyra");
                Location locHawaii = _locList.GetLocationByName("Hawaiian Is");

                // Rabaul, Kwajalein and West Coast are looked up only for this check, so a map
                // missing any of the ten names gets no bonus at all.
                if (locEspiritu == null || locFiji == null || locSamoa == null || locTarawa == null || locGuadalcanal == null ||
                   locRabaul == null || locKwajalein == null || locWestCoast == null || locPalmyra == null || locHawaii == null)
                    return;

                if (locEspiritu.side == sides.Japan)
                    locEspiritu.AddAIScore(sides.Allies, 50 + 50 * _gn.SeaLanesScore);
                if (locFiji.side == sides.Japan)
                    locFiji.AddAIScore(sides.Allies, 50 + 50 * _gn.SeaLanesScore);
                if (locSamoa.side == sides.Japan)
                    locSamoa.AddAIScore(sides.Allies, 50 + 50 * _gn.SeaLanesScore);

                // With Palmyra lost and Hawaii held, the bonus goes to Tarawa and Hawaii. With
                // Hawaii also lost, Palmyra itself is scored.
                if(locPalmyra.side==sides.Japan)
                {
                    if (locHawaii.side == sides.Allies)
                    {
                        if (locTarawa.side == sides.Japan)
                        {
                            locTarawa.AddAIScore(sides.Allies, 30 * _gn.SeaLanesScore);
                            locHawaii.AddAIScore(sides.Allies, 40);
                        }
                        else
                        {                        
                            locHawaii.AddAIScore(sides.Allies, 30);
                            locTarawa.AddAIScore(sides.Allies, 30);
                        }
                    }
                    else 
                        locPalmyra.AddAIScore(sides.Allies, 30 * _gn.SeaLanesScore);
                }
                else
                {
                    // With Palmyra not Japanese, Tarawa gets a small bonus only while Hawaii is
                    // Allied and SeaLanesScore is below 3. If Guadalcanal is also Allied and the
                    // score is positive, it gets up to 30 more at random.
                    if (locHawaii.side == sides.Allies && _gn.SeaLanesScore < 3)
                    {
                        Random rand = new System.Random();

                        locTarawa.AddAIScore(sides.Allies, 10);
                        if (locGuadalcanal.side == sides.Allies && _gn.SeaLanesScore > 0)
                            locTarawa.AddAIScore(sides.Allies, 30 * rand.NextDouble());
                    }
                }
            }
        }

        public override void ScoreLocations()
        {
            base.ScoreLocations();

            if(_locList != null)
            {
                // Scores are cleared before the lookups, so a map missing any named location
                // leaves every score at its cleared value.
                ClearLocScores();

                Location locEspiritu = _locList.GetLocationByName("Espiritu Santo");
                Location locFiji = _locList.GetLocationByName("Fiji");
                Location locSamoa = _locList.GetLocationByName("Samoa");
                Location locTarawa = _locList.GetLocationByName("Tarawa");
                Location locGuadalcanal = _locList.GetLocationByName("Guadalcanal");
                Location locRabaul = _locList.GetLocationByName("Rabaul");
                Location locKwajalein = _locList.GetLocationByName("Kwajalein");
                Location locWestCoast = _locList.GetLocationByName("West Coast");
                Location locPalmyra = _locList.GetLocationByName("Palmyra");
                Location locHawaii = _locList.GetLocationByName("Hawaiian Is");

                if (locEspiritu == null || locFiji == null || locSamoa == null || locTarawa == null || locGuadalcanal == null ||
                   locRabaul == null || locKwajalein == null || locWestCoast == null || locPalmyra == null || locHawaii == null)
                    return;

                _locForwardBase = locWestCoast;

                // The plan and force size are built only while TargetList is null, which holds
                // after construction or Deactivate. Later calls keep the existing plan.
                if(TargetList == null)
                {
                    double dPerc = _gn.BellCurve3Dice();
                    // The bell-curve roll is raised to the criticality when that is higher, so a
                    // critical situation never commits a smaller fraction of forces than it
                    // warrants.
                    if (_ourCriticallity > dPerc)
                        dPerc = _ourCriticallity;

                    _dDesiredForces = dPerc * _gn._stratAI.PotentialForcesForSide(sides.Allies);

                    TargetList = new List<Location>(8);
                    UInt32 uScenario = 2;

                    double dPick = _gn.rand.NextDouble();
                    // With Tarawa not Allied and Hawaii Allied, the 0.2 and 0.1 branches both give
                    // plan 2. That makes the split 20% plan 1, 70% plan 2 and 10% plan 4 or 3,
                    // depending on Kwajalein.
                    if (locTarawa.side != sides.Allies)
                    {
                        if (locHawaii.side != sides.Allies)
                        {
                            if (dPick > 0.33)
                                uScenario = 2;
                            else
                                uScenario = 3;
                        }
                        else if (dPick > 0.8)
                            uScenario = 1;
                        else if (dPick > 0.2)
                            uScenario = 2;
                        else if (dPick > 0.1)
                            uScenario = 2;
                        else if (locKwajalein.side == sides.Allies)
                            uScenario = 4;
                        else
                            uScenario = 3;
                    }
                    else
                    {
                        // A valuable Allied Tarawa pushes the roll toward the conservative plans.
                        // A roll of 0.9 with PortValue 40 becomes 0.7 and picks plan 2; losing
                        // Palmyra while holding Kwajalein subtracts another 0.5.
                        dPick -= locTarawa.PortValue / 200.0;
                        if (locPalmyra.side == sides.Japan && locKwajalein.side == sides.Allies)
                            dPick -= 0.5;

                        if (dPick > 0.75)
                            uScenario = 1;
                        else if (dPick > 0.5)
                            uScenario = 2;
                        else if (dPick > 0.25)
                            uScenario = 2;
                        else if (locKwajalein.side == sides.Allies)
                            uScenario = 4;
                        else
                            uScenario = 3;
                    }

                    // Every plan starts at West Coast. Plans 1 and 2 end with the fixed Samoa,
                    // Fiji, Espiritu order. Plans 3 and 4 go through Tarawa and let
                    // SetSeaLanesOrder put Japanese-held islands first.
                    switch (uScenario)
                    {
                        default:
                            break;
                        case 1: // aggressive option
                            TargetList.Add(locWestCoast);
                            TargetList.Add(locHawaii);
                            TargetList.Add(locPalmyra);
                            TargetList.Add(locSamoa);
                            TargetList.Add(locFiji);
                            TargetList.Add(locEspiritu);
                            break;
                        case 2:
                            TargetList.Add(locWestCoast);
                            TargetList.Add(locPalmyra);
                            TargetList.Add(locSamoa);
                            TargetList.Add(locFiji);
                            TargetList.Add(locEspiritu);
                            break;
                        case 3:
                            TargetList.Add(locWestCoast);
                            TargetList.Add(locPalmyra);
                            TargetList.Add(locTarawa);
                            SetSeaLanesOrder(locSamoa, locFiji, locEspiritu);
                            break;
                        case 4: // conservative option
                            TargetList.Add(locWestCoast);
                            TargetList.Add(locHawaii);
                            TargetList.Add(locKwajalein);
                            TargetList.Add(locTarawa);
                            SetSeaLanesOrder(locSamoa, locFiji, locEspiritu);
                            break;
                    }
                }
                FindFirstTarget();

                // West Coast is assigned again after FindFirstTarget, so ScoreTargetList always
                // sees it as the forward base.
                _locForwardBase = locWestCoast;
                ScoreTargetList();
            }
        }

        public override void Deactivate()
        {
            // Dropping the plan makes the next ScoreLocations roll a new scenario and force size.
            TargetList = null;
 	        base.Deactivate();
        }
    }
}
