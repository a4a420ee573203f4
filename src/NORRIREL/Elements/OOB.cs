/*
 * Holds one side's order of battle: its ships and task forces as child elements, plus counters for
 * the next task-force ID, ship ID and LST number. AddChild is the gate for every child. It adopts
 * the side onto unsided children, drops duplicates and other-side elements, keeps the taskForces
 * list in step and raises the ship-ID counter. Task-force creation, LST and convoy reinforcements,
 * and patrol-value upkeep all go through it. The counters are saved in both the XML and binary
 * forms so that numbering carries on after a reload.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;
using System.Xml.Schema;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace NORRIREL.Elements
{
    public class OOB : Element
    {
 		public OOB() : base("oob")
		{
            // The LST counter starts at 1 and the ship ID at 0. The task-force ID starts at 1 from
            // its field initialiser, so 0 can mean "unassigned".
            taskForces = new List<TaskForce>();
            _nextShipID = 0;
            _nextLSTNumber = 1;
		}

        public override Element parent
        {
            get
            {
                return _parent;
            }
            set
            {
                _parent = value;
            }
        }

        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);

            if (ciCompare.Compare(AttrName, "name") == 0)
			{
				// A "name" attribute also sets "side" to the same value through this override;
				// "side" matches neither branch, so the recursion stops there.
				SetAttribute("side", AttrValue);
			}
			else if (ciCompare.Compare(AttrName, "NextLST") == 0)
			{
				_nextLSTNumber = uint.Parse(AttrValue);
			}
        }

        protected override void WriteAttributes(XmlWriter writer)
		{
			base.WriteAttributes(writer);
			// Saving NextLST lets SetAttribute restore the LST numbering on load.
			WriteAttributeNameValue(writer, "NextLST", _nextLSTNumber.ToString());
		}

		public bool WriteOOBToStream(Stream stream)
        {
            bool bSuccess = false;

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "    ";
            settings.NewLineOnAttributes = true;

            // Indented output with each attribute on its own line; the method returns false only
            // when no writer was created.
            XmlWriter writer = XmlWriter.Create(stream, settings);

			if (writer != null)
			{
 				WriteNode(writer);
			    writer.Flush();
                writer.Close();
                bSuccess = true;
			}
            return bSuccess;
        }

        protected override void WriteAttributes(BinaryWriter writer)
        {
            base.WriteAttributes(writer);
            // The write order must match ReadAttributes: the task-force ID as 32 bits, then the
            // LST number as 16 bits.
            writer.Write(this._nextTFID);
            writer.Write((UInt16)this._nextLSTNumber);            
        }

        protected override void ReadAttributes(BinaryReader reader)
        {
            base.ReadAttributes(reader);
            this._nextTFID = reader.ReadUInt32();
            this._nextLSTNumber = reader.ReadUInt16();
        }

 		#region Internal Table Functions

		private string GenerateNumericSuffix(int i)
		{
			string suffix = "";

			// 11, 12 and 13 are caught first so they read "th" and not "st", "nd" or "rd";
			// otherwise the last digit decides: 1 gives "st", 22 gives "nd", 7 gives "th".
			if (i == 11 || i == 12 || i == 13)
			{
				suffix = "th";
			}
			else
			{
				switch (i % 10)
				{
					case 1:
						suffix = "st";
						break;

					case 2:
						suffix = "nd";
						break;

					case 3:
						suffix = "rd";
						break;

					default:
						suffix = "th";
						break;
				}
			}
			return suffix;
		}

		protected void AssignIDToTF(TaskForce tf)
		{
			if (tf != null)
			{
				// An ID of 0 means unassigned, so the task force takes the counter's value. A
				// nonzero ID is kept and only raises the counter: tfID 7 with a counter of 3 sets
				// the counter to 8.
				if (tf.tfID == 0)
				{
					tf.tfID = _nextTFID;
					_nextTFID++;
 				}
				else
				{
					if (tf.tfID >= _nextTFID)
					{
						_nextTFID = tf.tfID + 1;
 					}
				}
			}
		}


		public TaskForce CreateTF(Location loc, TaskForce tf)
		{
			TaskForce newTF;
 
			if (tf == null)
			{
				newTF = new TaskForce();
			}
			else
			{
				newTF = tf;
			}

			newTF.side = this.side;
			// The name is generated before AddChild, so the name check inside AddChild passes and
			// the task force is listed.
			newTF.name = this.GenerateTFName();
			this.AddChild(newTF);
			newTF.location = loc;
			newTF.destination = loc;
			newTF.Mission = ShipGroup.MissionType.Patrol;
			newTF._playerAssignedMissionThisTurn = false;
			newTF.DissallowOffensiveMissions = _dissallowOffensiveMissions;

			// If AddChild already assigned an ID, this call only keeps _nextTFID above it.
			this.AssignIDToTF(newTF);

			return newTF;
		}

		public string GenerateTFName()
		{
			string name = "";

			// Allies try "TF-1", "TF-2" and so on; any other side tries "1st Fleet", "2nd Fleet"
			// and so on. If numbers 1 to 999 are all taken, the last name tried is returned even
			// though it is in use.
			for (int i = 1; i < 1000; i++)
			{
				if (this.side == sides.Allies)
				{
					name = "TF-" + i.ToString();

					if (!this.IsTFNameAlreadyInUse(name))
					{
						return name;
					}
				}
				else
				{
					string suffix = GenerateNumericSuffix(i);

					name = i.ToString() + suffix + " Fleet";

					if (!this.IsTFNameAlreadyInUse(name))
					{
						return name;
					}
				}
			}
			return name;
		}

		public TaskForce FindTFID(uint tfID)
		{
			TaskForce tf = null;

			// Returns the first task force with that ID, or null.
			foreach (TaskForce smallTF in this.taskForces)
			{
				if (smallTF.tfID == tfID)
				{
					tf = smallTF;
					break;
				}
			}
			return tf;
		}

		public bool IsTFNameAlreadyInUse(string name)
		{
			foreach (TaskForce tf in this.taskForces)
			{
				// Matching uses ciCompare, so names differing only in case count as in use.
				if (ciCompare.Compare(name, tf.name) == 0)
				{
					return true;
				}
			}
			return false;
		}

        private void UpdateNextIDOnAddShip(Ship addedShip)
		{
            // Keeps _nextShipID above every ship ID seen; GetNextShipID does not advance it, so a
            // new ship's ID is used up only when AddChild calls this.
            if (addedShip.ID >= _nextShipID)
			{
                _nextShipID = addedShip.ID + 1;
			}
		}

		private uint GetNextShipID()
		{
            return _nextShipID;
		}

        /// <summary>
        /// Counts every LST that is not sunk or inactive, whatever its arrival turn, so ships still
        /// to come count too.
        /// </summary>
        public uint NumCurrentAndFutureLST()
        {
            uint count = 0;

            foreach (Element child in children)
            {
                if (child is Ship)
                {
                    Ship ship = child as Ship;
                    if (ship.Type == Ship.type.LST)
                    {
                        if (!ship.IsSunk && !ship._isInactive)
                        {
                            count ++;
                        }
                    }
                }
            }
            return count;
        }

        protected Ship FindFutureLST()
        {
            Ship lst = null;

			// get GameNode for turn
			GameNode game = GetRootAsGameNode();

			if (game == null)
			{
				return null;
			}

            foreach (Element child in children)
            {
                if (child is Ship)
                {
                    Ship ship = child as Ship;
                    if (ship.Type == Ship.type.LST)
                    {
                        if (!ship.IsSunk && !ship._isInactive)
                        {
                        	// Returns the first active, unsunk LST arriving after the current
                        	// turn, or null if there is none or no game root.
                        	if (ship.Arrives > game.turn)
							{
								lst = ship;
								break;
							}
                        }
                    }
                }
            }
            return lst;
        }

        public void AddEmergencyLST(string name, uint turnToArrive)
        {
            Ship futureShip = this.FindFutureLST();

			if (futureShip != null)
			{
				// get GameNode for turn
				GameNode game = GetRootAsGameNode();
				Debug.Assert(game != null);

				if (game != null)
				{
					// Math.Min only ever brings the arrival forward: an LST due on turn 12 moves
					// to 8 for a request of 8, but stays on 12 for a request of 15.
					game.ChangeArrivalDate(futureShip, Math.Min(futureShip.Arrives, turnToArrive));
				}
			}
			else
			{
		 		// With no pending LST, a new one is forced past the MaxLSTbyTurn limit.
		 		this.AddFutureLST(name, turnToArrive, null, true);
			}
        }

        public void AddFutureLST(string name, uint turnToArrive)
        {
            this.AddFutureLST(name, turnToArrive, null, false);
        }

        public int MaxLSTbyTurn(UInt32 turn)
        {
 			// get at the entire array of calc params
 			GameNode game = this.GetRootAsGameNode();

			if (game != null)
			{
				// Japan's limit drops from 4 to 1 as the game's phase turns pass; every other side
				// rises from 0 to 2. Without a game root the limit is 0.
				if (side == sides.Japan)
				{
					if (turn < game.JapanesePhase1Turn)
					{
						return 4;
					}
					else if (turn < game.JapanesePhase2Turn)
					{
						return 3;
					}
					else if (turn < game.JapanesePhase3Turn)
					{
						return 2;
					}
					else
					{
						return 1;
					}
				}
				else
				{
					if (turn < game.AlliedPhase1Turn)
					{
						return 0;
					}
					else if (turn < game.AlliedPhase2Turn)
					{
						return 1;
					}
					else
					{
						return 2;
					}
				}
			}
			else
			{
				return 0;
			}
        }

        public void AddFutureLST(string name, uint turnToArrive,
                                string locName)
        {
            this.AddFutureLST(name, turnToArrive, locName, false);
        }

        public void AddFutureLST(string name, uint turnToArrive,
                                string locName, bool bForce)
        {
            uint currentCount = this.NumCurrentAndFutureLST();

            // A new LST is refused only when the count already exceeds the limit: count 3 against
            // a limit of 2 returns, count 2 proceeds. bForce skips the check.
            if (currentCount > this.MaxLSTbyTurn(turnToArrive) && !bForce)
            {
                // no LST available
                return;
            }

            Ship lst = new Ship();

            lst.Type = Ship.type.LST;

            if (side == sides.Allies)
            {
                // The LST number goes into the name and is advanced only when a ship is actually
                // created. A null locName falls back to the side's default port.
                lst.name = "Amphib-" + _nextLSTNumber.ToString();
                lst.ClassName = "LST";
                lst.Nationality = nationality.USN;
                lst.ImageName = "LST-USN";
                if (locName == null)
                {
                    lst.locName = "West Coast";
                }
                else
                {
                    lst.locName = locName;
                }
            }
            else
            {
                lst.name = "SNLF-" + _nextLSTNumber.ToString();
                lst.ClassName = "SNLF";
                lst.Nationality = nationality.IJN;
                lst.ImageName = "LST-IJN";
                if (locName == null)
                {
                    lst.locName = "Home Islands";
                }
                else
                {
                    lst.locName = locName;
                }
            }

            _nextLSTNumber++;

            // This is the current counter value; AddChild below raises the counter past it through
            // UpdateNextIDOnAddShip.
            lst.ID = GetNextShipID();
            lst.Tonnage = 1000;
            lst.Speed = 18;
            lst.BeltArmor = 0;
            lst.DeckArmor = 0;
            lst.NumMainGuns = 0;
            lst.NumSecGuns = 0;
            lst.AAValue = 2;

            lst.Arrives = turnToArrive;

            this.AddChild(lst);
            // PostProcess runs after AddChild, so the ship is already in the tree.
            lst.PostProcess();
        }

        public uint NumLSTsByTurn(uint turnNo)
        {
            uint count = 0;

            foreach (Element child in children)
            {
                if (child is Ship)
                {
                    Ship ship = child as Ship;
                    if (ship.Type == Ship.type.LST)
                    {
                        // Unlike NumCurrentAndFutureLST, this counts inactive LSTs too, as long as
                        // they are unsunk and have arrived by turnNo.
                        if (!ship.IsSunk && ship.Arrives <= turnNo)
                        {
                            count ++;
                        }
                    }
                }
            }
            return count;
        }

        public void AddAK(uint turnToArrive)
        {
            Ship newAK = new Ship();

            newAK.Type = Ship.type.AK;
            // The convoy is named for the turn before it arrives: arriving on turn 5 gives
            // "Convoy-4".
            newAK.name = "Convoy-" + (turnToArrive - 1).ToString();
            newAK.ClassName = "AK";
            
            if (side == sides.Allies)
            {
                newAK.Nationality = nationality.USN;
                newAK.ImageName = "AK-USN";
                newAK.locName = "Hawaiian Is";
            }
            else
            {
                newAK.Nationality = nationality.IJN;
                newAK.ImageName = "AK-IJN";
                newAK.locName = "Home Islands";
            }

            newAK.ID = GetNextShipID();
            newAK.Tonnage = 1000;
            newAK.Speed = 24;
            newAK.BeltArmor = 0;
            newAK.DeckArmor = 0;
            newAK.NumMainGuns = 0;
            newAK.NumSecGuns = 0;
            newAK.AAValue = 2;

            newAK.Arrives = turnToArrive;

            this.AddChild(newAK);
            newAK.PostProcess();
        }

        public void TakeReplacementAircraft()
        {
            // Only carriers in play on the game's current turn draw replacement aircraft.
            GameNode game = this.parent as GameNode;

            foreach(Element child in children)
            {
                if (child is Ship)
                {
                    Ship ship = child as Ship;
                    if (ship.IsInPlay(game.turn) && ship.IsCarrier)
                    {
                       ship.TakeReplacementAircraft(game);
                    }
                }
            }
        }

		public List<Ship> SunkenShipList
        {
            get
            {
				// Returns the game's sunk list for this side. It is null when the parent is not a
				// GameNode or the side is neither Allies nor Japan.
				List<Ship> list = null;

				if (parent is GameNode)
				{
					GameNode game = parent as GameNode;
  
					if (side == sides.Allies)
					{
						list = game._AlliedShipsSunk;
					}
					else if (side == sides.Japan)
					{
						list = game._JapaneseShipsSunk;
					}
				}

				return list;
            }
        }

        private bool IsSameSide(Element e)
        {
            bool equals = false;

            // A null element counts as a different side.
            if (e != null)
            {
                 equals = (e.side == this.side);
            }

            return equals;
        }


        public bool DissallowOffensiveMissions
        {
            get
            {
                return _dissallowOffensiveMissions;
            }
            set
            {
            	// The new value is also pushed to each TaskForce child; CreateTF copies it onto
            	// task forces made later.
            	_dissallowOffensiveMissions = value;
				
				// now update all task forces

                foreach (Element child in children)
                {
                    if (child is TaskForce)
                    {
                        TaskForce tf = child as TaskForce;
						tf.DissallowOffensiveMissions = value;
                    }
                }
            }
        }

        public override void AddChild(Element child)
        {
            if (child == null)
            {
                return;
            }
            
            // sides.Unknown == 0
            if (child.side == sides.None)
            {
                child.side = this.side;
            }

            if (IsSameSide(child))
            {
                // A same-side child is added only if no child with the same name and tag exists; a
                // rejected child is silently dropped.
                Element match = FindChildByNameAndType(child.name, child.tag);

                if (match == null)
                {
                    base.AddChild(child);

                    // Task forces are also listed in taskForces, and given an ID, unless a listed
                    // task force already has that name.
                    if (ciCompare.Compare("taskforce", child.tag) == 0 &&
                            !IsTFNameAlreadyInUse(child.name))
                    {
                        taskForces.Add(child as TaskForce);
                        AssignIDToTF(child as TaskForce);
                    }
                }
            }
            // This runs even for ships that were rejected above, so their IDs still raise
            // _nextShipID.
            if (child is Ship)
            {
                this.UpdateNextIDOnAddShip(child as Ship);
            }
        }
        
        public override void RemoveChild(Element child)
        {
            base.RemoveChild(child);

            // Keeps taskForces in step with the child list.
            if (ciCompare.Compare("taskforce", child.tag) == 0)
            {
                this.taskForces.Remove(child as TaskForce);
            }

        }
        public override void DisconnectFromTree()
        {
            base.DisconnectFromTree();
        }
        #endregion

		// Required Patrol Force Value calculations
 		#region RequiredPatrolValue
 		public uint RequiredPatrolValue
		{
			get 
			{
			 	return _requiredPatrolValue;
			}
 		}

 		public void CalcRequiredPatrolValue()
		{
			double aiValue = 0;
  			GameNode gameNode = parent as GameNode;
 
			foreach (Element child in children)
			{
				if (child is Ship)
				{
					Ship ship = child as Ship;
					
 					// Only in-play non-LST ships count. The summed AIValue is divided by 4 and
 					// truncated: a total of 10 gives 2.
 					if (ship.IsInPlay(gameNode.turn) && ship.Type != Ship.type.LST)
					{
						// Ship must be undamaged
						if (ship.DamagePct < 0.61)
						{
							aiValue += ship.AIValue;
						}
 					}
				}
			}
			
			this._requiredPatrolValue = (uint) (aiValue / 4.0);
		}
  		#endregion
	 
        // private data members
		private uint _nextLSTNumber;
        private uint _nextShipID;

		public bool _inPostProcess;
		protected bool _dissallowOffensiveMissions;
        /// <summary>
        /// Mirrors the TaskForce children so that name and ID lookups skip other element types.
        /// </summary>
        public List<TaskForce> taskForces;
		protected uint _requiredPatrolValue;
 		protected uint _nextTFID = 1;

    }
}
