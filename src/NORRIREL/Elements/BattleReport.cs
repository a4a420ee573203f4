/*
 * Records one battle at a location: who attacked, which ships and aircraft took part, and who won.
 * The constructor takes the attacker from the base's owner, splits the base's aircraft between
 * land bombers and fighters, and makes itself the location's current battle. During combat,
 * AddShipToBattle registers each ship once per side, sets the force-type flags and adds carrier
 * aircraft to the totals. RecordEndOfBattle then chooses the victor and tells each linked ship to
 * record its own end state. Both the XML and binary forms store the location by name, and
 * PostProcess resolves that name back into a Location after loading.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.IO;

namespace NORRIREL.Elements
{
	// A battle report is associated with a particular location.
	// Multiple battle reports per location are stored in a list so the
	// player can click on a location and get a battle history.
	//

	public class BattleReport : Element
	{
		#region Attributes and constructors
// battle info
		private string _locName;
		/// <summary>
		/// Resolved location. After a load it stays null until PostProcess looks up _locName, which
		/// only SetAttribute or ReadAttributes fill.
		/// </summary>
		public Location _loc;
		public uint _turn;	// turn #
		public ShipGroup.MissionType _mission;  // campaign, raid, or invasion
		public sides _attacker;
		public sides _victor;	// side or none
		public bool _BaseKnockedOut;
		public bool _InvasionSuccessful;

// totals
		public uint numJLandBombers;
		public uint numJLandFighters;
		public uint numJCarrierFighters;
		public uint numJCarrierDiveBombers;
		public uint numJCarrierTorpBombers;
		public uint numALandBombers;
		public uint numALandFighters;
		public uint numACarrierFighters;
		public uint numACarrierDiveBombers;
		public uint numACarrierTorpBombers;

// sides
		private OOB oobAllies;
		private OOB oobIJN;
		/// <summary>
		/// Captured in the constructor so RecordEndOfBattle reports a knockout only if it happened
		/// during this battle. Neither writer saves it.
		/// </summary>
		protected bool _BaseKnockedOutInitially;
		/// <summary>
		/// Set by AddShipToList when a ship of that class joins. The invasion flags are set only
		/// for the attacking side's LSTs.
		/// </summary>
		public bool bIJNCV;
		public bool bIJNBB;
		public bool bIJNCA;
		public bool bIJNInvasion;
		public bool bAlliedCV;
		public bool bAlliedBB;
		public bool bAlliedCA;
		public bool bAlliedInvasion;

		/// <summary>
		/// Each ship appears at most once per list. RecordEndOfBattle uses these lists to tally
		/// damage, and neither writer here saves them.
		/// </summary>
		public List<Ship> AlliedShips = new List<Ship>();
		public List<Ship> IJNShips = new List<Ship>();

		/// <summary>
		/// Used when loading. Fields start at their defaults until SetAttribute or ReadAttributes
		/// fills them.
		/// </summary>
		public BattleReport() : base("BattleReport") { }
		public BattleReport(Location loc, uint turn) : base("BattleReport")
		{
			_loc = loc;
			_turn = turn;
			_mission = ShipGroup.MissionType.Raid;
			// An Allied base makes Japan the attacker. Any other owner, including none, makes the
			// Allies the attacker.
			_attacker = (_loc.side == sides.Allies) ? sides.Japan : sides.Allies;
			_victor = sides.None;
			_InvasionSuccessful = false;
			_BaseKnockedOutInitially = (_loc.KnockedOut > 0);
			// Replaces any battle already registered at this location.
			_loc._currentBattle = this;
			if (_loc.side == sides.Japan)
			{
				// Integer halving gives any odd aircraft to the fighters: 7 airplanes become 3
				// bombers and 4 fighters.
				numJLandBombers = _loc.Airplanes / 2;
				numJLandFighters = _loc.Airplanes - numJLandBombers;
			}
			else
			{
				numALandBombers = _loc.Airplanes / 2;
				numALandFighters = _loc.Airplanes - numALandBombers;
			}
		}
		#endregion

		#region base class overrides
		public override void SetAttribute(string AttrName, string AttrValue)
		{
			base.SetAttribute(AttrName, AttrValue);
			// The base class sees every attribute first, and names not matched here are ignored.
			// Enum.Parse, uint.Parse and Boolean.Parse throw on malformed values.
			if (ciCompare.Compare(AttrName, "_mission") == 0)
				this._mission = (ShipGroup.MissionType)Enum.Parse(typeof(ShipGroup.MissionType), AttrValue);
			else if (ciCompare.Compare(AttrName, "_locName") == 0)
			{
				// Only the name is kept here, because the location list may not exist yet.
				// PostProcess resolves it later.
				_locName = AttrValue;
			}
			else if (ciCompare.Compare(AttrName, "_turn") == 0)
				this._turn = uint.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "_attacker") == 0)
				this._attacker = (sides)Enum.Parse(typeof(sides), AttrValue);
			else if (ciCompare.Compare(AttrName, "_victor") == 0)
				this._victor = (sides)Enum.Parse(typeof(sides), AttrValue);
			else if (ciCompare.Compare(AttrName, "_InvasionSuccessful") == 0)
				_InvasionSuccessful = Boolean.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "_BaseKnockedOut") == 0)
				this._BaseKnockedOut = Boolean.Parse(AttrValue);
			
			else if (ciCompare.Compare(AttrName, "bIJNCV") == 0)
				bIJNCV = Boolean.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "bIJNBB") == 0)
				bIJNBB = Boolean.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "bIJNCA") == 0)
				bIJNCA = Boolean.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "bIJNInvasion") == 0)
				bIJNInvasion = Boolean.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "bAlliedCV") == 0)
				bAlliedCV = Boolean.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "bAlliedBB") == 0)
				bAlliedBB = Boolean.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "bAlliedCA") == 0)
				bAlliedCA = Boolean.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "bAlliedInvasion") == 0)
				bAlliedInvasion = Boolean.Parse(AttrValue);

			else if (ciCompare.Compare(AttrName, "numJLandBombers") == 0)
				numJLandBombers = uint.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "numJLandFighters") == 0)
				numJLandFighters = uint.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "numJCarrierFighters") == 0)
				numJCarrierFighters = uint.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "numJCarrierDiveBombers") == 0)
				numJCarrierDiveBombers = uint.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "numJCarrierTorpBombers") == 0)
				numJCarrierTorpBombers = uint.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "numALandBombers") == 0)
				numALandBombers = uint.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "numALandFighters") == 0)
				numALandFighters = uint.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "numACarrierFighters") == 0)
				numACarrierFighters = uint.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "numACarrierDiveBombers") == 0)
				numACarrierDiveBombers = uint.Parse(AttrValue);
			else if (ciCompare.Compare(AttrName, "numACarrierTorpBombers") == 0)
				numACarrierTorpBombers = uint.Parse(AttrValue);
		}
		/// <summary>
		/// Relinks a loaded report to its location. It becomes the current battle only if it is
		/// from the current or previous turn: at turn 10, a report from turn 9 qualifies and one
		/// from turn 8 does not.
		/// </summary>
		public override void PostProcess()
		{
			base.PostProcess();
			GameNode gn = GetRootAsGameNode();
			if (gn != null)
			{
				LocationList ll = gn.GetLocationList();
				if (ll == null) return;
				_loc = ll.GetLocationByName(_locName);
				if (_loc != null && _turn >= gn.turn - 1)
				{
					// Among recent reports, the one with the higher turn wins. With equal turns,
					// the one registered first stays.
					if (_loc._currentBattle == null || _loc._currentBattle._turn < _turn)
						_loc._currentBattle = this;
				}
			}
		}
// write the attributes of this battle report to the XML file
		protected override void WriteAttributes(XmlWriter writer)
		{
			// Without a location nothing is written, not even the base attributes.
			if (_loc == null) return;
			base.WriteAttributes(writer);
			WriteAttributeNameValue(writer, "_turn", _turn.ToString());
			WriteAttributeNameValue(writer, "_mission", _mission.ToString());
			WriteAttributeNameValue(writer, "_locName", _loc.name.ToString());			
			WriteAttributeNameValue(writer, "_attacker", _attacker.ToString());
			WriteAttributeNameValue(writer, "_victor", _victor.ToString());
			// False flags and zero counts are skipped. A reader leaves missing attributes at their
			// false or zero defaults, so nothing is lost.
			if (_InvasionSuccessful)
				WriteAttributeNameValue(writer, "_InvasionSuccessful", _InvasionSuccessful.ToString());
			if (_BaseKnockedOut)
				WriteAttributeNameValue(writer, "_BaseKnockedOut", _BaseKnockedOut.ToString());
			//
			// forces
			//
			if (bIJNCV) WriteAttributeNameValue(writer, "bIJNCV", bIJNCV.ToString());
			if (bIJNBB) WriteAttributeNameValue(writer, "bIJNBB", bIJNBB.ToString());
			if (bIJNCA) WriteAttributeNameValue(writer, "bIJNCA", bIJNCA.ToString());
			if (bIJNInvasion) WriteAttributeNameValue(writer, "bIJNInvasion", bIJNInvasion.ToString());
			if (bAlliedCV) WriteAttributeNameValue(writer, "bAlliedCV", bAlliedCV.ToString());
			if (bAlliedBB) WriteAttributeNameValue(writer, "bAlliedBB", bAlliedBB.ToString());
			if (bAlliedCA) WriteAttributeNameValue(writer, "bAlliedCA", bAlliedCA.ToString());
			if (bAlliedInvasion) WriteAttributeNameValue(writer, "bAlliedInvasion", bAlliedInvasion.ToString());

			if (numJLandBombers > 0)
				WriteAttributeNameValue(writer, "numJLandBombers", numJLandBombers.ToString());
			if (numJLandFighters > 0)
				WriteAttributeNameValue(writer, "numJLandFighters", numJLandFighters.ToString());
			if (numJCarrierFighters > 0)
				WriteAttributeNameValue(writer, "numJCarrierFighters", numJCarrierFighters.ToString());
			if (numJCarrierDiveBombers > 0)
				WriteAttributeNameValue(writer, "numJCarrierDiveBombers", numJCarrierDiveBombers.ToString());
			if (numJCarrierTorpBombers > 0)
				WriteAttributeNameValue(writer, "numJCarrierTorpBombers", numJCarrierTorpBombers.ToString());
			if (numALandBombers > 0)
				WriteAttributeNameValue(writer, "numALandBombers", numALandBombers.ToString());
			if (numALandFighters > 0)
				WriteAttributeNameValue(writer, "numALandFighters", numALandFighters.ToString());
			if (numACarrierFighters > 0)
				WriteAttributeNameValue(writer, "numACarrierFighters", numACarrierFighters.ToString());
			if (numACarrierDiveBombers > 0)
				WriteAttributeNameValue(writer, "numACarrierDiveBombers", numACarrierDiveBombers.ToString());
			if (numACarrierTorpBombers > 0)
				WriteAttributeNameValue(writer, "numACarrierTorpBombers", numACarrierTorpBombers.ToString());
		}
		/// <summary>
		/// This order must match ReadAttributes exactly. Turn, enums and counts are cast to ushort,
		/// so a value above 65535 is truncated: 70000 becomes 4464.
		/// </summary>
		protected override void WriteAttributes(BinaryWriter writer)
		{
			base.WriteAttributes(writer);
			if (_loc != null)
				writer.Write(_loc.name.ToString());
			else
				writer.Write("noname");
			writer.Write((ushort)_turn);
			writer.Write((ushort)_mission);
			writer.Write((ushort)_attacker);
			writer.Write((ushort)_victor);
			writer.Write(_InvasionSuccessful);
			writer.Write(_BaseKnockedOut);
			writer.Write(bIJNCV);
			writer.Write(bIJNBB);
			writer.Write(bIJNCA);
			writer.Write(bIJNInvasion);
			writer.Write(bAlliedCV);
			writer.Write(bAlliedBB);
			writer.Write(bAlliedCA);
			writer.Write(bAlliedInvasion);

			writer.Write((ushort)numJLandBombers);
			writer.Write((ushort)numJLandFighters);
			writer.Write((ushort)numJCarrierFighters);
			writer.Write((ushort)numJCarrierDiveBombers);
			writer.Write((ushort)numJCarrierTorpBombers);
			writer.Write((ushort)numALandBombers);
			writer.Write((ushort)numALandFighters);
			writer.Write((ushort)numACarrierFighters);
			writer.Write((ushort)numACarrierDiveBombers);
			writer.Write((ushort)numACarrierTorpBombers);
		}
		protected override void ReadAttributes(BinaryReader reader)
		{
			base.ReadAttributes(reader);
			// Only the name is read. PostProcess turns it into _loc.
			_locName = reader.ReadString();
			_turn = reader.ReadUInt16();
			_mission = (ShipGroup.MissionType)reader.ReadUInt16();
			_attacker = (sides)reader.ReadUInt16();
			_victor = (sides)reader.ReadUInt16();
			_InvasionSuccessful = reader.ReadBoolean();
			_BaseKnockedOut = reader.ReadBoolean();
			bIJNCV = reader.ReadBoolean();
			bIJNBB = reader.ReadBoolean();
			bIJNCA = reader.ReadBoolean();
			bIJNInvasion = reader.ReadBoolean();
			bAlliedCV = reader.ReadBoolean();
			bAlliedBB = reader.ReadBoolean();
			bAlliedCA = reader.ReadBoolean();
			bAlliedInvasion = reader.ReadBoolean();

			numJLandBombers = reader.ReadUInt16();
			numJLandFighters = reader.ReadUInt16();
			numJCarrierFighters = reader.ReadUInt16();
			numJCarrierDiveBombers = reader.ReadUInt16();
			numJCarrierTorpBombers = reader.ReadUInt16();
			numALandBombers = reader.ReadUInt16();
			numALandFighters = reader.ReadUInt16();
			numACarrierFighters = reader.ReadUInt16();
			numACarrierDiveBombers = reader.ReadUInt16();
			numACarrierTorpBombers = reader.ReadUInt16();
		}

		/// <summary>
		/// Every battle report gets ID 0, whatever the root node.
		/// </summary>
		public override void AssignID(Element rootNode)
		{
			ID = 0;
		}
		#endregion
		/////////////////////////////////////////////////////////////
		#region properties, helpers
		public uint numJLBA
		{
			// These totals add uint counts. Each is a per-side land or carrier aircraft sum used
			// for display.
			get { return numJLandBombers + numJLandFighters; }
		}
		public uint numJCBA
		{
			get { return numJCarrierFighters + numJCarrierDiveBombers + numJCarrierTorpBombers; }
		}
		public uint numALBA
		{
			get { return numALandBombers + numALandFighters; }
		}
		public uint numACBA
		{
			get { return numACarrierFighters + numACarrierDiveBombers + numACarrierTorpBombers; }
		}

		/// <summary>
		/// Fetches both orders of battle only when one is missing. They stay null if there is no
		/// game root.
		/// </summary>
		protected void EnsureOOBs()
		{
			if (oobAllies == null || oobIJN == null)
			{
				GameNode gn = GetRootAsGameNode();
				if (gn != null)
				{
					oobAllies = gn.GetOOB(sides.Allies);
					oobIJN = gn.GetOOB(sides.Japan);
				}
			}
		}
		/// <summary>
		/// Returns false for a ship already listed, so callers can avoid counting it twice. Any
		/// side other than Allies goes to the IJN list. CV/CVL set the carrier flag, BB/BC the
		/// battleship flag and CA/CL the cruiser flag. An LST marks an invasion only when its side
		/// is the attacker, and other types are just listed.
		/// </summary>
		public bool AddShipToList(Ship s)
		{
			bool bAdded = false;
			if (s.side == sides.Allies)
			{
				if (!AlliedShips.Contains(s))
				{
					switch (s.Type)
					{
						case Ship.type.CV:
						case Ship.type.CVL:
							bAlliedCV = true;
							break;
						case Ship.type.BB:
						case Ship.type.BC:
							bAlliedBB = true;
							break;
						case Ship.type.CA:
						case Ship.type.CL:
							bAlliedCA = true;
							break;
						case Ship.type.LST:
							if (_attacker == sides.Allies)
							{
								bAlliedInvasion = true;
							}
							break;
					}
					AlliedShips.Add(s);
					bAdded = true;
				}
			}
			else
			{
				if (!IJNShips.Contains(s))
				{
					switch (s.Type)
					{
						case Ship.type.CV:
						case Ship.type.CVL:
							bIJNCV = true;
							break;
						case Ship.type.BB:
						case Ship.type.BC:
							bIJNBB = true;
							break;
						case Ship.type.CA:
						case Ship.type.CL:
							bIJNCA = true;
							break;
						case Ship.type.LST:
							if (_attacker == sides.Japan)
							{
								bIJNInvasion = true;
							}
							break;
					}
					IJNShips.Add(s);
					bAdded = true;
				}
			}
			return bAdded;
		}
		/// <summary>
		/// The participant child and the aircraft counts are added only when AddShipToList accepts
		/// the ship, so repeat calls for the same ship change nothing. All three carrier aircraft
		/// counts are added only when the ship has functional aircraft.
		/// </summary>
		public void AddShipToBattle(Ship s)
		{
			if (AddShipToList(s))
			{
				BattleParticipant part = new BattleParticipant(s);
				this.AddChild(part);
				if (s.FunctionalAircraft > 0)
				{
					// As in AddShipToList, any non-Japanese ship counts as Allied.
					if (s.side == sides.Japan)
					{
						numJCarrierFighters += s.NumFighters;
						numJCarrierDiveBombers += s.NumDiveBombers;
						numJCarrierTorpBombers += s.NumTorpBombers;
					}
					else
					{
						numACarrierFighters += s.NumFighters;
						numACarrierDiveBombers += s.NumDiveBombers;
						numACarrierTorpBombers += s.NumTorpBombers;
					}
				}
			}
		}

		// Battle participants are saved with only the ID of the Ship element.
		// this will connect all the loaded battle participants to the 
		// correct elements in the GameNode element list.
		public void PrepareForDisplay()
		{
			BattleParticipant bPart;
			// Only BattleParticipant children are relinked. Other child elements are skipped.
			foreach (Element e in children)
			{
				bPart = e as BattleParticipant;
				if (bPart != null)
				{
					bPart.SetShipLink();
				}
			}
		}

		/// <summary>
		/// Needs _loc to be set and should run after combat is resolved. If ownership changed
		/// (NewSide differs from side), the invasion succeeded, the new owner wins and no knockout
		/// is recorded.
		/// </summary>
		public void RecordEndOfBattle()
		{
			if (_loc.NewSide != _loc.side)
			{
				_InvasionSuccessful = true;
				_victor = _loc.NewSide;
			}
			else
			{
				// True only for a knockout that happened during this battle, not one that already
				// existed when the report was created.
				_BaseKnockedOut = (!_BaseKnockedOutInitially && _loc.KnockedOut > 0);
				// A failed invasion always goes to the defender, whatever the ship losses were.
				if (_mission == ShipGroup.MissionType.Invade)
				{	// invasion was not successful
					_victor = _loc.side;
				}
				else
				{
					// tally value of damaged ships on each side
					double dAlliedDamage = 0;
					// Only ships with DamagePct above 1 add their AIValue. Undamaged ships
					// contribute nothing.
					double dIJnDamage = 0;
					foreach (Ship s in AlliedShips)
						if (s.DamagePct > 1)
							dAlliedDamage += s.AIValue;
					foreach (Ship s in IJNShips)
						if (s.DamagePct > 1)
							dIJnDamage += s.AIValue;
					// One side must lose more than 1.5 times the other's damaged value. With
					// Allied damage 10, IJN damage 16 gives an Allied win, but IJN damage 14 falls
					// through to the knockout test. If neither side has damage, neither test
					// passes.
					if (dIJnDamage > 1.5 * dAlliedDamage)
						_victor = sides.Allies; // we won the battle, the IJN lost more ships
					else if (dAlliedDamage > 1.5 * dIJnDamage)
						_victor = sides.Japan;  // IJN won the battle, we lost more ship value
					else if (_BaseKnockedOut)
						_victor = _attacker;	// ship losses about even, base was knocked out only by one side
					else
						_victor = sides.Both;	// battle was a draw (neither side surrendered)
				}
			}
			// record the end of battle info for each ship...
			foreach (Ship s in AlliedShips)
				if (s._battleLink != null)
					s._battleLink.RecordEndOfBattle();
			// Runs in both branches after the victor is set. Only ships with a battle link record
			// their end state.
			foreach (Ship s in IJNShips)
				if (s._battleLink != null)
					s._battleLink.RecordEndOfBattle();
		}
		#endregion
	}
}
