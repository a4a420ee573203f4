/*
 * Checks whether a traveller on a given side can follow a path of map locations within a distance
 * limit, and estimates combat efficiency from how far a path strays from friendly locations.
 * StartPathCheck fixes the path and a cursor. Each NextStep then measures one leg, adds its route
 * distance to a running total (doubled when leaving a non-neutral foreign location other than the
 * start), and records the latest foreign location entered and the leg's bearing. The whole-path
 * walkers loop over a list, calling StartPathCheck on reaching the start location and NextStep
 * otherwise, so they share and overwrite the same cursor state. Distances between arbitrary
 * locations come from an A* search that is given this object as its traveller.
 */
using System;
using System.Collections.Generic;
using NORRIREL.AI.AStar;

namespace NORRIREL.Elements
{
    /// <summary>
    /// This class will be the heart of the pathchecker since this's the job that we focusing on now.
    /// We have 2 types of single travel : safe travel & risky travel
    /// This will be similar to Travel class but it'll focus on checking the path and check the fuel.
    /// This is a per class object which mean that it'll be created once.
    /// </summary>
    /// 
    public class PathChecker : IPathTraveller
    {
        /// <summary>
        /// Side the traveller belongs to; NextStep and CanTFTravelThrough treat any location whose
        /// side differs as foreign.
        /// </summary>
        public sides _side;
        /// <summary>
        /// Distance limit returned by MaximumDistance; the parameterless constructor leaves it at
        /// 0, so any leg of positive distance then reports BeyondRange.
        /// </summary>
        public uint _MaxDistance;

        /// <summary>
        /// Start location: leaving it never counts as backing out, and the whole-path walkers
        /// restart the check when they reach it.
        /// </summary>
        public Location _location;
        /// <summary>
        /// Destination set by the CheckEntirePath methods; backing out of a foreign location is
        /// allowed only when this is non-null and on our side.
        /// </summary>
        public Location _endLoc;
        protected Location _protFirstEnemyBase;

        /// <summary>
        /// Cursor state for the path being stepped; _iCurStep indexes the next destination and runs
        /// from 1 to _iNumSteps inclusive.
        /// </summary>
        private IList<IPathable> _pathToCheck;
        private int _iNumSteps;
        private int _iCurStep;
        private Location _locStepFrom;
        /// <summary>
        /// Running total of leg distances since StartPathCheck, compared against MaximumDistance
        /// after each leg.
        /// </summary>
        private uint _CumulativeStepDistance;        
        protected bool _bAllowTravelThroughEnemyBase;

        /// <summary>
        /// Bearing in radians of the last measured leg, pointing from the leg's start toward its
        /// end; 0 when the leg has zero route distance.
        /// </summary>
        public double _dArrivalBearing;

        public PathChecker()
        {
        }

        public PathChecker(sides side, Location loc, uint maxDistance)
        {
            _MaxDistance = maxDistance;
            _side = side;
            _location = loc;
        }

        /// <summary>
        /// Drops the start, end and recorded foreign location but keeps side, distance limit and
        /// cursor state.
        /// </summary>
        public void Clear()
        {
            _location = null;
            _endLoc = null;
            _firstEnemyBase = null;
        }
        public Location _firstEnemyBase
        {
            get { return _protFirstEnemyBase; }
            set { _protFirstEnemyBase = value; }
        }

        /// <summary>
        /// The cursor is reset only when the path has at least two entries; with zero or one
        /// entries the step count becomes -1 or 0, so NextStep returns Null at once while older
        /// cursor values remain.
        /// </summary>
        public void StartPathCheck(IList<IPathable> pathToCheck)
        {
            _pathToCheck = pathToCheck;
            _firstEnemyBase = null;

            if (_pathToCheck != null)
            {
                // -1 because _pathToCheck will contain current location @ location 0
                _iNumSteps = _pathToCheck.Count - 1;

                // if we have a path to check
                if (_iNumSteps > 0)
                {
                    _locStepFrom = _pathToCheck[0] as Location;
                    _iCurStep = 1;
                    _CumulativeStepDistance = 0;
                }
            }
        }

