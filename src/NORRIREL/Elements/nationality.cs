namespace NORRIREL.Elements
{
    /// <summary>
    /// Naval nationalities, plus None and MIXED for unset or combined cases.
    /// </summary>
    public enum nationality { None, USN, RN, RAN, RNZN, DN, IJN, MIXED }
}
