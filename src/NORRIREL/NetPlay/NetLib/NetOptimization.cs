/*
 * Names three choices that weigh response time against bandwidth.
 */
namespace NORRIREL.NetPlay.NetLib
{
    public enum NetOptimization
    {
        EmphasizeResponse,
        Neutral,
        EmphasizeBandwidth
    }
}
