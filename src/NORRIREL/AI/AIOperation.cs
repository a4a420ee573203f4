/*
 * Plans one naval operation for the strategic AI against a single target location. It decides how
 * much surface and air strength and how many transports it wants, then builds task forces from the
 * planning side's locations and sends them toward the target or a staging point. PlanOperation is
 * the entry point: it stores the StrategicAI that every later step relies on and routes to a
 * frozen-forces, offensive or defensive plan. Those plans rank source locations by reachable
 * strength and ask GetTaskForce for ships, which either takes the KidoButai group or builds a new
 * task force from carriers, surface ships and transports, adding each result to running totals.
 * ValidateAdequateForce, AttemptSecondPassAllocation, ConfirmAIOperation and Execute then judge
 * those totals against the desire, cancelling or committing the operation, and progress is written
 * to the StrategicAI log as nested nodes.
 */
using System;
using System.Collections.Generic;
using NORRIREL.Elements;
using NORRIREL.AI.AStar;

namespace NORRIREL.AI
{
    /// <summary>
    /// One instance holds the plan for one target; its tallies accumulate across calls to
    /// PlanOperation until Clear resets them, so a second pass adds to the first rather than
    /// starting over.
    /// </summary>
    public class AIOperation
    {
        /// <summary>
        /// Most planning methods read the target without a null check, so it must be set before
        /// PlanOperation runs.
        /// </summary>
        public Location locTarget = null;
        /// <summary>
        /// Task forces given a mission by AssignTFToOperation or by the defensive transport fetch;
        /// AbortAllMissions disbands them.
        /// </summary>
        protected List<TaskForce> taskForceList;
        /// <summary>
        /// Used by IsAdequateForceAssigned, where funding needs more than desired × (1 − this);
        /// AttemptSecondPassAllocation raises it to 1.0 and patrol operations set it to 0.2.
        /// </summary>
        public double _aggressiveness;               //  0 = no additional forces, 1 = all forces
        public double _enemyForcePotential;          //  maximum strength of enemy could potentially attack
        /// <summary>
        /// When true, GetTaskForce skips the KidoButai group and the ship pickers skip CVs, BBs,
        /// BCs and transports; CVLs, CAs and CLs can still be taken.
        /// </summary>
        public bool _useMinimalForce;                // don't waste KB when defending against invasions

        /// <summary>
        /// Force target in factors; EnsureEscortsRequestedForCV can only raise it, while a patrol
        /// in PlanOffensiveOperation replaces it outright.
        /// </summary>
        public double _TotalForcesDesired = 0.0;
        /// <summary>
        /// Running sum of force value committed, mostly AIValue, though carriers picked by
        /// AddCarriersToTaskForce count FunctionalAircraft / 4.5; the planning loops stop once it
        /// reaches the desire.
        /// </summary>
        public double _TotalForcesAssigned = 0.0;
        /// <summary>
        /// Transport count wanted; PlanOffensiveOperation may add one, and each task force request
        /// keeps asking for a transport while fewer than this are assigned.
        /// </summary>
        public int _TransportsNeeded = 0;
        public int _TransportsAssigned = 0;
        public bool _CarriersNeeded = false;
        /// <summary>
        /// Enemy air strength; offensives want at least 6 air factors regardless, and defenses net
        /// the target's own Airplanes / 5 off it.
        /// </summary>
        public double _EnemyAirFactors = 0;
        public double _AirFactorsAssigned = 0.0;

        /// <summary>
        /// Set only by PlanOperation; until then every log helper does nothing and the methods that
        /// read it directly cannot work.
        /// </summary>
        private StrategicAI _stratAI = null;
        /// <summary>
        /// Set by FindLocForTransport when any own location has a free transport, even if none can
        /// reach the target, which lets PlanOffensiveOperation try a staging location.
        /// </summary>
        protected bool _bTransportsAvailable;

        /// <summary>
        /// Candidate source locations, strongest first, rebuilt by SortLocationsForOperation and
        /// read by the planning loops.
        /// </summary>
        private List<Location> _bestSourceForOperation;
        public bool isConvoyDest;

        //      these are only for reporting purposes
        public bool bOperationFunded;

        //////////////////////////////////////////////////////////

        public AIOperation()
        {
            taskForceList = new List<TaskForce>();
            locTarget = null;
        }

        //////////////////////////////////////////////////////////

        public void Clear()
        {
            // Resets the per-target tallies for reuse; _stratAI, _bestSourceForOperation,
            // _bTransportsAvailable and isConvoyDest keep their values, and task forces in
            // taskForceList are dropped from the list without being disbanded.
            _aggressiveness = 0.0;
            _TotalForcesDesired = 0.0;
            _TotalForcesAssigned = 0.0;
            _TransportsNeeded = 0;
            _TransportsAssigned = 0;
            _CarriersNeeded = false;
            _EnemyAirFactors = 0;
            _AirFactorsAssigned = 0.0;
            _enemyForcePotential = 0.0;
            locTarget = null;
            taskForceList.Clear();
            this.bOperationFunded = false;
            _useMinimalForce = false;
        }

        //////////////////////////////////////////////////////////

