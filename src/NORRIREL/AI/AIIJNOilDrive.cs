/*
 * Picks the Japanese oil offensive and turns it into an ordered target list that is kept between
 * turns. IsAppropriate refreshes the situation flags and wants the drive only when oil is critical
 * and the Allies hold at least one location with oil supply or interdiction. ScoreLocations builds
 * the list once (Home Islands, the held staging bases, then the Allied oil), then picks the
 * forward base and scores the list each call, until Deactivate drops the list so the next
 * activation builds it again.
 */
using System;
using System.Collections.Generic;
using NORRIREL.Elements;

namespace NORRIREL.AI
{
    /// <summary>
    /// used by Japanese AI when its oil supply is critical: drive south from the
    /// Home Islands and take the oil the Allies still hold or interdict
    /// </summary>
    public class AIIJNOilDrive : AIScript
    {
        public AIIJNOilDrive(GameNode gn)
            : base(gn, sides.Japan)
        {
            ScriptName = "Oil Drive";
        }

        public override bool IsAppropriate()
        {
            UpdateSituationFlags();
            // Critical oil alone is not enough; with no Allied oil location left there is nothing
            // to drive toward.
            return _isOilCritical && AlliedOil().Count > 0;
        }

        protected override void UpdateSituationFlags()
        {
            base.UpdateSituationFlags();
            _ourCriticallity = _gn.OilSupplyCriticallity();
        }

        // the bases whose oil the Allies hold or whose interdiction cuts ours
        protected List<Location> AlliedOil()
        {
            List<Location> oil = new List<Location>();
            if (_locList != null)
            {
                foreach (Location loc in _locList)
                {
                    if (loc.side == sides.Allies && (loc.OilSupply > 0 || loc.OilInterdiction > 0))
                    {
                        oil.Add(loc);
                    }
                }
            }
            return oil;
        }

        public override void ScoreLocations()
        {
            base.ScoreLocations();
            if (_locList != null)
            {
                ClearLocScores();
                Location locHome = _locList.GetLocationByName("Home Islands");
                if (locHome == null)
                    return;
                _locForwardBase = locHome;
                if (TargetList == null)
                {
                    // The force share is the larger of the random roll and the criticality. For
                    // example, a roll of 0.4 and a criticality of 0.7 give 0.7 of the side's
                    // potential forces.
                    double bof = Math.Max(_gn.BellCurve3Dice(), _ourCriticallity);
                    _dDesiredForces = bof * _gn._stratAI.PotentialForcesForSide(sides.Japan);
                    TargetList = new List<Location>(8);
                    TargetList.Add(locHome);
                    // stage south through what we hold of Formosa, Luzon and Singapore
                    Location locStage = locHome;
                    // The staging bases keep this fixed order, and locStage ends on the last one
                    // Japan holds. With Formosa and Singapore held but not Luzon, the list gets
                    // Formosa and Singapore, and the oil is sorted by distance from Singapore.
                    foreach (string name in new string[] { "Formosa", "Luzon", "Singapore" })
                    {
                        Location loc = _locList.GetLocationByName(name);
                        if (loc != null && loc.side == sides.Japan)
                        {
                            TargetList.Add(loc);
                            locStage = loc;
                        }
                    }
                    // then the oil, nearest first, or now and then the richest first
                    List<Location> oil = AlliedOil();
                    oil.Sort((a, b) => a.EstimatedDistanceTo(locStage, null).CompareTo(b.EstimatedDistanceTo(locStage, null)));
                    if (_gn.rand.NextDouble() < 0.3)
                    {
                        // About three times in ten this second sort throws away the distance order
                        // and puts the largest combined supply and interdiction first. List.Sort
                        // is not stable, so equal totals may come out in any order.
                        oil.Sort((a, b) => (b.OilSupply + b.OilInterdiction).CompareTo(a.OilSupply + a.OilInterdiction));
                    }
                    TargetList.AddRange(oil);
                }
                FindFirstTarget();
                // Each target that passes IsGoodForwardBase overwrites the previous one, so the
                // last qualifying entry in list order becomes the forward base.
                foreach (Location loc in TargetList)
                {
                    if (IsGoodForwardBase(loc))
                        _locForwardBase = loc;
                }
                if (_locForwardBase == null)
                    _locForwardBase = locHome;
                ScoreTargetList();
            }
        }

        public override void Deactivate()
        {
            TargetList = null;
            base.Deactivate();
        }
    }
}
