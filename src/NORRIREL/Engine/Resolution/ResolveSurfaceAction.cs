/*
 * Resolves one round of a surface action at a location as a resolution step, which marks itself
 * complete once its follow-up steps are queued or no fight remains. On its first update it checks
 * for unsunk ships of both sides at distance zero. If there are, it counts the day of action,
 * fixes a random combat range once per location and pushes a ResolveWrapSAB step and an AIPlanSAB
 * planner. In PBEM resolution it instead builds a PBEM_BattleTurn itself: PBEM_Tactical chooses
 * both sides' decisions and screens, and the ship-to-ship fire runs at once. The round number,
 * torpedo flag and combat range go through both XML and binary saves, so a restored copy resumes
 * the same round.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using NORRIREL.Elements;
using NORRIREL.AI;

namespace NORRIREL.Engine.Resolution
{
	public class ResolveSurfaceAction : ResolveWithStateChange
	{
		/// <summary>
		/// Round within the current action. Only round 1 increments the location's DaysOfAction,
		/// and the value is passed on to the ResolveWrapSAB step.
		/// </summary>
		protected int _roundNumber;
		/// <summary>
		/// Not read by this class beyond being passed unchanged to ResolveWrapSAB and saved in both
		/// formats.
		/// </summary>
		protected bool _IJNTorpsFired;

		public ResolveSurfaceAction()
			: base( "ResolveSurfaceAction" )
		{
		}

		public ResolveSurfaceAction( GameNode gameNode, Location loc, uint dayOfAction, int roundNumber, bool torpsFired )
			: base( "ResolveSurfaceAction", gameNode, loc, dayOfAction )
		{
			_roundNumber = roundNumber;
			_IJNTorpsFired = torpsFired;
		}

		public override void SetAttribute( String AttrName, String AttrValue )
		{
            base.SetAttribute(AttrName, AttrValue);
			// Base attributes are applied first. Names are then matched case-insensitively through
			// ciCompare, and a name that matches none of these three changes nothing here.
			if (ciCompare.Compare(AttrName, "_roundNumber") == 0)
				_roundNumber = int.Parse( AttrValue );
			else if (ciCompare.Compare(AttrName, "_IJNTorpsFired") == 0)
				_IJNTorpsFired = bool.Parse( AttrValue );
            else if (ciCompare.Compare(AttrName, "SurfaceCombatRange") == 0)
                SurfaceCombatRange = uint.Parse(AttrValue);
		}

        /// <summary>
        /// Range rolled on the first update and copied to the location. The roll gives 5000 up to
        /// just under 25000.
        /// </summary>
        protected uint SurfaceCombatRange;

        protected override void WriteAttributes(XmlWriter writer)
		{
			base.WriteAttributes( writer );
			WriteAttributeNameValue(writer, "_roundNumber", _roundNumber.ToString());
			WriteAttributeNameValue(writer, "_IJNTorpsFired", _IJNTorpsFired.ToString());
            WriteAttributeNameValue(writer, "SurfaceCombatRange", SurfaceCombatRange.ToString());
		}

		protected override void WriteAttributes(System.IO.BinaryWriter writer)
		{
			base.WriteAttributes( writer );
			// The field order must match ReadAttributes exactly: Int16 round, bool flag, UInt16
			// range, all after the base fields. A rolled range stays below 25000, so it fits
			// within the UInt16 limit of 65535.
			writer.Write( (Int16) _roundNumber );
			writer.Write( _IJNTorpsFired );
            writer.Write((UInt16)SurfaceCombatRange);      // uint, so we are saving uint16s
		}


		protected override void ReadAttributes(System.IO.BinaryReader reader)
		{
			base.ReadAttributes( reader );
			_roundNumber = reader.ReadInt16();
			_IJNTorpsFired = reader.ReadBoolean();
            SurfaceCombatRange = reader.ReadUInt16();                       // uint, so we are saving uint16s
		}

		public override void MarkComplete()
		{
			// Guard so the battle board controls are hidden and the base completion runs only
			// once.
			if (IsComplete == false)
			{
				// The battle board may not exist yet, for example on the PBEM path, which never
				// calls EnsureSAB.
				if (_location != null && _location.SAB != null)
				{
					_location.SAB.SetGoButtonDisplay( "", false );
					_location.SAB.HideActionOptions();
				}
				base.MarkComplete();
			}
		}
		
		private bool AreShipsStillPresent()
		{
			bool bJapaneseShipsPresent, bAlliedShipsPresent;

			Location.ForcesPresent defenderPresent = _location.DefenderForcesPresent();
			// A defender with only land-based air has no ships, so LBAOnly counts as absent, the
			// same as none.
			bJapaneseShipsPresent = !(defenderPresent == Location.ForcesPresent.none || defenderPresent == Location.ForcesPresent.LBAOnly);
			Location.ForcesPresent attackerPresent = _location.AttackerForcesPresent();
			bAlliedShipsPresent = !(attackerPresent == Location.ForcesPresent.none);

			// The presence flags only say that forces exist. The loops below also require at least
			// one ship per side that is not sunk.
			if (bJapaneseShipsPresent == true && bAlliedShipsPresent == true)
			{
				bool bAllies = false;
				foreach (Ship s in _location.AlliedShipsPresent)
				{
					if (s.IsSunk == false)
					{
						bAllies = true;
						break;
					}
				}
				bool bIJN = false;
				foreach (Ship s in _location.JapaneseShipsPresent)
				{
					if (s.IsSunk == false)
					{
						bIJN = true;
						break;
					}
				}
				if (bAllies == true && bIJN == true)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Sets the withdraw decision and pulls every defending TF out, then completes this step
		/// even when there is no location.
		/// </summary>
		public void DefendersWithdraw()
		{
			if (_location != null)
			{
				_location.DefenderActionDecision = Location.ActionDecision.withdraw;
				_location.WithdrawAllDefendingTFs();
			}
			MarkComplete();
			return;
		}

		/// <summary>
		/// Closing puts the defenders at distance zero, then completes this step.
		/// </summary>
		public void DefendersClose()
		{
			if (_location != null)
			{
				_location.DefenderActionDecision = Location.ActionDecision.close;
				_location.CurrentDistanceOfDefenders = 0;
			}
			MarkComplete();
			return;
		}

		/// <summary>
		/// True only while both sides still have unsunk ships and the location's DistanceOfAction
		/// is zero.
		/// </summary>
		public bool WillSurfaceActionStillHappen()
		{
			if (AreShipsStillPresent() == true && _location != null && _location.DistanceOfAction == 0)
			{
				return true;
			}
			return false;
		}
		
		protected void OnFirstUpdateToCreatePBEM()
		{
			// Calls the base update directly, because this path replaces the body of the
			// OnFirstUpdate override.
			base.OnFirstUpdate();
			Utils util = new Utils(_gameNode.theApp);
			SortedShipList alliesPresent = _location.ShipsPresentForSide( sides.Allies );
			SortedShipList JapanPresent = _location.ShipsPresentForSide( sides.Japan );

			if (AreShipsStillPresent() == true && _location != null && _location.DistanceOfAction == 0)
			{
				if (_roundNumber == 1)
				{
					// Only the first round of an action adds a day.
					_location.DaysOfAction++;
				}
				_location.ShipsSunkThisRound = false;

                // uint.MaxValue marks a location that has no range chosen yet, and later rounds
                // reuse the stored range. Two uniform draws give 5000 to 24999, most often near
                // 15000. For example, draws of 0.25 and 0.5 give 5000 + 2500 + 5000 = 12500.
                if (_location.SurfaceCombatRange == uint.MaxValue)
                {
                    SurfaceCombatRange = (uint)(5000 + 10000*(_gameNode.rand.NextDouble()) + 10000*(_gameNode.rand.NextDouble()));
                    _location.SurfaceCombatRange = SurfaceCombatRange;
                }
                ResolveWrapSAB SAB = new ResolveWrapSAB( _gameNode, _location, _dayOfAction, _roundNumber, _IJNTorpsFired );
                _gameNode.PushResolutionStep( SAB );

				PBEM_Tactical ai = new PBEM_Tactical( _gameNode.theApp );
				ai.loc = _location;
				// The location's own side is treated as the defender: with Allies there, Japan's
				// decision becomes the attacker decision.
				if (_location.side == sides.Allies)
				{
					_location.AttackerActionDecision = ai.MakeActionDecision( sides.Japan );
					_location.DefenderActionDecision = ai.MakeActionDecision( sides.Allies );
				}
				else
				{
					_location.AttackerActionDecision = ai.MakeActionDecision( sides.Allies );
					_location.DefenderActionDecision = ai.MakeActionDecision( sides.Japan );
				}

				PBEM_BattleTurn nextTurn = new PBEM_BattleTurn();
				nextTurn._dayOfAction = _dayOfAction;
				nextTurn._attackerAD = _location.AttackerActionDecision;
				nextTurn._defenderAD = _location.DefenderActionDecision;
				nextTurn._actionType = PBEM_BattleTurn.ActionType.surf;
				
				nextTurn._AlliedShipsPresent = new List<Ship>();
				util.CopyElementsBetweenLists( alliesPresent, nextTurn._AlliedShipsPresent );

				nextTurn._JapaneseShipsPresent = new List<Ship>();
				util.CopyElementsBetweenLists( JapanPresent, nextTurn._JapaneseShipsPresent );

				// Called before the screen lists are copied out of ai. The copies below again map
				// the defending screen to the location's side.
				ai.MakeScreenLineAllocations();
				nextTurn._AlliedScreenShips = new List<Ship>();
				nextTurn._JapaneseScreenShips = new List<Ship>();
				if (_location.side == sides.Allies)
				{
					util.CopyElementsBetweenLists( ai.defendingScreen, nextTurn._AlliedScreenShips );
					util.CopyElementsBetweenLists( ai.attackingScreen, nextTurn._JapaneseScreenShips );
				}
				else
				{
					util.CopyElementsBetweenLists( ai.defendingScreen, nextTurn._JapaneseScreenShips );
					util.CopyElementsBetweenLists( ai.attackingScreen, nextTurn._AlliedScreenShips );
				}
				nextTurn._AlliedTFsPresent = new List<uint>();
				nextTurn._JapaneseTFsPresent = new List<uint>();
				_location.ListTFsPresent( nextTurn._AlliedTFsPresent, nextTurn._JapaneseTFsPresent );
				// The distances are read after UpdateDistanceOfAction, so the turn stores the
				// updated values.
				_location.UpdateDistanceOfAction(false);
				nextTurn._distOfAttackers = _location.CurrentDistanceOfAttackers;
				nextTurn._distOfDefenders = _location.CurrentDistanceOfDefenders;

				// The turn is added to the battle before snapshots and line sorting. The sorted
				// line lists are then handed to the two fire passes.
				_location._currentPBEMBattle.AddBattleTurn( nextTurn );
				nextTurn.CreateSnapshotsForAllParticpants();
				nextTurn.SortShipsIntoLine();

				// Two passes with the line lists swapped, one per direction of fire. Both
				// CalcResults calls run before either ApplyResults, so the second calculation runs
				// before any results from the first are applied.
				ResolveShipToShip shoot = new ResolveShipToShip( _gameNode, _location, _dayOfAction, true );
				shoot.PBEM_SetShipLists( nextTurn._AlliedLineShips, nextTurn._JapaneseLineShips );
				shoot.CalcResults( null );

				ResolveShipToShip shoot2 = new ResolveShipToShip( _gameNode, _location, _dayOfAction, false );
				shoot2.PBEM_SetShipLists( nextTurn._JapaneseLineShips, nextTurn._AlliedLineShips );
				shoot2.CalcResults( null );
				shoot2.ApplyResults();
				shoot.ApplyResults();

				// Battles from both passes are collected, shoot2's first. bDamageApplied is then
				// cleared on each StSBattle, after ApplyResults has already run.
				nextTurn._BattleList = new List<Battle>();
				CopyBattlesForPBEM( shoot2, nextTurn._BattleList );
				CopyBattlesForPBEM( shoot, nextTurn._BattleList );
				foreach (Battle b in nextTurn._BattleList)
				{
					StSBattle stsb = b as StSBattle;
					if (stsb != null)
					{
						stsb.bDamageApplied = false;
					}
				}
			}
			else
			{
				// Make This Battle up for show.  There was never a battle because the attack was withdrawn or called off.
				DoPBEMForShow();
			}

			// Both branches end here, so this step always completes after one update on the PBEM
			// path.
			bFirstUpdate = false;
			MarkComplete();
		}

		public override void OnFirstUpdate()
		{
			// Only resolution mode in a PBEM game takes the PBEM path. Every other case uses the
			// live battle board.
			if (_gameNode.ResolutionMode && _gameNode.PBEM_Game)
			{
				OnFirstUpdateToCreatePBEM();
				return;
			}

		base.OnFirstUpdate();


			// The battle board is created if needed and pointed at this step before the presence
			// check, so MarkComplete finds it to hide its controls.
			_location.EnsureSAB(_gameNode.theApp);
			_location._battleBoard.InvokingStep = this;
			SetOddsMessage();

			if (AreShipsStillPresent() == true && _location != null)
			{
				// if this is a new action, count the days of action.
				if (_gameNode.ResolutionMode == true && _location.DistanceOfAction == 0)
				{
					if (_roundNumber == 1)
					{
						_location.DaysOfAction++;
					}
					_location.ShipsSunkThisRound = false;

                    if (_location.SurfaceCombatRange == uint.MaxValue)
                    {
                        // A network client does not roll. It copies whatever SurfaceCombatRange
                        // already holds, as filled by SetAttribute or ReadAttributes.
                        if (!IsNetClient)
                        {
                            SurfaceCombatRange = (uint)(5000 + 10000*(_gameNode.rand.NextDouble()) + 10000*(_gameNode.rand.NextDouble()));
                        }
                        _location.SurfaceCombatRange = SurfaceCombatRange;
                    }
                    // The wrap step and the planner, which is given the location's SAB, are pushed
                    // in this order.
                    ResolveWrapSAB SAB = new ResolveWrapSAB( _gameNode, _location, _dayOfAction, _roundNumber, _IJNTorpsFired );
                    _gameNode.PushResolutionStep( SAB );

                    AIPlanSAB planner = new AIPlanSAB(_gameNode, _location, _dayOfAction);
                    planner._SAB = _location.SAB;
                    _gameNode.PushResolutionStep(planner);
				}
				else
				{
					// Ships are present but either resolution mode is off or the distance is not
					// zero, so there is nothing to resolve and the step ends.
					MarkComplete();
					return;
				}
			}
			else
			{
				MarkComplete();
				return;
			}
		}
	}
}