        protected double AddCarriersToTaskForce(TaskForce tf, double dAirFactorsRequested, uint dMinSpeed)
        {
            // Draws carriers from the task force's port until the requested air factors are met
            // and returns the factors assigned; each carrier counts FunctionalAircraft / 4.5, so
            // 27 working aircraft add 6, and the last carrier taken may overshoot the request.
            double dFactorsAssigned = 0.0;

            InPortList portList = tf.location.ShipsInPort;
            List<Ship> _shipsToAdd = new List<Ship>();

            int numberOfCarriersRejected = 0;

            // A location with FreezeForces contributes nothing, and the method returns 0.
            if (!tf.location.FreezeForces)
            {
                foreach (Ship s in portList)
                {
                    // Once the request is covered, later ships are neither taken nor counted as
                    // rejected.
                    if (dAirFactorsRequested > dFactorsAssigned)
                    {
                        // A CV needs damage below the StrategicAI trigger level, more than half
                        // its aircraft working, speed strictly above dMinSpeed, and no
                        // minimal-force request; a CVL faces the same tests except the
                        // minimal-force one.
                        if (s.Type == Ship.type.CV
                                 && s.DamagePct < _stratAI.dTriggerLevelForDamagedShips
                                 && s.FunctionalAircraft > (s.MaxAircraft / 2)
                                 && s.FunctionalSpeed > dMinSpeed
                                 && _useMinimalForce == false
                                )
                        {
                            _shipsToAdd.Add(s);
                            dFactorsAssigned += (double)(s.FunctionalAircraft) / 4.5;
                            // Keeps the location's availability tallies in step with the ships
                            // taken; the per-type counts stop at zero.
                            tf.location._availableShipValue -= s.AIValue;
                            if (tf.location._availableCV > 0) tf.location._availableCV--;
                        }
                        else if (s.Type == Ship.type.CVL
                                 && s.DamagePct < _stratAI.dTriggerLevelForDamagedShips
                                 && s.FunctionalAircraft > (s.MaxAircraft / 2)
                                 && s.FunctionalSpeed > dMinSpeed)
                        {
                            _shipsToAdd.Add(s);
                            dFactorsAssigned += (double)(s.FunctionalAircraft) / 4.5;
                            tf.location._availableShipValue -= s.AIValue;
                            if (tf.location._availableCVL > 0) tf.location._availableCVL--;
                        }
                        else if (s.Type == Ship.type.CV || s.Type == Ship.type.CVL)
                        {
                            // Counted only for the log line below.
                            numberOfCarriersRejected++;
                        }
                    }
                }
            }

            if (numberOfCarriersRejected > 0)
            {
                logAIWriteEvent(numberOfCarriersRejected.ToString() + " carriers rejected");
            }

            // Chosen ships are held aside and added to the task force only after the port scan
            // ends, each logged as a ship node.
            foreach (Ship s in _shipsToAdd)
            {
                logAIShipAddedToTF(s);
                tf.Add(s);
            }
            _shipsToAdd.Clear();

            return dFactorsAssigned;
        }

        //////////////////////////////////////////////////////////

        protected double AddSurfaceShipsToTaskForce(TaskForce tf, double dFactorsRequested, bool bHeaviesAllowed)
        {
            // Fills the task force with cruisers and heavy ships from its port until
            // dFactorsRequested of AIValue is met, returning the value assigned; the last ship may
            // overshoot.
            double dFactorsAssigned = 0.0;
            // bHeaviesAllowed only sets the speed floor, so when it is false BBs and BCs faster
            // than 23 are still taken along with any other qualifying ship.
            double dMinSpeed = (bHeaviesAllowed) ? 0.0 : 23.0;
            // Nationality new ships must match: None while the task force is empty, a single
            // nationality, or MIXED once two differ, which admits any ship.
            nationality n = nationality.None;

            //  figure out nationality of tf
            if (tf != null)
            {
                foreach (Ship s in tf)
                {
                    if (n == nationality.None)
                    {
                        n = s.Nationality;
                    }
                    else if (n != s.Nationality)
                    {
                        n = nationality.MIXED;
                    }
                }
            }

            InPortList portList = tf.location.ShipsInPort;
            List<Ship> _shipsToAdd = new List<Ship>();

            int numberOfShipsRejected = 0;

            if (!tf.location.FreezeForces)
            {
                foreach (Ship s in portList)
                {
                    // The first ship accepted into an empty task force fixes n, so the rest of the
                    // scan admits only that nationality; a later CL of another nationality is then
                    // skipped.
                    if (n == nationality.MIXED || n == s.Nationality || n == nationality.None)
                    {
                        if (dFactorsRequested > dFactorsAssigned)
                        {
                            // Tested in the order CA, CL, BB, BC; only damage and speed limit
                            // cruisers, while BBs and BCs are also barred by _useMinimalForce.
                            if (s.Type == Ship.type.CA
                                && s.DamagePct < _stratAI.dTriggerLevelForDamagedShips && s.FunctionalSpeed > dMinSpeed)
                            {
                                _shipsToAdd.Add(s);
                                if (n == nationality.None) n = s.Nationality;
                                dFactorsAssigned += s.AIValue;
                                tf.location._availableShipValue -= s.AIValue;
                                if (tf.location._availableCA > 0) tf.location._availableCA--;
                            }
                            else if (s.Type == Ship.type.CL
                                && s.DamagePct < _stratAI.dTriggerLevelForDamagedShips && s.FunctionalSpeed > dMinSpeed)
                            {
                                _shipsToAdd.Add(s);
                                if (n == nationality.None) n = s.Nationality;
                                dFactorsAssigned += s.AIValue;
                                tf.location._availableShipValue -= s.AIValue;
                                if (tf.location._availableCL > 0) tf.location._availableCL--;
                            }
                            else if (s.Type == Ship.type.BB
                                && s.DamagePct < _stratAI.dTriggerLevelForDamagedShips
                                && s.FunctionalSpeed > dMinSpeed
                                && _useMinimalForce == false
                            )
                            {
                                _shipsToAdd.Add(s);
                                if (n == nationality.None) n = s.Nationality;
                                dFactorsAssigned += s.AIValue;
                                tf.location._availableShipValue -= s.AIValue;
                                if (tf.location._availableBB > 0) tf.location._availableBB--;
                            }
                            else if (s.Type == Ship.type.BC
                                && s.DamagePct < _stratAI.dTriggerLevelForDamagedShips
                                && s.FunctionalSpeed > dMinSpeed
                                && _useMinimalForce == false
                            )
                            {
                                _shipsToAdd.Add(s);
                                if (n == nationality.None) n = s.Nationality;
                                dFactorsAssigned += s.AIValue;
                                tf.location._availableShipValue -= s.AIValue;
                                if (tf.location._availableBC > 0) tf.location._availableBC--;
                            }
                            else if (s.Type != Ship.type.CV 
                                     && s.Type != Ship.type.CVL
                                     && s.Type != Ship.type.LST) 
                            {
                                // Carriers and transports are left to their own pickers and are
                                // not counted as rejected.
                                numberOfShipsRejected++;
                            }
                        }   //  if factRequested > 0
                    }
                }
            }  

            if (numberOfShipsRejected > 0)
            {
                logAIWriteEvent(numberOfShipsRejected.ToString() + " ships rejected");
            }

            foreach (Ship s in _shipsToAdd)
            {
                logAIShipAddedToTF(s);
                tf.Add(s);
            }
            _shipsToAdd.Clear();

            return dFactorsAssigned;
        }

        //////////////////////////////////////////////////////////

