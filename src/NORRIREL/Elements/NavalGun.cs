/*
 * Describes one gun type by its caliber, display text and six numeric ratings, and moves those
 * values between an XML form, a binary form and attribute name/value pairs. Each override first
 * lets the base element handle its own part, then handles the gun's fields in a fixed order.
 */
using System;
using System.Xml;
using System.IO;

namespace NORRIREL.Elements
{
	public class NavalGun: Element
	{
		public string Caliber;		// identifies the calibre, at least as a string, & uniqueness ID
		public string Display;		// what is displayed
		public uint Damage;			// damage done on impact
		public uint MaxRange;		// how far can reach
		public uint ROF;			// rate of fire
		public uint PenAt5k;		// chance of penetrating Belt Armor at 5k
		public uint PenAt15k;		// chance of penetrating Belt Armor at 15k
		public uint PenAt25k;		// chance of penetrating Belt Armor at 25k

		public NavalGun() : base("navalgun") 
		{
		}

		/// <summary>
		/// Stores the arguments as given, with no range checks.
		/// </summary>
		public NavalGun(string cal, string disp, uint dam, uint range, uint RoF, uint pen5k, uint pen15k, uint pen25k) : base("navalgun")
		{
			Caliber = cal;
			Display = disp;
			Damage = dam;
			MaxRange = range;
			ROF = RoF;
			PenAt5k = pen5k;
			PenAt15k = pen15k;
			PenAt25k = pen25k;
		}
		#region output
		protected override void WriteAttributes(XmlWriter writer)
		{
			base.WriteAttributes(writer);
			this.WriteAttributeNameValue(writer, "Caliber", Caliber);
			this.WriteAttributeNameValue(writer, "Display", Display);
			this.WriteAttributeNameValue(writer, "Damage", Damage.ToString());
			this.WriteAttributeNameValue(writer, "MaxRange", MaxRange.ToString());
			this.WriteAttributeNameValue(writer, "ROF", ROF.ToString());
			this.WriteAttributeNameValue(writer, "PenAt5k", PenAt5k.ToString());
			this.WriteAttributeNameValue(writer, "PenAt15k", PenAt15k.ToString());
			this.WriteAttributeNameValue(writer, "PenAt25k", PenAt25k.ToString());
		}

		/// <summary>
		/// BinaryWriter length-prefixes the two strings; the six numbers are narrowed to two bytes
		/// each, so a value such as 70000 is written as 4464.
		/// </summary>
		protected override void WriteAttributes(BinaryWriter writer)
		{
			base.WriteAttributes(writer);
			writer.Write(Caliber);
			writer.Write(Display);
			writer.Write((UInt16)Damage);
			writer.Write((UInt16)MaxRange);
			writer.Write((UInt16)ROF);
			writer.Write((UInt16)PenAt5k);
			writer.Write((UInt16)PenAt15k);
			writer.Write((UInt16)PenAt25k);
		}
		#endregion
		#region input

		/// <summary>
		/// Must read in exactly the order the binary WriteAttributes wrote: base first, then the
		/// two strings, then the six two-byte values widened back to uint.
		/// </summary>
		protected override void ReadAttributes(BinaryReader reader)
		{
			base.ReadAttributes(reader);
			Caliber = reader.ReadString();
			Display = reader.ReadString();
			Damage = (UInt32)reader.ReadUInt16();
			MaxRange = (UInt32)reader.ReadUInt16();
			ROF = (UInt32)reader.ReadUInt16();
			PenAt5k = (UInt32)reader.ReadUInt16();
			PenAt15k = (UInt32)reader.ReadUInt16();
			PenAt25k = (UInt32)reader.ReadUInt16();
		}

		/// <summary>
		/// The base class sees every attribute first; a field is set only when ciCompare returns 0
		/// for its name, and a name matching none of them leaves all fields unchanged.
		/// </summary>
		public override void SetAttribute(string AttrName, string AttrValue)
		{
			base.SetAttribute(AttrName, AttrValue);

			if (ciCompare.Compare(AttrName, "Caliber") == 0) { Caliber = AttrValue; }
			else if (ciCompare.Compare(AttrName, "Display") == 0) { Display = AttrValue; }
			else if (ciCompare.Compare(AttrName, "Damage") == 0) { Damage = UInt32.Parse(AttrValue); }
			else if (ciCompare.Compare(AttrName, "MaxRange") == 0) { MaxRange = UInt32.Parse(AttrValue); }
			else if (ciCompare.Compare(AttrName, "ROF") == 0) { ROF = UInt32.Parse(AttrValue); }
			else if (ciCompare.Compare(AttrName, "PenAt5k") == 0) { PenAt5k = UInt32.Parse(AttrValue); }
			else if (ciCompare.Compare(AttrName, "PenAt15k") == 0) { PenAt15k = UInt32.Parse(AttrValue); }
			else if (ciCompare.Compare(AttrName, "PenAt25k") == 0) { PenAt25k = UInt32.Parse(AttrValue); }
		}

		#endregion

	}
}