        /// <summary>
        /// Measures one leg from _locStepFrom to the entry at _iCurStep, then advances both even
        /// when the leg is Blocked; a null entry returns Null without advancing, and stepping past
        /// the end returns Null.
        /// </summary>
        public PathStepType NextStep()
        {
            PathStepType headType = PathStepType.Null;

            if (_pathToCheck != null)
            {
                if (_iCurStep <= _iNumSteps)
                {
                    Location locStepTo = _pathToCheck[_iCurStep] as Location;

                    if (_locStepFrom == null || locStepTo == null)
                    {
                        // this is a path step - shouldn't have null objects
                        return PathStepType.Null;
                    }

                    // see if we are hitting an enemy base
                    if (locStepTo.side != _side)
                    {
                        // Any destination not on our side, neutral ones included, overwrites the
                        // recorded location, so it holds the latest foreign location reached.
                        _firstEnemyBase = locStepTo;
                    }

                    // Leaving a location owned by another non-neutral side, other than the start,
                    // counts as backing out.
                    bool bCalcBackOut = ((_locStepFrom.side != _side) &&
                                        (_locStepFrom.side != sides.None) &&
                                        (_locStepFrom != _location));


                    bool bOkToStep = !bCalcBackOut || ((_endLoc != null) && (_endLoc.side == _side));
                    // ok to step if the step is not backing out or we're
                    // at the end of path and our own base
                    if (bOkToStep)
                    {
                        uint step = _locStepFrom.GetRouteDistanceTo(locStepTo);
                        if (bCalcBackOut)
                        {
                            // Backing out costs the leg twice: with a limit of 1000, a 300 leg
                            // followed by a 400 back-out totals 300 + 800 = 1100 and reports
                            // BeyondRange.
                            _CumulativeStepDistance += (2 * step);
                        }
                        else
                        {
                            _CumulativeStepDistance += step;
                        }
                        if (_CumulativeStepDistance <= MaximumDistance())
                        {
                            headType = PathStepType.Ok;
                        }
                        else
                        {
                            headType = PathStepType.BeyondRange;
                        }
                        // Arguments go in destination first and SetArrivalBearing swaps them
                        // again, so the stored bearing points from _locStepFrom to locStepTo.
                        SetArrivalBearing(locStepTo, _locStepFrom);
                    }
                    else
                    {
                        headType = PathStepType.Blocked;
                    }

                    // new from location
                    _locStepFrom = locStepTo;

                    // next step
                    _iCurStep++;
                }
            }
            return headType;
        }

        /// <summary>
        /// Expects the start location at index 0 so that each later entry matches one NextStep. The
        /// result is the status of the final leg only, or Null when endLoc is given but is not the
        /// last entry. Each entry is cast to Location, which throws for any other IPathable.
        /// </summary>
        public PathStepType CheckEntirePath(IList<IPathable> pathToCheck, Location endLoc)
        {
            PathStepType headType = PathStepType.Null;
            Location pathEndLoc = null;

            _endLoc = endLoc;

            foreach (Location loc in pathToCheck)
            {
                pathEndLoc = loc;
                if (loc == _location)
                {
                    StartPathCheck(pathToCheck);    // pathToCheck includes loc we're starting from @ 0
                    headType = PathStepType.Ok;
                }
                else
                {
                    headType = NextStep();
                }
            }

            if ((endLoc != null) && (endLoc != pathEndLoc))
            {
                // we really didn't check the entire path b/c endLoc was never found
                return PathStepType.Null;
            }
            else
            {
                // return overall status
                return headType;
            }
        }

        /// <summary>
        /// Walks the path like CheckEntirePath but, before each step, gives the foreign location
        /// recorded by the previous step a chance to stop the traveller.
        /// </summary>
        public Location CheckEntirePathAllowIntercept(IList<IPathable> pathToCheck, Location endLoc)
        {
            Location pathEndLoc = endLoc;

            _endLoc = endLoc;

            foreach (Location loc in pathToCheck)
            {
                // have to check intercept before step is calculated
                if (_firstEnemyBase != null && _firstEnemyBase != endLoc)
                {
                    Random rand = new Random();
                    // Interception chance, e.g. PortValue 20 and 30 Airplanes give 50 / 200 =
                    // 0.25; a sum of 200 or more always intercepts. A location recorded on the
                    // final leg is never tested because the loop ends first.
                    double dFactor = ((double)_firstEnemyBase.PortValue + _firstEnemyBase.Airplanes) / 200;
                    if (rand.NextDouble() < dFactor)
                    {
                        // The intercepting location is returned in place of endLoc, which is
                        // returned when no roll succeeds.
                        return _firstEnemyBase;
                    }
                    else
                    {
                        _firstEnemyBase = null;
                    }
                }

                if (loc == _location)
                {
                    StartPathCheck(pathToCheck);    // pathToCheck includes loc we're starting from @ 0
                }
                else
                {
                    NextStep();
                }
            }
            return pathEndLoc;
        }

