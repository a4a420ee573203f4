/*
 * Holds the scenario's Location children, finds one by name and enumerates them as Locations. The
 * enumerator walks the mixed children list and skips any child that is not a Location.
 */
using System.Collections;
using System.Collections.Generic;

namespace NORRIREL.Elements
{
    /// <summary>
    /// The scenario's bases: the game node's "locationlist" child, holding every Location.
    /// </summary>
    public class LocationList : Element, IEnumerable<Location>
    {
        public LocationList()
            : base("locationlist")
        {
        }

        public Location GetLocationByName(string name)
        {
            // A null name returns null before any search is made.
            if (name == null)
            {
                return null;
            }
            // The "as" cast returns null when the found child is not a Location.
            return FindChildByNameAndType(name, "location") as Location;
        }

        public IEnumerator<Location> GetEnumerator()
        {
            foreach (Element child in children)
            {
                Location loc = child as Location;
                // Children of other types are skipped, so callers see only Locations.
                if (loc != null)
                {
                    yield return loc;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
