/*
 * Enumerates tags for element types, collections, AI plans, resolution steps and day or turn
 * steps. Member order sets each implicit value, starting at zero.
 */
namespace NORRIREL.Elements
{
    public enum binaryTag
    {
        Element, game, Location, LocationList, OOB, Route, RouteList, Ship, ShipGroup, SortedShipList, TaskForce,
        AirGroup, AirSquadron, AirSquadronElement, BattleParticipant, BattleReport, NavalGuns, UserSettings,
        AIPlanASP, AIPlanSAB, PrepDay, ResolveAirtoAir, ResolveAirToBase, ResolveAirToShip, ResolveASPBattle, ResolveInvasion, ResolveShipToShip, ResolveSurfaceAction,
        ResolveSurfaceTorpedoAttack, ResolveWrapASP, ResolveWrapSAB, WrapDay, WrapTurn, TestNetResolve, ATA, ATS, STS, StSTorpedo, AirSquadronList, BattleList
    }
}
