using System;
using System.Collections.Generic;
using NORRIREL.Elements;

namespace NORRIREL.AI
{
    /// <summary>
    /// used by Japanese AI to raid the US bases that cannot be invaded (the West Coast,
    /// and Hawaii if the scenario makes it immune) so the US fleet has to stay home and patrol
    /// </summary>
    public class AIIJNRaidUS : AIScript
    {
        public AIIJNRaidUS(GameNode gn)
            : base(gn, sides.Japan)
        {
            ScriptName = "Raid US";
        }

        // done once the raid has forced a patrol on the West Coast
        public override bool IsAppropriate()
        {
            UpdateSituationFlags();
            bool b = !_isOilCritical && !_isBombingCritcalForJapan && _isWestCoastPatrolRequired == 0;
            Location locWestCoast = _locList.GetLocationByName("West Coast");
            Location locHome = _locList.GetLocationByName("Home Islands");
            b &= locWestCoast != null && locWestCoast.side == sides.Allies && locHome != null;
            return b;
        }

        public override void ScoreLocations()
        {
            base.ScoreLocations();
            if (_locList != null)
            {
                ClearLocScores();
                Location locHome = _locList.GetLocationByName("Home Islands");
                Location locWestCoast = _locList.GetLocationByName("West Coast");
                Location locHawaii = _locList.GetLocationByName("Hawaiian Is");
                if (locHome == null || locWestCoast == null)
                    return;
                _locForwardBase = locHome;
                if (TargetList == null)
                {
                    _dDesiredForces = _gn.BellCurve3Dice() * _gn._stratAI.PotentialForcesForSide(sides.Japan);
                    TargetList = new List<Location>(4);
                    TargetList.Add(locHome);
                    // go out through one island we hold on the way east
                    List<Location> via = new List<Location>();
                    foreach (string name in new string[] { "Aleutian Is", "Midway", "Wake", "Kwajalein" })
                    {
                        Location loc = _locList.GetLocationByName(name);
                        if (loc != null && loc.side == sides.Japan)
                            via.Add(loc);
                    }
                    if (via.Count > 0)
                        TargetList.Add(via[_gn.rand.Next(via.Count)]);
                    if (locHawaii != null && locHawaii.side == sides.Allies && !locHawaii.InvasionAllowed
                        && _gn.rand.NextDouble() < 0.5)
                        TargetList.Add(locHawaii);
                    TargetList.Add(locWestCoast);
                }
                FindFirstTarget();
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
