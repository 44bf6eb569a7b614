/*
 * Outcome of a run: Ok only when code is 0 without a timeout.
 */
namespace SeldeVia.Core;

public sealed record ExecResult(int Code, string Out, bool TimedOut)
{
    public bool Ok => Code == 0 && !TimedOut;
}