        public Location FindFirstLocOnPath(IList<IPathable> pathToCheck)
        {
            if ((pathToCheck != null) && (pathToCheck.Count > 0))
            {
                return pathToCheck[0] as Location;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Also drives StartPathCheck and NextStep, so it overwrites the cursor, distance total,
        /// bearing and recorded foreign location; returns null when no entry is on our side.
        /// </summary>
        public Location FindLastFriendlyLocOnPath(IList<IPathable> pathToCheck)
        {
            Location locStart = null;
            Location loc = null;
            foreach (Location loc_loopVariable in pathToCheck)
            {
                loc = loc_loopVariable;
                if (loc == _location)
                {
                    StartPathCheck(pathToCheck);    // pathToCheck includes loc we're starting from @ 0
                }
                else
                {
                    NextStep();
                }

                if (loc.side == _side)
                {
                    locStart = loc;
                }
            }

            return locStart;
        }

        public void SetAllowTravelThroughEnemyBase(bool bAllow)
        {
            _bAllowTravelThroughEnemyBase = bAllow;
        }

        public bool CanTFTravelThrough(Location loc)
        {
            // Foreign locations pass only when the flag from SetAllowTravelThroughEnemyBase is on;
            // neutral locations, the start, and a traveller with no side always pass.
            bool bOkToPass = ((loc.side == _side) || (loc == _location) || (_side == sides.None) || (loc.side == sides.None));
            return ((bOkToPass) || (_bAllowTravelThroughEnemyBase));
        }

        public uint MaximumDistance()
        {
            return _MaxDistance;
        }

        /// <summary>
        /// Returns 0 for a null path or fewer than two entries. The final location is passed as the
        /// angle's origin, so the result points from the last entry back toward the one before it,
        /// the reverse of _dArrivalBearing.
        /// </summary>
        public double CalcArrivalBearing(IList<IPathable> pathToCheck)
        {
            double bearing = 0;

            if (pathToCheck != null)
            {
                int iCount = pathToCheck.Count;
                if (iCount > 1)
                {
                    Location locStepTo = (Location)pathToCheck[iCount - 1];
                    Location locStepFrom = (Location)pathToCheck[iCount - 2];

                    if (locStepTo != null && locStepFrom != null)
                    {
                        bearing = CalcAngleBetweenPoints(locStepTo.MapPoint, locStepFrom.MapPoint);
                    }
                }
            }
            return bearing;
        }

        protected void SetArrivalBearing(Location locFrom, Location locTo)
        {
            _dArrivalBearing = 0;
            if (locFrom == null || locTo == null)
            {
                return;
            }

            uint step = locFrom.GetRouteDistanceTo(locTo);
            if (step > 0)
            {
                _dArrivalBearing = CalcAngleBetweenPoints(locTo.MapPoint, locFrom.MapPoint);
            }
        }

        /// <summary>
        /// Returns radians from the +X axis toward +Y, like Math.Atan2 except that a zero-length
        /// vector gives -π/2 and a vector straight toward -X gives -π. Example: dx = -1, dy = 1
        /// gives Atan(-1) + π = 3π/4.
        /// </summary>
        private double CalcAngleBetweenPoints(Microsoft.Xna.Framework.Point ptFrom, Microsoft.Xna.Framework.Point ptTo)
        {
            double angle;
            double dx = ptTo.X - ptFrom.X;
            double dy = ptTo.Y - ptFrom.Y;
            if (dx == 0)
            {
                angle = (Math.PI / 2) * (dy > 0 ? 1 : -1);
            }
            else
            {
                if (dx > 0)
                {
                    angle = Math.Atan(dy / dx);
                }
                else
                {
                    angle = Math.Atan(dy / dx) + (dy > 0 ? Math.PI : -Math.PI);
                }
            }

            return angle;
        }

        /// <summary>
        /// Sums route distances between consecutive entries; an empty or single-entry path gives 0,
        /// and a null path gives uint.MaxValue.
        /// </summary>
        public uint DistanceToTravelPath(IList<IPathable> pathToTravel)
        {
            uint dist = 0;
            Location locPrev = null;
            if (pathToTravel != null)
            {
                foreach (Location loc in pathToTravel)
                {
                    if (locPrev != null)
                    {
                        dist += locPrev.GetRouteDistanceTo(loc);
                    }
                    locPrev = loc;
                }
            }
            else
            {
                dist = uint.MaxValue;
            }

            return dist;
        }

        /// <summary>
        /// Return the distance between start & end loc
        /// Used by TravelToTarget to check range
        /// </summary>
        /// <param name="locStart"></param>
        /// <param name="locEnd"></param>
        /// <returns></returns>
        public uint DistanceFromLocToLoc(Location locStart, Location locEnd)
        {
            // This checker is handed to A* as the traveller; if FindPath returns null,
            // DistanceToTravelPath yields uint.MaxValue.
            AI.AStar.AStar aStar = new AI.AStar.AStar();
            List<IPathable> path = aStar.FindPath(locStart, locEnd, this);
            return DistanceToTravelPath(path);
        }

        /// <summary>
        /// Find efficiency using the combat efficiency algorithm in Rules.doc.
        /// We cannot be sure we can hit the fuel use path endpoint, so assume path we
        /// can actually travel (path to largest segment of safe path) and use the endpoint 
        /// of that path.
        /// </summary>
        /// <param name="turn"></param>
        /// <param name="path"></param>
        /// <param name="locSource"></param>
        /// <param name="locTarget"></param>
        /// <param name="nat"></param>
        /// <returns></returns>
        protected double CalcCombatEfficiency(uint turn, IList<IPathable> path,
                                            Location locSource, Location locTarget,
                                            nationality nat)
        {
            // Turns 0 and 1 keep full efficiency 1.0; later turns lose efficiency for distance
            // travelled, and the result is clamped to at least 0.5.
            uint dAs = 0;
            uint dAt = 0;
            double relEfficiency = 1.0;  //full efficiency in first turn
            // Fuel range is 1500, raised to 2000 for USN ships at a base of effective USN
            // nationality, and halved when the ship does not match the base's nationality.
            double fuelRange = 1500.0;
            if (nat == nationality.USN && locSource.EffectiveNationality == nationality.USN)
                fuelRange = 2000.0;

            if (!locSource.DoesShipMatchBaseNationality(nat))
                fuelRange /= 2.0;
            if (turn > 1)
            {
                double penaltyFactor = 2.0;
                if (path != null)
                {
                    dAs = DistanceToTravelPath(path);
                    // This call restarts the shared path check on this path as a side effect.
                    Location nearestLoc = FindLastFriendlyLocOnPath(path);
                    if ((nearestLoc != null) && (nearestLoc != locTarget))
                    {
                        // If no A* path exists dAt is uint.MaxValue, which pushes efficiency far
                        // below zero, so the clamp returns 0.5.
                        dAt = DistanceFromLocToLoc(nearestLoc, locTarget);
                        if (nearestLoc.PortValue > 0)
                            relEfficiency -= (2.0 / nearestLoc.PortValue) * (dAt / fuelRange);
                        else
                            relEfficiency -= 2.0 * (dAt / fuelRange);
                    }
                    else
                    {
                        // With no friendly location short of the target, the source penalty factor
                        // doubles from 2 to 4.
                        penaltyFactor = 4.0;
                    }
                }
                if (locSource.PortValue > 0)
                    relEfficiency -= (penaltyFactor / locSource.PortValue) * (dAs / fuelRange);
                else
                    relEfficiency -= penaltyFactor * (dAs / fuelRange);
                // dAs / 25u is integer division, so a path of 610 gives 24 / 2400 = 0.01.
                relEfficiency -= (dAs / 25u) / 2400.0;

                // Worked example: source PortValue 2, dAs 600, friendly PortValue 4 with dAt 300,
                // fuel 1500: 1 - 0.5 x 0.2 - 1 x 0.4 - 24 / 2400 = 0.49, clamped to 0.5.
                if (relEfficiency < 0.5)
                    relEfficiency = 0.5;
            }
            return relEfficiency;
        }

        /// <summary>
        /// Uses the path most recently given to StartPathCheck, which the whole-path walkers and
        /// FindLastFriendlyLocOnPath also set.
        /// </summary>
        public double CalcCombatEfficiency(uint turn, Location locSrc, Location locDst, nationality nat)
        {
            return CalcCombatEfficiency(turn, _pathToCheck, locSrc, locDst, nat);
        }
    }

}
