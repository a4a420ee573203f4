/*
 * Represents one node in a tree of game elements. Each node has a tag, a case-insensitive table of
 * string attributes, a parent link and an ordered list of children. SetAttribute copies the
 * recognised attributes (name, side, nat and ID) into typed fields, and the XML writers emit those
 * fields again. There are two serialised forms. WriteToStream produces indented XML through
 * WriteNode(XmlWriter). WriteToBinaryStream produces a compact record per node through
 * WriteNode(BinaryWriter). ReadNode rebuilds that binary record and uses a TagFactory to create
 * each child. The caller must already have read the node's tag and created the matching element.
 * Tree helpers assign and look up IDs, find the root and locate children by name or tag.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using NORRIREL.Engine;
using NORRIREL.Parser;

namespace NORRIREL.Elements
{
    /// <summary>
    /// Base node type. Subclasses extend it by overriding the virtual hooks (attribute writers and
    /// readers, PostProcess, OnChangedSide, GetNextID).
    /// </summary>
    public class Element
    {
        /// <summary>
        /// Zero means unassigned: WriteAttributes omits it, and FindID(0) matches any node that
        /// still has no ID. The binary form stores it as a UInt16.
        /// </summary>
        public UInt32 ID;
        public bool bPBEMGame;

        private string internalName;

        protected Element _parent;
        public LinkedList<Element> children;
        public string tag;
        public sides _side;
        public nationality _nationality;

        /// <summary>
        /// Marker value that FlagTree overwrites across a whole subtree.
        /// </summary>
        public uint _flag = 0;

        /// <summary>
        /// Raw attribute strings, including the ones that are also copied into typed fields. Keys
        /// are compared case-insensitively using the invariant culture.
        /// </summary>
        protected System.Collections.Hashtable attributes;
        /// <summary>
        /// Built with the parameterless constructor, so its comparisons use the current thread
        /// culture, not the invariant one used by the attribute table.
        /// </summary>
        protected CaseInsensitiveComparer ciCompare = new CaseInsensitiveComparer();


        public Element(string _tag)
        {
            this.tag = _tag;
            // The case-insensitive hash provider and comparer must be paired, so that keys such as
            // "Name" and "NAME" land in the same slot and compare equal.
            attributes = new Hashtable((System.Collections.IHashCodeProvider)CaseInsensitiveHashCodeProvider.DefaultInvariant,
                    (System.Collections.IComparer)CaseInsensitiveComparer.DefaultInvariant);
            this.children = new LinkedList<Element>();
        }

        public virtual bool IsTagType(string _tag)
        {
            return (ciCompare.Compare(_tag, this.tag) == 0);
        }

        /// <summary>
        /// Exact, case-insensitive match against the fixed codes, so "ijn" yields IJN. Any other
        /// string, including null or empty, yields nationality.None.
        /// </summary>
        private nationality ParseNationality(string nationalityAsString)
        {
            if (ciCompare.Compare(nationalityAsString, "USN") == 0)
            {
                return nationality.USN;
            }
            else if (ciCompare.Compare(nationalityAsString, "RN") == 0)
            {
                return nationality.RN;
            }
            else if (ciCompare.Compare(nationalityAsString, "RAN") == 0)
            {
                return nationality.RAN;
            }
            else if (ciCompare.Compare(nationalityAsString, "RNZN") == 0)
            {
                return nationality.RNZN;
            }
            else if (ciCompare.Compare(nationalityAsString, "DN") == 0)
            {
                return nationality.DN;
            }
            else if (ciCompare.Compare(nationalityAsString, "IJN") == 0)
            {
                return nationality.IJN;
            }
            else if (ciCompare.Compare(nationalityAsString, "MIXED") == 0)
            {
                return nationality.MIXED;
            }
            return nationality.None;
        }

        /// <summary>
        /// Assigns through the side property, so OnChangedSide fires. All the listed nationalities
        /// map to Allies except IJN, which maps to Japan. An unlisted value leaves the side
        /// unchanged.
        /// </summary>
        protected virtual void SetSideBasedOnNationality()
        {
            switch (this.Nationality)
            {
                case nationality.None:
                    this.side = sides.None;
                    break;
                case nationality.USN:
                case nationality.RN:
                case nationality.RAN:
                case nationality.RNZN:
                case nationality.DN:
                case nationality.MIXED:
                    this.side = sides.Allies;
                    break;
                case nationality.IJN:
                    this.side = sides.Japan;
                    break;
                default:
                    break;
            }
        }

        public virtual void SetAttribute(string AttrName, string AttrValue)
        {
            // Hashtable.Add throws on a duplicate key, so any existing entry is removed first.
            // This makes a repeated attribute replace the earlier value.
            if (attributes.ContainsKey(AttrName))
            {
                attributes.Remove(AttrName);
            }
            attributes.Add(AttrName, AttrValue);

            if (ciCompare.Compare(AttrName, "name") == 0)
            {
                this.name = AttrValue;
            }
            else if (ciCompare.Compare(AttrName, "side") == 0)
            {
                // Only "allies" or "japan" (in any case) choose a side. Every other value resets
                // the side to None.
                if (ciCompare.Compare(AttrValue, "allies") == 0)
                {
                    this.side = sides.Allies;
                }
                else if (ciCompare.Compare(AttrValue, "japan") == 0)
                {
                    this.side = sides.Japan;
                }
                else
                {
                    this.side = sides.None;
                }
            }
            else if (ciCompare.Compare(AttrName, "nat") == 0)
            {
                this.Nationality = this.ParseNationality(AttrValue);
                // A nationality only implies a side while no side is set. If "side" was applied
                // earlier it wins. If "side" comes later it overrides the derived side.
                if (this._side == sides.None)
                {
                    SetSideBasedOnNationality();
                }
            }
            else if (ciCompare.Compare(AttrName, "ID") == 0)
            {
                // UInt32.Parse throws on text that is not a number, on negative values and on
                // values above 4294967295. By that point the raw string is already stored in the
                // table.
                this.ID = UInt32.Parse(AttrValue);
            }
        }

        public string GetAttribute(string AttrName)
        {
            // A missing key returns null from the Hashtable indexer rather than throwing.
            String AttrValue = (String)attributes[AttrName];
            return AttrValue;
        }

        /// <summary>
        /// Moves the child under this node. Nothing happens for null or for a child already in the
        /// list. The child is detached from any previous parent first, so it never sits in two
        /// child lists. Find is a linear scan.
        /// </summary>
        public virtual void AddChild(Element child)
        {
            if (child != null)
            {
                LinkedListNode<Element> foundElement = children.Find(child);
                if (foundElement == null)
                {
                    if (child.parent != null)
                    {
                        child.parent.RemoveChild(child);
                    }
                    child.parent = this;
                    children.AddLast(child);
                }
            }
        }

        public virtual void RemoveChild(Element child)
        {
            if (child != null)
            {
                // The parent link is cleared only when the child was actually in this list. A
                // stranger's parent is left untouched.
                if (children.Remove(child))
                {
                    child.parent = null;
                }
            }
        }

        /// <summary>
        /// Depth-first pass over the tree in child order. The base version only recurses, and
        /// overrides add per-node work.
        /// </summary>
        public virtual void PostProcess()
        {
            foreach (Element child in children)
            {
                child.PostProcess();
            }
        }

        /// <summary>
        /// Children are indented with four spaces and each attribute goes on its own line. Closing
        /// the XmlWriter does not close the stream, because CloseOutput defaults to false. The
        /// method returns true whenever a writer was created.
        /// </summary>
        public virtual bool WriteToStream(Stream stream)
        {
            bool bRtn = false;
            XmlWriterSettings xmlWriterSettings = new XmlWriterSettings();
            xmlWriterSettings.Indent = true;
            xmlWriterSettings.IndentChars = "    ";
            xmlWriterSettings.NewLineOnAttributes = true;
            XmlWriter writer = XmlWriter.Create(stream, xmlWriterSettings);
            if (writer != null)
            {
                this.WriteNode(writer);
                writer.Flush();
                writer.Close();
                bRtn = true;

            }
            return bRtn;
        }

        /// <summary>
        /// The base version only recurses into the children.
        /// </summary>
        public virtual void DisconnectFromTree()
        {
            foreach (Element child in children)
            {
                child.DisconnectFromTree();
            }
        }
        /// <summary>
        /// The BinaryWriter is only flushed, never disposed, so the stream stays open and remains
        /// owned by the caller.
        /// </summary>
        public virtual bool WriteToBinaryStream(Stream stream)
        {
            bool bRtn = false;

            BinaryWriter writer = new BinaryWriter(stream);
            if (writer != null)
            {
                this.WriteNode(writer);
                writer.Flush();
                bRtn = true;

            }
            return bRtn;
        }

        /// <summary>
        /// The base returns 0. Numbering therefore depends on the root element's override.
        /// </summary>
        public virtual UInt32 GetNextID()
        {
            return 0;
        }

        /// <summary>
        /// Numbers nodes in pre-order, each one taken from rootNode.GetNextID. For a root R with
        /// children A and B, where A has child C, the calls happen in the order R, A, C, B.
        /// </summary>
        public virtual void AssignID(Element rootNode)
        {
            this.ID = rootNode.GetNextID();
            foreach (Element child in children)
            {
                child.AssignID(rootNode);
            }
        }

        /// <summary>
        /// Depth-first pre-order search. It returns the first node whose ID matches, or null if
        /// none does.
        /// </summary>
        public Element FindID(UInt32 idToFind)
        {
            Element searchResult = null;

            if(this.ID == idToFind)
            {
                searchResult = this;
            }
            else
            {
                foreach( Element child in children )
                {
                    searchResult = child.FindID(idToFind);
                    if(searchResult != null)
                    {
                        break;
                    }
                }
            }
            return searchResult;
        }


        protected virtual void WriteAttributeNameValue(XmlWriter writer, string AttrName, string AttrValue)
        {
            writer.WriteStartAttribute(AttrName);
            writer.WriteValue(AttrValue);
            writer.WriteEndAttribute();
        }

        /// <summary>
        /// Only non-default values are written. A null name, side None, nationality None and ID 0
        /// are omitted. Enum names such as "Allies" or "IJN" match the case-insensitive strings
        /// that SetAttribute parses, so the XML attributes read back to the same fields.
        /// </summary>
        protected virtual void WriteAttributes(XmlWriter writer)
        {
            if (this.name != null)
            {
                WriteAttributeNameValue(writer, "name", this.name);
            }
            if (this.side != sides.None)
            {
                WriteAttributeNameValue(writer, "side", this.side.ToString());
            }
            if (this.Nationality != nationality.None)
            {
                WriteAttributeNameValue(writer, "nat", this.Nationality.ToString());
            }
            if (this.ID != 0)
            {
                WriteAttributeNameValue(writer, "ID", ID.ToString());
            }
        }

        protected virtual void WriteChildren(XmlWriter writer)
        {
            foreach (Element elem in children)
            {
                elem.WriteNode(writer);
            }
        }

        /// <summary>
        /// Writes one element named after the tag, then its attributes, then each child
        /// recursively, so the XML nesting mirrors the tree.
        /// </summary>
        public virtual void WriteNode(XmlWriter writer)
        {
            writer.WriteStartElement(this.tag);
            WriteAttributes(writer);
            WriteChildren(writer);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Fixed field order: a length-prefixed name string, then side, nationality and ID, each as
        /// a UInt16. ReadAttributes must read them in exactly this order.
        /// </summary>
        protected virtual void WriteAttributes(BinaryWriter writer)
        {
            if (this.name != null)
            {
                writer.Write(this.name);
            }
            else
            {
                writer.Write("noname");
            }
            writer.Write((UInt16)this.side);
            writer.Write((UInt16)this.Nationality);
            writer.Write((UInt16)this.ID);
        }

        /// <summary>
        /// Fills the fields directly. OnChangedSide never fires and the attribute table stays
        /// empty. A null name was written as "noname", so a real name of "noname" also comes back
        /// as null.
        /// </summary>
        protected virtual void ReadAttributes(BinaryReader reader)
        {
            name = reader.ReadString();
            if (name == "noname") { name = null; }
            _side = (sides)reader.ReadUInt16();
            _nationality = (nationality)reader.ReadUInt16();
            ID = reader.ReadUInt16();
        }

        protected virtual void WriteChildren(BinaryWriter writer)
        {
            // The UInt16 child count comes before the child records, so the reader knows how many
            // to read.
            writer.Write((UInt16)(children.Count));

            foreach (Element elem in children)
            {
                elem.WriteNode(writer);
            }
        }

        /// <summary>
        /// For each child it reads the tag code and turns it into the enum member's name for the
        /// factory. The new element reads its own attributes and children, then is attached through
        /// AddChild.
        /// </summary>
        protected virtual void ReadChildren(BinaryReader reader, TagFactory factory)
        {
            UInt16 numChildren = reader.ReadUInt16();
            for (int i = 0; i < numChildren; i++)
            {
                binaryTag b_tag = (binaryTag)reader.ReadUInt16();
                Element childElement = factory.MakeElement(b_tag.ToString());
                if (childElement != null)
                {
                    childElement.ReadNode(reader, factory);
                    this.AddChild(childElement);
                }
            }
        }

        /// <summary>
        /// One record is the tag code, then the attributes, then the children. ReadNode does not
        /// read the tag: ReadChildren reads it before creating the element.
        /// </summary>
        public virtual void WriteNode(BinaryWriter writer)
        {
            UInt16 thisTagAsUInt = (UInt16)LookupTag(this.tag);
            writer.Write(thisTagAsUInt);

            WriteAttributes(writer);
            WriteChildren(writer);
        }

        /// <summary>
        /// Expects the tag code to have been consumed already by whoever created this element.
        /// </summary>
        public virtual void ReadNode(BinaryReader reader, TagFactory factory)
        {
            ReadAttributes(reader);
            ReadChildren(reader, factory);
        }

        /// <summary>
        /// Returns the first direct child tagged "locationlist". The as-cast returns null if that
        /// child is not a LocationList, and the method returns null when no such child exists.
        /// </summary>
        public LocationList GetLocationList()
        {
            LocationList locList = null;
            foreach (Element node in children)
            {
                if (ciCompare.Compare(node.tag, "locationlist") == 0)
                {
                    locList = node as LocationList;
                    break;
                }
            }
            return locList;
        }

        /// <summary>
        /// Follows parent links until it reaches a node with no parent. A detached node is its own
        /// root.
        /// </summary>
        public Element GetRootNode()
        {
            Element rtn = this;
            while (rtn.parent != null)
            {
                rtn = rtn.parent;
            }
            return rtn;
        }

        public Element NullIfNotOfType(string ExpectedTag)
        {
            if (ciCompare.Compare(tag, ExpectedTag) == 0)
            {
                return this;
            }
            return null;
        }

        /// <summary>
        /// Returns null unless the root's tag is "game" and the root object is a GameNode.
        /// </summary>
        public GameNode GetRootAsGameNode()
        {
            GameNode rtn = this.GetRootNode().NullIfNotOfType("game") as GameNode;
            return rtn;
        }

        /// <summary>
        /// Returns the first direct child whose name matches case-insensitively. A null target
        /// returns null straight away.
        /// </summary>
        public Element FindChildByName(string targetName)
        {
            if (targetName == null)
            {
                return null;
            }
            foreach (Element child in children)
            {
                if (ciCompare.Compare(targetName, child.name) == 0)
                {
                    return child;
                }
            }
            return null;
        }

        /// <summary>
        /// Both the tag and the name must match. There is no null guard, so a null targetName
        /// matches a child whose name is null, because the comparer treats two nulls as equal.
        /// </summary>
        public Element FindChildByNameAndType(string targetName, string targetType)
        {
            foreach (Element child in children)
            {
                if (ciCompare.Compare(targetType, child.tag) == 0 && ciCompare.Compare(targetName, child.name) == 0)
                {
                    return child;
                }
            }
            return null;
        }

        public virtual string name
        {
            get { return internalName; }
            set { internalName = value; }
        }

        public virtual Element parent
        {
            get { return _parent; }
            set { _parent = value; }
        }

        /// <summary>
        /// Hook called after every assignment through the side property. The base version does
        /// nothing.
        /// </summary>
        public virtual void OnChangedSide()
        {
        }
        public virtual sides side
        {
            get { return _side; }
            // Writes made directly to _side, as in ReadAttributes, do not call OnChangedSide.
            set
            {
                _side = value;
                OnChangedSide();
            }
        }

        public nationality Nationality
        {
            get { return _nationality; }
            set { _nationality = value; }
        }

        /// <summary>
        /// Overwrites the flag on this node and every descendant with the same value.
        /// </summary>
        public virtual void FlagTree(uint flag)
        {
            _flag = flag;
            foreach (Element child in children)
            {
                child.FlagTree(flag);
            }
        }

        /// <summary>
        /// Maps this element's tag, compared case-insensitively, to its binary code. Note that
        /// "navalgun" maps to NavalGuns. Any tag not listed falls back to binaryTag.Element.
        /// </summary>
        public binaryTag LookupTag(string _tag)
        {
            if (ciCompare.Compare("ship", this.tag) == 0)
            {
                return binaryTag.Ship;
            }
            if (ciCompare.Compare("route", this.tag) == 0)
            {
                return binaryTag.Route;
            }
            if (ciCompare.Compare("location", this.tag) == 0)
            {
                return binaryTag.Location;
            }
            if (ciCompare.Compare("taskforce", this.tag) == 0)
            {
                return binaryTag.TaskForce;
            }
            if (ciCompare.Compare("oob", this.tag) == 0)
            {
                return binaryTag.OOB;
            }
            if (ciCompare.Compare("airsquadron", this.tag) == 0)
            {
                return binaryTag.AirSquadron;
            }
            if (ciCompare.Compare("game", this.tag) == 0)
            {
                return binaryTag.game;
            }
            if (ciCompare.Compare("locationlist", this.tag) == 0)
            {
                return binaryTag.LocationList;
            }
            if (ciCompare.Compare("routelist", this.tag) == 0)
            {
                return binaryTag.RouteList;
            }
            if (ciCompare.Compare("AIPlanASP", this.tag) == 0)
            {
                return binaryTag.AIPlanASP;
            }
            if (ciCompare.Compare("AIPlanSAB", this.tag) == 0)
            {
                return binaryTag.AIPlanSAB;
            }
            if (ciCompare.Compare("PrepDay", this.tag) == 0)
            {
                return binaryTag.PrepDay;
            }
            if (ciCompare.Compare("ResolveAirtoAir", this.tag) == 0)
            {
                return binaryTag.ResolveAirtoAir;
            }
            if (ciCompare.Compare("ResolveAirToBase", this.tag) == 0)
            {
                return binaryTag.ResolveAirToBase;
            }
            if (ciCompare.Compare("ResolveAirToShip", this.tag) == 0)
            {
                return binaryTag.ResolveAirToShip;
            }
            if (ciCompare.Compare("ResolveASPBattle", this.tag) == 0)
            {
                return binaryTag.ResolveASPBattle;
            }
            if (ciCompare.Compare("ResolveInvasion", this.tag) == 0)
            {
                return binaryTag.ResolveInvasion;
            }
            if (ciCompare.Compare("ResolveShipToShip", this.tag) == 0)
            {
                return binaryTag.ResolveShipToShip;
            }
            if (ciCompare.Compare("ResolveSurfaceAction", this.tag) == 0)
            {
                return binaryTag.ResolveSurfaceAction;
            }
            if (ciCompare.Compare("ResolveSurfaceTorpedoAttack", this.tag) == 0)
            {
                return binaryTag.ResolveSurfaceTorpedoAttack;
            }
            if (ciCompare.Compare("ResolveWrapASP", this.tag) == 0)
            {
                return binaryTag.ResolveWrapASP;
            }
            if (ciCompare.Compare("ResolveWrapSAB", this.tag) == 0)
            {
                return binaryTag.ResolveWrapSAB;
            }
            if (ciCompare.Compare("WrapDay", this.tag) == 0)
            {
                return binaryTag.WrapDay;
            }
            if (ciCompare.Compare("WrapTurn", this.tag) == 0)
            {
                return binaryTag.WrapTurn;
            }
            if (ciCompare.Compare("TestNetResolve", this.tag) == 0)
            {
                return binaryTag.TestNetResolve;
            }
            if (ciCompare.Compare("ATA", this.tag) == 0)
            {
                return binaryTag.ATA;
            }
            if (ciCompare.Compare("ATS", this.tag) == 0)
            {
                return binaryTag.ATS;
            }
            if (ciCompare.Compare("STS", this.tag) == 0)
            {
                return binaryTag.STS;
            }
            if (ciCompare.Compare("StSTorpedo", this.tag) == 0)
            {
                return binaryTag.StSTorpedo;
            }
            if (ciCompare.Compare("UserSettings", this.tag) == 0)
            {
                return binaryTag.UserSettings;
            }
            if (ciCompare.Compare("BattleReport", this.tag) == 0)
            {
                return binaryTag.BattleReport;
            }
            if (ciCompare.Compare("BattleParticipant", this.tag) == 0)
            {
                return binaryTag.BattleParticipant;
            }
            if (ciCompare.Compare("navalgun", this.tag) == 0)
            {
                return binaryTag.NavalGuns;
            }
            if (ciCompare.Compare("AirSquadronList", this.tag) == 0)
            {
                return binaryTag.AirSquadronList;
            }
            if (ciCompare.Compare("BattleList", this.tag) == 0)
            {
                return binaryTag.BattleList;
            }

            return binaryTag.Element;
        }

        /// <summary>
        /// Applies only when the snapshot's ID equals this node's. The side goes through the
        /// property, so OnChangedSide fires, while the nationality is written directly. On a
        /// mismatch nothing changes and the method returns false.
        /// </summary>
        public virtual bool ApplySnapshot(ElementSnapshot snapshot)
        {
            if (snapshot.IDAppliesTo == this.ID)
            {
                this.side = snapshot.side;
                this._nationality = snapshot._nationality;
                return true;
            }
            return false;
        }
    }
}
