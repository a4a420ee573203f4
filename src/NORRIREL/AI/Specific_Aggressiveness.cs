namespace NORRIREL.AI
{
    /// <summary>
    /// How boldly a side's forces at a location fight, from a mission aggressiveness 1..5
    /// ("Avoiding the Enemy" .. "At All Costs"); PBEM_Tactical casts the value directly.
    /// </summary>
    public enum Specific_Aggressiveness
    {
        CowardlyAttackers = 1,
        CautiousAttackers = 2,
        Balanced = 3,
        AggressiveAttackers = 4,
        VeryAggressiveAttackers = 5
    }
}
