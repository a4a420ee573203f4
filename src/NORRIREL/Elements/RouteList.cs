namespace NORRIREL.Elements
{
    /// <summary>
    /// The scenario's sea routes: the game node's "routelist" child, holding every Route.
    /// </summary>
    public class RouteList : Element
    {
        public RouteList()
            : base("routelist")
        {
        }
    }
}
