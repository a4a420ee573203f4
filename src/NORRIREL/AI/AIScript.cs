/*
 * Base class for side-specific AI planning scripts: it caches the game's situation flags, resets
 * and seeds per-location AI scores, and scores an ordered TargetList route. AIAlliedB29Bases, for
 * example, fills _locList and _ourCriticallity through UpdateSituationFlags, then in
 * ScoreLocations builds TargetList and calls FindFirstTarget. It then picks _locForwardBase with
 * IsGoodForwardBase and finishes with ScoreTargetList. The helpers share these protected fields
 * instead of passing values, so call order matters: ClearLocScores needs _locList, and
 * FindFirstTarget and ScoreTargetList need TargetList.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using NORRIREL.Elements;
using NORRIREL.AI.AStar;
namespace NORRIREL.AI
{
    public class AIScript
    {
        protected GameNode _gn = null;
        protected sides _sideToPlanFor = sides.Allies;
        public string Name;

        #region situation Flags
        protected LocationList _locList = null;
        protected bool _isOilCritical = false;
        protected bool _isSeaLanesCritical = false;
        protected bool _isBombingCritcalForJapan = false;
        protected bool _isBombingCriticalForAllies = false;
        /// <summary>
        /// Copied from the named location's PatrolRequired, and zero when that location is missing.
        /// </summary>
        protected uint _isHomeIslandsPatrolRequired = 0;
        protected uint _isWestCoastPatrolRequired = 0;
        protected uint _isCeylonPatrolRequired = 0;
        protected uint _isBrisbanePatrolRequired = 0;
        protected uint _turnsActive = 0;
        protected uint _turnsStaging = 0;
        /// <summary>
        /// Zeroed by UpdateSituationFlags, so a subclass sets its own value after calling it.
        /// </summary>
        protected double _ourCriticallity = 0;
        protected Location _locForwardBase = null;
        protected Location _locFirstEnemyBase = null;
        /// <summary>
        /// Ordered route: own-side entries before the first enemy entry serve as staging points.
        /// Null until a subclass builds it.
        /// </summary>
        protected List<Location> TargetList = null;
        /// <summary>
        /// Target force size, which ScoreTargetList can only raise.
        /// </summary>
        protected double _dDesiredForces = 0;
        protected String ScriptName = null;
        /// <summary>
        /// Scale for the ownership seed score added in ClearLocScores.
        /// </summary>
        protected double defendFactor = .1;
        #endregion
        #region Constructors
        public AIScript(GameNode gn,sides sideToPlanFor)
        {
            _gn = gn;
            _sideToPlanFor = sideToPlanFor;
            Name = "unnamed";
        }
        #endregion Constructors

        #region services

        protected virtual void UpdateSituationFlags()
        {
            _ourCriticallity = 0;
            _isOilCritical = _gn.IsOilSupplyCritical(_sideToPlanFor);
            _isSeaLanesCritical = _gn.IsSeaLanesCritical();
            _isBombingCritcalForJapan = _gn.IsBombingCriticalForJapan();
            _isBombingCriticalForAllies = _gn.IsBombingCriticalForAllies();

            _locList = _gn.GetLocationList();
            if (_locList != null)
            {
                Location loc = _locList.GetLocationByName("Home Islands");
                if (loc != null)
                {
                    _isHomeIslandsPatrolRequired = loc.PatrolRequired;
                }
                else
                {
                    _isHomeIslandsPatrolRequired = 0;
                }
                loc = _locList.GetLocationByName("West Coast");
                if (loc != null)
                {
                    _isWestCoastPatrolRequired = loc.PatrolRequired;
                }
                else
                {
                    _isWestCoastPatrolRequired = 0;
                }
                loc = _locList.GetLocationByName("Ceylon");
                if (loc != null)
                {
                    _isCeylonPatrolRequired = loc.PatrolRequired;
                }
                else
                {
                    _isCeylonPatrolRequired = 0;
                }
                loc = _locList.GetLocationByName("Brisbane");
                if (loc != null)
                {
                    _isBrisbanePatrolRequired = loc.PatrolRequired;
                }
                else
                {
                    _isBrisbanePatrolRequired = 0;
                }
                // Any Japanese-held location with a SeaLane value marks the sea lanes critical.
                // This happens even if the game node reported otherwise, and whichever side this
                // script plans for.
                foreach (Location nextLoc in _locList)
                {
                    if ((nextLoc.SeaLane > 0) && (nextLoc.side == sides.Japan))
                    {
                        _isSeaLanesCritical = true;
                    }
                }
            }

        }
        /// <summary>
        /// Needs a non-null _locList. Each location keeps its attack score if the planning side
        /// owns it, or its defend score otherwise; everything else is cleared and the owner gets a
        /// seed score.
        /// </summary>
        protected void ClearLocScores()
        {
            double aScore;
            double dScore;
            foreach (Location loc in _locList)
            {
                aScore = 0;
                dScore = 0;
                if (loc.side == _sideToPlanFor)
                {
                    aScore = loc._AttackScore;
                }
                else
                {
                    dScore = loc._DefendScore;
                }
                loc.ClearAIScores();
                loc._AttackScore = aScore;
                loc._DefendScore = dScore;
                // Exposed ports are weighted by value and surrounded ones inversely: with
                // defendFactor 0.1 and PortValue 80, the owner gets 8 if exposed and 2 if
                // surrounded.
                if (loc.SurroundedByFriendlyBases())
                {
                    loc.AddAIScore(loc.side, defendFactor * (100 - loc.PortValue));
                }
                else
                {
                    loc.AddAIScore(loc.side, defendFactor * loc.PortValue);
                }
            }
        }
        /// <summary>
        /// Compares by reference and returns false when no route exists.
        /// </summary>
        public bool IsLocInTargetList(Location locToCheck)
        {
            if (TargetList != null)
            {
                foreach (Location loc in TargetList)
                {
                    if (loc == locToCheck)
                    {
                        return true;
                    }
                }
            }
            return false;

        }
        /// <summary>
        /// Entries up to and including the forward base get 10. Later own-side entries get 30 and
        /// carry the criticality, and the first enemy entry after the forward base gets half the
        /// side's potential forces. For example, West Coast, Hawaii, Midway (enemy), Wake (enemy)
        /// with forward base Hawaii scores 10, 10, the aircraft score and nothing.
        /// </summary>
        protected void ScoreTargetList()
        {
            Location staging = null;
            bool bofOnList = false;
            _gn._stratAI.logAIWriteEvent(ScriptName + " scoring target list");
            // Only the first non-owned entry matters here. If it is marked for invasion, desired
            // forces rise to its weighted assigned factors times 0.7 plus a dice roll, if that is
            // larger.
            foreach (Location loc in TargetList)
            {
                if (loc.side != _sideToPlanFor)
                {
                    bofOnList = true;
                    bool invasionAllowed = loc.InvasionAllowed;
                    staging = null;
                    if (!loc._aiAttempInvasion)
                    {
                        break;
                    }
                    _dDesiredForces = Math.Max(_dDesiredForces,loc.AIWeightedPlayerFactorsAssigned*(.7+_gn.BellCurve3Dice()));
                    break;
                }
                else
                {
                    staging = loc;
                }
            }
            // Leaves staging on the first non-owned entry. With no enemy entry, staging stays on
            // the last route entry set by the loop above.
            if (bofOnList)
            {
                foreach (Location loc in TargetList)
                {
                    staging = loc;
                    if (loc.side != _sideToPlanFor)
                    {
                        break;
                    }
                }
            }
            double aircraftScore;
            aircraftScore = .5 * _gn._stratAI.PotentialForcesForSide(_sideToPlanFor);
            // calculations for assigning targets scores
            bool bTopLoc = true;
            foreach (Location loc in TargetList)
            {
                if (bTopLoc)
                {
                    loc.AddAIScore(_sideToPlanFor, 10);
                    if (loc == _locForwardBase)
                    {
                        bTopLoc = false;
                    }
                    continue;
                }
                if (loc.side == _sideToPlanFor)
                {
                    loc.AddAIScore(_sideToPlanFor, 30);
                    // This code only raises a location's criticality, never lowers it.
                    if (loc.dCriticallityForAI < _ourCriticallity)
                    {
                        loc.dCriticallityForAI = _ourCriticallity;
                    }
                    continue;
                }
                if (staging == loc)
                {
                    loc.AddAIScore(_sideToPlanFor, aircraftScore);
                    // Resets the staging counter whenever the staging target is scored.
                    _turnsStaging = 0;
                    if (loc.dCriticallityForAI < _ourCriticallity)
                    {
                        loc.dCriticallityForAI = _ourCriticallity;
                    }
                    continue;
                }
            }
        }
        /// <summary>
        /// Needs a non-null TargetList, and leaves _locFirstEnemyBase null when the planning side
        /// owns every entry.
        /// </summary>
        protected void FindFirstTarget()
        {
            _locFirstEnemyBase = null;
            foreach (Location loc in TargetList)
            {
                if (loc.side != _sideToPlanFor)
                {
                    _locFirstEnemyBase = loc;
                    break;
                }
            }

        }
        protected bool IsGoodForwardBase(Location loc)
        {
            return IsBetterForwardBase(loc);
        }
        /// <summary>
        /// Decides whether loc should replace the current forward base. Any location beats no base;
        /// otherwise only own-side locations can win, by a much larger port with enough ships, by
        /// more ships with a good port, or because the current base cannot reach the first enemy
        /// base. For example, current port 40 with ships 100 versus candidate port 65 with ships 90
        /// wins, since 65 &gt; 60 and 90 &gt; 80.
        /// </summary>
        protected bool IsBetterForwardBase(Location loc)
        {
            if (_locForwardBase == null)
            {
                return true;
            }
            if (loc.side == _sideToPlanFor)
            {
                if (loc.PortValue > (_locForwardBase.PortValue + 20))
                {
                    if (loc._availableShipValue > (_locForwardBase._availableShipValue * .8))
                    {
                        return true;
                    }
                    if (loc._availableShipValue > (_dDesiredForces * .5))
                    {
                        return true;
                    }
                }
                if (loc._availableShipValue > _locForwardBase._availableShipValue)
                {
                    if ((loc.PortValue > 70) || (loc.PortValue > (_locForwardBase.PortValue * .8)))
                    {
                        return true;
                    }
                }
                // Checks the path from the current base, not the candidate, to the first enemy
                // base. No path returns false, while an end step of Null, BeyondRange or Blocked
                // lets the candidate take over.
                if (_locFirstEnemyBase != null)
                {
                    AStar.AStar pathfinder = new AStar.AStar();
                    PathChecker checker = new PathChecker(_sideToPlanFor, _locForwardBase, 4600);
                    List<IPathable> path = pathfinder.FindPath(_locForwardBase, _locFirstEnemyBase, checker);
                    if (path != null)
                    {
                        PathStepType endStep = checker.CheckEntirePath(path, _locFirstEnemyBase);
                        switch (endStep)
                        {
                            case PathStepType.Null:
                            case PathStepType.BeyondRange:
                            case PathStepType.Blocked:
                                return true;
                        }
                    }
                }
            }
            return false;
        }

        #endregion Services
        #region virtual functions
        public virtual bool IsAppropriate()
        {
            return false;
        }
        /// <summary>
        /// Overrides call this to count active turns, and Deactivate resets the count.
        /// </summary>
        public virtual void ScoreLocations()
        {
            _turnsActive++;
        }

        public virtual double ScoreLocation(Location loc)
        {
            return 0.0;
        }

        /// <summary>
        /// Route locations get 0.9, anything else 0.2.
        /// </summary>
        public virtual double GetAggressivenessForOperation(Location locTarget)
        {
            if ((TargetList != null) && TargetList.Contains(locTarget))
            {
                return 0.9;
            }
            return 0.2;
        }
        public virtual void Activate()
        {
        }

        /// <summary>
        /// Clears both counters; AIAlliedB29Bases also drops its route before calling this.
        /// </summary>
        public virtual void Deactivate()
        {
            _turnsActive = 0;
            _turnsStaging = 0;
        }
        #endregion virtual functions
    }
}
