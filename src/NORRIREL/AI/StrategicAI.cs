/*
 * Plans and carries out one side's naval moves for a computer opponent. PlanGoals resets per-turn
 * state, has the goals score every location, applies side and script adjustments, and sorts
 * locations into a descending objective list. It then runs either the fixed turn-1 openings or
 * CreateComputerActions, which fills each location's AIOperation and lets it plan against this
 * object. Execute runs the queued actions and operations and sweeps idle and damaged ships into
 * new task forces. The per-location available-ship counters are shared state that tfKidoButai
 * reservation and the Assign methods draw down. Log helpers write only after WriteAILog opens an
 * XML file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using NORRIREL.AI.AStar;
using NORRIREL.Elements;

namespace NORRIREL.AI
{
	public class StrategicAI {
		
        /// <summary>
        /// Game state this planner reads for the map, the orders of battle, the turn and the random
        /// source. The constructor does not set it, so it must be assigned before PlanGoals.
        /// EnsureScripts builds each script from whatever value this holds on the first call that
        /// finds that script null.
        /// </summary>
        public GameNode _gn;
		/// <summary>
		/// Side the AI plans for. PlanGoals does nothing when this is sides.Both, and the side
		/// switches below treat every value other than sides.Japan as the allied side.
		/// </summary>
		public sides _sideToPlanFor;
        /// <summary>
        /// Actions run in order by Execute; PlanGoals clears the list before replanning.
        /// </summary>
        public List<AIAction> _actionList;
        /// <summary>
        /// Operations that Execute runs with the carrier force. Entries are the locations' own
        /// _AIOperation objects, which are cleared and refilled each turn rather than recreated;
        /// AddOperation appends and ClearOperations empties the list.
        /// </summary>
        public List<AIOperation> _operationList;

        protected AIIJNOilDrive ijnOilDriveScript;
        protected AIIJNSeaLanesDrive ijnSeaLanesDriveScript;
        protected AIIJNGetPearlScript ijnGetPearlScript;
        protected AIIJNRaidUS ijnRaidUSScript;
        protected AIIJNRaidBrisbane ijnRaidBrisbane;
        protected AIIJNAttackB29Bases ijnAttackB29Bases;
        protected AIAlliedRecaptureSeaLanes alliedSeaLanesRecaptureScript;
        protected AIAlliedB29Bases alliedB29Bases;
        /// <summary>
        /// Script chosen by CheckForIJNScripts or CheckForAlliedScripts. It persists across turns
        /// while IsAppropriate holds. While it is set, only its target locations get the
        /// nearby-activity and prior-activity adjustments, and it supplies every operation's
        /// aggressiveness.
        /// </summary>
        private AIScript _activeScript;

        /// <summary>
        /// Counts operations added against locations the AI side does not own; ResetOpsTracking
        /// zeroes both counters whenever ClearOperations runs.
        /// </summary>
        public int _numOffensiveOperationsAttempted;
        public int _numOffensiveOperationsCancelled;
        public double OilCriticallity;
        public double SeaLanesCriticallity;
        public double BombingCriticallityForAllies;
        public double BombingCriticallityForJapan;
        /// <summary>
        /// Weighted pool for the random IJN script pick: a script added several times is
        /// proportionally more likely to be drawn. It is rebuilt on every check.
        /// </summary>
        private List<AIScript> possibleScrips = new List<AIScript>();

        /// <summary>
        /// Minimum number of CAs tfKidoButai must keep after refitting, and the floor for how many
        /// cruisers are sought when a new carrier force is formed.
        /// </summary>
        protected uint _numKidoButaiEscorts = 2;

		/// <summary>
		/// Set by FlagUnfundedMission and reset at the start of CreateComputerActions, so it
		/// reflects only the current turn's planning.
		/// </summary>
		protected bool _bHighPriorityMissionsUnfunded;
        /// <summary>
        /// The carrier task force kept between turns. CheckForKidoButai adopts, forms, refits or
        /// disbands it, and DisbandAllTFs spares it. Its ships are taken out of its location's
        /// available counters while _bKBAvailable is true.
        /// </summary>
        protected TaskForce tfKidoButai;
        protected List<AIGoal> _PermanentIJNGoals;
        protected List<AIGoal> _PermanentAlliedGoals;
        protected List<AIGoal> _TransientIJNGoals;
        protected List<AIGoal> _TransientAlliedGoals;
        /// <summary>
        /// Owned locations keyed by available force value in ascending order, with keys nudged to
        /// be unique; the HighToLow lists hold the same locations in descending order.
        /// ClearAllLocationAIScores creates these lists and SortLocationsByAvailForces only clears
        /// and refills them, so that creation has to happen first.
        /// </summary>
        protected SortedList<double, Location> LocationsByAvailForces;
        public List<Location> LocationsByAvailForcesHighToLow;
        protected SortedList<double, Location> LocationsByAvailFastForces;
        public List<Location> LocationsByAvailFastForcesHighToLow;
        /// <summary>
        /// Every location keyed by its score for _gn.OtherSide, ascending. SortComputerObjectives
        /// builds it, and GetSortedComputerObjectiveList reads it, so the sort must come first.
        /// </summary>
        protected SortedList<double, Location> ComputerObjectiveList;
        /// <summary>
        /// Player strength estimate from CalcPotentialPlayerForces, in fixed per-type weights;
        /// _PotentialPlayerCarrierForces holds the air part. _AIForceTotal is filled by
        /// CalcPotentialAIForces. Both feed the scaling, concentration and odds helpers.
        /// </summary>
        public double _PotentialPlayerForces;
        /// <summary>
        /// Sum of every location's score for the playing side, set in SortComputerObjectives;
        /// EnemyPotential and EnemyAirPotential divide by it to get one location's share.
        /// </summary>
        protected double _PlayerTotalObjectiveScore;
        protected double _PotentialPlayerCarrierForces;
		public double _AIForceTotal;
        /// <summary>
        /// Sources that GetLocOfBestForceForMission skips. The list is created on first use and
        /// emptied by each SortLocationsByAvailForces.
        /// </summary>
        protected List<Location> sourcesRejected;

		/// <summary>
		/// Cursor into enemyForceAllocations; GetNextEnemyForceAllocation hands out entries from
		/// index 0 upward.
		/// </summary>
		private int _lastEnemyForceAllocationUsed;
        /// <summary>
        /// Player factors seen at each location the AI does not own, kept in descending order by
        /// AddSortedEnemyForce.
        /// </summary>
        private List<double> enemyForceAllocations = new List<double>(30);

        /// <summary>
        /// Set in CreateComputerActions when the leading defensive operations want more than half
        /// the AI force total.
        /// </summary>
        public bool _OkayToUseKidoButaiOnDefense;
        /// <summary>
        /// True while tfKidoButai is ready and its ships have been taken out of its location's
        /// available counters. It keeps SetKidoButaiAvailable from subtracting them twice.
        /// </summary>
        private bool _bKBAvailable;

        /// <summary>
        /// Jabs made on the last call, and the growing per-candidate odds used by
        /// OpportunisticJabs. The odds start at the field default of zero.
        /// </summary>
        protected int _nJabsLastRound;
        protected double _nJabChance;

        /// <summary>
        /// Destination picked by SendSupplyConvoy this turn, or null; EnsurePatrolForConvoy plans
        /// its operation ahead of the others.
        /// </summary>
        protected Location _locConvoyDest;

        /// <summary>
        /// DamagePct above which ships are left out of new forces, pulled from task forces and
        /// considered for repair.
        /// </summary>
        public double dTriggerLevelForDamagedShips;

        /// <summary>
        /// Open XML writer while logging is enabled, otherwise null, so every log helper does
        /// nothing.
        /// </summary>
        protected System.Xml.XmlWriter logWriter;
        public bool bWriteAILog;

        /// <summary>
        /// Constructor
        /// </summary>
        public StrategicAI()
		{        
            // Goal and work lists start empty. Logging stays off and no carrier force exists until
            // CheckForKidoButai finds or forms one.
            _operationList = new List<AIOperation>();
            _actionList = new List<AIAction>();
            _PermanentIJNGoals = new List<AIGoal>();
            _PermanentAlliedGoals = new List<AIGoal>();
            _TransientIJNGoals = new List<AIGoal>();
            _TransientAlliedGoals = new List<AIGoal>();
            bWriteAILog = false;
            tfKidoButai = null;
			_bHighPriorityMissionsUnfunded = false;
            OffenseDefenseBalance = 1.0;
			// 0.40 means a ship more than 40% damaged counts as damaged everywhere this threshold
			// is read.
			dTriggerLevelForDamagedShips = 0.40;
        }


        #region IJN Execute Scripts

        /// <summary>
        /// Creates each of the eight scripts only while its field is null, so repeated calls reuse
        /// the same instances and _activeScript can keep pointing at one across turns. The script
        /// checks call IsAppropriate on these fields directly, so this must run first, as PlanGoals
        /// does.
        /// </summary>
        protected void EnsureScripts()
        {
            if (ijnOilDriveScript == null)
            {
                ijnOilDriveScript = new AIIJNOilDrive(_gn);
                ijnOilDriveScript.Name = "IJN Oil Drive";
            }
            if (ijnSeaLanesDriveScript == null)
            {
                ijnSeaLanesDriveScript = new AIIJNSeaLanesDrive(_gn);
                ijnSeaLanesDriveScript.Name = "IJN Sea Lanes";
            }
            if (ijnGetPearlScript == null)
            {
                ijnGetPearlScript = new AIIJNGetPearlScript(_gn);
                ijnGetPearlScript.Name = "IJN Get Pearl";
            }
            if (ijnRaidUSScript == null)
            {
                ijnRaidUSScript = new AIIJNRaidUS(_gn);
                ijnRaidUSScript.Name = "IJN Raid US";
            }
            if(ijnRaidBrisbane == null)
            {
                ijnRaidBrisbane= new AIIJNRaidBrisbane(_gn);
                ijnRaidBrisbane.Name = "IJN Raid Brisbane";
            }
            if (ijnAttackB29Bases == null)
            {
                ijnAttackB29Bases = new AIIJNAttackB29Bases(_gn);
                ijnAttackB29Bases.Name = "IJN Attack B29";
            }
            if (alliedSeaLanesRecaptureScript == null)
            {
                alliedSeaLanesRecaptureScript = new AIAlliedRecaptureSeaLanes(_gn);
                alliedSeaLanesRecaptureScript.Name = "Allied Recap Sea Lanes";
            }
            if(alliedB29Bases == null)
            {
                alliedB29Bases = new AIAlliedB29Bases(_gn);
                alliedB29Bases.Name = "Allied B29 Bases";
            }
        }

        /// <summary>
        /// Counts locations not owned by the AI side that require a patrol. CheckForIJNScripts
        /// multiplies this by 0.4 to get the chance of taking the sea-lanes script outright: one
        /// such location gives 40%, and three or more make it certain.
        /// </summary>
        protected int NumPlayerRequiredPatrols()
        {
            int numRequired = 0;
            LocationList locList = _gn.GetLocationList();
            foreach (Location loc in locList)
            {
                if (loc.side != _sideToPlanFor && loc.PatrolRequired > 0)
                {
                    numRequired++;
                }
            }
            return numRequired;
        }

        /// <summary>
        /// Set up possible AIScripts that we can use
        /// We choose one at random if more than one is in the list
        /// </summary>
        protected void CheckForIJNScripts()
        {
            // An active script that is still appropriate is kept and rescored, so a campaign runs
            // over several turns. One that no longer fits is deactivated before a new choice is
            // made.
            possibleScrips.Clear();
            if (_activeScript != null)
            {
                if(_activeScript.IsAppropriate())
                {
                    _activeScript.ScoreLocations();
                    return;
                }
                else
                {
                    _activeScript.Deactivate();
                    _activeScript = null;
                }
            }
            // One draw serves both the sea-lanes test and the random-use test below. So when sea
            // lanes was appropriate but not taken, the pool is used only when rand lies between
            // 0.4 times the patrol count and 0.1 times the pool size.
            double rand = _gn.rand.NextDouble();
            // The oil drive wins outright whenever it is appropriate; no other script is
            // considered that turn.
            if (ijnOilDriveScript.IsAppropriate())
            {
                _activeScript = ijnOilDriveScript;
                _activeScript.ScoreLocations();
                return;
            }
            if (ijnSeaLanesDriveScript.IsAppropriate())
            {
                // Example: two required player patrols give 0.8, so sea lanes is taken at once
                // unless rand is 0.8 or more. In that case it goes into the pool four times.
                if ((rand < (0.4 * NumPlayerRequiredPatrols())))
                {
                    _activeScript = ijnSeaLanesDriveScript;
                    _activeScript.ScoreLocations();
                    return;
                }
                else
                {
                    // doesn't have much chance, so put in the hopper more than once
                    possibleScrips.Add(ijnSeaLanesDriveScript);
                    possibleScrips.Add(ijnSeaLanesDriveScript);
                    possibleScrips.Add(ijnSeaLanesDriveScript);
                    possibleScrips.Add(ijnSeaLanesDriveScript);
                }
            }
            if (ijnGetPearlScript.IsAppropriate())
            {
                possibleScrips.Add(ijnGetPearlScript);
            }
            if(ijnRaidUSScript.IsAppropriate())
            {
                // Entry counts act as weights: raid US three, Brisbane two, Pearl and B29 one
                // each.
                possibleScrips.Add(ijnRaidUSScript);
                possibleScrips.Add(ijnRaidUSScript);
                possibleScrips.Add(ijnRaidUSScript);
            }
            if (ijnRaidBrisbane.IsAppropriate())
            {
                possibleScrips.Add(ijnRaidBrisbane);
                possibleScrips.Add(ijnRaidBrisbane);
            }
            if (ijnAttackB29Bases.IsAppropriate())
            {
                possibleScrips.Add(ijnAttackB29Bases);
            }
            // The chance of picking from the pool at all is 0.1 per entry: seven entries give 70%,
            // and ten or more make it certain. An empty pool gives 0, and NextDouble never returns
            // a negative, so the division below is never reached with a zero count.
            double chanceOfRandomUse = possibleScrips.Count * 0.1;
            if (rand < chanceOfRandomUse)
            {
                // Each entry owns an equal slice of a fresh draw, and subtracting slice by slice
                // finds which one the draw lands in. With sea lanes four times in a seven-entry
                // pool, it is chosen with probability 4/7. _activeScript ends on the last entry if
                // rounding keeps rand above zero.
                double chanceOfSelection = 1.0 / possibleScrips.Count;
                // randomize among these scrips
                rand = _gn.rand.NextDouble();
                foreach (AIScript script in possibleScrips)
                {
                    _activeScript = script;
                    rand -= chanceOfSelection;
                    if (rand <= 0)
                    {
                        break;
                    }
                }
                if (_activeScript != null)
                {
                    _activeScript.ScoreLocations();
                }
            }
        }

        protected void CheckForAlliedScripts()
        {
            // Uses the same retention rule as the IJN check. After that, sea-lane recapture, when
            // appropriate, only boosts scores through ExtraScore and never becomes the active
            // script. Otherwise the B29 script becomes active 60% of the time and only adds
            // ExtraScore the rest of the time.
            possibleScrips.Clear();
            if (_activeScript != null)
            {
                if (_activeScript.IsAppropriate())
                {
                    _activeScript.ScoreLocations();
                    return;
                }
                else
                {
                    _activeScript.Deactivate();
                    _activeScript = null;
                }
            }
            if (alliedSeaLanesRecaptureScript.IsAppropriate())
            {
                alliedSeaLanesRecaptureScript.ExtraScore();
                return;
            }
            if (alliedB29Bases.IsAppropriate())
            {
                if (_activeScript == null)
                {
                    if (_gn.rand.NextDouble() < 0.60)
                    {
                        _activeScript = alliedB29Bases;
                        _activeScript.ScoreLocations();
                        return;
                    }
                    else
                    {
                        alliedB29Bases.ExtraScore();
                    }
                }
            }
        }

        protected void CheckForSpecialScripts()
        {
            // Dispatches to the Japanese or allied script check by planning side, then logs which
            // script ended up active.
            if (_sideToPlanFor == sides.Japan)
            {
                CheckForIJNScripts();
            }
            else
            {
                CheckForAlliedScripts();
            }
            if (_activeScript != null)
            {
                logAIWriteEvent("Active Script " + _activeScript.Name);
            }
            else
            {
                logAIWriteEvent("No active Script");
            }
        }

        public void LogScores()
        {
            // Writes one locScore element per location: the defend score where the AI side owns
            // it, the attack score elsewhere. PlanGoals calls this right after script selection
            // because scripts may rescore locations.
            LocationList locList = _gn.GetLocationList();
            if (locList != null)
            {
                LogAIOpenNode("ScriptScore");
                foreach (Location loc in locList)
                {
                    LogAIOpenNode("locScore");
                    LogAIWriteAttribute("name", loc.name);
                    if (loc.side == _sideToPlanFor)
                    {
                        LogAIWriteAttribute("score", loc._DefendScore.ToString());
                    }
                    else
                    {
                        LogAIWriteAttribute("score", loc._AttackScore.ToString());
                    }
                    LogAICloseNode();
                }
                LogAICloseNode();
            }
        }
        #endregion

        /// <summary>
        /// Adds fixed Japanese defensive bonuses to key locations looked up by name, skipping any
        /// name not found. Home Islands gains only when not surrounded by friendly bases and no
        /// bomber bases exist: turn×5 before phase 1 (turn 4 gives 20), then 30, 10 and finally 0
        /// by phase. Marianas and Truk get the larger of 20 and a third of PortValue (port 90 gives
        /// 30, port 45 gives 20). Iwo Jima gets 20, and Singapore and Java get 20 only while Japan
        /// holds them.
        /// </summary>
        protected void AdjustIJNDefensiveScores()
		{
			// adjust priorities to assure defense of home islands
			LocationList locList = _gn.GetLocationList();
			if (locList != null)
			{
				Location locHome = locList.GetLocationByName("Home Islands");
				Location locMarianas = locList.GetLocationByName("Marianas Is");
				Location locTruk = locList.GetLocationByName("Truk");
				Location locIwoJima = locList.GetLocationByName("Iwo Jima");
                Location locSingapore = locList.GetLocationByName("Singapore");
                Location locJava = locList.GetLocationByName("Java");

                double dadd;

				if((locHome != null) && !locHome.SurroundedByFriendlyBases() && (_gn.CurrentBomberBases(true) == 0))
				{
					if(_gn.turn < _gn.JapanesePhase1Turn)
					{
						dadd = _gn.turn * 5.0;
					}
					else
					{
						if (_gn.turn < _gn.JapanesePhase2Turn)
						{
							dadd = 30;
						}
						else
						{
							if (_gn.turn < _gn.JapanesePhase3Turn)
							{
								dadd = 10;
							}
							else
							{
								dadd = 0;
							}
						}
					}
					locHome.AddAIScore(sides.Japan, dadd);
				}	
                if ((locMarianas != null) && !locMarianas.SurroundedByFriendlyBases())
                {
                    dadd = Math.Max(20.0, locMarianas.PortValue / 3.0);
                    locMarianas.AddAIScore(sides.Japan, dadd);
                }
				if ((locTruk != null)  && !locTruk.SurroundedByFriendlyBases())
				{
                    dadd = Math.Max(20.0, locTruk.PortValue / 3.0);
                    locTruk.AddAIScore(sides.Japan, dadd);
                }
				if ((locIwoJima != null) && !locIwoJima.SurroundedByFriendlyBases())
				{
                    locIwoJima.AddAIScore(sides.Japan, 20);
				}	
                if (locSingapore != null && locSingapore.side == sides.Japan)
                {
                    locSingapore.AddAIScore(sides.Japan, 20);
                }
                if (locJava != null && locJava.side == sides.Japan)
                {
                    locJava.AddAIScore(sides.Japan, 20);
                }
			}
		}

		protected void AdjustAlliedDefensiveScores()
		{
		}
        protected void AdjustDefensiveScores()
        {
            if (_sideToPlanFor == sides.Japan)
            {
                AdjustIJNDefensiveScores();
            }
            else
            {
                AdjustAlliedDefensiveScores();
            }
        }

        /// <summary>
        /// Scales allied attack scores on every non-critical Japanese-held location by relative
        /// fleet strength. The user aggressiveness setting is multiplied by the ratio of in-play
        /// USN ship value to in-play Japanese ship value, or doubled when Japan has none. Example:
        /// setting 1.0, USN 300 and Japanese 200 give 1.5, which becomes an adjustment of 0.5, so a
        /// score of 40 gains 20. Only ships of USN nationality count on the allied side.
        /// </summary>
        protected void AdjustAlliedOffensiveScores()
        {
            LocationList locList;
            double dAdj;
            if (_gn != null && _gn.theApp != null)
            {
                double dAdjustment = _gn.theApp.UserAIAggressivenessSetting(sides.Allies);
                double dTotalJapaneseShipForceOnMap = 0;
                double dTotalAlliedShipForceOnMap = 0;
                uint uTurn = _gn.turn;
                OOB oobJapan = _gn.GetOOB(sides.Japan);
                OOB oobAllied = _gn.GetOOB(sides.Allies);
                if (oobJapan != null && oobAllied != null)
                {
                    foreach (Element child in oobJapan.children)
                    {
                        if (child is Ship)
                        {
                            Ship ship = child as Ship;
                            if (ship.IsInPlay(uTurn))
                            {
                                dTotalJapaneseShipForceOnMap += ship.AIValue;
                            }
                        }
                    }
                    foreach (Element child in oobAllied.children)
                    {
                        if (child is Ship)
                        {
                            Ship ship = child as Ship;
                            if (ship.IsInPlay(uTurn))
                            {
                                if (ship.Nationality == nationality.USN)
                                {
                                    dTotalAlliedShipForceOnMap += ship.AIValue;
                                }
                            }
                        }
                    }
                    if (dTotalJapaneseShipForceOnMap > 0)
                    {
                        dAdjustment = dAdjustment * dTotalAlliedShipForceOnMap / dTotalJapaneseShipForceOnMap;
                    }
                    else
                    {
                        dAdjustment = 2.0 * dAdjustment;
                    }
                }
                // Subtracting 1 turns the multiplier into a fractional change, so equal strength
                // at setting 1.0 leaves scores untouched. The clamp keeps a score from losing more
                // than three quarters or gaining more than 150%. When either OOB is missing, the
                // raw setting is used.
                dAdjustment = dAdjustment - 1.0;
                dAdjustment = Math.Max(dAdjustment, -0.75);
                dAdjustment = Math.Min(dAdjustment, 1.5);
				LogAIOpenNode("AdjAlliedOffense");
				locList = _gn.GetLocationList();
				if (locList != null)
				{
					foreach (Location loc in locList)
					{
						if (loc.side == sides.Japan)
						{
							if (!loc.IsCriticalForAI)
							{
								dAdj = loc.AIScoreForSide(sides.Allies) * dAdjustment;
								loc.AddAIScore(sides.Allies, dAdj);
								logAIWriteEvent("Adj Allied Off score for " + loc.name + " by " + dAdj.ToString());
							}
						}
					}
				}
				LogAICloseNode();
			}
		}


        /// <summary>
        /// Raises Japanese attack scores on non-critical allied locations in proportion to their
        /// oil when Japan's oil score lags the threshold for non-criticality. The gap is truncated
        /// to an integer and floored at -10. Example: threshold 50 and OilScore 42 give 8, so a
        /// location with OilSupply 3 gains 2×3×8 = 48. A large oil surplus gives -10, and the same
        /// location loses 60. Locations without oil get 0 and are not logged.
        /// </summary>
        protected void AdjustIJNOffensiveScores()
        {
            LocationList locList;
			double dAdj;
            int nAdjustment;

            LogAIOpenNode("AdjIJNOffense");
            locList = _gn.GetLocationList();
            if (locList != null)
            {
                nAdjustment = (int)(_gn._minAIOilScoreForNonCriticality - _gn.OilScore);
                nAdjustment = Math.Max(-10, nAdjustment);
                foreach (Location loc in locList)
                {
                    if (loc.side == sides.Allies)
                    {
                        if (!loc.IsCriticalForAI)
                        {
                            dAdj = 2.0 * (loc.OilSupply * nAdjustment);
                            if (dAdj != 0.0)
                            {
								loc.AddAIScore(sides.Japan, dAdj);
                                logAIWriteEvent("Adj IJN Off score for " + loc.name + " by " + dAdj.ToString());
                            }
                        }
                    }
                }
            }
            LogAICloseNode();
        }

		/// <summary>
		/// Scores are adjusted so the AI takes into anticipation Player actions
		/// </summary>
        protected void AdjustOffensiveScores()
        {
            if (_sideToPlanFor == sides.Japan)
            {
                AdjustIJNOffensiveScores();
            }
            else
            {
				AdjustAlliedOffensiveScores();
            }
        }

        /// <summary>
        /// Adds the increment from AdjustScoreForNearbyEnemyActivity to each location's score for
        /// the AI side. When a script is active, only its targets are adjusted.
        /// </summary>
        public void AdjustAllScoresForNearbyEnemyActivity()
        {
            LogAIOpenNode("AdjNearbyActivity");
            LocationList locList = _gn.GetLocationList();
            if (locList != null)
            {
                foreach (Location loc in locList)
                {
                    if ((_activeScript == null) || _activeScript.IsLocInTargetList(loc))
                    {
						double adj = AdjustScoreForNearbyEnemyActivity(loc, loc.AIScoreForSide(_sideToPlanFor));
						loc.AddAIScore(_sideToPlanFor, adj);
                        logAIWriteEvent(loc.name + " adjusted for nearby activity " + adj.ToString());
                    }
                }
            }
            LogAICloseNode();
        }

        /// <summary>
        /// Returns an increment, not a new score. It adds 25% of dScore when the location's
        /// weighted player factors exceed half of _PotentialPlayerForces, or 10% when they exceed a
        /// quarter, and applies the same test to every sea-route neighbour. Example: score 40, the
        /// location at 60% of potential and two neighbours at 30% give 10 + 4 + 4 = 18. When
        /// _PotentialPlayerForces is 0, any positive factors count as the 25% case, and a negative
        /// score yields a negative increment.
        /// </summary>
        public double AdjustScoreForNearbyEnemyActivity(Location loc, double dScore)
        {
            double dAdjAmount = 0.0;
            if (loc.AIWeightedPlayerFactorsAssigned > _PotentialPlayerForces * 0.5)
            {
                dAdjAmount += dScore * 0.25;
            }
            else if (loc.AIWeightedPlayerFactorsAssigned > _PotentialPlayerForces * 0.25)
            {
                dAdjAmount += dScore * 0.10;
            }
            foreach (Location.SeaRouteConnection connection in loc.ConnectedBases)
            {
                Location connectedLoc = connection._locTo;
                if (connectedLoc.AIWeightedPlayerFactorsAssigned > _PotentialPlayerForces * 0.5)
                {
                    dAdjAmount += dScore * 0.25;
                }
                else if (connectedLoc.AIWeightedPlayerFactorsAssigned > _PotentialPlayerForces * 0.25)
                {
                    dAdjAmount += dScore * 0.10;
                }
            }
            return dAdjAmount;
        }

		/// <summary>
		/// Sets the variables used to track cancelled and successful operations.
		/// </summary>
		protected void ResetOpsTracking()
		{
			_numOffensiveOperationsAttempted = 0;
			_numOffensiveOperationsCancelled = 0;
		}


        /// <summary>
        /// Scores the locations based on the current GameNode 
        /// and the goals etc.
        /// </summary>
        public void PlanGoals()
        {
            // Opens the log file first when logging is enabled, so every later step can write into
            // it. Nothing is planned for sides.Both.
            WriteAILog();
            if (_sideToPlanFor != sides.Both)
            {
                // Per-turn reset: actions, operations, transient goals and all location scores are
                // cleared. ClearAllLocationAIScores also recomputes each location's available
                // ships and creates the sorted lists used later.
                _actionList.Clear();
                ClearOperations();
                ClearAllTransientGoals();
                ClearAllLocationAIScores();
                CreateTransientGoals();
                LogAIOpenNode("Scoring");
                // Goal scoring and normalisation run before any adjustment. The offensive, script,
                // defensive, nearby-activity and prior-activity steps below each build on the
                // scores left by the one before.
                ScoreLocations();

				AdjustOffensiveScores();

				EnsureScripts();
				CheckForSpecialScripts();
				if (_activeScript != null)
				{
					// have to do this here since some of these scripts
					// alter scoring...
					LogScores();
				}
				AdjustDefensiveScores();

				AdjustAllScoresForNearbyEnemyActivity();
				AdjustScoresForPriorAIActivity();
				LogAICloseNode();

                // Objectives are sorted only after every adjustment, and SetFutureAIAdjusts and
                // the action builders read that sorted list.
                SortComputerObjectives();
                SetFutureAIAdjusts();

                // On turn 1 with a surprise setting, either side uses the fixed opening plans
                // instead of the general objective loop.
                if ((_gn.turn == 1) && (_gn._firstTurnIJNSurprise >0))
                {
					PlanGoalsForTurn1();
                }
                else
                {
                    CreateComputerActions();
                }
            }
        }


		/// <summary>
		/// Applies each location's carry-over from earlier operations via
		/// AdjustAIScoreforTurnsOperation. The defend or attack score is read before and after only
		/// to log the difference. When a script is active, only its targets are adjusted.
		/// </summary>
		protected void AdjustScoresForPriorAIActivity()
		{
            LogAIOpenNode("AdjAI");
            LocationList locList = _gn.GetLocationList();
            if (locList != null)
            {
                foreach (Location loc in locList)
                {
                    if ((_activeScript == null) || _activeScript.IsLocInTargetList(loc))
                    {
                        double dOldScore = 0;
                        if (loc.side == _sideToPlanFor)
                        {
                            dOldScore = loc._DefendScore;
                        }
                        else
                        {
                            dOldScore = loc._AttackScore;
                        }
                        loc.AdjustAIScoreforTurnsOperation(_sideToPlanFor);
                        if (loc.side == _sideToPlanFor)
                        {
                            logAIWriteEvent(loc.name + " defend score adj for prior AI: " + (loc._DefendScore - dOldScore).ToString());
                        }
                        else
                        {
                            logAIWriteEvent(loc.name + " attack score adj for prior AI: " + (loc._AttackScore - dOldScore).ToString());
                        }
                    }
                }
            }
            LogAICloseNode();
        }

        /// <summary>
        /// Stores a carry-over adjustment on every objective for later turns. The -99 sentinel
        /// makes the first, highest-scored location set adj to 0.67 of its score, and that value is
        /// then applied to every location. Only if it comes out negative is it recomputed from the
        /// next location. Example: a top score of 60 gives 40.2 for all.
        /// </summary>
        protected void SetFutureAIAdjusts()
        {
            List<Location> sortedObjectiveList = GetSortedComputerObjectiveList();
            if (sortedObjectiveList != null)
            {
                double adj = -99;

                foreach (Location loc in sortedObjectiveList)
                {
                    if (adj < 0)
                    {
                        adj = 0.67 * loc.AIScoreForSide(_sideToPlanFor);
                    }
                    loc.SetAITurnsOperationAdj(adj, _sideToPlanFor);
                }
            }
        }

        /// <summary>
        /// Gives the first free task force a patrol of loc and removes it from freeTFs, so each
        /// force is reassigned at most once. An empty list does nothing.
        /// </summary>
        private void ReassignPlayerTFToPatrolLoc(Location loc, List<TaskForce> freeTFs)
        {
            if (freeTFs.Count > 0)
            {
                TaskForce tfToUse = freeTFs[0];
                tfToUse.destination = loc; 
                tfToUse.Mission = ShipGroup.MissionType.Patrol;
                freeTFs.Remove(tfToUse);
            }
        }

        public void ValidatePlayersRequiredPatrolActions()
        {
            // Runs the patrol check for _gn.PlayingSide; the AI variant below uses _gn.OtherSide.
            ValidateRequiredPatrolActionsForSide(_gn.PlayingSide);
        }

        public void ValidateAIRequiredPatrolActions()
        {
            ValidateRequiredPatrolActionsForSide(_gn.OtherSide);
        }

        /// <summary>
        /// Collects owned locations whose required patrol is unmet, then hands out every task force
        /// in that side's OOB in OOB order, whatever its current mission. Each location keeps
        /// taking forces until its requirement reports met or the pool runs dry. The loop always
        /// ends because each pass removes one force from freeTFs.
        /// </summary>
        private void ValidateRequiredPatrolActionsForSide(sides sideToValidate)
        {
            List<Location> unmetPatrols = new List<Location>();
            LocationList locList = _gn.GetLocationList();
            foreach (Location loc in locList)
            {
                if (loc.side == sideToValidate && loc.PatrolRequired > 0 && loc.PatrolRequirmentNotMet())
                {
                    unmetPatrols.Add(loc);
                }
            }
            if (unmetPatrols.Count > 0)
            {
                List<TaskForce> freeTFs = new List<TaskForce>();
                OOB oobPlayer = _gn.GetOOB(sideToValidate);
                foreach (Element child in oobPlayer.children)
                {
                    if (child is TaskForce)
                    {
                        TaskForce tf = child as TaskForce;
                        freeTFs.Add(tf);
                    }
                }

                foreach (Location patrolLoc in unmetPatrols)
                {
                    while (patrolLoc.PatrolRequirmentNotMet() && (freeTFs.Count > 0))
                    {
                        ReassignPlayerTFToPatrolLoc(patrolLoc, freeTFs);
                    }
                }
            }
        }


        /// <summary>
        /// Plans every owned location that requires a patrol before the main objective loop, each
        /// with RequiredPatrolValue as its desired force and full aggressiveness. Removing the
        /// location from the caller's list keeps the later loops in CreateComputerActions from
        /// planning it again. With no OOB for the AI side, nothing is planned.
        /// </summary>
        private void CreateRequiredPatrolActions(List<Location> sortedObjectiveList)
        {
            OOB oobAI = _gn.GetOOB(_sideToPlanFor);
            if (oobAI == null)
            {
                return;
            }
            oobAI.CalcRequiredPatrolValue();
            double allocationLeftOver = oobAI.RequiredPatrolValue;
            LocationList locList = _gn.GetLocationList();
            foreach (Location loc in locList)
            {
                if (loc.side == _sideToPlanFor && loc.PatrolRequired > 0)
                {
                    loc._AIOperation._TotalForcesDesired = allocationLeftOver;
                    loc._AIOperation._aggressiveness = 1.0;
                    loc._AIOperation.PlanOperation(this);
                    sortedObjectiveList.Remove(loc);
                }
            }
        }

        /// <summary>
        /// Fixed Japanese opening for a surprise turn 1, with each target planned as soon as its
        /// operation is added, in the order below. Locations are looked up by name. Hawaii is
        /// attempted 99% of the time and Luzon always. One of Wake, Tarawa or Leyte is always
        /// planned, and a second draw can add up to two more.
        /// </summary>
        private void PlanIJNGoalsForTurn1()
		{
            LocationList locList = _gn.GetLocationList();
            Location hawaii = locList.GetLocationByName("Hawaiian Is");
            Location formosa = locList.GetLocationByName("Formosa");
            Location luzon = locList.GetLocationByName("Luzon");
            Location marianas = locList.GetLocationByName("Marianas Is");
            Location wake = locList.GetLocationByName("Wake");
            Location tarawa = locList.GetLocationByName("Tarawa");
            Location leyte = locList.GetLocationByName("Leyte");

            List<Location> sortedObjectiveList = GetSortedComputerObjectiveList();
            // Refreshes the carrier force and the per-location availability lists before any of
            // the operations below are planned.
            CheckForKidoButai();
			SortLocationsByAvailForces();

            bool bPullOffKBOp = false;
            // do this first because we need to score other very highly
			if (_gn.rand.NextDouble() > 0.01)
			{
                // 10% of Hawaii attempts are a maximum effort: 120 plus 30 times the sum of two
                // draws, so 120 to 180 factors and most often near 150. A maximum effort also gets
                // low aggressiveness, a three-turn operation and one transport. Otherwise
                // CalcDesiredForces sets the desired force, aggressiveness is 0.9, and the
                // operation lasts two turns 67% of the time, else one.
                bool bMaxEffort = (_gn.rand.NextDouble() < 0.10);
				hawaii._AIOperation.Clear();
				hawaii._AIOperation.locTarget = hawaii;
				// Hawaii always expects 36 enemy air factors, whichever variant is chosen.
				hawaii._AIOperation._EnemyAirFactors = 36;
				if (bMaxEffort)
				{
					hawaii._AIOperation._TotalForcesDesired = 120d + (_gn.rand.NextDouble() + _gn.rand.NextDouble()) * 30d;
					hawaii._AIOperation._aggressiveness = 0.2;
					hawaii._AITurnsOperation = 3;
				}
				else
				{
					hawaii._AIOperation._TotalForcesDesired = CalcDesiredForces(hawaii);
					hawaii._AIOperation._aggressiveness = 0.9;
					hawaii._AITurnsOperation = (_gn.rand.NextDouble() > 0.33) ? 2 : 1;
                    // In 10% of normal attempts, two carriers leave tfKidoButai for the port list
                    // at its location. A skip count picks which two: 30% of the time the first
                    // four carriers in force order are passed over, 50% of the time the first two,
                    // and otherwise none. So with six carriers and a skip of 2, the third and
                    // fourth are pulled. A smaller force yields fewer carriers or none.
                    if ((tfKidoButai != null) && (_gn.rand.NextDouble() < 0.10))
                    {
                        bPullOffKBOp = true;
                        uint uNumCarriersToPull = (uint)2;
                        uint uledToMissUnops = (uint)0;
                        double dRand = _gn.rand.NextDouble();
                        // odds are to get CVLs...
                        if (dRand < 0.3)
                        {
                            uledToMissUnops = (uint)4;
                        }
                        else if (dRand < 0.8)
                        {
                            uledToMissUnops = (uint)2;
                        }
                        List<Ship> shipsToDisconnect = new List<Ship>(2);
                        foreach (Ship ship in tfKidoButai)
                        {
                            if (ship.IsCarrier)
                            {
                                if (uledToMissUnops == 0)
                                {
                                    shipsToDisconnect.Add(ship);
                                    uNumCarriersToPull--;
                                    if (uNumCarriersToPull == 0)
                                    {
                                        break;
                                    }
                                    continue;
                                }
                                uledToMissUnops--;
                            }
                        }
                        InPortList tfShipsInPort = tfKidoButai.location.ShipsInPort;
                        {
                            IList<Ship> shipsInPort = tfShipsInPort;
                            foreach (Ship ship in shipsToDisconnect)
                            {
                                shipsInPort.Add(ship);
                            }
                        }
                    }
				}
				hawaii._AIOperation._TransportsNeeded = bMaxEffort ? 1 : 0;
				AddOperation(hawaii._AIOperation);
				hawaii._AIOperation.PlanOperation(this);
			}

            luzon._AIOperation.Clear();
			luzon._AIOperation.locTarget = luzon;
            // Luzon is always planned, with one transport, no expected enemy air and 0.9
            // aggressiveness.
            luzon._AIOperation._enemyForcePotential = EnemyPotential(luzon);
			luzon._AIOperation._EnemyAirFactors = 0;
            luzon._AIOperation._TotalForcesDesired = CalcDesiredForces(luzon);
			luzon._AIOperation._aggressiveness = 0.9;
			luzon._AIOperation._TransportsNeeded = 1;
			AddOperation(luzon._AIOperation);
            luzon._AIOperation.PlanOperation(this);
			
            // Leyte, Tarawa and Wake are prepared alike but only added when the draws below choose
            // them.
            leyte._AIOperation.Clear();
			leyte._AIOperation.locTarget = leyte;
            leyte._AIOperation._enemyForcePotential = EnemyPotential(leyte);
			leyte._AIOperation._EnemyAirFactors = 0;
            leyte._AIOperation._TotalForcesDesired = CalcDesiredForces(leyte);
			leyte._AIOperation._aggressiveness = 0.9;
			leyte._AIOperation._TransportsNeeded = 1;

            tarawa._AIOperation.Clear();
            tarawa._AIOperation.locTarget = tarawa;
            tarawa._AIOperation._enemyForcePotential = EnemyPotential(tarawa);
			tarawa._AIOperation._EnemyAirFactors = 0;
            tarawa._AIOperation._TotalForcesDesired = CalcDesiredForces(tarawa);
            tarawa._AIOperation._aggressiveness = 0.9;
			tarawa._AIOperation._TransportsNeeded = 1;

            wake._AIOperation.Clear();
            wake._AIOperation.locTarget = wake;
            wake._AIOperation._enemyForcePotential = EnemyPotential(wake);
			wake._AIOperation._EnemyAirFactors = 0;
            wake._AIOperation._TotalForcesDesired = CalcDesiredForces(wake);
			wake._AIOperation._aggressiveness = 0.9;
			wake._AIOperation._TransportsNeeded = 1;

			AIOperation opSecond = null;
			AIOperation opThird = null;
			// The first draw picks which target is planned now: Wake above 0.6 (40%), Tarawa from
			// 0.25 to 0.6 (35%), otherwise Leyte (25%). The other two become opSecond and opThird.
			double dRandOrder = _gn.rand.NextDouble();
			if (dRandOrder > 0.6)
			{
				// When carriers were pulled off for the Hawaii operation, this target expects 38
				// enemy air factors instead of none.
				wake._AIOperation._EnemyAirFactors = bPullOffKBOp ? 38 : 0;
				AddOperation(wake._AIOperation);
				wake._AIOperation.PlanOperation(this);
				opSecond = tarawa._AIOperation;
				opThird = leyte._AIOperation;
			}
			else
			{
				if (dRandOrder > 0.25)
				{
					// Same 38-factor expectation as in the Wake branch when carriers were pulled
					// off.
					tarawa._AIOperation._EnemyAirFactors = bPullOffKBOp ? 38 : 0;
					AddOperation(tarawa._AIOperation);
					tarawa._AIOperation.PlanOperation(this);
					opSecond = wake._AIOperation;
					opThird = leyte._AIOperation;
				}
				else
				{
					wake._AIOperation._EnemyAirFactors = bPullOffKBOp ? 38 : 0;
					AddOperation(leyte._AIOperation);
					leyte._AIOperation.PlanOperation(this);
					opSecond = tarawa._AIOperation;
					opThird = wake._AIOperation;
				}
			}

			// Second draw for the remaining two: above 0.9 both in order, 0.8 to 0.9 both in
			// reverse, 0.6 to 0.8 only opSecond, 0.4 to 0.6 only opThird, and 40% of the time
			// neither.
			dRandOrder = _gn.rand.NextDouble();
			if(dRandOrder > 0.9)
			{
				AddOperation(opSecond);
				opSecond.PlanOperation(this);
				AddOperation(opThird);
				opThird.PlanOperation(this);
			}
			else
			{
				if(dRandOrder > 0.8)
				{
					AddOperation(opThird);
					opThird.PlanOperation(this);
					AddOperation(opSecond);
					opSecond.PlanOperation(this);
				}
				else
				{
					if (dRandOrder > 0.6)
					{
						AddOperation(opSecond);
						opSecond.PlanOperation(this);
					}
					else
					{
						if (dRandOrder > 0.4)
						{
							AddOperation(opThird);
							opThird.PlanOperation(this);
						}
					}
				}
			}
        }

        /// <summary>
        /// Plans one allied turn-1 strike and ignores a null location, such as a name not found or
        /// an unchosen second target. Enemy ship and air potential come from the usual estimators,
        /// and max effort doubles the desired force. Aggressiveness is full and no transports are
        /// used.
        /// </summary>
        protected void PlanAlliedOperationForTurn1(Location loc, bool bMaxEffort)
        {
            if (loc != null)
            {
                loc._AIOperation.Clear();
                loc._AIOperation.locTarget = loc;
                loc._AIOperation._enemyForcePotential = EnemyPotential(loc);
                loc._AIOperation._EnemyAirFactors = EnemyAirPotential(loc);
                loc._AIOperation._TotalForcesDesired = CalcDesiredForces(loc);
                if (bMaxEffort)
                {
                    loc._AIOperation._TotalForcesDesired = loc._AIOperation._TotalForcesDesired * 2.0;
                }
                loc._AIOperation._aggressiveness = 1.0;
                loc._AIOperation._TransportsNeeded = 0;
                AddOperation(loc._AIOperation);
                loc._AIOperation.PlanOperation(this);
            }
        }

		/// <summary>
		/// Chooses one or two central-Pacific targets and one south-western target with two draws.
		/// First draw: Hawaii 20%, Wake 15%, Tarawa 10%, Palmyra 10%, Midway 10%, Aleutians 5%, and
		/// 15% each for Wake with Tarawa or Wake with Midway. Second draw: Luzon, Leyte and Borneo
		/// 20% each, Java 10%, Singapore 30%.
		/// </summary>
		private void PlanAlliedGoalsForTurn1()
		{
            LocationList locList = _gn.GetLocationList();

            List<Location> sortedObjectiveList = GetSortedComputerObjectiveList();
            CheckForKidoButai();
			SortLocationsByAvailForces();

            // uses opportunity fleet against sweet spots, three points of attack
			Location loc1 = null;
            Location loc2=null;
            double dAppRand = _gn.rand.NextDouble();
            if (dAppRand > 0.8)
            {
                loc1 = locList.GetLocationByName("Hawaiian Is");
            }
            else if (dAppRand > 0.65)
            { 
                loc1 = locList.GetLocationByName("Wake");
            }
            else if (dAppRand > 0.55)
            {
                loc1 = locList.GetLocationByName("Tarawa");
            }
            else if (dAppRand > 0.45)
            {
                loc1 = locList.GetLocationByName("Palmyra");
            }
            else if (dAppRand > 0.35)
            {
                loc1 = locList.GetLocationByName("Midway");
            }
            else if (dAppRand > 0.30)
            {
                loc1 = locList.GetLocationByName("Aleutian Is");
            }
            else if (dAppRand > 0.15)
            {
                loc1 = locList.GetLocationByName("Wake");
                loc2 = locList.GetLocationByName("Tarawa");
            }
            else
            {
                loc1 = locList.GetLocationByName("Wake");
                loc2 = locList.GetLocationByName("Midway");
            }

            Location loc3 = null;
            double dSoARand = _gn.rand.NextDouble();
            if (dSoARand > 0.8)
            {
                loc3 = locList.GetLocationByName("Luzon");
            }
            else if (dSoARand > 0.6)
            {
                loc3 = locList.GetLocationByName("Leyte");
            }
            else if (dSoARand > 0.4)
            {
                loc3 = locList.GetLocationByName("Borneo");
            }
            else if (dSoARand > 0.3)
            {
                loc3 = locList.GetLocationByName("Java");
            }
            else
            {
                loc3 = locList.GetLocationByName("Singapore");
            }

            // With a single central target, both strikes go in at max effort. When a pair was
            // chosen, all three are planned at normal size, and loc2 is planned last and never at
            // max effort.
            PlanAlliedOperationForTurn1(loc1, loc2 == null);
            PlanAlliedOperationForTurn1(loc3, loc2 == null);
            PlanAlliedOperationForTurn1(loc2, false);
        }

        private void PlanGoalsForTurn1()
        {
            if (_sideToPlanFor == sides.Japan)
            {
                PlanIJNGoalsForTurn1();
            }
            else
            {
                PlanAlliedGoalsForTurn1();
            }
        }

		/// <summary>
		/// Checks if there's a carrier force available to use and forms
		/// or refits it; marks it available if one exists
		/// </summary>
        protected void CheckForKidoButai()
        {
			uint minKBSize;
			uint maxKBSize;

			// Size limits for the carrier force. Japan needs at least 3 carriers and keeps at most
			// 4 (20% of calls) or 6; the allies need 4 and keep at most 6 (25%) or 8. The maximum
			// is redrawn on every call.
			if(_sideToPlanFor == sides.Japan)
			{
				minKBSize = 3;
                double dRandKBSize = _gn.rand.NextDouble();
                if (dRandKBSize < 0.2)
                {
                    maxKBSize = 4;
                }
                else
                {
                    maxKBSize = 6;
                }
            }
			else
			{
				minKBSize = 4;
                double dRandKBSize = _gn.rand.NextDouble();
                if (dRandKBSize < 0.25)
                {
                    maxKBSize = 6;
                }
                else
                {
                    maxKBSize = 8;
                }
			}
            // Availability is cleared up front so that SetKidoButaiAvailable at the end reserves
            // the force's ships again. A force away from a friendly port returns early and stays
            // unavailable this turn.
            _bKBAvailable = false;
            if (tfKidoButai != null)
            {
                InPortList portList;
                IList<Ship> pickUpList;
                IList<Ship> tfKB = tfKidoButai;
                if ((tfKidoButai.location != null) && (tfKidoButai.location.side == tfKidoButai.side))
                {
                    portList = tfKidoButai.location.ShipsInPort;
                    pickUpList = portList;
                }
                else
                {
                    return;
                }
                // Refit: ships damaged past the trigger and carriers with fewer than half their
                // aircraft working go to the port list, and carriers beyond the maximum are
                // dropped in force order. Example: a maximum of 4 and six healthy carriers keep
                // the first four and send the fifth and sixth to port. The moves happen after the
                // loop, not while the force is being enumerated.
                uint uNumBigFlattopsAboard = 0;
                if((tfKidoButai.location != null) && (tfKidoButai.location.side == tfKidoButai.side))
                {
                    List<Ship> toRemove = new List<Ship>();
                    foreach (Ship ship in tfKidoButai)
                    {
                        if (ship.DamagePct > dTriggerLevelForDamagedShips)
                        {
                            toRemove.Add(ship);
                        }
                        else if (ship.IsCarrier && (ship.FunctionalAircraft < ship.MaxAircraft / 2))
                        {
                            toRemove.Add(ship);
                        }
                        else if (ship.IsCarrier && (uNumBigFlattopsAboard >= maxKBSize))
                        {
                            toRemove.Add(ship);
                        }
                        else if (ship.IsCarrier)
                        {
                            uNumBigFlattopsAboard++;
                        }
                    }
                    foreach (Ship ship in toRemove)
                    {
                        pickUpList.Add(ship);
                    }
                }
                // Too few carriers after the refit disbands the force. Otherwise, when short of
                // CAs, the force takes fast (over 27), lightly damaged line-of-battle ships from
                // port. It is still disbanded if the CA count stays below _numKidoButaiEscorts.
                if (tfKidoButai.NumCarriers < minKBSize)
                {
                    tfKidoButai.Disband();
                    tfKidoButai = null;
                }
				else
				{
					if(tfKidoButai.NumCA < _numKidoButaiEscorts)
					{
                        List<Ship> pickUps = new List<Ship>();
                        foreach (Ship ship in pickUpList)
                        {
                            if (ship.IsLineOfBattleType &&
                                ship.DamagePct < dTriggerLevelForDamagedShips &&
                                ship.FunctionalSpeed > 27)
                            {
                                pickUps.Add(ship);
                            }
                        }
                        foreach (Ship ship in pickUps)
                        {
                            tfKB.Add(ship);
                        }
					}
					if(tfKidoButai.NumCA < _numKidoButaiEscorts)
					{
                        tfKidoButai.Disband();
                        tfKidoButai = null;
					}
				}
            }
            else
            {
                // With no existing force, the first task force with more than 3 carriers and more
                // than 180 aircraft is adopted as it is.
                OOB oob = _gn.GetOOB(_sideToPlanFor);
                List<TaskForce> tfs = oob.taskForces;
                if (tfs != null)
                {
                    foreach (TaskForce tfIt in tfs)
                    {
                        if ((tfIt.NumCarriers > 3) && (tfIt.NumAircraft > 180))
                        {
                            tfKidoButai = tfIt;
                            break;
                        }
                    }
                }
                if (tfKidoButai == null)
                {
                    // Otherwise the owned port with the most carrier aircraft in port, above 150,
                    // is chosen. Replacing the current pick needs a strictly greater count, so
                    // ties keep the earlier location.
                    LocationList locList = _gn.GetLocationList();
                    Location locToUse = null;
                    uint uMinPlanes = 150;
                    foreach (Location loc in locList)
                    {
                        if (loc.side == _sideToPlanFor)
                        {
                            InPortList inPort = loc.ShipsInPort;
                            if (inPort.NumAircraft > uMinPlanes)
                            {
                                locToUse = loc;
                                uMinPlanes = inPort.NumAircraft;
                            }
                        }
                    }
                    if (locToUse != null)
                    {
                        InPortList inPort = locToUse.ShipsInPort;
                        // CVs are taken first, then CVLs fill up to the maximum. Each needs more
                        // than half its aircraft working, damage below the trigger and speed over
                        // 26.
                        List<Ship> shipsToFormUp = new List<Ship>();
                        uint uNumCarriersFound = 0;
                        foreach (Ship ship in inPort)
                        {
                            if ((uNumCarriersFound < maxKBSize) &&
                                (ship.Type == Ship.type.CV) &&
                                (ship.FunctionalAircraft > (ship.MaxAircraft / 2)) &&
                                (ship.DamagePct < dTriggerLevelForDamagedShips) &&
                                (ship.FunctionalSpeed > 26))
                            {
                                shipsToFormUp.Add(ship);
                                uNumCarriersFound++;
                            }
                        }
                        if (uNumCarriersFound < maxKBSize)
                        {
                            foreach (Ship ship in inPort)
                            {
                                if ((uNumCarriersFound < maxKBSize) &&
                                     (ship.Type == Ship.type.CVL) &&
                                     (ship.FunctionalAircraft > (ship.MaxAircraft / 2)) &&
                                     (ship.DamagePct < dTriggerLevelForDamagedShips) &&
                                     (ship.FunctionalSpeed > 26))
                                {
                                    shipsToFormUp.Add(ship);
                                    uNumCarriersFound++;
                                }
                            }
                        }
                        // The battleship and battlecruiser count is BellCurve2Dice times 4,
                        // truncated, so a draw of 0.6 allows 2. The cruiser count is at least
                        // _numKidoButaiEscorts. A ship taken as a heavy skips the cruiser test
                        // through continue.
                        uint uNumSupportShipsFound = 0;
                        uint uDesiredBtlShips = 0;
                        uDesiredBtlShips = (uint)(_gn.BellCurve2Dice() * 4.0);
                        uint uMinEscorts = Math.Max(_numKidoButaiEscorts,(uint)(_gn.BellCurve2Dice() * 4.0));
                        uint uNumEscortsFound = 0;
                        foreach (Ship ship in inPort)
                        {
                            if (uNumSupportShipsFound < uDesiredBtlShips)
                            {
                                if ((ship.Type == Ship.type.BB) || (ship.Type == Ship.type.BC))
                                {
                                    if ((ship.DamagePct < dTriggerLevelForDamagedShips) &&
                                        (ship.FunctionalSpeed > 26))
                                    {
                                        shipsToFormUp.Add(ship);
                                        uNumSupportShipsFound++;
                                        continue;
                                    }
                                }
                            }
                            if (uNumEscortsFound < uMinEscorts)
                            {
                                if ((ship.Type == Ship.type.CA) || (ship.Type == Ship.type.CL))
                                {
                                    if ((ship.DamagePct < dTriggerLevelForDamagedShips) &&
                                        (ship.FunctionalSpeed > 26))
                                    {
                                        shipsToFormUp.Add(ship);
                                        uNumEscortsFound++;
                                    }
                                }
                            }
                        }
                        // A force forms only with more carriers than the minimum, so Japan needs
                        // at least 4 carriers and the allies 5, plus at least two cruisers.
                        if (uNumCarriersFound > minKBSize && (uNumEscortsFound > 1))
                        {
                            tfKidoButai = new TaskForce();
                            oob.CreateTF(locToUse, tfKidoButai);
							if(_sideToPlanFor == sides.Japan)
							{
								tfKidoButai.name = "Striking Force";
							}
							else
							{
								tfKidoButai.name = "Fast Carriers";
							}
                            IList<Ship> pickUpList = tfKidoButai;
                            foreach (Ship ship in shipsToFormUp)
                            {
                                pickUpList.Add(ship);
                            }
                        }
                    }
                }
            }
            // Any surviving or newly formed force is made available, and its ships are reserved
            // out of its location's counters.
            if (tfKidoButai != null)
            {

                SetKidoButaiAvailable();
            }
        }

        public void DisbandAllTFs()
        {
            // Disbands every task force except tfKidoButai. CreateComputerActions calls this after
            // CheckForKidoButai, so only the kept carrier force survives into the new plan.
            OOB oob = _gn.GetOOB(_sideToPlanFor);
            // can't do this while enumerating
            List<TaskForce> tfsToDisband = new List<TaskForce>();
            foreach (TaskForce tf in oob.taskForces)
            {
                if (tf != tfKidoButai)
                {
                    tfsToDisband.Add(tf);
                }
            }
            foreach (TaskForce tf in tfsToDisband)
            {
                tf.Disband();
            }
        }

        protected void logAIReportTFAssignments()
        {
            // Logs each AI task force that has a destination. Execute calls this before and after
            // its work, so the log shows assignments on both sides of execution.
            LogAIOpenNode("TFMissions");
            OOB oobAI = _gn.GetOOB(_sideToPlanFor);
            if (oobAI != null)
            {
                List<TaskForce> tfsToLeaveSortedOut = new List<TaskForce>();
                foreach (TaskForce tf in oobAI.taskForces)
                {
                    if (tf.destination != null)
                    {
                        LogAIOpenNode("TF");
                        LogAIWriteAttribute("name", tf.name);
                        LogAIWriteAttribute("loc", tf.location.name);
                        LogAIWriteAttribute("target", tf.destination.name);
                        LogAIWriteAttribute("mission", tf.Mission.ToString());
                        LogAIWriteAttribute("ships", tf.NumShips.ToString());
                        LogAICloseNode();
                    }
                }
            }
            LogAICloseNode();
        }

        /// <summary>
        /// Turns the current Goals in this class into lower level AIOperations and AIActions
        /// </summary>
        public void Execute()
        {
            // Planned actions and operations run first. AllocateUnusedShips then sweeps healthy
            // ships still in port into patrol forces. After that, damaged ships are pulled from
            // non-critical task forces, and damaged ships in low-value ports are grouped and sent
            // to the default repair port.
            logAIStartLoggingExecute();
            logAIReportTFAssignments();
            foreach (AIAction act in _actionList)
            {
                act.Execute();
            }
            foreach (AIOperation op in _operationList)
            {
                op.Execute(tfKidoButai);
            }
            AllocateUnusedShips();
            PullDamagedShipsOutOfTFs();
            SendDamagedShipsToRepairPort();
            logAIReportTFAssignments();
            logAIEndLoggingExecute();
        }

        /****************************************************************
        * The List of Goals Manipulators
        * Here to provide a limited API of functionality and ownership for goals
        */
        #region Goals Manipulation

        public List<AIGoal> PlayerPermanentGoals
        {
            // Returns the allied list when the playing side is sides.Allies and the Japanese list
            // for any other value. ComputerOpponentPermanentGoals returns the opposite list under
            // the same test.
            get
            {
                if (_gn.PlayingSide == sides.Allies)
                {
                    return _PermanentAlliedGoals;
                }
                return _PermanentIJNGoals;
            }
        }

        public List<AIGoal> ComputerOpponentPermanentGoals
        {
            get
            {
                if (_gn.PlayingSide == sides.Allies)
                {
                    return _PermanentIJNGoals;
                }
                return _PermanentAlliedGoals;
            }
        }

        /// <summary>
        /// Adds the goal's side to the GameNode's list of permanent Goals to pursue
        /// </summary>
        public void AddPermanentGoal(AIGoal goal)
        {
            // Files the goal under its own side. Null goals and goals for any side other than
            // Allies or Japan are dropped without notice.
            if (goal != null)
            {
                if (goal._side == sides.Allies)
                {
                    _PermanentAlliedGoals.Add(goal);
                }
                else if (goal._side == sides.Japan)
                {
                    _PermanentIJNGoals.Add(goal);
                }
            }
        }

        /// <summary>
        /// Any side other than Allies searches the Japanese list. Returns the first goal whose name
        /// matches exactly, or null.
        /// </summary>
        public AIGoal GetPermanentGoalByName(sides side, string sName)
        {
            List<AIGoal> permGoals;
            if (side == sides.Allies)
            {
                permGoals = _PermanentAlliedGoals;
            }
            else
            {
                permGoals = _PermanentIJNGoals;
            }
            foreach (AIGoal goal in permGoals)
            {
                if (goal._Name == sName)
                {
                    return goal;
                }
            }
            return null;
        }

        /// <summary>
        /// Same selection rule as the permanent-goal properties, applied to the transient lists.
        /// </summary>
        public List<AIGoal> PlayerTransientGoals
        {
            get
            {
                if (_gn.PlayingSide == sides.Allies)
                {
                    return _TransientAlliedGoals;
                }
                return _TransientIJNGoals;
            }
        }

        public List<AIGoal> ComputerOpponentTransientGoals
        {
            get
            {
                if (_gn.PlayingSide == sides.Allies)
                {
                    return _TransientIJNGoals;
                }
                return _TransientAlliedGoals;
            }
        }

        /// <summary>
        /// Adds the goal's side to the GameNode's list of transient Goals to pursue
        /// </summary>
        public void AddTransientGoal(AIGoal goal)
        {
            // Logs the goal before filing it by side, with the same null and side filtering as
            // AddPermanentGoal.
            if (goal != null)
            {
                goal.logAI(this);
                if (goal._side == sides.Allies)
                {
                    _TransientAlliedGoals.Add(goal);
                }
                else if (goal._side == sides.Japan)
                {
                    _TransientIJNGoals.Add(goal);
                }
            }
        }

        public void ClearAllTransientGoals()
        {
            _TransientAlliedGoals.Clear();
            _TransientIJNGoals.Clear();
        }

        public void CreateTransientGoals()
        {
            // Asks every permanent goal of both sides, Japanese first, to create its transient
            // goals. PlanGoals empties the transient lists just before this, so they hold only
            // this turn's goals.
            foreach (AIGoal goal in _PermanentIJNGoals)
            {
                goal.CreateTransientGoals();
            }
            foreach (AIGoal goal in _PermanentAlliedGoals)
            {
                goal.CreateTransientGoals();
            }
        }

        #endregion

        #region Scoring Functionalty
        public void ClearAllLocationAIScores()
        {
            // Creates fresh sorted lists, which SortLocationsByAvailForces later only clears. Each
            // location's scores are cleared, its available ships recomputed and its expected
            // player factors updated before any scoring runs.
            LocationsByAvailForces = new SortedList<double, Location>();
            LocationsByAvailForcesHighToLow = new List<Location>();
            LocationsByAvailFastForces = new SortedList<double, Location>();
            LocationsByAvailFastForcesHighToLow = new List<Location>();
            LocationList locList = _gn.GetLocationList();
            if (locList != null)
            {
                foreach (Location locItem in locList)
                {
                    locItem.ClearAIScores();
                    locItem.CalcAvailableShips();
                    locItem.AITrackPlayerFactorsAssignedNextTurn();
                }
            }
        }


        public void SortLocationsByAvailForces()
        {
            // Keys are available ship value plus 0.1 per available LST, and locations with nothing
            // available are left out. A taken key is nudged up by 0.1 until unique, so two
            // locations at 12 sort as 12 and 12.1. Callers run CheckForKidoButai first, so a
            // reserved carrier force's ships are already subtracted from these values.
            logAIWriteEvent("Sorting Locations");
            LocationsByAvailForces.Clear();
            LocationsByAvailForcesHighToLow.Clear();
            LocationsByAvailFastForces.Clear();
            LocationsByAvailFastForcesHighToLow.Clear();
            ClearSourcesRejected();
            LocationList locList = _gn.GetLocationList();
            if (locList != null)
            {
                foreach (Location locItem in locList)
                {
                    if (locItem.side == _sideToPlanFor)
                    {
                        // note that zero actually means something on these scores so don't want zeroing out
                        double doubleScore = locItem._availableShipValue + locItem._availableLST * 0.1;
                        if (doubleScore > 0)
                        {
                            while (LocationsByAvailForces.ContainsKey(doubleScore))
                            {
                                doubleScore += 0.1;
                            }
							LocationsByAvailForces.Add(doubleScore, locItem);
                        }
                        doubleScore = locItem._availableFastShipValue;
                        if (doubleScore > 0)
                        {
                            while (LocationsByAvailFastForces.ContainsKey(doubleScore))
                            {
                                doubleScore += 0.1;
                            }
                            LocationsByAvailFastForces.Add(doubleScore, locItem);
                        }
                    }
                }
                // SortedList.Values is ascending, so inserting each location at index 0 produces
                // descending lists with the strongest source first.
                IList<Location> locs = LocationsByAvailForces.Values;
                foreach (Location loc in locs)
                {
                    LocationsByAvailForcesHighToLow.Insert(0, loc);
                }
                locs = LocationsByAvailFastForces.Values;
                foreach (Location loc in locs)
                {
                    LocationsByAvailFastForcesHighToLow.Insert(0, loc);
                }
            }
        }

        public double OffenseDefenseBalance
        {
            get
            {
                // Divides own defend scores in ScoreLocations and enemy scores in
                // CalcDesiredForces. Japan starts at 3.0, falls by a third per turn from turn 7 to
                // 1.0 at turn 12, then by 1/40 per turn: 0.975 at turn 13, 0 at turn 52 and
                // negative after. The allies use 0.5 before turn 7, 1.0 through turn 17 and 2.0
                // after. Callers skip the division when the balance is not positive.
                if (_sideToPlanFor == sides.Japan)
                {
                    if (_gn.turn < 7)
                    {
                        return 3.0;
                    }
                    else if (_gn.turn < 13)
                    {
                        return (3.0 - (((double)_gn.turn - 6.0) / 3.0));
                    }
                    else
                    {
                        return (1.0 - (((double)_gn.turn - 12.0) / 40.0));
                    }
                }
                else
                {
                    if (_gn.turn < 7)
                    {
                        return 0.5;
                    }
                    else if (_gn.turn < 18)
                    {
                        return 1.0;
                    }
                    else
                    {
                        return 2.0;
                    }
                }
            }
            set
            {
            }
        }

		/// <summary>
		/// Sets the LOC display list and each of the list's scores.
		/// </summary>
        public void ScoreLocations()
        {
            // All four goal lists score first; the loops below then rebalance defense against
            // offense.
            foreach (AIGoal goal in _PermanentIJNGoals)
            {
                goal.ScoreLocations();
            }
            foreach (AIGoal goal in _PermanentAlliedGoals)
            {
                goal.ScoreLocations();
            }
            foreach (AIGoal goal in _TransientIJNGoals)
            {
                goal.ScoreLocations();
            }
            foreach (AIGoal goal in _TransientAlliedGoals)
            {
                goal.ScoreLocations();
            }
            string sMessage;
            
            // dKluge totals the raw scores before the defend scores are reshaped, and dDenominator
            // totals them after. Own locations surrounded by friendly bases drop to 1, and other
            // own locations are divided by OffenseDefenseBalance.
            double dTotalOfScores = 0;
            double dDenominator = 0;
            double dKluge = 0;
            LocationList locList = _gn.GetLocationList();
            foreach (Location locItem in locList)
            {
                if (locItem.side == _sideToPlanFor)
                {
                    dKluge += locItem._DefendScore;
                    if (locItem.SurroundedByFriendlyBases())
                    {
                        locItem._DefendScore = 1;
                    }
                    else if (OffenseDefenseBalance > 0)
                    {
                        locItem._DefendScore = locItem._DefendScore / OffenseDefenseBalance;
                    }
                    dDenominator += locItem._DefendScore;
                }
                else
                {
                    dKluge += locItem._AttackScore;
                    dDenominator += locItem._AttackScore;
                }
            }
            // Scaling every score by raw/adjusted keeps the grand total unchanged while shifting
            // weight. Example: defend 30 and attack 30 with balance 3 give raw 60 and adjusted 10
            // + 30 = 40, so d = 1.5, defend becomes 15 and attack 45, still 60 in total. With a
            // non-positive denominator, d is the raw total itself.
            double d = dKluge;
            if (dDenominator > 0)
            {
                d = dKluge / dDenominator;
            }
            LogAIOpenNode("InitialScoring");
            foreach (Location locItem in locList)
            {
                if (locItem.side == _sideToPlanFor)
                {
                    locItem._DefendScore = locItem._DefendScore * d;
                    
                }
                else
                {
                    locItem._AttackScore = locItem._AttackScore * d;
                }
                // A failure while logging one location is written as an error attribute, and the
                // loop continues.
                try
                {
                    if (locItem.side == _sideToPlanFor)
                    {
                        logAIWriteEvent(locItem.name + " Defend: " + locItem._DefendScore.ToString());
                    }
                    else
                    {
                        logAIWriteEvent(locItem.name + " Attack: " + locItem._AttackScore.ToString());
                    }
                }
                catch (Exception err)
                {
                    sMessage = err.Message;
                    LogAIWriteAttribute("error", sMessage);
                }
            }
            LogAICloseNode();
        }
        #endregion

        #region General Helpers
        /// <summary>
        /// Return an ArrayList of Location whose side matches the side
        /// given and which supplement landing forces
        /// </summary>
        public List<Location> InvasionPortForSide(sides side)
        {
            // Returns every location where at least one LST of the given side is present, in map
            // order.
            LocationList locList = _gn.GetLocationList();
            List<Location> invasionports = new List<Location>();
            foreach (Location loc in locList)
            {
                if (loc.ShipsOfTypePresent(side,Ship.type.LST) > 0)
                {
                    invasionports.Add(loc);
                }
            }
            return (invasionports);
        }

        public List<Location> GetSortedComputerObjectiveList()
        {
            // Copies ComputerObjectiveList into a new list in descending order, so callers can
            // reorder or remove entries without touching the sorted source. SortComputerObjectives
            // must have run first.
            List<Location> tmpList = new List<Location>();
            IList<Location> temp = ComputerObjectiveList.Values;
            foreach (Location loc in temp)
            {
                tmpList.Insert(0, loc);
            }
            return tmpList;
        }

        public void SortComputerObjectives()
        {
            // Every location is keyed by its score for _gn.OtherSide, including zero and negative
            // scores, with equal keys nudged up by 0.1. The total of the playing side's scores is
            // kept as the denominator for the enemy potential estimates.
            ComputerObjectiveList = new SortedList<double, Location>();
            _PlayerTotalObjectiveScore = 0.0;
            double score;
            LocationList locList = _gn.GetLocationList();
            foreach (Location loc in locList)
            {
                score = loc.AIScoreForSide(_gn.OtherSide);
                while (ComputerObjectiveList.ContainsKey(score))
                {
                    score = score + 0.1;
                }
                ComputerObjectiveList.Add(score, loc);
                _PlayerTotalObjectiveScore += loc.AIScoreForSide(_gn.PlayingSide);
            }
        }

        public double AIOverallForceOdds
        {
            get
            {
                // Ratio of AI force to player force. Returns 999 when the player estimate is zero,
                // which avoids a division by zero.
                if (_PotentialPlayerForces > 0)
                {
                    return _AIForceTotal / _PotentialPlayerForces;
                }
                return 999;
            }
        }

        public double PotentialForcesForSide(sides sideToCheck)
        {
            if (sideToCheck == _sideToPlanFor)
            {
                return _AIForceTotal;
            }
            return _PotentialPlayerForces;
        }

        public void CalcPotentialAIForces()
        {
            // Sums the AIValue of every ship in _gn.OtherSide's OOB that has arrived by this turn
            // and is less than half damaged. A missing OOB leaves the total at zero.
            _AIForceTotal = 0;
            OOB oobEnemy = _gn.GetOOB(_gn.OtherSide);
            if (oobEnemy == null)
            {
                return;
            }
            foreach (Element leaf in oobEnemy.children)
            {
                if (leaf is Ship)
                {
                    Ship ship = leaf as Ship;
                    if (ship.Arrives <= _gn.turn && (ship.DamagePct < 0.5))
                    {
                        _AIForceTotal += ship.AIValue;
                    }
                }
            }
        }

        public void CalcPotentialPlayerForces()
        {
            // Counts the playing side's arrived ships that are less than half damaged, at fixed
            // weights: CV 18 and CVL 6 only with more than half their aircraft working, BB 6, BC
            // 4, CA 2, CL 1, and everything else 0. Carrier air is tracked separately as
            // MaxAircraft/4.5, so a 90-aircraft carrier adds 20.
            _PotentialPlayerForces = 0;
            _PotentialPlayerCarrierForces = 0;
            OOB oobPlayer = _gn.GetOOB(_gn.PlayingSide);
            if (oobPlayer == null)
            {
                return;
            }
            foreach (Element leaf in oobPlayer.children)
            {
                if (leaf is Ship)
                {
                    Ship ship = leaf as Ship;
                    if (ship.Arrives <= _gn.turn && (ship.DamagePct < 0.5))
                    {
                        switch (ship.Type)
                        {
                            case Ship.type.LST:
                                break;
                            case Ship.type.CV:
                                if (ship.FunctionalAircraft > (ship.MaxAircraft / 2))
                                {
                                    _PotentialPlayerForces += 18;
                                    _PotentialPlayerCarrierForces += ship.MaxAircraft / 4.5;
                                }
                                break;
                            case Ship.type.CVL:
                                if (ship.FunctionalAircraft > (ship.MaxAircraft / 2))
                                {
                                    _PotentialPlayerForces += 6;
                                    _PotentialPlayerCarrierForces += ship.MaxAircraft / 4.5;
                                }
                                break;
                            case Ship.type.BB:
                                _PotentialPlayerForces += 6;
                                break;
                            case Ship.type.BC:
                                _PotentialPlayerForces += 4;
                                break;
                            case Ship.type.CA:
                                _PotentialPlayerForces += 2;
                                break;
                            case Ship.type.CL:
                                _PotentialPlayerForces += 1;
                                break;
                            default:
                                _PotentialPlayerForces += 0;
                                break;
                        }
                    }
                }
            }
        }

        protected double KidoButaiAirFactorsAvailableAt(Location loc)
        {
            // Air value of tfKidoButai when it sits at loc with no mission: its ship value minus 6
            // per BB and 2 per CA, floored at 0. Example: a value of 100 with 2 BB and 3 CA gives
            // 82.
            double returnVal = 0.0;
            if ((tfKidoButai != null) &&
                (tfKidoButai.location == loc) &&
                (tfKidoButai.Mission == ShipGroup.MissionType.None))
            {
                returnVal = tfKidoButai.AIShipValue();
                returnVal = returnVal - (tfKidoButai.NumBB * 6 + tfKidoButai.NumCA * 2);
                if (returnVal < 0.0)
                {
                    returnVal = 0.0;
                }
            }
            return returnVal;
        }

        public double KidoButaiTotalFactorsAvailableAt(Location loc)
        {
            // Whole ship value of tfKidoButai under the same location and idle-mission test, else
            // 0.
            double returnVal = 0.0;
            if ((tfKidoButai != null) && 
                (tfKidoButai.location == loc) && 
                (tfKidoButai.Mission == ShipGroup.MissionType.None))
            {
                returnVal = tfKidoButai.AIShipValue();
            }
            return returnVal;
        }

        protected IList<Location> GetPossibleSources(Location locDst, 
                                              double dRequiredCarrierFactors, 
                                              bool bIncludeHeavies,
                                              bool bRequireTransports)
        {
            // Scores every owned location as a source for a mission to locDst. A source must have
            // LSTs when transports are required, and enough air (idle tfKidoButai air plus the
            // location's carrier forces) unless no air is required. Its forces are tfKidoButai
            // plus either all available or strike forces, weighted by the path's combat
            // efficiency, and only fully Ok paths count. Fuel range is 4600 with transports and
            // 12000 otherwise. The returned values are ascending, so the best source is last.
            SortedList<double, Location> possibles = new SortedList<double, Location>();
            LocationList allLocs = _gn.GetLocationList();
            uint uMaxFuel = (uint)(bRequireTransports ? 4600 : 12000);
            AStar.AStar pathFinder = new AStar.AStar();
            double dFriendlyAirFactors = 0;
            foreach (Location locSrc in allLocs)
            {
                if (locSrc._side == _sideToPlanFor)
                {
                    dFriendlyAirFactors = KidoButaiAirFactorsAvailableAt(locSrc) + locSrc.AvailableCarrierForces();
                    if (((locSrc._availableLST > 0) || (!bRequireTransports)) &&
                        ((dFriendlyAirFactors >= dRequiredCarrierFactors) || (dRequiredCarrierFactors == 0)))
                    {
                        double dFriendlyForces = KidoButaiTotalFactorsAvailableAt(locSrc);
                        if (bIncludeHeavies)
                        {
                            dFriendlyForces += locSrc.TotalAvailableForces();
                        }
                        else
                        {
                            dFriendlyForces += locSrc.AvailableStrikeForces();
                        }
                        PathChecker checker = new PathChecker(_sideToPlanFor,
                                                              locSrc,
                                                              uMaxFuel);
                        List<IPathable> path = pathFinder.FindPath(locSrc, locDst, checker);
                        PathStepType pathType;

                        if (path != null)
                        {
                            pathType = checker.CheckEntirePath(path, locDst);
                            if (pathType == PathStepType.Ok)
                            {
                                double dWeight = checker.CalcCombatEfficiency(_gn.turn,
                                                                          locSrc,
                                                                          locDst,
                                                                          locSrc.Nationality);
                                double dForcesAvailableByWeight = dFriendlyForces * dWeight;
                                if (dForcesAvailableByWeight > 0)
                                {
                                    // Nudging equal weighted values up by 0.1 stops one source
                                    // from colliding with another's key in the sorted list.
                                    while (possibles.ContainsKey(dForcesAvailableByWeight))
                                    {
                                        // make sure we have a unique key
                                        dForcesAvailableByWeight += 0.1;
                                    }
                                    try
                                    {
                                        possibles.Add(dForcesAvailableByWeight, locSrc);
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return (possibles.Values);
        }

        /// <summary>
        /// Find the loc where the landing ship should look to meet an invasion
        /// </summary>
        public Location FindLocWithTransports(Location locDst, bool bWithEscorts)
        {
            // Scans sources strongest first. With escorts it stops at the first location holding
            // LSTs; without escorts it keeps overwriting, so it returns the weakest location that
            // has LSTs. Returns null when the list is missing or no location has LSTs.
            Location bestcandidate = null;

            if(LocationsByAvailForcesHighToLow != null)
            {
                foreach(Location locsource in LocationsByAvailForcesHighToLow)
                {
                    if (locsource._availableLST > 0)
                    {
                        bestcandidate = locsource;
                        if (bWithEscorts)
                        {
                            break;
                        }
                    }
                }
            }
            return(bestcandidate);
        }

        public void ClearSourcesRejected()
        {
            if (sourcesRejected != null)
            {
                sourcesRejected.Clear();
            }
        }

        /// <summary>
        /// Rejected sources are skipped by GetLocOfBestForceForMission until the next
        /// SortLocationsByAvailForces clears the list. Null is ignored, and the list is created on
        /// first use.
        /// </summary>
        public void AddRejectedSource(Location locRejected)
        {
            if (sourcesRejected == null)
            {
                sourcesRejected = new List<Location>();
            }
            if (locRejected != null)
            {
                sourcesRejected.Add(locRejected);
            }
        }

        private bool WasSourceRejected(Location loc)
        {
            if (sourcesRejected != null)
            {
                if (sourcesRejected.Contains(loc))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Find loc where main ship forces should come from for a given mission
        /// </summary>
        /// <param name="locDst">Where the Mission is targeted</param>
        /// <param name="bAllowFailedPathing">whether sources without a valid path may be used</param>
        /// <param name="dRequiredCarrierFactors">carrier factors the mission requires</param>
        /// <param name="bIncludeHeavies">whether or not battleships and cruisers should be considered for attack usage</param>
        /// <param name="bRequireTransports">whether to require transports (e.g., for an invasion)</param>
        /// <param name="bUseMinimalForce">whether the source must have light ships available</param>
        public Location GetLocOfBestForceForMission(Location locDst, 
                                                    bool bAllowFailedPathing, 
                                                    double dRequiredCarrierFactors, 
                                                    bool bIncludeHeavies,
                                                    bool bRequireTransports,
                                                    bool bUseMinimalForce)
        {
            // With bAllowFailedPathing, the search falls back to the older strongest-first scan,
            // which then does no path checks and ignores rejected sources. Otherwise candidates
            // from GetPossibleSources are walked from the best weighted value down, skipping
            // rejected ones. A minimal-force mission also skips sources with no CVL, CL or CA
            // available. Returns null when nothing qualifies.
            Location bestcandidate = null;
            if (bAllowFailedPathing)
            {
                // need to use the old path checking to get least amount of compromise there
                bestcandidate = GetLocOfBestForceForMissionOld(locDst, bAllowFailedPathing, dRequiredCarrierFactors, bIncludeHeavies, bRequireTransports);
            }
            else
            {
                IList<Location> sortedLocBySourceValue = GetPossibleSources(locDst, dRequiredCarrierFactors, bIncludeHeavies, bRequireTransports);
                if ((sortedLocBySourceValue != null) && (sortedLocBySourceValue.Count > 0))
                {
                    for (int locIndex = sortedLocBySourceValue.Count - 1; locIndex >= 0; locIndex--)
                    {
                        if (!WasSourceRejected(sortedLocBySourceValue[locIndex]))
                        {
                            if (bUseMinimalForce)
                            {
                                // if we're doing a minimimal force operation, we need to make sure that we have ships and not just aircraft...
                                if ((sortedLocBySourceValue[locIndex]._availableCVL <= 0) &&
                                     (sortedLocBySourceValue[locIndex]._availableCL <= 0) &&
                                     (sortedLocBySourceValue[locIndex]._availableCA <= 0))
                                {
                                    continue;
                                }
                                bestcandidate = sortedLocBySourceValue[locIndex];
                                break;
                            }
                            bestcandidate = sortedLocBySourceValue[locIndex];
                            break;
                        }
                    }
                }
                else
                {
                    bestcandidate = null;
                }
            }
            return bestcandidate;
        }

        public Location GetLocOfBestForceForMissionOld(Location locDst,
                                    bool bAllowFailedPathing,
                                    double dRequiredCarrierFactors,
                                    bool bIncludeHeavies,
                                    bool bRequireTransports)
        {
            // Walks sources strongest first and keeps the one with the largest force as computed
            // here, which may differ from the sort key, so a later entry wins only on a strictly
            // larger value. Starting at -0.1 lets a source with zero forces still qualify. Only
            // the location's own carrier forces count toward the air requirement.
            Location bestcandidate = null;
            double dnumforcebest = -0.1;
            double dnumforcenow = 0;
            PathStepType pathType;
            bool bCanAccess;
           
            foreach (Location locmove in LocationsByAvailForcesHighToLow)
            {
                if (bIncludeHeavies)
                {
                    dnumforcenow = locmove.TotalAvailableForces();
                }
                else
                {
                    dnumforcenow = locmove.AvailableStrikeForces();
                }
                if ((dnumforcenow > dnumforcebest) && 
                    (locmove.AvailableCarrierForces() >= dRequiredCarrierFactors) &&
                    ((locmove._availableLST > 0) || (!bRequireTransports)))
                {
                    if (bAllowFailedPathing)
                    {
                        dnumforcebest = dnumforcenow;
                        bestcandidate = locmove;
                    }
                    else
                    {
                        bCanAccess = false;
                        uint uMaxFuel = (uint)(bRequireTransports ? 4600 : 12000);
                        PathChecker checker = new PathChecker(_sideToPlanFor,
                                                              locmove,
                                                              uMaxFuel);
                        // a new pather for each check, so one bad path find can't spoil the rest
                        AStar.AStar pathFinder = new AStar.AStar();
                        List <IPathable> path = pathFinder.FindPath(locmove, locDst, checker);
                        if (path != null)
                        {
                            pathType = checker.CheckEntirePath(path, locDst);
                            // A path that ends beyond range is still accepted when the move is to
                            // one of the AI side's own locations.
                            if (pathType == PathStepType.Ok)
                            {
                                bCanAccess = true;
                            }
                            else if ((pathType == PathStepType.BeyondRange) && 
                                     (locDst.side == _sideToPlanFor))
                            {
                                bCanAccess = true;
                            }
                        }
                        if (bCanAccess)
                        {
                            dnumforcebest = dnumforcenow;
                            bestcandidate = locmove;
                        }
                    }
                }
            }
            return (bestcandidate);
        }

        protected Location GetLocOfBestStrikingForce(Location locDst, bool bInvade, bool bIgnoreAC)
        {
            // A strike source needs carrier forces equal to a quarter of the target's airplanes
            // when the target is not the AI's, so 48 airplanes require 12. Heavies are excluded,
            // and transports are required only for an invasion.
            double dRequiredAir = 0;
            if (locDst.side != _sideToPlanFor)
            {
                dRequiredAir = locDst.Airplanes / 4;
            }
            return GetLocOfBestForceForMission(locDst, false, bIgnoreAC ? 0.0 : dRequiredAir, false, bInvade, false);
        }

        protected Location GetLocOfBestDefendingForce(Location locDst, bool bIgnoreAC)
        {
            // A defence source needs 6 carrier factors less a quarter of the target's own
            // airplanes, so 16 airplanes leave 2 and 24 or more require none. Heavies count, and
            // no transports are needed.
            double dRequiredAir = 6;
            if (locDst.side == _sideToPlanFor)
            {
                dRequiredAir = dRequiredAir - locDst.Airplanes / 4;
            }
            return GetLocOfBestForceForMission(locDst, false, bIgnoreAC ? 0.0 : dRequiredAir, true, false, false);
        }

       

        /// <summary>
        /// figure out the nearest location to a target aiLocation 
        /// that is friendly; should not include the start pos
        /// </summary>
        /// <param name="locStart"></param>
        /// <param name="locDest"> 
        /// the end of the circle you'll be expanding around
        /// </param>
        /// <returns></returns>
        public Location GetNearestFriendlyLocFrom(Location locStart, Location locDest)
        {
            // If no full path exists, the pathfinder's nearest partial path is used instead. The
            // last friendly location along the path, as judged by the checker, is returned.
            Location locRetVal = null;
            PathChecker checker = new PathChecker(_sideToPlanFor, locStart, 12000);
            AStar.AStar pathFinder = new AStar.AStar();
            List<IPathable> path = pathFinder.FindPath(locStart, locDest, checker);
            if (path == null)
            {
                path = pathFinder.NearestPath();
            }
            locRetVal = checker.FindLastFriendlyLocOnPath(path);

            return locRetVal;
        }
        #endregion

        /// <summary>
        /// Writes both sides' permanent goals, each list under its own node.
        /// </summary>
        private void logAIWritePermanentGoalList()
        {
            LogAIOpenNode("PermanentGoalList");
            LogAIWriteAttribute("side", sides.Japan.ToString());
            foreach (AIGoal goal in _PermanentIJNGoals)
            {
                goal.logAI(this);
            }
            LogAICloseNode();

            LogAIOpenNode("PermanentGoalList");
            LogAIWriteAttribute("side", sides.Allies.ToString());
            foreach (AIGoal goal in _PermanentAlliedGoals)
            {
                goal.logAI(this);
            }
            LogAICloseNode();
        }

        /// <summary>
        /// Logs each objective with its owner, criticality and both sides' scores, in the order
        /// given.
        /// </summary>
        protected void logAIWriteObjectiveList(List<Location> locList)
        {
            LogAIOpenNode("ObjectiveList");
            foreach (Location loc in locList)
            {
                LogAIOpenNode("Objective");
                LogAIWriteAttribute("loc", loc.name);
                LogAIWriteAttribute("side", loc.side.ToString());
                LogAIWriteAttribute("critical", loc.IsCriticalForAI.ToString());
                LogAIWriteAttribute("IJNScore", loc.AIScoreForSide(sides.Japan).ToString());
                LogAIWriteAttribute("AlliedScore", loc.AIScoreForSide(sides.Allies).ToString());
                LogAICloseNode();
            }
            LogAICloseNode();
        }

        protected void logAIStartLoggingCreateActions()
        {
            LogAIOpenNode("CreateActions");
        }

        protected void logAIEndLoggingCreateActions()
        {
            LogAICloseNode();
        }

        /// <summary>
        /// Records one action's mission, the factors needed and the per-type allocation, plus its
        /// task force when one is assigned.
        /// </summary>
        protected void logAIWriteCreateMission(AIAction aiAction)
        {
            LogAIOpenNode("AIAction");
            LogAIWriteAttribute("target", aiAction._target.name);
            LogAIWriteAttribute("source", aiAction._loc.name);
            LogAIWriteAttribute("mission", aiAction._mission.ToString());
            LogAIWriteAttribute("needed", aiAction._numShipFactorsNeeded.ToString());
            LogAIWriteAttribute("CV", aiAction._allocatedCV.ToString());
            LogAIWriteAttribute("CVL", aiAction._allocatedCVL.ToString());
            LogAIWriteAttribute("BB", aiAction._allocatedBB.ToString());
            LogAIWriteAttribute("BC", aiAction._allocatedBC.ToString());
            LogAIWriteAttribute("CA", aiAction._allocatedCA.ToString());
            LogAIWriteAttribute("CL", aiAction._allocatedCL.ToString());
            if (aiAction._tfAssigned != null)
            {
                LogAIWriteAttribute("tfAssigned", aiAction._tfAssigned.name);
            }
            LogAICloseNode();
        }
        
        protected void logAIStartLoggingExecute()
        {
            LogAIOpenNode("Execute");
        }

        protected void logAIEndLoggingExecute()
        {
            LogAICloseNode();
        }
 
        /// <summary>
        /// Estimates player strength heading for loc. It starts from the whole potential, or from
        /// loc's share of the total player score times a random factor of 0.5 to 1.5: potential
        /// 100, score 20 of 200 and factor 1.0 give 10. Observed factors then pull the estimate:
        /// above it, (4×obs + est)/5, so 30 gives 26; between 0 and it, (obs + 2×est)/3. Above 250
        /// potential, the result is replaced by score×potential/250.
        /// </summary>
        protected double EnemyPotential(Location loc)
        {
            double dRetVal = _PotentialPlayerForces;
                if (_PlayerTotalObjectiveScore > 0)
                {
                    dRetVal = (_PotentialPlayerForces * (0.5 + _gn.rand.NextDouble()) * loc.AIScoreForSide(_gn.PlayingSide)) / _PlayerTotalObjectiveScore;
                }
                if (loc.AIWeightedPlayerFactorsAssigned > dRetVal)
                {
                    dRetVal = (4.0 * loc.AIWeightedPlayerFactorsAssigned + dRetVal) / 5.0;
                }
                else if (loc.AIWeightedPlayerFactorsAssigned > 0)
                {
                    dRetVal = (loc.AIWeightedPlayerFactorsAssigned + 2.0 * dRetVal) / 3.0;
                }
                if (_PotentialPlayerForces > 250)
                {
                    dRetVal = (loc.AIScoreForSide(_gn.PlayingSide) * _PotentialPlayerForces / 250.0);
                }
            return dRetVal;
        }

		/// <summary>
		/// Applies the same random share to the player's carrier air, then adds a fifth of loc's
		/// airplanes when the AI side does not own it, so 40 airplanes add 8.
		/// </summary>
		protected double EnemyAirPotential(Location loc)
		{
            double dRetVal = _PotentialPlayerCarrierForces;
            if (_PlayerTotalObjectiveScore > 0)
            {
                dRetVal = (_PotentialPlayerCarrierForces * (0.5 + _gn.rand.NextDouble()) * loc.AIScoreForSide(_gn.PlayingSide)) / _PlayerTotalObjectiveScore;
            }
            if (loc.side != _sideToPlanFor)
            {
                dRetVal += (double)loc.Airplanes / 5.0;
            }
            return dRetVal;
        }

        /// <summary>
        /// An active script sets aggressiveness for every location, critical ones included.
        /// Otherwise own locations get 1.0. Japan attacks at 0.9 before turn 6, 0.8 through turn 17
        /// and 0.6 after; the allies attack at 0.6 before turn 12 and 0.8 after. Locations critical
        /// for the AI are raised to 1.0.
        /// </summary>
        protected double AIAggressiveness(Location loc)
        {
			if (_activeScript != null)
			{
				return _activeScript.GetAggressivenessForOperation(loc);
			}
			double retval = 0;
				if (loc.side == _sideToPlanFor)
				{
					retval = 1.0;
				}
				else
				{
					if (_sideToPlanFor == sides.Japan)
					{
						retval = 0.5;
						if (_gn.turn < 6)
						{
							retval = 0.9;
						}
						else if (_gn.turn < 18)
						{
							retval = 0.8;
						}
						else
						{
							retval = 0.6;
						}
					}
					else
					{
						retval = 0.5;
						if (_gn.turn < 12)
						{
							retval = 0.6;
						}
						else
						{
							retval = 0.8;
						}
					}
				}
            if (loc.IsCriticalForAI)
            {
                retval = 1.0;
            }
			return retval;
        }

        /// <summary>
        /// Applies the auto-patrol to both sides' OOBs.
        /// </summary>
        public void AutoPatrolUnassignedPlayerTF()
        {
            AutoPatrolUnassignedTFForside(sides.Allies);
            AutoPatrolUnassignedTFForside(sides.Japan);
        }

        /// <summary>
        /// Task forces without a mission are set to patrol where they already are, with no path,
        /// not critical and not marked as assigned by the player this turn.
        /// </summary>
        public void AutoPatrolUnassignedTFForside(sides side)
        {
            OOB oob = _gn.GetOOB(side);
            if (oob != null)
            {
                foreach (TaskForce tfIt in oob.taskForces)
                {
                    if ((tfIt.Mission == ShipGroup.MissionType.None))
                    {
                        tfIt.destination = tfIt.location;
                        tfIt.MissionPath = null;
                        tfIt.Mission = ShipGroup.MissionType.Patrol;
                        tfIt.MissionIsCritical = false;
                        tfIt._playerAssignedMissionThisTurn = false;
                    }
                }
            }
        }

        /// <summary>
        /// For each owned location that is not frozen, gathers every non-LST ship in port below the
        /// damage trigger into one new patrol task force for that location, created in
        /// _gn.OtherSide's OOB. Execute calls this after actions and operations have run.
        /// </summary>
        protected void AllocateUnusedShips()
        {
            LocationList locList = _gn.GetLocationList();
            OOB oobAI = _gn.GetOOB(_gn.OtherSide);
            foreach (Location loc in locList)
            {
                if (loc.side == _sideToPlanFor && !loc.FreezeForces)
                {
                    InPortList portList = loc.ShipsInPort;
                    List<Ship> pickUps = new List<Ship>();
                    foreach (Ship ship in portList)
                    {
                        if (ship.Type != Ship.type.LST && ship.DamagePct < dTriggerLevelForDamagedShips)
                        {
                            pickUps.Add(ship);
                        }
                    }
                    if (pickUps.Count > 0)
                    {
                        TaskForce tf = oobAI.CreateTF(loc, null);
                        IList<Ship> tfAdd = tf;
                        foreach (Ship ship in pickUps)
                        {
                            tfAdd.Add(ship);
                        }
                        pickUps.Clear();
                        tf.destination = loc;
                        tf.Mission = ShipGroup.MissionType.Patrol;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first element of the list passed in, whose name marks it as ordered least
        /// important first; null for a null or empty list.
        /// </summary>
        protected AIAction LeastImportantAction(List<AIAction> reverseList)
        {
            if(reverseList!=null)
            {
                if (reverseList.Count > 0)
                {
                    return reverseList[0];
                }
            }
            return null;
        }

        protected AIOperation LeastImportantOperation(List<AIOperation> reverseList)
        {
            if (reverseList != null)
            {
                if (reverseList.Count > 0)
                {
                    return reverseList[0];
                }
            }
            return null;
        }

        /// <summary>
        /// The next 4 routines are clunky and complex, so need a brief explanation
        /// The original design was a simple cumulative target where forces were allocated
        /// this led to heavily shluffed forces
        /// 
        /// The new procedure uses a "sort of like bell curve" distribution
        /// the simple rules to keep in mind:
        /// 1) most allocations will be reasonable sized
        /// 2) an occasional allocation will be huge...
        /// 3) but no ally will allocate enough to cover the entire world!
        /// </summary>
        /// 
        protected void AddSortedEnemyForce(double dforce)
        {
            // Inserts before the first smaller value, keeping the list descending; equal values go
            // after existing ones. Example: [30, 10] plus 20 becomes [30, 20, 10].
            if (enemyForceAllocations.Count == 0)
            {
                enemyForceAllocations.Add(dforce);
            }
            else
            {
                for (int index = 0; index < enemyForceAllocations.Count; index++)
                {
                    if (enemyForceAllocations[index] < dforce)
                    {
                        enemyForceAllocations.Insert(index, dforce);
                        return;
                    }
                }
                enemyForceAllocations.Add(dforce);
            }
        }

        protected void CalcEnemyForceAllocations()
        {
            // Rebuilds the descending list from the weighted player factors at every location the
            // AI does not own, and rewinds the cursor. CreateComputerActions runs this before any
            // desired force is sized.
            enemyForceAllocations.Clear();
            _lastEnemyForceAllocationUsed = 0;
            LocationList locList = _gn.GetLocationList();
            if (locList != null)
            {
                foreach (Location loc in locList)
                {
                    if (loc.side != _sideToPlanFor)
                    {
                        AddSortedEnemyForce(loc.AIWeightedPlayerFactorsAssigned);
                    }
                }
            }
        }

        protected double GetNextEnemyForceAllocation()
        {
            // Hands out allocations largest first, one per call, and 0 once they are exhausted.
            double dRetVal = 0;
            if (_lastEnemyForceAllocationUsed < enemyForceAllocations.Count)
            {
                dRetVal = enemyForceAllocations[_lastEnemyForceAllocationUsed];
                _lastEnemyForceAllocationUsed++;
            }
            return dRetVal;
        }

		/// <summary>
		/// Returns the number of ship factors needed for this operation.
		/// </summary>
        protected double NumShipFactorsNeeded(bool bDefend, double dEnemyPotential, double AIScoreForLoc)
        {
            // After turn 2, each call consumes the next largest observed player allocation and
            // scales it by 0.5 plus a bell-curve draw. In CreateComputerActions' loop this matches
            // the highest-ranked objective against the biggest observed player group. A result
            // below 1, as when the allocations run out, falls back to (enemy + 2×score)/3.
            double dRetVal = 0;
            if (_gn.turn > 2)
            {
                // here's the bell curve distro
                dRetVal = (0.5 + _gn.BellCurve2Dice()) * GetNextEnemyForceAllocation();
                if (dRetVal < 1.0)
                {
                    dRetVal = (dEnemyPotential + 2 * AIScoreForLoc) / 3.0;
                }
            }
            else
            {
                // default to old method for turn one because the margin for error isn't that big!
                if (dEnemyPotential < AIScoreForLoc)
                {
                    // On turns 1 and 2 the larger of enemy potential and score gets double weight:
                    // enemy 10 with score 40, or enemy 40 with score 10, both give 30.
                    dRetVal = (dEnemyPotential + 2 * AIScoreForLoc) / 3.0;
                }
                else
                {
                    dRetVal = (2 * dEnemyPotential + AIScoreForLoc) / 3.0;
                }
            }
            // don't strip the map too bare for this.
            dRetVal = Math.Min(dRetVal, 0.7 * PotentialForcesForSide(_sideToPlanFor));
            return dRetVal;
        }

        /// <summary>
        /// Sets the force idle and, once per availability cycle, subtracts each ship's AIValue and
        /// type count from its location's available counters. Later allocation from that location
        /// then does not count the carrier force's ships as free.
        /// </summary>
        public void SetKidoButaiAvailable()
        {
            if (tfKidoButai != null)
            {
                if (!_bKBAvailable)
                {
                    tfKidoButai.Mission = ShipGroup.MissionType.None;
                    _bKBAvailable = true;
                    foreach (Ship ship in tfKidoButai)
                    {
                        tfKidoButai.location._availableShipValue -= ship.AIValue;
                        switch (ship.Type)
                        {
                            case Ship.type.CV:
                                tfKidoButai.location._availableCV--;
                                break;
                            case Ship.type.CVL:
                                tfKidoButai.location._availableCVL--;
                                break;
                            case Ship.type.BB:
                                tfKidoButai.location._availableBB--;
                                break;
                            case Ship.type.BC:
                                tfKidoButai.location._availableBC--;
                                break;
                            case Ship.type.CA:
                                tfKidoButai.location._availableCA--;
                                break;
                            case Ship.type.CL:
                                tfKidoButai.location._availableCL--;
                                break;
                        }
                    }
                }
            }
        }

        public TaskForce KidoButaiIfAvailable()
        {
            if(_bKBAvailable && (tfKidoButai != null))
            {
                return tfKidoButai;
            }
            return null;
        }

        public TaskForce IsKidoButaiAvailableAtLocation(Location loc)
        {
            // Returns tfKidoButai only when it is available and sitting at loc; null for a null
            // location.
            if ((loc != null) && _bKBAvailable && (tfKidoButai != null) && (tfKidoButai.location == loc))
            {
                return tfKidoButai;
            }
            return null;
        }

		public void SetKidoButaiInUse()
		{
			_bKBAvailable = false;
		}

        protected bool UseKidoButaiForMission(AIAction aiAction)
        {
            // tfKidoButai is used only for raids and invasions launched from its own location
            // while it is available; patrols never take it.
            bool bReturnValue = false;
            if (_bKBAvailable && (tfKidoButai != null) && (tfKidoButai.location == aiAction._loc))
            {
                switch (aiAction._mission)
                {
                    case ShipGroup.MissionType.Raid:
                    case ShipGroup.MissionType.Invade:
                        bReturnValue = true;
                        break;
                    case ShipGroup.MissionType.Patrol:
                    default:
                        bReturnValue = false;
                        break;
                }
            }
            return bReturnValue;
        }

        protected void AssignKBToMission(AIAction aiAction)
        {
            // Commits the whole force to one action: its ship value becomes the assigned factors
            // and each ship's type is reserved at the location, plus an LST for invasions.
            // Availability then ends, so no second action can take the force this turn.
            aiAction._tfAssigned = tfKidoButai;
            aiAction._loc = tfKidoButai.location;
            aiAction._numShipFactorsAssigned = tfKidoButai.AIShipValue();
            _bKBAvailable = false;
            foreach (Ship ship in tfKidoButai)
            {
                tfKidoButai.location.ReserveAvailableShip(ship.Type);
            }
            if (aiAction._LSTNeeded)
            {
                tfKidoButai.location.ReserveLST();
            }
        }

        protected AIAction CreateMission(Location locTarget, ShipGroup.MissionType mission, double dNumFactorsNeeded, double dAggressiveness)
        {
            // Chooses a source by mission type. Once the target's operation already has more than
            // 6 air factors, the source search ignores the carrier requirement. Raids need speed
            // 25. The carrier force is used when eligible; otherwise factors come from the
            // source's counters. Returns null when there is no target, no source, or nothing could
            // be assigned.
            if (locTarget != null)
            {
                AIOperation op = locTarget._AIOperation;
                Location locSrc;
                if (mission == ShipGroup.MissionType.Patrol)
                {
                    locSrc = GetLocOfBestDefendingForce(locTarget, op._AirFactorsAssigned > 6.0);
                }
                else
                {
                    locSrc = GetLocOfBestStrikingForce(locTarget, mission == ShipGroup.MissionType.Invade, op._AirFactorsAssigned > 6.0);
                }
                // Clearly can't do it with what we have...
                if (locSrc != null)
                {
                    AIAction aiAction = new AIAction(_gn, locSrc);
                    aiAction._mission = mission;
                    aiAction._target = locTarget;
                    aiAction._numShipFactorsNeeded = dNumFactorsNeeded;
                    aiAction._LSTNeeded = mission == ShipGroup.MissionType.Invade;
                    if (mission == ShipGroup.MissionType.Raid)
                    {
                        aiAction._minSpeedNeeded = 25;
                    }
                    logAIWriteEvent("CreateMission, numFactorsNeeded = " + dNumFactorsNeeded.ToString());
                    if (UseKidoButaiForMission(aiAction))
                    {
                        AssignKBToMission(aiAction);
                    }
                    else
                    {
                        AssignShipFactors(aiAction, locSrc);
                    }
                    if (aiAction._numShipFactorsAssigned > 0)
                    {
                        return aiAction;
                    }
                    return null;
                }
                return null;
            }
            return null;
        }

		/// <summary>
		/// Returns the number of ship factors actually assigned to this operation.
		/// </summary>
        protected double AssignCarrierFactors(AIAction aiAction, Location loc)
        {
            // Builds a carrier group. Each pass takes a CV while more than 15 factors are still
            // needed, or a CVL while more than 4. Once any carrier is aboard, each pass also adds
            // one escort: BB then BC while more than 2 is needed, up to three heavies, then CA
            // then CL while fewer than five escorts of any kind are aboard. The loop stops when
            // the need is met, no carrier was ever taken, or no escort is left.
            double dNeedThisMany = aiAction._numShipFactorsNeeded;
            double dHasThisMany = 0;
            uint uCASlotsOpen = 0;
            uint uCLSlotsOpen = 0;
			while (dNeedThisMany > 0)
            {
                if ((dNeedThisMany > 15) &&
                     (loc._availableCV > 0))
                {
                    dNeedThisMany -= Ship.AIValueOfType(Ship.type.CV);
                    dHasThisMany += Ship.AIValueOfType(Ship.type.CV);
                    loc._availableCV--;
                    aiAction._allocatedCV++;
                }
                else if ((dNeedThisMany > 4) &&
                          (loc._availableCVL > 0))
                {
                    dNeedThisMany -= Ship.AIValueOfType(Ship.type.CVL);
                    dHasThisMany += Ship.AIValueOfType(Ship.type.CVL);
                    loc._availableCVL--;
                    aiAction._allocatedCVL++;
                }
				if (dHasThisMany > 0)
				{
					if ((uCASlotsOpen < 3) && (dNeedThisMany > 2) && (loc._availableBB > 0))
					{
						dNeedThisMany -= Ship.AIValueOfType(Ship.type.BB);
						dHasThisMany += Ship.AIValueOfType(Ship.type.BB);
						loc._availableBB--;
						aiAction._allocatedBB++;
						uCLSlotsOpen++;
						uCASlotsOpen++;
					}
					else if ((uCASlotsOpen < 3) && (dNeedThisMany > 2) && (loc._availableBC > 0))
					{
						dNeedThisMany -= Ship.AIValueOfType(Ship.type.BC);
						dHasThisMany += Ship.AIValueOfType(Ship.type.BC);
						loc._availableBC--;
						aiAction._allocatedBC++;
						uCLSlotsOpen++;
						uCASlotsOpen++;
					}
					else if ((uCLSlotsOpen < 5) && (loc._availableCA > 0))
					{
						dNeedThisMany -= Ship.AIValueOfType(Ship.type.CA);
						dHasThisMany += Ship.AIValueOfType(Ship.type.CA);
						loc._availableCA--;
						aiAction._allocatedCA++;
						uCLSlotsOpen++;
					}
					else if ((uCLSlotsOpen < 5) && (loc._availableCL > 0))
					{
						dNeedThisMany -= Ship.AIValueOfType(Ship.type.CL);
						dHasThisMany += Ship.AIValueOfType(Ship.type.CL);
						loc._availableCL--;
						aiAction._allocatedCL++;
						uCLSlotsOpen++;
					}
					else
					{
						dNeedThisMany = 0;
					}
				}
                else
                {
                    dNeedThisMany = 0;
                }
            }
			aiAction._numShipFactorsAssigned = dHasThisMany;
            return dHasThisMany;
        }

		/// <summary>
		/// Returns the number of ship factors actually assigned to this operation.
		/// </summary>
        protected double AssignSurfaceFactors(AIAction aiAction, Location loc)
        {
            // Fills the need with surface ships one at a time: a BB only for patrols while more
            // than 8 is needed, a BC while more than 8, a CA while more than 1, otherwise a CL,
            // and a CA as a last resort. The last ship may overshoot the need. It stops when
            // nothing fits and takes the assigned value off the location's available ship value.
            double dNeedThisMany = aiAction._numShipFactorsNeeded;
            double dHasThisMany = 0;
            bool bIsPatrol = (aiAction._mission == ShipGroup.MissionType.Patrol);
            while (dNeedThisMany > 0)
            {
                if (bIsPatrol && (dNeedThisMany > 8) && (loc._availableBB > 0))
                {
                    dNeedThisMany -= Ship.AIValueOfType(Ship.type.BB);
                    dHasThisMany += Ship.AIValueOfType(Ship.type.BB);
                    loc._availableBB--;
                    aiAction._allocatedBB++;
                }
                else if ((dNeedThisMany > 8) && (loc._availableBC > 0))
                {
                    dNeedThisMany -= Ship.AIValueOfType(Ship.type.BC);
                    dHasThisMany += Ship.AIValueOfType(Ship.type.BC);
                    loc._availableBC--;
                    aiAction._allocatedBC++;
                }
                else if ((dNeedThisMany > 1) && (loc._availableCA > 0))
                {
                    dNeedThisMany -= Ship.AIValueOfType(Ship.type.CA);
                    dHasThisMany += Ship.AIValueOfType(Ship.type.CA);
                    loc._availableCA--;
                    aiAction._allocatedCA++;
                }
                else if (loc._availableCL > 0)
                {
                    dNeedThisMany -= Ship.AIValueOfType(Ship.type.CL);
                    dHasThisMany += Ship.AIValueOfType(Ship.type.CL);
                    loc._availableCL--;
                    aiAction._allocatedCL++;
                }
                else if (loc._availableCA > 0)
                {
                    dNeedThisMany -= Ship.AIValueOfType(Ship.type.CA);
                    dHasThisMany += Ship.AIValueOfType(Ship.type.CA);
                    loc._availableCA--;
                    aiAction._allocatedCA++;
                }
                else
                {
                    dNeedThisMany = 0;
                }
            }
            aiAction._numShipFactorsAssigned = dHasThisMany;
            loc._availableShipValue -= dHasThisMany;
            return dHasThisMany;
        }
 
         /// <summary>
        /// Assigns ShipFactors to the mission without actually removing them yet from the Location
        /// Allows the shipfactor assessment to not count as arrived forces during op processing
        /// </summary>
		protected void AssignShipFactors(AIAction aiAction, Location locOfForceAssigned)
		{
			// Carriers with escorts are tried first, and the surface scheme runs only when no
			// carrier could be taken, so one action gets one scheme. An invasion also reserves an
			// LST at the source.
			if (aiAction == null || locOfForceAssigned == null)
			{
				return;
			}
			if (aiAction._mission == ShipGroup.MissionType.Patrol)
			{
				if(AssignCarrierFactors(aiAction, locOfForceAssigned) == 0)
				{
					AssignSurfaceFactors(aiAction, locOfForceAssigned);
				}
			}
			else
			{
				if(AssignCarrierFactors(aiAction, locOfForceAssigned) == 0)
				{
					AssignSurfaceFactors(aiAction, locOfForceAssigned);
                }
			}
            if (aiAction._LSTNeeded)
            {
                locOfForceAssigned.ReserveLST();
			}
		}

        /// <summary>
        /// Marks the turn as having an unfunded high-priority mission when a location held by
        /// _gn.OtherSide scores above 50 for that side and received no ship value.
        /// </summary>
        protected void FlagUnfundedMission(Location locTarget, double dAssignedShipValue)
        {
            if ((locTarget.side == _gn.OtherSide) &&
                (locTarget.AIScoreForSide(_gn.OtherSide) > 50) &&
                (dAssignedShipValue == 0d))
            {
                _bHighPriorityMissionsUnfunded = true;
            }
        }

        /// <summary>
        /// Logs each location with available ships or LSTs, then tfKidoButai if it is available; a
        /// null list writes nothing.
        /// </summary>
        public void LogAIWriteSortedForcesAvail(IList<Location> listToUse)
        {
            if (listToUse == null)
            {
                return;
            }
            LogAIOpenNode("ForcesAvail");
            foreach (Location loc in listToUse)
            {
                if (loc._availableShipValue > 0 || loc._availableLST > 0)
                {
                    LogAIOpenNode("loc");
                    LogAIWriteAttribute("name", loc.name);
                    LogAIWriteAttribute("forces", loc._availableShipValue.ToString());
                    LogAIWriteAttribute("CV", loc._availableCV.ToString());
                    LogAIWriteAttribute("CVL", loc._availableCVL.ToString());
                    LogAIWriteAttribute("BB", loc._availableBB.ToString());
                    LogAIWriteAttribute("BC", loc._availableBC.ToString());
                    LogAIWriteAttribute("CA", loc._availableCA.ToString());
                    LogAIWriteAttribute("CL", loc._availableCL.ToString());
                    LogAIWriteAttribute("lst", loc._availableLST.ToString());
                    LogAICloseNode();
                }
            }
            if (_bKBAvailable && (tfKidoButai != null))
            {
                LogAIOpenNode("tfKidoButai");
                LogAIWriteAttribute("loc", tfKidoButai.location.name);
                LogAIWriteAttribute("CV", tfKidoButai.NumCarriers.ToString());
                LogAIWriteAttribute("BB", tfKidoButai.NumBB.ToString());
                LogAIWriteAttribute("CA", tfKidoButai.NumCA.ToString());
                LogAICloseNode();
            }
            LogAICloseNode();
        }

        /// <summary>
        /// Caps the factors for one allocation pass, and pass 0 allows 1. For own locations the cap
        /// grows by a step per pass set by the desired force: 32 per pass over 50, 16 over 15, 2
        /// over 5, else 1. So a desire of 20 on pass 3 allows 48. Other locations get their whole
        /// desired force on any later pass.
        /// </summary>
        protected double MaxShipFactorsAllowedForPass(uint uPass, Location loc)
        {
            if (uPass == 0)
            {
                return 1.0;
            }
            if (loc.side == _sideToPlanFor)
            {
                if (loc._AIOperation._TotalForcesDesired > 50)
                {
                    return uPass * 32;
                }
                if (loc._AIOperation._TotalForcesDesired > 15)
                {
                    return uPass * 16;
                }
                if (loc._AIOperation._TotalForcesDesired > 5)
                {
                    return uPass * 2;
                }
                return uPass * 1;
            }
            return loc._AIOperation._TotalForcesDesired;
        }	
				
		/// <summary>
		/// Returns how many ship factors this mission should have.
		/// </summary>
		protected double CalcDesiredForces(Location loc)
        {
            // Staging locations simply want their own score. Own locations are sized against their
            // score for _gn.OtherSide, while enemy locations divide that score by
            // OffenseDefenseBalance first, so 60 at balance 3 enters as 20. A non-positive balance
            // gives 1. Every non-staging call consumes one enemy allocation, so call order
            // matters.
            if (loc._StageForcesHereFor != null)
            {
                return loc.AIScoreForSide(_sideToPlanFor);
            }
            if (loc.side == _sideToPlanFor)
            {
				return NumShipFactorsNeeded(true, loc._AIOperation._enemyForcePotential, loc.AIScoreForSide(_gn.OtherSide));
			}
			else
			{
				if (OffenseDefenseBalance > 0)
				{
					return NumShipFactorsNeeded(false, loc._AIOperation._enemyForcePotential, 
												loc.AIScoreForSide(_gn.OtherSide) / OffenseDefenseBalance);
				}
				return 1;
            }
        }
        
        /// <summary>
        /// used for deciding where to channel resources staging to stage to
        /// </summary>
        /// <param name="locSrc"></param>
        /// <param name="locTarget"></param>
        /// <returns></returns>
        protected double GetCEOfPath(Location locSrc, Location locTarget, bool bTransportsNeeded)
        {
            // Combat efficiency of the path from locSrc to locTarget, or 0 if no path is found or
            // any step fails. Fuel range is 4600 when transports are needed. Efficiency is
            // computed for IJN when planning for Japan and for USN otherwise.
            double dRetVal = 0;
            uint uMaxFuel = (uint)(bTransportsNeeded ? 4600 : 12000);
            PathChecker checker = new PathChecker(_sideToPlanFor,
                                                  locSrc,
                                                  uMaxFuel);
            AStar.AStar pathFinder = new AStar.AStar();
            List<IPathable> path = pathFinder.FindPath(locSrc, locTarget, checker);
            if (path != null)
            {
                PathStepType pathType = checker.CheckEntirePath(path, locTarget);
                if (pathType == PathStepType.Ok)
                {
                    nationality natnters;
                    if (_sideToPlanFor == sides.Japan)
                    {
                        natnters = nationality.IJN;
                    }
                    else
                    {
                        natnters = nationality.USN;
                    }
                    dRetVal = checker.CalcCombatEfficiency(_gn.turn,
                                                           locSrc,
                                                           locTarget,
                                                           natnters);

                }
            }
            return dRetVal;
        }
        
        /// <summary>
        /// Get the friendly origin with the best combat efficiency path to the target if any
        /// </summary>
        public Location GetLocOfBestStagingArea(Location locTarget)
        {
            // Returns the owned location, other than the target, with the highest path efficiency
            // to it. Ties keep the first found, and a best of 0 returns null. The transport fuel
            // limit applies only when the target is the AI's own and open to invasion.
            Location locOriginBest = null;
			double dPathSafety = 0;
			double dMaxSafety = 0;
            LocationList locationlist = _gn.GetLocationList();
            if (locationlist == null)
            {
                return null;
            }
            foreach (Location locOrigin in locationlist)
			{
				if (locOrigin.side == _sideToPlanFor && locOrigin != locTarget)  // make sure we don't stage over ourselves
				{
                        dPathSafety = GetCEOfPath(locOrigin, 
                                                  locTarget, 
                                                  (locTarget.side == _sideToPlanFor) && locTarget.InvasionAllowed);
						if (dPathSafety > dMaxSafety)
						{
							locOriginBest = locOrigin;
							dMaxSafety = dPathSafety;
						}
				}
			}
            return (locOriginBest);
        }

        /// <summary>
        /// Measures how bunched the player's last-turn forces were: 1 minus average over maximum
        /// across all locations. Example: 10 locations totalling 50 with a maximum of 25 give 1 −
        /// 5/25 = 0.8, while an even spread approaches 0. With almost nothing assigned, a
        /// bell-curve draw is used instead, and the result never drops below 0.1.
        /// </summary>
        public double PlayerForceConcentration()
        {
            double dRetval;
            // calc average localization of forces
            double dAllLocForces = 0;
            int nLocsDefended = 0;
            double dMaxLocForces = 0;
            LocationList locList = _gn.GetLocationList();
            foreach (Location loc in locList)
            {
                dAllLocForces += loc._AIPlayerFactorsAssignedLastTurn;
                nLocsDefended++;
                if (loc._AIPlayerFactorsAssignedLastTurn > dMaxLocForces)
                {
                    dMaxLocForces = loc._AIPlayerFactorsAssignedLastTurn;
                }
            }
            dRetval = 1.0 - (dAllLocForces / Math.Max(1, nLocsDefended)) / Math.Max(1.0, dMaxLocForces);
            if ((dAllLocForces < 0.1) && (dMaxLocForces < 0.1))
            {
                dRetval = _gn.BellCurve2Dice();
            }
            return Math.Max(0.1, dRetval);
        }

        /// <summary>
        /// Concentrates with probability equal to the concentration when half the AI total is below
        /// the scaled player force, and at a fifth of that probability otherwise. Example: AI 100,
        /// player 120 and concentration 0.8 give 50 &lt; 96, so an 80% chance.
        /// </summary>
        private bool ShouldConcentrateForces()
        {
            double dScaleFactor = PlayerForceConcentration();
            // if ai's forces are low relative to the player's concentrated potential forces
            // then the odds of concentration go up
            const float kfRelativeForces = 0.5f;
            if ((_AIForceTotal * kfRelativeForces) < (_PotentialPlayerForces * dScaleFactor))
            {
                return _gn.rand.NextDouble() < (1.0 * dScaleFactor);
            }
            return _gn.rand.NextDouble() < (0.2 * dScaleFactor);
        }

        /// <summary>
        /// Used to aggregate forces in general when the AI thinks the player is gathering forces
        /// </summary>
        private double FactorsOfConcentratedForces()
        {
            // translates the player's concentration of forces
            // to a multiplier which is used to concentrate forces in a single mission
            double dScaleFactor = PlayerForceConcentration();
            // Size of the single concentrated operation. With the AI over 1.2 times the player, it
            // is 1.5 × concentration × player; above parity, concentration × player; above half,
            // 0.8 × concentration × AI total; otherwise the whole AI total. Example: AI 150,
            // player 100 and concentration 0.8 give 120.
            if (_AIForceTotal > (1.2 * _PotentialPlayerForces)) 
            {
				return 1.5 * dScaleFactor * _PotentialPlayerForces;
            }
            else if (_AIForceTotal > _PotentialPlayerForces) 
            {
                return dScaleFactor * _PotentialPlayerForces;
            }
            else if (_AIForceTotal > (0.5 * _PotentialPlayerForces)) 
            {
				return 0.8 * dScaleFactor * _AIForceTotal;
            }
            return _AIForceTotal;
        }

        /// <summary>
        /// Finds lightly guarded targets that the AI does not own, that are not surrounded, and
        /// that have fewer than 4 weighted player factors. Big ports over 60 that allow invasion
        /// get a full-force desire of twice the observed factors. Small scores between 0 and 5 with
        /// no patrol requirement get a minimal-force desire equal to the observed factors. A target
        /// is kept only if its desire had to be raised.
        /// </summary>
        protected void OpportunisticJabs(List<Location> objList)
        {
            // make a little sortlist of locations with few player forces near by...
            List<Location> soaList = new List<Location>();
            foreach (Location locTarget in objList)
            {
                if ((locTarget.side != _sideToPlanFor) &&
                    (locTarget.AIWeightedPlayerFactorsAssigned < 4) &&
                     !locTarget.SurroundedByFriendlyBases())
                {
                    if ((locTarget.PortValue > 60) && locTarget.InvasionAllowed)
                    {
                        if (locTarget._AIOperation != null)
                        {
                            if (locTarget._AIOperation._TotalForcesDesired < (2.0 * locTarget.AIWeightedPlayerFactorsAssigned))
                            {
                                locTarget._AIOperation._TotalForcesDesired = (2.0 * locTarget.AIWeightedPlayerFactorsAssigned);
                                locTarget._AIOperation._useMinimalForce = false;
                                soaList.Add(locTarget);
                            }
                        }
                    }
                    else if ((locTarget.AIScoreForSide(_sideToPlanFor) > 0) &&
                             (locTarget.AIScoreForSide(_sideToPlanFor) < 5) &&
                             locTarget.PatrolRequired == 0)
                    {
                        if (locTarget._AIOperation != null)
                        {
                            if (locTarget._AIOperation._TotalForcesDesired < locTarget.AIWeightedPlayerFactorsAssigned)
                            {
                                locTarget._AIOperation._TotalForcesDesired = locTarget.AIWeightedPlayerFactorsAssigned;
                                locTarget._AIOperation._useMinimalForce = true;
                                soaList.Add(locTarget);
                            }
                        }
                    }
                }
            }

            if (soaList.Count > 0)
            {
                int nBonusLocsAttacked = 0;
                // Allows up to floor(rand × 3.9) jabs, 0 to 3, less last round's count, so jabbing
                // on consecutive turns gets rarer.
                int nLocToAttack = (int)Math.Floor(_gn.rand.NextDouble() * 3.9) - _nJabsLastRound;
				if (nLocToAttack < 0)
				{
					nLocToAttack = 0;
				}
                // Each candidate is chosen with _nJabChance divided by the candidate count, so a
                // chance of 0.3 over 3 candidates gives 10% each. A chosen target moves to the
                // head of the objective list so it is planned first. Each pick costs 0.5 of the
                // chance, which regrows by 0.05 per call.
                double dChanceOfBonusSelection = _nJabChance / soaList.Count;
                foreach (Location loc in soaList)
                {
                    if (nBonusLocsAttacked == nLocToAttack)
					{
						break;
					}
                    double dRand = _gn.rand.NextDouble();
					if (dRand <= dChanceOfBonusSelection)
                    {
						// force it to the head so we run the operation
						objList.Remove(loc);
						objList.Insert(0, loc);
                        nBonusLocsAttacked++;
                        _nJabChance -= 0.5;
                    }
                }
                _nJabsLastRound = nBonusLocsAttacked;
            }
            else
            {
                _nJabsLastRound = 0;
            }
            _nJabChance += 0.05;
        }

        protected void BuildBases(List<Location> objList)
        {

        }

        /// <summary>
        /// Inserts tf before the first force of lower ship value, keeping the list in descending
        /// order; ties go after existing entries.
        /// </summary>
        protected void AddSortedByShipValue(List<TaskForce> radingTfs, TaskForce tf)
        {
            for (int index = 0; index < radingTfs.Count; index++)
            {
                if (radingTfs[index].AIShipValue() < tf.AIShipValue())
                {
                    radingTfs.Insert(index, tf);
                    return;
                }
            }
            radingTfs.Add(tf);
        }

        /// <summary>
        /// Advances an index and wraps to 0 at the end, for round-robin use.
        /// </summary>
        protected int IncrementAndLoop(int idx, List<TaskForce> list)
        {
            idx++;
            if (idx >= list.Count)
            {
                idx = 0;
            }
            return idx;
        }

        protected void SendTransportsToBetterBase()
        {
        }

		/// <summary>
		/// For Japan: an owned, knocked-out location with oil supply while oil is critical. For the
		/// allies: an owned, knocked-out location that is either a B29 base while bombing is
		/// critical, or has oil interdiction while oil is critical.
		/// </summary>
		private bool IsLocVCCritical(Location loc)
		{
			bool bRetVal = false;
			if (loc != null)
			{
				if (_sideToPlanFor == sides.Japan)
				{
					if ((loc.side == _sideToPlanFor) &&
						(loc.OilSupply > 0) && 
						(loc.KnockedOut > 0) &&
						(_gn.OilSupplyCriticallity() > 0))
					{
						bRetVal = true;
					}
				}
				else
				{
					if ((loc.side == _sideToPlanFor) &&
						(((loc.B29Base > 0) && 
						(loc.KnockedOut > 0) &&
						(_gn.BombingCriticallityForAllies() > 0)) 
						||
						((loc.OilInterdiction > 0) && 
						(loc.KnockedOut > 0) &&
						(_gn.OilSupplyCriticallity() > 0))))
					{
						bRetVal = true;
					}
				}
			}
			return bRetVal;
		}

		/// <summary>
		/// Sends a supply ship from the home port to a friendly objective, preferring critical ones.
		/// </summary>
		protected void SendSupplyConvoy(List<Location> sortedObjectiveList)
		{
            // Picks the first owned home port in objective order and its first AK. The destination
            // is the first critical owned objective that is not a home port. Failing that, the
            // list is walked with the first candidate as default, taking a critical one or one
            // whose PortValue is beaten by a 0 to 100 draw, so a port of value 30 is taken 70% of
            // the time.
            _locConvoyDest = null;
			Location locConvoyHome = null;
			foreach (Location locIt in sortedObjectiveList)
			{
				if (locIt.side == _sideToPlanFor && locIt.HomePortForSide)
				{
					locConvoyHome = locIt;
					break;
				}
			}
			if (locConvoyHome != null)
			{
				Ship shipSupply = null;
				InPortList portList = locConvoyHome.ShipsInPort;
				foreach (Ship ship in portList)
				{
					if (ship.Type == Ship.type.AK)
					{
						shipSupply = ship;
						break;
					}
				}
				foreach (Location locIt in sortedObjectiveList)
				{
					if ((locIt.side == _sideToPlanFor) && !locIt.HomePortForSide && IsLocVCCritical(locIt))
					{
						_locConvoyDest = locIt;
						break;
					}
				}
				if (_locConvoyDest == null)
				{
					foreach (Location locIt in sortedObjectiveList)
					{
						if (locIt.side == _sideToPlanFor && !locIt.HomePortForSide)
						{
							if (_locConvoyDest == null)
							{
								_locConvoyDest = locIt;
							}
							if (IsLocVCCritical(locIt))
							{
								_locConvoyDest = locIt;
								break;
							}
							if (_gn.rand.NextDouble() * 100.0 > locIt.PortValue)
							{
								_locConvoyDest = locIt;
								break;
							}
						}
					}
				}
				// The convoy is a new patrol task force carrying the AK from the home port.
				if ((_locConvoyDest != null) && (shipSupply != null))
				{
					OOB oobAI = _gn.GetOOB(_sideToPlanFor);
					if (oobAI != null)
					{
						TaskForce tfConvoy = oobAI.CreateTF(locConvoyHome, null);
						if (tfConvoy != null)
						{
							tfConvoy.destination = _locConvoyDest;
                            tfConvoy.Mission = ShipGroup.MissionType.Patrol;
							IList<Ship> pickUpList = tfConvoy;
							pickUpList.Add(shipSupply);
							logAIWriteEvent("Convoy " + tfConvoy.name + " send to " + _locConvoyDest.name);
							// A critical, exposed destination gains criticality × 50 in score and
							// half that in expected enemy air. Any other destination has its
							// operation's desired force raised to at least 1.
							if (!_locConvoyDest.SurroundedByFriendlyBases() && IsLocVCCritical(_locConvoyDest))
							{
								double tempAdj = (_locConvoyDest.dCriticallityForAI * 50.0);
								_locConvoyDest.AddAIScore(_sideToPlanFor, tempAdj);
                                _locConvoyDest._AIOperation._EnemyAirFactors += tempAdj / 2;
								logAIWriteEvent("Convoy adds critically + " + tempAdj.ToString());
							}
							else
							{
                                _locConvoyDest._AIOperation._TotalForcesDesired = Math.Max(1.0 ,_locConvoyDest._AIOperation._TotalForcesDesired);
							}
						}
					}
				}
			}
		}

        protected void EnsurePatrolForConvoy(List<Location> sortedLocList)
        {
            // Plans the convoy destination's operation before the general loop and drops it from
            // the list so it is not planned again.
            if (_locConvoyDest != null)
            {
                _locConvoyDest._AIOperation.PlanOperation(this);
                sortedLocList.Remove(_locConvoyDest);
            }
        }

		public void CreateComputerActions()
        {			
            // Builds this turn's operations from the descending objective list. Setup order
            // matters: the carrier force is refreshed before other task forces are disbanded,
            // availability is sorted after that, and enemy allocations are rebuilt before any
            // desired force is sized.
            List<Location> sortedObjectiveList = GetSortedComputerObjectiveList();

            // This is for debugging only
            logAIWriteObjectiveList(sortedObjectiveList);
            logAIStartLoggingCreateActions();
            CheckForKidoButai();
            DisbandAllTFs();
			SortLocationsByAvailForces();
            CalcEnemyForceAllocations();
            LogAIWriteSortedForcesAvail(null);
			_bHighPriorityMissionsUnfunded = false;
            // Concentration is decided once per turn and, when chosen, applies only to the
            // highest-ranked objective in the loop.
            bool bConcentrateBias = ShouldConcentrateForces();
			SendSupplyConvoy(sortedObjectiveList);
            // A fresh copy in the same order; the convoy step's score changes do not re-sort it.
            sortedObjectiveList = GetSortedComputerObjectiveList();
            double AIStratAttack = 0;
            bool bStillStrategicAttacking = true;
            foreach (Location loc in sortedObjectiveList)
            {
                loc._aiAttempInvasion = false;
                loc._AIOperation.Clear();
                loc._AIOperation.locTarget = loc;
                // A staging location is sized against the player strength expected at the location
                // it stages for.
                if (loc._StageForcesHereFor != null)
                {
                    loc._AIOperation._enemyForcePotential = EnemyPotential(loc._StageForcesHereFor);
                    loc._AIOperation._EnemyAirFactors = EnemyAirPotential(loc._StageForcesHereFor);
                }
                else
                {
                    loc._AIOperation._enemyForcePotential = EnemyPotential(loc);
                    loc._AIOperation._EnemyAirFactors = EnemyAirPotential(loc);
                }
                if (bConcentrateBias)
                {
                    loc._AIOperation._TotalForcesDesired = FactorsOfConcentratedForces();
                    bConcentrateBias = false;
                }
                else
                {
                    loc._AIOperation._TotalForcesDesired = CalcDesiredForces(loc);
                }
                loc._AIOperation._aggressiveness = AIAggressiveness(loc);
                // One transport is needed when the location fetches transports or is an enemy
                // location open to invasion; otherwise none.
                loc._AIOperation._TransportsNeeded = (!loc._FetchTransports &&
                                                      (loc.side == _sideToPlanFor ||
                                                       !loc.InvasionAllowed)) ? 0 : 1;
                // Only positively scored locations get an operation. Desired forces of the leading
                // run of own locations are summed until the first positively scored location the
                // AI does not own. Example: with an AI total of 200, leading defensive desires of
                // 120 set _OkayToUseKidoButaiOnDefense.
                if (loc.AIScoreForSide(_sideToPlanFor) > 0)
                {
                    AddOperation(loc._AIOperation);
                    if (bStillStrategicAttacking && (loc.side == _sideToPlanFor))
                    {
                        AIStratAttack += loc._AIOperation._TotalForcesDesired;
                    }
                    else
                    {
                        bStillStrategicAttacking = false;
                    }
                }
            }
			_OkayToUseKidoButaiOnDefense = AIStratAttack > (0.5 * _AIForceTotal);
            // Jabs reorder the list before planning. Required patrols and the convoy are planned
            // next and removed, then every remaining positive location plans in order.
            OpportunisticJabs(sortedObjectiveList);
            BuildBases(sortedObjectiveList);
            CreateRequiredPatrolActions(sortedObjectiveList);
            EnsurePatrolForConvoy(sortedObjectiveList);
            foreach (Location loc in sortedObjectiveList)
            {
                if (loc.AIScoreForSide(_sideToPlanFor) > 0)
                {
                    loc._AIOperation.PlanOperation(this);
                }
            }
            // After all first passes, each operation is checked for adequate force. A second
            // allocation pass then runs with minimal force switched off everywhere, and finally
            // each operation is confirmed.
            foreach (Location loc in sortedObjectiveList)
            {
                loc._AIOperation.ValidateAdequateForce(tfKidoButai);
            }
            foreach (Location loc in sortedObjectiveList)
            {
                loc._AIOperation._useMinimalForce = false;
                loc._AIOperation.AttemptSecondPassAllocation();
            }
            SendTransportsToBetterBase();
            foreach (Location loc in sortedObjectiveList)
            {
                loc._AIOperation.ConfirmAIOperation();
            }
            logAIEndLoggingCreateActions();
        }

        public void PullDamagedShipsOutOfTFs()
        {
            // Removes ships damaged past the trigger from every task force not on a critical
            // mission, collecting them first and removing them after the loop.
            OOB oobAI = _gn.GetOOB(_sideToPlanFor);
            if (oobAI != null)
            {
                foreach (Element leaf in oobAI.children)
                {
                    if (leaf is TaskForce)
                    {
                        TaskForce tf = leaf as TaskForce;
						if(!tf.MissionIsCritical)
						{
							List<Ship> eventuallyPull = new List<Ship>();
							IList<Ship> shipList = tf;
							foreach (Ship ship in tf)
							{
								if (ship.DamagePct > dTriggerLevelForDamagedShips)
								{
									eventuallyPull.Add(ship);
								}
							}
							foreach (Ship ship in eventuallyPull)
							{
								shipList.Remove(ship);
							}
						}
                    }
                }
            }
        }

        protected void SendDamagedShipsToRepairPort()
        {
            // Only owned ports with PortValue below 50 send ships away, with a repair capacity of
            // 2 × PortValue. Damaged ships that fit are kept and use up capacity; those that do
            // not are grouped into one patrol task force bound for the side's default port.
            // Example: value 20 gives capacity 40, so damages 15, 30 and 10 keep 15, send 30 and
            // keep 10.
            LocationList locList = _gn.GetLocationList();
            Location locRepair = _gn.DefaultPortForSide(_sideToPlanFor);
            OOB oobAI = _gn.GetOOB(_sideToPlanFor);
            foreach (Location loc in locList)
            {
                if (loc.side == _sideToPlanFor)
                {
                    InPortList portList = loc.ShipsInPort;
                    List<Ship> eventuallyPull = new List<Ship>();
                    double numFactors = loc.PortValue * 2.0;
                    if (numFactors < 100)
                    {
                        foreach (Ship ship in portList)
                        {
                            if (ship.DamagePct > dTriggerLevelForDamagedShips)
                            {
                                if (numFactors < ship.Damage)
                                {
                                    eventuallyPull.Add(ship);
                                }
                                else
                                {
                                    numFactors -= ship.Damage;
                                }
                            }
                        }
                    }
                    if (eventuallyPull.Count > 0)
                    {
                        TaskForce tf = oobAI.CreateTF(loc, null);
                        IList<Ship> pickUpList = tf;
                        foreach (Ship ship in eventuallyPull)
                        {
                            pickUpList.Add(ship);
                        }
                        eventuallyPull.Clear();
                        tf.destination = locRepair;
                        tf.Mission = ShipGroup.MissionType.Patrol;
                        tf.MissionIsCritical = false;
                    }
                }
            }
        }

        public void WriteAILog()
        {
            // When enabled, creates WPPAILog.xml in the working directory, replacing any earlier
            // file, and opens a StratAI root carrying side and turn; CloseAILog closes that root.
            // When disabled, the writer is set to null so the other log helpers write nothing.
            // Errors are swallowed so that logging never stops planning.
            try
            {
                if (bWriteAILog)
                {
                    XmlWriterSettings settings = new XmlWriterSettings();
                    settings.Indent = true;
                    settings.IndentChars = ("    ");
                    settings.NewLineOnAttributes = true;
                    logWriter = XmlWriter.Create("WPPAILog.xml", settings);

                    if (logWriter != null)
                    {
                        LogAIOpenNode("StratAI");
                        LogAIWriteAttribute("Side", _sideToPlanFor.ToString());
                        LogAIWriteAttribute("Turn", _gn.turn.ToString());
                    }
                }
                else
                {
                    logWriter = null;
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Opens an element; each call needs a matching LogAICloseNode, and any writer error is
        /// ignored.
        /// </summary>
        public void LogAIOpenNode(string tag)
        {
            try
            {
                if (logWriter != null)
                {
                    logWriter.WriteStartElement(tag);
                }
            }
            catch (Exception err)
            {
                string errMesg = err.Message;
            }

        }

        /// <summary>
        /// XmlWriter accepts attributes only right after an element opens and before its content. A
        /// misplaced call throws, and the exception is swallowed here, so the attribute is lost.
        /// </summary>
        public void LogAIWriteAttribute(string AttrName, string AttrValue)
        {
            try
            {
                if (logWriter != null)
                {
                    logWriter.WriteStartAttribute(AttrName);
                    logWriter.WriteValue(AttrValue);
                    logWriter.WriteEndAttribute();
                }
            }
            catch (Exception)
            {
            }

        }

        public void LogAICloseNode()
        {
            try
            {
                if (logWriter != null)
                {
                    logWriter.WriteEndElement();
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Writes through _gn._stratAI rather than this instance, so events land in whichever
        /// planner the game node holds. Each event is an empty element with a text attribute.
        /// </summary>
        public void logAIWriteEvent(string eventText)
        {
            try
            {
                if (_gn._stratAI != null)
                {
                    _gn._stratAI.LogAIOpenNode("event");
                    _gn._stratAI.LogAIWriteAttribute("text", eventText);
                    _gn._stratAI.LogAICloseNode();
                }
            }
            catch (Exception)
            {
            }

        }

        /// <summary>
        /// Closes one element, normally the StratAI root opened by WriteAILog, then flushes and
        /// closes the file.
        /// </summary>
        public void CloseAILog()
        {
            try
            {
                if (logWriter != null)
                {
                    LogAICloseNode();
                    logWriter.Flush();
                    logWriter.Close();
                }
            }
            catch (Exception)
            {
            }

        }

		#region Operations and Action Utilities

        public void ClearOperations()
        {
            _operationList.Clear();
			ResetOpsTracking();
        }
	
        /// <summary>
        /// The operation is appended even if null. Only a non-null one whose target the AI does not
        /// own counts as an attempted offensive.
        /// </summary>
        public void AddOperation(AIOperation aiOp)
        {
            _operationList.Add(aiOp);
			if (aiOp != null && (aiOp.locTarget != null && aiOp.locTarget.side != _sideToPlanFor))
			{
				_numOffensiveOperationsAttempted++;
			}
        }
		#endregion

		#region Utility Functions

		/// <summary>
		/// Returns 0 instead of a random value when no game node is set; the bell-curve helpers
		/// below follow the same rule.
		/// </summary>
		public double NextRand()
		{
			if (_gn != null)
			{
				return _gn.rand.NextDouble();
			}
			return 0;
		}

		public double BellCurve2Dice()
		{
			if (_gn != null)
			{
				return _gn.BellCurve2Dice();
			}
			return 0;
		}

		public double BellCurve3Dice()
		{
			if (_gn != null)
			{
				return _gn.BellCurve3Dice();
			}
			return 0;
		}
		#endregion
	}
}
