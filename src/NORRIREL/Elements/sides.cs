namespace NORRIREL.Elements
{
    /// <summary>
    /// The two opposing sides, plus None and Both as non-side values.
    /// </summary>
    public enum sides { None, Allies, Japan, Both }
}