        protected bool AddTransportsToTaskForce(TaskForce tf)
        {
            // Takes the first LST found in the task force's port, at most one per call, and
            // reports whether one was added; nothing is taken under FreezeForces or
            // _useMinimalForce.
            Ship selectedShip = null;

            InPortList portList = tf.location.ShipsInPort;

            if (!tf.location.FreezeForces && _useMinimalForce == false)
            {
                foreach (Ship s in portList)
                {
                    if (s.Type == Ship.type.LST)
                    {
                        selectedShip = s;
                        // Lowering _availableLST here is what FindLocForTransport later reads to
                        // find ports with free transports.
                        if (tf.location._availableLST > 0) tf.location._availableLST--;
                        tf.location._availableShipValue -= s.AIValue;
                        break;
                    }
                }
            }
            {
                if (selectedShip != null)
                {
                    logAIShipAddedToTF(selectedShip);
                    tf.Add(selectedShip);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        //////////////////////////////////////////////////////////

        protected TaskForce GetTaskForce(Location locSource, double dTotalFactorsRequired, double dAirFactorsRequested, bool bAirFactorsAllowed, bool bHeaviesAllowed, bool dTransportsRequested)
        {
            // Returns a task force from locSource: the KidoButai group if one is there and may be
            // used, otherwise a newly built one; null when locSource is null or nothing could be
            // formed.
            TaskForce tf = null;

            if (locSource != null)
            {
                if (_useMinimalForce == false)
                {
                    tf = _stratAI.IsKidoButaiAvailableAtLocation(locSource);
                }
                // The KidoButai is used when it is allowed on defense or the target belongs to the
                // other side; if it was found but not allowed, tf is overwritten by a newly
                // created task force.
                if (tf != null && (_stratAI._OkayToUseKidoButaiOnDefense || locTarget.side != this._stratAI._sideToPlanFor))
                {
                    UseKidoButai(tf);
                }
                else
                {
                    tf = CreateTaskForce(locSource, dTotalFactorsRequired, dAirFactorsRequested, bAirFactorsAllowed, bHeaviesAllowed, dTransportsRequested);
                        
                    // After a failed build the KidoButai is tried again when air factors are
                    // allowed; this retry uses it whenever one is returned, without the defense
                    // check above.
                    if (tf == null)
                    {
                        // known failure point TF not found

                        if (bAirFactorsAllowed && _useMinimalForce == false)
                        {
                            //  uh oh, failed to create TF, last ditch effort - use KB
                            tf = _stratAI.IsKidoButaiAvailableAtLocation(locSource);
                            if (tf != null)
                            {
                                UseKidoButai(tf);
                            }
                        }
                    }

                }
            }

            return tf;
        }

        //////////////////////////////////////////////////////////

        protected void UseKidoButai(TaskForce tfKidoButai)
        {
            // Commits the KidoButai group: marks it in use, adds one transport when the target
            // allows invasion, then counts every ship's AIValue, that transport included, toward
            // forces and CV or CVL AIValue toward air; AssignTFToOperation adds it to
            // taskForceList.
            double dFactorsAssigned = 0.0;
            double dAirFactorsAssigned = 0.0;

            if (tfKidoButai != null)
            {
                logAITaskForceFormed(tfKidoButai);

                _stratAI.SetKidoButaiInUse();
                if (locTarget.InvasionAllowed && AddTransportsToTaskForce(tfKidoButai))
                {
                    _TransportsAssigned++;
                }
            
                foreach (Ship s in tfKidoButai)
                {
                    dFactorsAssigned += s.AIValue;
                    switch (s.Type)
                    {
                        case Ship.type.CV:
                            dAirFactorsAssigned += s.AIValue;
                            break;
                        case Ship.type.CVL:
                            dAirFactorsAssigned += s.AIValue;
                            break;
                        case Ship.type.BB:
                            break;
                        case Ship.type.BC:
                            break;
                        case Ship.type.CA:
                            break;
                        case Ship.type.CL:
                            break;
                    }
                }
            }

            _TotalForcesAssigned += dFactorsAssigned;
            _AirFactorsAssigned += dAirFactorsAssigned;
        }

        //////////////////////////////////////////////////////////

        protected TaskForce CreateTaskForce(Location locSource, double dTotalFactorsRequested, double dAirFactorsRequested, bool bAirFactorsAllowed, bool bHeaviesAllowed, bool dTransportsRequested)
        {
            // Builds a new task force at locSource from the planning side's order of battle and
            // fills it in a fixed order: a transport, then carriers, then surface ships.
            TaskForce tf = null;
            
            double dFactorsAssigned = 0.0;
            double dAirFactorsAssigned = 0.0;
            bool bTransportsAssigned = false;

            if (locSource != null)
            {
                OOB oob = _stratAI._gn.GetOOB(_stratAI._sideToPlanFor);
                if (oob != null)
                {
                    tf = oob.CreateTF(locSource, null);
                    logAITaskForceFormed(tf);

                    // A transport is sought only when the target allows invasion or is on the
                    // planning side.
                    if (dTransportsRequested == true)
                    {
                        if (locTarget.InvasionAllowed || locTarget.side == _stratAI._sideToPlanFor)
                        {
                            bTransportsAssigned = AddTransportsToTaskForce(tf);
                        }
                    }

                    // A task force that got a transport takes no warships and carries only the
                    // LST.
                    if (bTransportsAssigned == false)
                    {
                        if (dAirFactorsRequested > 0.0)
                        {
                            // Carriers face a speed floor of 23 unless heavies are allowed,
                            // matching the surface picker.
                            dAirFactorsAssigned = AddCarriersToTaskForce(tf, dAirFactorsRequested, (uint)((bHeaviesAllowed) ? 0 : 23));
                            dFactorsAssigned += dAirFactorsAssigned;

                            // Carriers raise the total request to at least 1.5 × their air
                            // factors: 10 air factors against a request of 8 gives 15, so surface
                            // ships are asked for 15 − 10 = 5.
                            if (dAirFactorsAssigned > 0.0)
                            {
                                //  add some aircraft protection
                                dTotalFactorsRequested = Math.Max(dTotalFactorsRequested, dAirFactorsAssigned * 1.5);
                            }
                        }

                        if (dFactorsAssigned < dTotalFactorsRequested)
                        {
                            dFactorsAssigned += AddSurfaceShipsToTaskForce(tf, dTotalFactorsRequested - dFactorsAssigned, bHeaviesAllowed);
                        }
                    }

                    // Carrier air factors count in both the air tally and the total force tally.
                    _AirFactorsAssigned += dAirFactorsAssigned;
                    _TotalForcesAssigned += dFactorsAssigned;
                    _TransportsAssigned += ((bTransportsAssigned) ? 1 : 0);
                }
            }

            // An empty task force is disbanded and null is returned; logAITaskForceAssigned is
            // called first to close the log node opened by logAITaskForceFormed.
            if (tf != null && tf.NumShips == 0)
            {
                logAITaskForceAssigned(tf);
                logAIWriteEvent(tf.name + " disbanded for 0 ships");
                tf.Disband();
                tf = null;
            }

            return tf;
        }

        //////////////////////////////////////////////////////////

        protected void EnsureEscortsRequestedForCV(double dCVFactorsDesired)
        {
            // Escorts are a quarter of the air factors, capped at 48 × 0.25 = 12: a desire of 6
            // raises the total to at least 7.5, and 60 raises it to at least 72; the total never
            // drops.
            double dMaxEscortFactors = Math.Min(dCVFactorsDesired, 48) * 0.25;
            _TotalForcesDesired = Math.Max(_TotalForcesDesired, dCVFactorsDesired + dMaxEscortFactors);
        }

        //////////////////////////////////////////////////////////

        protected Location FindLocForTransport(Location locTarget)
        {
            if (locTarget == null)
            {
                return null;
            }

            // Picks the own location with a free transport whose A* path to the target passes
            // PathChecker's full-path test at range 4600 and whose combat efficiency is highest; a
            // score of 0 or less is never picked, and ties keep the first found.
            Location locFound = null;
            double dBestValue = 0.0;

            _bTransportsAvailable = false;

            LocationList locList = _stratAI._gn.GetLocationList();
            AStar.AStar astar = new AStar.AStar();

            foreach (Location l in locList)
            {
                if (l._side == _stratAI._sideToPlanFor && l._availableLST > 0)
                {
                    // Set before the path test, so it reports transports existing anywhere on the
                    // side, whether or not they can reach the target.
                    _bTransportsAvailable = true;

                    PathChecker pc = new PathChecker(_stratAI._sideToPlanFor, l, 4600);
                    List<IPathable> path = astar.FindPath(l, locTarget, pc);
                    if (path != null)
                    {
                        AStar.PathStepType pathOk = pc.CheckEntirePath(path, locTarget);
                        if (pathOk == PathStepType.Ok)
                        {
                            double val = pc.CalcCombatEfficiency(_stratAI._gn.turn, l, locTarget, l.Nationality);
                            if (val > dBestValue)
                            {
                                locFound = l;
                                dBestValue = val;
                            }
                        }
                    }
                }
            }

            return locFound;
        }

        //////////////////////////////////////////////////////////
        protected Location FindStagingLocForTransport(Location locTarget)
        {
            if (locTarget == null)
            {
                return null;
            }

            // Same search as FindLocForTransport without the transport requirement, returning the
            // best reachable own location to serve as a staging point.
            Location locFound = null;
            double dBestValue = 0.0;

            LocationList locList = _stratAI._gn.GetLocationList();
            AStar.AStar astar = new AStar.AStar();

            foreach (Location l in locList)
            {
                if (l._side == _stratAI._sideToPlanFor)
                {
                    PathChecker pc = new PathChecker(_stratAI._sideToPlanFor, l, 4600);
                    List<IPathable> path = astar.FindPath(l, locTarget, pc);
                    if (path != null)
                    {
                        AStar.PathStepType pathOk = pc.CheckEntirePath(path, locTarget);
                        if (pathOk == PathStepType.Ok)
                        {
                            double val = pc.CalcCombatEfficiency(_stratAI._gn.turn, l, locTarget, l.Nationality);
                            if (val > dBestValue)
                            {
                                locFound = l;
                                dBestValue = val;
                            }
                        }
                    }
                }
            }

            return locFound;
        }

        //////////////////////////////////////////////////////////
        protected void SortLocationsForOperation(bool bIncludeHeavies, Location locDst)
        {
            // With no destination, the previous ranking stays as it was.
            if (locDst == null)
            {
                return;
            }

            if (_bestSourceForOperation != null)
            {
                _bestSourceForOperation.Clear();
            }
            else
            {
                _bestSourceForOperation = new List<Location>();
            }

            SortedList<double, Location> sortedLocList = new SortedList<double, Location>();

            LocationList locList = _stratAI._gn.GetLocationList();
            AStar.AStar astar = new AStar.AStar();

            foreach (Location l in locList)
            {
                if (l._side == _stratAI._sideToPlanFor)
                {
                    // Strength is the KidoButai factors at l plus either all available forces or
                    // only strike forces; each call shown here passes true.
                    double dTotalFactors = _stratAI.KidoButaiTotalFactorsAvailableAt(l);

                    if (bIncludeHeavies)
                    {
                        dTotalFactors += l.TotalAvailableForces();
                    }
                    else
                    {
                        dTotalFactors += l.AvailableStrikeForces();
                    }

                    // When DoesShipMatchBaseNationality fails for a friendly destination's
                    // nationality, the location gets a quarter weight, so 40 factors count as 10.
                    if (l._side == locDst.side && !l.DoesShipMatchBaseNationality(locDst.Nationality))
                    {
                        dTotalFactors *= 0.25;
                    }

                    // Range 12000 here is wider than the 4600 used by the transport searches.
                    PathChecker pc = new PathChecker(_stratAI._sideToPlanFor, l, 12000);
                    List<IPathable> path = astar.FindPath(l, locDst, pc);
                    if (path != null)
                    {
                        AStar.PathStepType pathOk = pc.CheckEntirePath(path, locDst);
                        if (pathOk == PathStepType.Ok)
                        {
                            double dCombatEfficiency = pc.CalcCombatEfficiency(_stratAI._gn.turn, l, locDst, l.Nationality);
                            // The key is strength × combat efficiency; the > 0 test drops zero,
                            // negative and NaN keys, since NaN compares false.
                            double dKey = dTotalFactors * dCombatEfficiency;
                            if (dKey > 0.0)  //  handles NaN
                            {
                                // SortedList rejects duplicate keys, so a tie is nudged up by 0.1
                                // until it is free, which can lift it past a different key within
                                // that gap.
                                while (sortedLocList.ContainsKey(dKey))
                                {
                                    dKey += .1;
                                }

                                try
                                {
                                    sortedLocList.Add(dKey, l);
                                }
                                catch (Exception)
                                {
                                    //  known failure point
                                }
                            }
                        }
                    }
                }
            }

            if (sortedLocList.Count > 0)
            {
                // Values come out in ascending key order, and inserting each at index 0 reverses
                // them: keys 5, 8 and 12 give the list 12, 8, 5.
                IList<Location> v = sortedLocList.Values;
                foreach (Location loc in v)
                {
                    _bestSourceForOperation.Insert(0, loc);
                }
            }
        }

        //////////////////////////////////////////////////////////
        protected void AssignTFToOperation(TaskForce tf, Location locDst, bool bCriticalMission)
        {
            if (tf != null && locDst != null)
            {
                // The mission follows the destination: Patrol when it is on the task force's side,
                // Invade when the force carries an LST, otherwise Raid.
                tf.destination = locDst;

                if (locDst.side == tf.side)
                {
                    tf.Mission = ShipGroup.MissionType.Patrol;
                }
                else if (tf.NumLST > 0)
                {
                    tf.Mission = ShipGroup.MissionType.Invade;
                }
                else
                {
                    tf.Mission = ShipGroup.MissionType.Raid;
                }

                // A critical mission also flags the destination, which IsAdequateForceAssigned
                // treats as a reason to keep forces committed.
                tf.MissionIsCritical = bCriticalMission;
                if (bCriticalMission)
                {
                    locDst.IsCriticalForAI = true;
                }

                // Closes the task force's log node and records the task force for
                // AbortAllMissions.
                logAITaskForceAssigned(tf);
                taskForceList.Add(tf);
            }
        }

        //////////////////////////////////////////////////////////
        protected void PlanOffensiveOperation()
        {
            logAIWriteEvent("PlanOffensiveOperation");

            // When the target is an own location staging forces for another, scoring and transport
            // checks use that other location.
            Location locSourceForDestination = locTarget;

            if (locTarget.side == _stratAI._sideToPlanFor && locTarget._StageForcesHereFor != null)
            {
                locSourceForDestination = locTarget._StageForcesHereFor;
            }

            //  figure out a minium forces desired for air cover
            double dAirFactorsDesired = _EnemyAirFactors;

            if (dAirFactorsDesired < 6)
            {
                dAirFactorsDesired = 6;
            }

            bool bSortHeavies = false;   //  only true for these operations:  large invasions, massive task forces berthed

            double scoreHere = locTarget.AIScoreForSide(_stratAI._sideToPlanFor);
            double scoreSource = locSourceForDestination.AIScoreForSide(_stratAI._sideToPlanFor);

            // A high-value operation (score over 100 at the target or source) against a target
            // that allows invasion wants at least 48 air factors and heavy ships.
            if (scoreHere > 100 || scoreSource > 100)
            {
                if (locTarget.InvasionAllowed)
                {
                    dAirFactorsDesired = Math.Max(_EnemyAirFactors, 48);
                    bSortHeavies = true;
                }
            }

            // A patrol that is not high-value asks for a quarter of the target side's potential
            // forces, replacing any earlier desire, and at aggressiveness 0.2
            // IsAdequateForceAssigned needs more than 80% of it.
            if (!bSortHeavies && locTarget.PatrolRequired > 0)
            {
                //  this location along with CVs are doing a patrol
                //  to clear the seas and reap buttery goodness
                _TotalForcesDesired = _stratAI.PotentialForcesForSide(locTarget.side) / 4;
                _aggressiveness = 0.2;   //  don't abort so much
                bSortHeavies = true;
            }

            //  ensure some % of forces have airplanes for CAP - get as much air factors as possible
            EnsureEscortsRequestedForCV(dAirFactorsDesired);

            //    increase the number of transports requested if this is a juicy port
            if (_TransportsNeeded > 0 
                && locSourceForDestination.InvasionAllowed 
                && locSourceForDestination.PortValue > 50 
                && (_TransportsNeeded * 150 * _stratAI.BellCurve3Dice()) < locSourceForDestination.PortValue)
            {
                // One extra transport is wanted when the port value beats needed × 150 × a
                // three-dice roll: with one needed, a roll of 2 and PortValue 400, 300 < 400 adds
                // a second.
                _TransportsNeeded++;
            }

            // Computed once, while each later GetTaskForce call rechecks the transport counts
            // itself.
            bool bTransportsAreDesired = (_TransportsAssigned < _TransportsNeeded);

            logAIWriteEvent("Forces Desired = " + _TotalForcesDesired.ToString());
            _stratAI.LogAIWriteSortedForcesAvail(null);

            // Doubles as the operation's destination: the target, or a staging location if
            // transports had to route through one.
            Location locSrcForTransports = locTarget;

            if (bTransportsAreDesired == true)
            {
                //  get transports first, then other forces
                TaskForce tfTransports = null;

                // The best port with a free transport that can reach the target supplies the first
                // task force, built against the full force and air desire.
                Location locClosestWithTransports = FindLocForTransport(locSrcForTransports);

                if (locClosestWithTransports != null)
                {
                    //  get transports, then other TF
                    tfTransports = GetTaskForce(locClosestWithTransports, _TotalForcesDesired, dAirFactorsDesired, true, bSortHeavies, bTransportsAreDesired);
                }
                else if (_bTransportsAvailable == true)
                {
                    //  no ports nearby, find a staging area near a port with transports in it
                    locSrcForTransports = FindStagingLocForTransport(locTarget);
                        
                    // With transports on the side but none able to reach the target, a reachable
                    // staging location is chosen and a transport port that can reach it is sought;
                    // with no staging location, the destination falls back to the target.
                    if (locSrcForTransports != null)
                    {
                        locClosestWithTransports = FindLocForTransport(locSrcForTransports);
                        if (locClosestWithTransports != null)
                        {
                            //  get transports, then other TF
                            tfTransports = GetTaskForce(locClosestWithTransports, _TotalForcesDesired, dAirFactorsDesired, true, bSortHeavies, bTransportsAreDesired);
                        }
                    }
                    else
                    {
                        locSrcForTransports = locTarget;
                    }
                }

                // AssignTFToOperation ignores a null tfTransports.
                AssignTFToOperation(tfTransports, locSrcForTransports, bSortHeavies);
            }

            //   open up the location array and assign appropriate forces to mission
            SortLocationsForOperation(true, locSrcForTransports);

            // Walks sources strongest first, stopping when both the force and air desires are met
            // or the list ends; each pass asks only for what is still missing.
            for (int i = 0; i < _bestSourceForOperation.Count && 
                        (_TotalForcesAssigned < _TotalForcesDesired || _AirFactorsAssigned < dAirFactorsDesired); i++)
            {
                logAIWriteEvent("Forces Assigned = " + _TotalForcesAssigned.ToString() + "; Forces Desired = " + _TotalForcesDesired.ToString());
                _stratAI.LogAIWriteSortedForcesAvail(null);

                double dAirFactorsWanted;
            
                if (dAirFactorsDesired > 0)
                {
                    // Ratio of air assigned to air desired, so heavies become likelier as air
                    // coverage grows: 12 of 6 gives 2.0, and heavies are wanted when the two-dice
                    // roll is below 1.5.
                    dAirFactorsWanted = _AirFactorsAssigned / dAirFactorsDesired;
                }
                else
                {
                    dAirFactorsWanted = 9.9;
                }
                bool bHeaviesWanted = bSortHeavies || _stratAI.BellCurve2Dice() < (dAirFactorsWanted - 0.5);

                TaskForce tf = null;
                Location loc = _bestSourceForOperation[i];
                if (loc != null)
                {
                    tf = GetTaskForce(loc, _TotalForcesDesired - _TotalForcesAssigned, dAirFactorsDesired - _AirFactorsAssigned, (dAirFactorsDesired > _AirFactorsAssigned), bHeaviesWanted, (_TransportsAssigned < _TransportsNeeded));
                    // Every task force goes to locSrcForTransports and is critical only for
                    // high-value or patrol operations.
                    AssignTFToOperation(tf, locSrcForTransports, bSortHeavies);
                }
            }
        }

        //////////////////////////////////////////////////////////
        protected void PlanDefensiveOperation(bool bPriority)
        {
            logAIWriteEvent("PlanDefensiveOperation");

            // Air wanted is enemy air minus the target's own Airplanes / 5: enemy 20 against 50
            // aircraft gives 10, and negative results become 0.
            double dAirFactorsDesired = _EnemyAirFactors - locTarget.Airplanes / 5.0;
            if (dAirFactorsDesired <= 0)
                dAirFactorsDesired = 0;

            //  ensure some of forces have airplanes for CAP
            EnsureEscortsRequestedForCV(dAirFactorsDesired);

            //  determine response, closest first then heavies at further distance            
            //  be careful to use heavier group once

            SortLocationsForOperation(true, locTarget);

            for (int i = 0; i < _bestSourceForOperation.Count && 
                        (_TotalForcesAssigned < _TotalForcesDesired ||
                         _AirFactorsAssigned < dAirFactorsDesired); i++)
            {
                logAIWriteEvent("Forces Assigned = " + _TotalForcesAssigned.ToString() + "; Forces Desired = " + _TotalForcesDesired.ToString());
                _stratAI.LogAIWriteSortedForcesAvail(null);

                // Defense always allows heavy ships, so carriers and surface ships face no speed
                // floor.
                bool bHeaviesWanted = true;

                TaskForce tf = null;
                Location loc = _bestSourceForOperation[i];
                if (loc != null)
                {
                    tf = GetTaskForce(loc, _TotalForcesDesired - _TotalForcesAssigned, dAirFactorsDesired - _AirFactorsAssigned, (dAirFactorsDesired > _AirFactorsAssigned), bHeaviesWanted, (_TransportsAssigned < _TransportsNeeded));
                    // Defensive task forces go straight to the target and are never critical.
                    AssignTFToOperation(tf, locTarget, false);
                }
            }

            // If the target asks for transports and none came with the forces, a transport-only
            // task force is requested; zero factors mean a newly built force holds only an LST,
            // and one without an LST is disbanded.
            if (locTarget._FetchTransports && _TransportsAssigned == 0)
            {
                logAIWriteEvent("Fetching Transports");

                Location locClosestWithTransports = _stratAI.FindLocWithTransports(locTarget, false);

                if (locClosestWithTransports != null)
                {
                    //  get transports, then other TF
                    TaskForce tf = GetTaskForce(locClosestWithTransports, 0, 0, false, true, true);
                    if (tf != null)
                    {
                        // This path sets the destination and mission directly rather than through
                        // AssignTFToOperation, so the force is not flagged critical.
                        tf.destination = locTarget;
                        tf.Mission = ShipGroup.MissionType.Patrol;
                        taskForceList.Add(tf);
                        return;
                    }
                }
                else
                {
                    logAIWriteEvent("No viable source for Transports");
                }
            }

            
        }

        //////////////////////////////////////////////////////////
        public void PlanRaidOperation(StrategicAI stratAI)
        {

        }

        //////////////////////////////////////////////////////////
        public void PlanTurn1FrozenOperation(StrategicAI stratAI)
        {           
            // Runs while the side's forces are frozen: instead of forming new task forces, it
            // redirects existing ones that have no player-assigned mission this turn.
            AStar.AStar astar = new AStar.AStar();

            //  gather task forces without a player-assigned mission this turn
            OOB oob = stratAI._gn.GetOOB(stratAI._sideToPlanFor);
            if (oob != null)
            {
                List<TaskForce> toDoTFList = new List<TaskForce>();
                foreach (var tfPriorMission in oob.taskForces)
                {
                    if (tfPriorMission._playerAssignedMissionThisTurn == false)
                    {
                        toDoTFList.Add(tfPriorMission);
                    }
                }

                //  find the closest TF to goal and assign - repeat until AI's goal is meet
                while (_TotalForcesAssigned < _TotalForcesDesired)
                {
                    logAIWriteEvent("Forces Assigned = " + _TotalForcesAssigned.ToString() + "; Forces Desired = " + _TotalForcesDesired.ToString());
                    _stratAI.LogAIWriteSortedForcesAvail(null);

                    // Greedy pick: each round takes the reachable task force with the highest
                    // AIShipValue × path combat efficiency, and the loop ends when the desire is
                    // met or no candidate can reach the target.
                    TaskForce tfSelected = null;
                    double combValSelected = 0.0;

                    foreach (var tfPriorMission in toDoTFList)
                    {
                        // The checker is built around the target with range 6000, while each path
                        // runs from the task force's own location.
                        PathChecker pc = new PathChecker(stratAI._sideToPlanFor, locTarget, 6000);
                        List<IPathable> path = astar.FindPath(tfPriorMission.location, locTarget, pc);
                        if (path != null)
                        {
                            AStar.PathStepType pathOk = pc.CheckEntirePath(path, locTarget);
                            if (pathOk == PathStepType.Ok)
                            {
                                double dCombatEfficiency = tfPriorMission.CalcCombatEfficiency(stratAI._gn.turn, path);
                                double combVal = tfPriorMission.AIShipValue() * dCombatEfficiency;
                                if (combVal > combValSelected)
                                {
                                    tfSelected = tfPriorMission;
                                    combValSelected = combVal;
                                }
                            }
                        }

                    }

                    if (tfSelected == null)
                    {
                        // failure point - no task force can reach the target
                        break;
                    }

                    tfSelected.destination = locTarget;
                    tfSelected.Mission = ShipGroup.MissionType.Patrol;
                    // Marking the task force as assigned and removing it from the candidates keeps
                    // it from being picked twice.
                    tfSelected._playerAssignedMissionThisTurn = true;
                    toDoTFList.Remove(tfSelected);

                    _TotalForcesAssigned += tfSelected.AIShipValue();
                    _AirFactorsAssigned += tfSelected.AirCombatValue;
                }

                //   the mission is funded if we get 80% of our goal
                if (_TotalForcesAssigned >= ((0.8) * _TotalForcesDesired))
                {
                    // Funded at 80% of the desire, so 40 of 50 is enough and 39 is not; a
                    // shortfall leaves bOperationFunded unchanged.
                    bOperationFunded = true;
                }
            }
        }

        //////////////////////////////////////////////////////////
        public void PlanOperation(StrategicAI stratAI)
        {
            // Stores the StrategicAI used by every later step, including
            // AttemptSecondPassAllocation, ValidateAdequateForce, ConfirmAIOperation and Execute,
            // so this must run first.
            _stratAI = stratAI;
            if (_stratAI == null)
            {
                return;
            }

            logAIStartPlanOperation();

            // Frozen forces take priority over the target's side.
            if (_stratAI._gn.AreForcesFrozen(_stratAI._sideToPlanFor))
            {
                PlanTurn1FrozenOperation(stratAI);
            }
            else
            {
                if (locTarget.side == stratAI._sideToPlanFor)
                {
                    bool bPriority = locTarget.PatrolRequired > 0 || locTarget._StageForcesHereFor != null;
                    // An own target that stages forces for another location is planned as an
                    // offensive, other own targets are defended, and enemy targets are attacked.
                    if (locTarget._StageForcesHereFor != null)
                    {
                        //  we have a legit offensive mission from here, don't defend
                        PlanOffensiveOperation();
                    }
                    else
                    {
                        PlanDefensiveOperation(bPriority);
                    }
                }
                else
                {
                    PlanOffensiveOperation();
                }
            }

            logAIEndPlanOperation();
        }

        //////////////////////////////////////////////////////////

        protected bool IsAdequateForceAssigned()
        {
            //   the mission is funded if the assigned forces exceed the share of the goal
            //    required by the aggressiveness setting

            if (_TotalForcesAssigned > (_TotalForcesDesired * (1 - _aggressiveness)))
            {
                // Past the threshold of desired × (1 − aggressiveness), such as more than 30 of 40
                // at 0.25 or any positive total at 1.0, an invasion with transports but under 1.0
                // factor still fails. Otherwise the force stands if the target is critical or
                // friendly, air is at most 75% of the total, or the desire is exceeded: 32 of 40
                // with 28 air on an ordinary enemy target fails, since 28 exceeds 24.
                if (_TransportsAssigned > 0 && _TotalForcesAssigned < 1.0)
                {
                    //	invasions do not throw away forces
                    return false;
                }
                else if (locTarget == null || this._stratAI == null)
                {
                    return false;
                }
                else
                {
                    //  carriers do not throw away forces because they retreat
                    //     IF it is the AI's turf (don't hold your breath waiting for the AI to retreat - 
                    //     it is really good at keeping forces in a contested area too long)
                    return
                    (locTarget.IsCriticalForAI
                    || locTarget.side == _stratAI._sideToPlanFor
                    || _AirFactorsAssigned <= (_TotalForcesAssigned * .75)
                    || _TotalForcesAssigned > _TotalForcesDesired
                    );
                }
            }

            return false;
        }

        //////////////////////////////////////////////////////////

        protected void AbortAllMissions(TaskForce tfKidoButai)
        {
            // The KidoButai group is handed back as available instead of disbanded, and every
            // other listed task force is disbanded.
            foreach (TaskForce grp in taskForceList)
            {
                if (grp == tfKidoButai)
                {
                    _stratAI.SetKidoButaiAvailable();
                }
                else
                {
                    grp.Disband();
                }
            }

            // Only the assigned tallies reset, so the desired values remain for a later pass.
            _TotalForcesAssigned = 0.0;
            _AirFactorsAssigned = 0.0;
            _TransportsAssigned = 0;
            taskForceList.Clear();
            bOperationFunded = false;

            if (locTarget != null && _stratAI != null)
            {
                // Only operations against targets on the other side count as cancelled offensives.
                if (locTarget.side != _stratAI._sideToPlanFor)
                {
                    _stratAI._numOffensiveOperationsCancelled++;
                }
            }
        }

        //////////////////////////////////////////////////////////

        protected void GatherForcesAtStagingArea()
        {
            // Sends forces to the StrategicAI's staging area for the target instead of to the
            // target itself, all on Patrol.
            Location locStagingArea = _stratAI.GetLocOfBestStagingArea(locTarget);
            if (locStagingArea != null)
            {
                // True while a transport is still to be sought: set for an enemy target that
                // allows invasion, and cleared once a task force with an LST is formed.
                bool bTransportsAssigned = (locTarget.side != _stratAI._sideToPlanFor && locTarget.InvasionAllowed);

                TaskForce tfKidoButai;
                if (locTarget.side != _stratAI._sideToPlanFor)
                {
                    // The KidoButai is sent ahead only for enemy targets, and its whole
                    // AIShipValue counts toward the total.
                    tfKidoButai = _stratAI.KidoButaiIfAvailable();
                    if (tfKidoButai != null)
                    {
                        logAITaskForceFormed(tfKidoButai);
                        _stratAI.SetKidoButaiInUse();
                        tfKidoButai.destination = locStagingArea;
                        tfKidoButai.Mission = ShipGroup.MissionType.Patrol;
                        _TotalForcesAssigned += tfKidoButai.AIShipValue();
                    }
                }

                LocationList locList = _stratAI._gn.GetLocationList();
                if (locList != null)
                {
                    foreach (Location loc in locList)
                    {
                        // Scanning stops once forces are met and no transport is pending; with a
                        // transport pending, it continues past the force desire and requests zero
                        // or fewer factors.
                        double forcesNeeded = (_TotalForcesDesired - _TotalForcesAssigned);
                        if (forcesNeeded <= 0 && !bTransportsAssigned)
                        {
                            break;
                        }

                        if (loc.side == _stratAI._sideToPlanFor && loc != locTarget)
                        {
                            // No air factors are requested, so only transports and surface ships
                            // are added; CreateTaskForce updates the tallies itself, and these
                            // forces are not added to taskForceList.
                            TaskForce tf = CreateTaskForce(loc, forcesNeeded, 0, true, true, bTransportsAssigned);
                            if (tf != null)
                            {
                                tf.destination = locStagingArea;
                                // A target scoring over 100 makes the force critical and flags the
                                // staging area.
                                tf.MissionIsCritical = (locTarget.AIScoreForSide(_stratAI._sideToPlanFor) > 100);
                                if (tf.MissionIsCritical && tf.destination != null)
                                {
                                    tf.destination.IsCriticalForAI = true;
                                }

                                if (tf.NumLST > 0)
                                {
                                    bTransportsAssigned = false;
                                }

                                tf.Mission = ShipGroup.MissionType.Patrol;
                            }
                        }
                    }
                }
            }
        }

        //////////////////////////////////////////////////////////

        public void ValidateAdequateForce(TaskForce tfKidoButai)
        {
            // Final check after planning: an inadequate operation disbands its task forces and is
            // unfunded, and an adequate one is marked funded.
            if (!IsAdequateForceAssigned())
            {
                logAIWriteEvent("Aborting missions for " + locTarget.name);
                AbortAllMissions(tfKidoButai);
                this.bOperationFunded = false;
                return;
            }

            this.bOperationFunded = true;        
        }

        //////////////////////////////////////////////////////////

        public void AttemptSecondPassAllocation()
        {
            // Saved before replanning, so that only an operation which was unfunded gets validated
            // again.
            bool bFunded = this.bOperationFunded;

            // With aggressiveness 1 the threshold becomes 0, unless a patrol in
            // PlanOffensiveOperation resets it to 0.2; replanning adds to the existing tallies
            // because nothing is reset here.
            _aggressiveness = 1.0;
            PlanOperation(_stratAI);

            if (!bFunded)
            {
                ValidateAdequateForce(null);
            }
        }

        //////////////////////////////////////////////////////////

        public void ConfirmAIOperation()
        {
            if (bOperationFunded && locTarget != null)
            {
                // Tiers are set by share of the desire: with 30 desired, 20 or more is the top
                // tier, 11 the middle, and 10 the bottom, since the middle test is strict.
                if (_TotalForcesAssigned >= ((2.0 * _TotalForcesDesired) / 3.0))
                {
                    if (locTarget.side == _stratAI._sideToPlanFor)
                    {
                        locTarget.ConfirmAIOperation(2);  // DEFEND
                    }
                    else
                    {
                        locTarget.ConfirmAIOperation(3);  // INVASION
                    }
                }
                else if (_TotalForcesAssigned > (_TotalForcesDesired / 3.0))
                {
                    if (locTarget.side == _stratAI._sideToPlanFor)
                    {
                        locTarget.ConfirmAIOperation(1);  // REINFORCE
                    }
                    else
                    {
                        locTarget.ConfirmAIOperation(2);  //  SUPPORT - 2
                    }
                }
                else
                {
                    locTarget.ConfirmAIOperation(1);  // BOMBARD
                }
            }
        }

        //////////////////////////////////////////////////////////

        public void Execute(TaskForce tfKidoButai)
        {
            // Flags an invasion attempt on the target only for a funded operation against the
            // other side with at least one transport.
            if (bOperationFunded && 
                locTarget.side != _stratAI._sideToPlanFor && 
                _TransportsAssigned > 0)
            {
                locTarget._aiAttempInvasion = true;
            }
        }

        //////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////
        //////////////////////////////////////////////////////////

        protected void logAIStartPlanOperation()
        {
            // Opens the operation node that logAIEndPlanOperation closes; the attributes record
            // the inputs before planning begins.
            if (_stratAI != null)
            {
                _stratAI.LogAIOpenNode("operation");
                _stratAI.LogAIWriteAttribute("loc", locTarget.name);
                _stratAI.LogAIWriteAttribute("enemyP", _enemyForcePotential.ToString());
                _stratAI.LogAIWriteAttribute("EnemyAir", _EnemyAirFactors.ToString());
                _stratAI.LogAIWriteAttribute("ForcesReq", _TotalForcesDesired.ToString());
                _stratAI.LogAIWriteAttribute("TransportsAssigned", _TransportsAssigned.ToString());
            }
        }

        //////////////////////////////////////////////////////////

        protected void logAIEndPlanOperation()
        {
            if (_stratAI != null)
            {
                _stratAI.LogAICloseNode();
            }
        }

        //////////////////////////////////////////////////////////

        protected void logAITaskForceFormed(TaskForce tf)
        {
            if (_stratAI != null)
            {
                // Opens a task force node that stays open for ship nodes until
                // logAITaskForceAssigned closes it.
                _stratAI.LogAIOpenNode("taskforce");
                _stratAI.LogAIWriteAttribute("tf", tf.name);
                _stratAI.LogAIWriteAttribute("source", tf.location.name);

                InPortList pl = tf.location.ShipsInPort;

                if (pl != null)
                {
                    _stratAI.LogAIWriteAttribute("CarriersInPort", pl.NumCarriers.ToString());
                    _stratAI.LogAIWriteAttribute("BattleshipsInPort", pl.NumBB.ToString());
                    _stratAI.LogAIWriteAttribute("CruisersInPort", pl.NumCA.ToString());
                    _stratAI.LogAIWriteAttribute("TransportsInPort", pl.NumLST.ToString());                      
                }
            }
        }

        //////////////////////////////////////////////////////////

        protected void logAIShipAddedToTF(Ship s)
        {
            if (_stratAI != null)
            {
                // Each ship is a self-contained node nested inside the open task force node.
                _stratAI.LogAIOpenNode("ship");
                _stratAI.LogAIWriteAttribute("name", s.Type.ToString() + " " + s.name);
                _stratAI.LogAICloseNode();
            }
        }

        //////////////////////////////////////////////////////////

        protected void logAITaskForceAssigned(TaskForce tf)
        {
            if (_stratAI != null)
            {
                // Writes the mission as an event, then closes the node opened by
                // logAITaskForceFormed.
                logAIWriteEvent("mission = " + tf.Mission.ToString());
                _stratAI.LogAICloseNode();
            }
        }

        //////////////////////////////////////////////////////////

        protected void logAIWriteAttribute(string sAttr, string sValue)
        {
            // Writes onto whichever node is currently open.
            if (_stratAI != null)
            {
                _stratAI.LogAIWriteAttribute(sAttr, sValue);
            }
        }

        //////////////////////////////////////////////////////////

        protected void logAIWriteEvent(string eventText)
        {
            if (_stratAI != null)
            {
                // Event nodes open and close in one call, so they nest under any open node without
                // disturbing it.
                _stratAI.LogAIOpenNode("event");
                _stratAI.LogAIWriteAttribute("text", eventText);
                _stratAI.LogAICloseNode();
            }
        }
    }
}
