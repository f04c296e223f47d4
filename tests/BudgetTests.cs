/*
 * Checks the timing arithmetic behind a run's deadline budget and the ranking that turns
 * supervisor flags into one public status. Each case uses fixed numbers so that every boundary is
 * tested on both sides.
 */
using System;
using Xunit;

public class BudgetTests
{
    [Fact]
    public void PartitionNeedsRoomBeforeTheSupervisorDeadline()
    {
        // With a 10000 deadline and a 2000 grace, 8749 is the last start accepted. A start of 8750
        // equals SupervisorUntil(10000, 2000) in the guardian test below, and that start is
        // refused.
        CairnBudget.RequirePartition(8749, 10000, 2000);
        Assert.Throws<Exception>(() => CairnBudget.RequirePartition(8750, 10000, 2000));
        CairnBudget.RequirePartition(9996, 10000, 4);
        Assert.Throws<Exception>(() => CairnBudget.RequirePartition(9997, 10000, 4));
        // A grace of 3 is refused even from time 0, while a grace of 4 still passes close to the
        // deadline.
        Assert.Throws<Exception>(() => CairnBudget.RequirePartition(0, 10000, 3));
        // Both results fit the smaller of the first two values plus the third: 5000+2000 gives
        // 7000, and 8000+2000 gives 10000 when 9000 is the larger value.
        Assert.Equal(7000, CairnBudget.CleanupUntil(5000, 8000, 2000));
        Assert.Equal(10000, CairnBudget.CleanupUntil(9000, 8000, 2000));
    }

    [Fact]
    public void PublicStatusRanksUnconfirmedDeadlineFaultClean()
    {
        // An unconfirmed report stays Unconfirmed, and so does a confirmed one that lacks the
        // clean flag.
        Assert.Equal(CairnStatus.Unconfirmed, CairnStatus.Public(CairnStatus.SupervisorClean, false));
        Assert.Equal(CairnStatus.Unconfirmed, CairnStatus.Public(CairnStatus.SupervisorDeadline | CairnStatus.SupervisorFault, true));
        // Once the report is confirmed and clean, Deadline outranks Fault, and Fault outranks
        // Clean.
        Assert.Equal(CairnStatus.Deadline, CairnStatus.Public(CairnStatus.SupervisorClean | CairnStatus.SupervisorDeadline | CairnStatus.SupervisorFault, true));
        Assert.Equal(CairnStatus.Fault, CairnStatus.Public(CairnStatus.SupervisorClean | CairnStatus.SupervisorFault, true));
        Assert.Equal(CairnStatus.Clean, CairnStatus.Public(CairnStatus.SupervisorClean, true));
    }

    [Fact]
    public void GuardianTimingFollowsItsExamples()
    {
        Assert.Equal(7000, CairnAtomicGuardian.CleanupUntil(5000, 8000, 2000));
        Assert.Equal(10000, CairnAtomicGuardian.CleanupUntil(9000, 8000, 2000));
        Assert.Equal(0u, CairnAtomicGuardian.RemainingAt(100, 100));
        Assert.Equal(50u, CairnAtomicGuardian.RemainingAt(150, 100));
        // A very distant time is clamped to 4294967294, one below uint.MaxValue, instead of
        // wrapping around.
        Assert.Equal(4294967294u, CairnAtomicGuardian.RemainingAt(long.MaxValue, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => CairnAtomicGuardian.RemainingAt(100, -1));
        // Both kill times fit the deadline minus half the grace: 10000-1000 gives 9000 and
        // 10000-300 gives 9700.
        Assert.Equal(9000, CairnAtomicGuardian.KillAt(10000, 2000));
        Assert.Equal(9700, CairnAtomicGuardian.KillAt(10000, 600));
        Assert.Equal(8750, CairnAtomicGuardian.SupervisorUntil(10000, 2000));
        // A supervisor bound that would fall below zero is floored at 0.
        Assert.Equal(0, CairnAtomicGuardian.SupervisorUntil(100, 2000));
        // The accepted cutoff runs from the second value up to 8000+2000 inclusive, so 99 and
        // 10001 fall just outside it.
        Assert.Equal(500, CairnAtomicGuardian.ValidateCutoff(500, 100, 8000, 2000));
        Assert.Equal(10000, CairnAtomicGuardian.ValidateCutoff(10000, 100, 8000, 2000));
        Assert.Throws<Exception>(() => CairnAtomicGuardian.ValidateCutoff(99, 100, 8000, 2000));
        Assert.Throws<Exception>(() => CairnAtomicGuardian.ValidateCutoff(10001, 100, 8000, 2000));
    }
}
