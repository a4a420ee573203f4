using System.Collections.Generic;
using NORRIREL.Elements;

namespace NORRIREL.AI
{
	/// <summary>
	/// used by Japanese AI to attempt to project power into the south pacific 
	/// when their oil crisis has stabilized 
	/// </summary>
	public class AIIJNSeaLanesDrive : AIScript
	{
		/// <summary>
		/// The side is fixed to Japan; this script never plans for the Allies.
		/// </summary>
		public AIIJNSeaLanesDrive(GameNode gn)
			: base(gn, sides.Japan)
		{
			this.ScriptName = "Sea Lanes Drive";
		}

		public override bool IsAppropriate()
		{
			UpdateSituationFlags();

			bool b = false;
			// The script starts as eligible only when neither the oil nor the bombing flag is
			// critical and the game is past turn 3.
			b = !_isOilCritical && !_isBombingCritcalForJapan && _gn.turn > 3;

			// don't want to start this one unless these islands are all Japanese controlled...
			Location islMidway = _locList.GetLocationByName("Marianas Is");
			Location islAleutians = _locList.GetLocationByName("Iwo Jima");
			Location islHawaii = _locList.GetLocationByName("Okinawa");
			// If any of these three islands is missing from the location list, the ownership test
			// is skipped and does not block the script.
			if (islMidway != null && islAleutians != null && islHawaii != null)
			{
				b &= islMidway.side == sides.Japan &&
					islAleutians.side == sides.Japan &&
					islHawaii.side == sides.Japan;
			}
			// A non-positive SeaLanesScore ends eligibility only once the script has been active
			// for 5 turns.
			b &= _gn.SeaLanesScore > 0 || _turnsActive < 5;
			return b;
		}
		protected void PickOrderForOfEFS(List<Location> targets, Location locEspiritu, Location locFiji, Location locSamoa)
		{
			double dValue = _gn.rand.NextDouble();

			// Roll bands: 40% the lowest-port island (ties keep Espiritu, then Fiji), 30% Fiji,
			// 10% Espiritu, 10% Samoa, 5% Samoa then Fiji, 5% Espiritu then Fiji. Entries are
			// appended, never cleared, and all three locations must be non-null.
			if (dValue < 0.4)
			{
				Location target = locEspiritu;
				if (locFiji.PortValue < target.PortValue) target = locFiji;
				if (locSamoa.PortValue < target.PortValue) target = locSamoa;
				targets.Add(target);
			}
			else if (dValue < 0.7)
			{
				targets.Add(locFiji);
			}
			else if (dValue < 0.8)
			{
				targets.Add(locEspiritu);
			}
			else if (dValue < 0.9)
			{
				targets.Add(locSamoa);
			}
			else if (dValue < 0.95)
			{
				targets.Add(locSamoa);
				targets.Add(locFiji);
			}
			else
			{
				targets.Add(locEspiritu);
				targets.Add(locFiji);
			}
	
		}

		// the score should be high for those bases which are: 
		// 1) in an Allied sea zone
		// 2) have the highest Port value of an bases this side still controls
		public override void ScoreLocations()
		{
			base.ScoreLocations();
			// cannot score any locations until the location list has been established
			if (_locList != null)
			{
				ClearLocScores();
				// get the locations of a few bases
				// on the drive we want to take control of all the Allied bases
				// in New Caledonia and islands to the east and north of it
				Location locEspiritu = _locList.GetLocationByName("Espiritu Santo");
				Location locFiji = _locList.GetLocationByName("Fiji");
				Location locSamoa = _locList.GetLocationByName("Samoa");
				Location locTarawa = _locList.GetLocationByName("Tarawa");
				Location locGuadalcanal = _locList.GetLocationByName("Guadalcanal");
				Location locRabaul = _locList.GetLocationByName("Rabaul");
				Location locKwaj = _locList.GetLocationByName("Kwajalein");
				Location locTruk = _locList.GetLocationByName("Truk");
				Location locPalmyra = _locList.GetLocationByName("Palmyra");
				Location locMidway = _locList.GetLocationByName("Marianas Is");
				// of course, not all locations will be in the game. For the moment don't do 
				// anything if we do't have all of them
				if (locEspiritu == null || locFiji == null || locSamoa == null
					 || locTarawa == null || locGuadalcanal == null  || locRabaul == null
					 || locKwaj == null || locTruk == null || locPalmyra == null 
					 || locMidway == null)
					 return;
				OOB oob = _gn.GetOOB(sides.Japan);
				if (oob == null) return;
				_locForwardBase = locMidway;
				// The list is built only once, so the dice are not re-rolled on every scoring
				// pass. Deactivate nulls it so the next activation rolls again.
				if (TargetList == null)
				{
					// the idea here is that the AI will summarize what targets it 
					// can reach and use a table to figure out what can be done
					// here we can establish the central goal
					double dRand = _gn.BellCurve3Dice();

					// determine max force % I want to use...
					_dDesiredForces = dRand * _gn._stratAI.PotentialForcesForSide(sides.Japan);
					// taking Truk is the goal of this...
					TargetList = new List<Location>(8);
					TargetList.Add(locTruk);
					// how to get to Truk from here?
					// the ordering of EFS islands is highly arbitrary
					double dPicker = _gn.rand.NextDouble();
					// the probability that one island will fall may be
					// increase if the Allies still control islands on the path to it
					if (locPalmyra.side == sides.Allies)
						dPicker += (locPalmyra.PortValue / 200.0);
					if (dPicker < 0.4)
					{
						TargetList.Add(locTarawa);
						PickOrderForOfEFS(TargetList, locEspiritu, locFiji, locSamoa);
					}
					else if (dPicker < 0.8)
					{
						TargetList.Add(locKwaj);
						TargetList.Add(locTarawa);
						PickOrderForOfEFS(TargetList, locEspiritu, locFiji, locSamoa);
					}
					else
					{
						TargetList.Add(locRabaul);
						TargetList.Add(locGuadalcanal);
						TargetList.Add(locEspiritu);
					}
				}
				// having set the target list, find out where we can find a forward base...
				FindFirstTarget();
				// The last qualifying target in list order wins. If none qualify, the Marianas
				// value set above stays.
				foreach (Location locT in TargetList)
				{
					if (IsGoodForwardBase(locT))
						_locForwardBase = locT;
				}
				// if check all of the targetted islands and found that none of them
				// are suitable, default to the Marianas
				if (_locForwardBase == null)
					_locForwardBase = locMidway;
				ScoreTargetList();

			}
		}
		public override void Deactivate()
		{
			// The list is cleared before the base deactivation runs.
			TargetList = null;
			base.Deactivate();
		}
	}
}
