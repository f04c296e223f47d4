/*
 * Splits the time before cleanupUntil into a supervisor deadline, a kill point and an
 * acknowledgement point, and RequirePartition demands that they rise strictly from now.
 */
using System;
public static class CairnBudget
{
 public const long MaxRun = 180000, MinGrace = 4, MaxGrace = 10000;
 public const long BootstrapMilliseconds = 30000;
 public static long Checked(long value) { if (value < 0) throw new Exception("budget arithmetic overflowed"); return value; }
 public static long KillReserve(long grace) { return Math.Min(1000, grace / 2); }
 public static long KillAt(long cleanupUntil, long grace) { return cleanupUntil - KillReserve(grace); }
 public static long SupervisorUntil(long cleanupUntil, long grace) { return KillAt(cleanupUntil, grace) - Math.Max(1, Math.Min(250, grace / 4)); }
 /// <summary>
 /// Acknowledgement sits halfway into the kill reserve: grace 2000 gives cleanupUntil - 500, after
 /// KillAt at cleanupUntil - 1000.
 /// </summary>
 public static long AckUntil(long cleanupUntil, long grace) { return cleanupUntil - Math.Max(1, KillReserve(grace) / 2); }
 public static void RequirePartition(long now, long cleanupUntil, long grace)
 {
  long supervisor = SupervisorUntil(cleanupUntil, grace), kill = KillAt(cleanupUntil, grace), ack = AckUntil(cleanupUntil, grace);
  // With grace 4 the points are c - 3, c - 2 and c - 1, so now must be below c - 3.
  if (!(now < supervisor && supervisor < kill && kill < ack) || !(ack < cleanupUntil)) throw new Exception("cleanup window is exhausted");
 }
 public static long CleanupUntil(long now, long runUntil, long grace) { return Math.Min(now, runUntil) + grace; }
}
