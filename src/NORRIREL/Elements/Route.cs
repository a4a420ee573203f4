/*
 * Reads a route's two base names and its length from XML attributes, and writes them to XML or to
 * a binary stream. In PostProcess it finds both bases through the root game node's location list
 * and adds the sea route to each. Binary write and read use the same field order after the base
 * fields.
 */
using System.IO;
using System.Xml;

namespace NORRIREL.Elements
{
    /// <summary>
    /// A sea route joining two bases by name, "distance" nautical miles long.
    /// Once the tree is read it gives both bases their sea route to each other.
    /// </summary>
    public class Route : Element
    {
        public string fromName = "";
        public string toName = "";
        public uint distance;

        public Route()
            : base("route")
        {
        }

        public override void SetAttribute(string AttrName, string AttrValue)
        {
            base.SetAttribute(AttrName, AttrValue);

            // Names are matched through ciCompare, and names not listed here are left to the base
            // class.
            if (ciCompare.Compare(AttrName, "from") == 0)
            {
                fromName = AttrValue;
            }
            else if (ciCompare.Compare(AttrName, "to") == 0)
            {
                toName = AttrValue;
            }
            else if (ciCompare.Compare(AttrName, "distance") == 0)
            {
                // uint.Parse throws on a negative or non-numeric distance.
                distance = uint.Parse(AttrValue);
            }
        }

        public override void PostProcess()
        {
            base.PostProcess();

            // When the root is not a game node, or it has no location list, no route is added.
            GameNode root = GetRootAsGameNode();
            LocationList locations = (root != null) ? root.GetLocationList() : null;
            if (locations != null)
            {
                Location from = locations.GetLocationByName(fromName);
                Location to = locations.GetLocationByName(toName);
                // This skips unknown names and a base joined to itself. It also skips a pair whose
                // distance from the first base to the second already equals distance, so a second
                // PostProcess or a duplicate route adds nothing.
                if (from != null && to != null && from != to && from.GetRouteDistanceTo(to) != distance)
                {
                    // The route is added in both directions so that each base lists the other.
                    from.AddSeaRoute(to, distance);
                    to.AddSeaRoute(from, distance);
                }
            }
        }

        protected override void WriteAttributes(XmlWriter writer)
        {
            base.WriteAttributes(writer);
            WriteAttributeNameValue(writer, "from", fromName);
            WriteAttributeNameValue(writer, "to", toName);
            WriteAttributeNameValue(writer, "distance", distance.ToString());
        }

        protected override void WriteAttributes(BinaryWriter writer)
        {
            base.WriteAttributes(writer);
            // The order must stay fromName, toName, distance to match ReadAttributes.
            writer.Write(fromName);
            writer.Write(toName);
            writer.Write(distance);
        }

        protected override void ReadAttributes(BinaryReader reader)
        {
            base.ReadAttributes(reader);
            fromName = reader.ReadString();
            toName = reader.ReadString();
            distance = reader.ReadUInt32();
        }
    }
}
