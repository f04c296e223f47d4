/// <summary>
/// Maps supervisor flag bits to public exit codes: unconfirmed unless confirmed with the clean bit
/// set; then a deadline outranks a fault, and otherwise the run is clean.
/// </summary>
public static class CairnStatus
{
    public const byte Clean = 0, Unconfirmed = 1, Fault = 2, Deadline = 124;
    public const byte SupervisorClean = 1, SupervisorDeadline = 2, SupervisorFault = 4;
    public static byte Public(byte flags, bool confirmed)
    {
        if (!confirmed || (flags & SupervisorClean) == 0) return Unconfirmed;
        return (flags & SupervisorDeadline) != 0 ? Deadline : (flags & SupervisorFault) != 0 ? Fault : Clean;
    }
}
