/*
 * Keeps an ordered list of Battle objects as an element that is filled through AddChild, marked by
 * PostProcess and written in binary through WriteChildren, while also exposing the list through
 * IList<Battle>. Collection calls go straight to the inner battles list, so whatever is added,
 * removed or cleared here is what later gets written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using NORRIREL.Engine.Resolution;

namespace NORRIREL.Elements
{
	public class BattleList : Element, IList<Battle>
	{
		/// <summary>
		/// Set true only by PostProcess, after the base processing has run; false from
		/// construction.
		/// </summary>
		public bool IsProcessed;
		/// <summary>
		/// list of battles
		/// </summary>
		public List<Engine.Resolution.Battle> battles
			= new List<Engine.Resolution.Battle>();

		#region Constructors
		public BattleList()
			: base("BattleList")
		{
			IsProcessed = false;
		}
		#endregion

		public override void PostProcess()
		{
			base.PostProcess();
			IsProcessed = true;
		}

		#region Element collection management
		/// <summary>
		/// Children arrive as Element and are cast to Battle before being appended to battles.
		/// </summary>
		public override void AddChild(Element child)
		{
			battles.Add(child as Engine.Resolution.Battle);
		}

		protected override void WriteChildren(BinaryWriter writer)
		{
			// The count is written as a ushort ahead of the nodes so a reader knows how many
			// battle nodes follow; that field holds at most 65535.
			writer.Write((ushort)battles.Count);
			foreach (Battle b in battles)
			{
				b.WriteNode(writer);
			}
		}
		#endregion

		#region IList<Battle> Members

		public void Clear()
		{
			battles.Clear();
		}

		/// <summary>
		/// Null items are dropped silently, so Count only grows for real battles.
		/// </summary>
		public void Add(Battle item)
		{
			if (item != null)
				battles.Add(item);
		}

		#endregion

		#region ICollection<Battle> Members

		public int Count
		{
			get { return battles.Count; }
		}

		#endregion

		#region IList<Battle> Members

		int IList<Battle>.IndexOf(Battle loc)
		{
			throw new NotImplementedException("ShipGroup doesnt implement IndexOf");
		}

		void IList<Battle>.Insert(int index, Battle loc)
		{
			throw new NotImplementedException("ShipGroup doesnt implement Insert");
		}

		void IList<Battle>.RemoveAt(int index)
		{
			throw new NotImplementedException("ShipGroup doesnt implement RemoveAt");
		}

		Battle IList<Battle>.this[int index]
		{
			get
			{
				return null;
			}
			set
			{
				battles.Add(value);
			}
		}

		#endregion

		#region ICollection<Battle> Members

		void ICollection<Battle>.Add(Battle item)
		{
			if (item != null)
				battles.Add(item);
		}

		void ICollection<Battle>.Clear()
		{
			battles.Clear();
		}

		bool ICollection<Battle>.Contains(Battle item)
		{
			return battles.Contains(item);
		}

		void ICollection<Battle>.CopyTo(Battle[] array, int arrayIndex)
		{
			throw new NotImplementedException("ShipGroup doesnt implement CopyTo");
		}

		/// <summary>
		/// Reports whether the item was found and removed, as List.Remove does.
		/// </summary>
		bool ICollection<Battle>.Remove(Battle item)
		{
			bool b = battles.Remove(item);
			return b;
		}

		int ICollection<Battle>.Count
		{
			get { return battles.Count; }
		}

		bool ICollection<Battle>.IsReadOnly
		{
			get { return false; }
		}

		#endregion

		#region IEnumerable<Battle> Members

		IEnumerator<Battle> IEnumerable<Battle>.GetEnumerator()
		{
			return (IEnumerator<Battle>)battles.GetEnumerator();
		}

		#endregion

		#region IEnumerable Members

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return (System.Collections.IEnumerator)battles.GetEnumerator();
		}

		#endregion
	}
}
