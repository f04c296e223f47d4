/*
 * Drives RequestState, which tracks one request at a time against a run deadline. Accept takes a
 * frame kind, a payload and a time, and then arms a request, clears it, or refuses by throwing.
 * Prepare lets the supervisor side arm the same request before the matching Request frame arrives.
 * Cutoff follows the armed deadline or falls back to the run's deadline, and Done, Status and
 * Cause report how the state settled.
 */
using System;
using CairnAtomicStreams;
using Xunit;

public class RequestStateTests
{
    /// <summary>
    /// Run deadline far above every request deadline, so that requests rather than the run set the
    /// cutoff.
    /// </summary>
    const long RunUntil = 100000;

    /// <summary>
    /// Builds a Request payload: an 8-byte id, a 4-byte budget, then the input bytes.
    /// </summary>
    static byte[] Request(ulong id, uint budget, params byte[] input)
    {
        byte[] payload = new byte[12 + input.Length];
        CairnFrame.PutU64(payload, 0, id); CairnFrame.PutU32(payload, 8, budget); Buffer.BlockCopy(input, 0, payload, 12, input.Length);
        return payload;
    }

    /// <summary>
    /// A Next payload is the id being completed followed by a full Request payload.
    /// </summary>
    static byte[] Next(ulong completed, ulong id, uint budget, params byte[] input)
    {
        byte[] request = Request(id, budget, input), payload = new byte[8 + request.Length];
        CairnFrame.PutU64(payload, 0, completed); Buffer.BlockCopy(request, 0, payload, 8, request.Length);
        return payload;
    }

    static byte[] Id(ulong id) { byte[] payload = new byte[8]; CairnFrame.PutU64(payload, 0, id); return payload; }

    /// <summary>
    /// Armed payload: the request id and its absolute deadline, 16 bytes in all.
    /// </summary>
    static byte[] Armed(ulong id, long until) { byte[] payload = new byte[16]; CairnFrame.PutU64(payload, 0, id); CairnFrame.PutU64(payload, 8, (ulong)until); return payload; }

    [Fact]
    public void RequestArmsAndCompleteClears()
    {
        RequestState state = new RequestState(RunUntil, false, 0, 1000);
        Assert.Equal(RunUntil, state.Cutoff);
        AcceptedRequest accepted = state.Accept(CairnFrame.Request, Request(5, 300, 7, 8), 1000);
        // Accepted at 1000 with a budget of 300, the request arms to 1300, and that value becomes
        // the cutoff until Complete restores the run deadline.
        Assert.Equal(Armed(5, 1300), accepted.Armed); Assert.Equal(new byte[] { 7, 8 }, accepted.Input);
        Assert.Equal(1300, state.Cutoff);
        Assert.Null(state.Accept(CairnFrame.Complete, Id(5), 1100));
        Assert.Equal(RunUntil, state.Cutoff);
        // With no request armed, passing the former deadline does not settle the state.
        Assert.False(state.Done(2000));
    }

    [Fact]
    public void NextCompletesAndArmsInOneStep()
    {
        RequestState state = new RequestState(RunUntil, false, 0, 1000);
        state.Accept(CairnFrame.Request, Request(5, 300), 1000);
        // At 1100 with a budget of 400, request 6 arms to 1500 while request 5 is completed in the
        // same step, so completing 5 again is refused.
        AcceptedRequest accepted = state.Accept(CairnFrame.Next, Next(5, 6, 400, 9), 1100);
        Assert.Equal(Armed(6, 1500), accepted.Armed); Assert.Equal(new byte[] { 9 }, accepted.Input);
        Assert.Throws<Exception>(() => state.Accept(CairnFrame.Complete, Id(5), 1200));
        Assert.Null(state.Accept(CairnFrame.Complete, Id(6), 1200));
        // Next with no active request is refused.
        Assert.Throws<Exception>(() => new RequestState(RunUntil, false, 0, 1000).Accept(CairnFrame.Next, Next(5, 6, 400), 1000));
    }

    [Fact]
    public void OutOfRuleRequestsAreRefused()
    {
        RequestState state = new RequestState(RunUntil, false, 0, 1000);
        state.Accept(CairnFrame.Request, Request(5, 300), 1000);
        // While request 5 is armed, a second Request, a Complete for the wrong id and an EndInput
        // outside whole-script mode are all refused.
        Assert.Throws<Exception>(() => state.Accept(CairnFrame.Request, Request(6, 300), 1000));
        Assert.Throws<Exception>(() => state.Accept(CairnFrame.Complete, Id(4), 1000));
        Assert.Throws<Exception>(() => state.Accept(CairnFrame.EndInput, new byte[0], 1000));
        state.Accept(CairnFrame.Complete, Id(5), 1000);
        // Ids cannot be reused, and budgets must lie between 1 and 180000 inclusive. A payload
        // shorter than the 12-byte header is refused, and so is an empty Budget frame.
        Assert.Throws<Exception>(() => state.Accept(CairnFrame.Request, Request(5, 300), 1000));
        Assert.Throws<Exception>(() => state.Accept(CairnFrame.Request, Request(6, 0), 1000));
        Assert.Throws<Exception>(() => state.Accept(CairnFrame.Request, Request(6, 180001), 1000));
        Assert.Throws<Exception>(() => state.Accept(CairnFrame.Request, new byte[11], 1000));
        Assert.Throws<Exception>(() => state.Accept(CairnFrame.Budget, new byte[0], 1000));
        Assert.NotNull(state.Accept(CairnFrame.Request, Request(6, 180000), 1000));
    }

    [Fact]
    public void SupervisorAcceptsOnlyThePreparedRequest()
    {
        RequestState state = new RequestState(RunUntil, false, 0, 1000);
        // Prepare arms from the Armed payload; a second prepare is refused, and the later Request
        // must carry the same id and budget.
        state.Prepare(Armed(5, 1300), 1000);
        Assert.Equal(1300, state.Cutoff);
        Assert.Throws<Exception>(() => state.Prepare(Armed(6, 1300), 1000));
        Assert.Throws<Exception>(() => state.Accept(CairnFrame.Request, Request(6, 300), 1010));
        Assert.Throws<Exception>(() => state.Accept(CairnFrame.Request, Request(5, 200), 1010));
        // The returned deadline stays the prepared 1300, not 1010 plus 300.
        Assert.Equal(Armed(5, 1300), state.Accept(CairnFrame.Request, Request(5, 300), 1010).Armed);
        // A prepared deadline past the run deadline is refused.
        Assert.Throws<Exception>(() => new RequestState(RunUntil, false, 0, 1000).Prepare(Armed(5, RunUntil + 1), 1000));
    }

    [Fact]
    public void SettlementSetsStatusAndCause()
    {
        RequestState expired = new RequestState(RunUntil, false, 0, 1000);
        expired.Accept(CairnFrame.Request, Request(5, 100), 1000);
        Assert.False(expired.Done(1099));
        // The request expires exactly at 1000 plus 100 and sets Status and Cause to 124, after
        // which Complete is refused.
        Assert.True(expired.Done(1100));
        Assert.Equal(124u, expired.Status); Assert.Equal(124u, expired.Cause);
        Assert.Throws<Exception>(() => expired.Accept(CairnFrame.Complete, Id(5), 1100));
        RequestState canceled = new RequestState(RunUntil, false, 0, 1000);
        // Cancel followed by Finish(0) settles with status 1 and cause 1, while Finish alone
        // passes its value through as the status with cause 0.
        canceled.Cancel(1000); canceled.Finish(0, 1000);
        Assert.True(canceled.Done(1000)); Assert.Equal(1u, canceled.Status); Assert.Equal(1u, canceled.Cause);
        RequestState finished = new RequestState(RunUntil, false, 0, 1000);
        finished.Finish(7, 1000);
        Assert.True(finished.Done(1000)); Assert.Equal(7u, finished.Status); Assert.Equal(0u, finished.Cause);
    }

    [Fact]
    public void WholeScriptTakesNoRequestsAndEndsInput()
    {
        // In whole-script mode the third argument, 5000, becomes the cutoff, and requests cannot
        // be armed by either Accept or Prepare.
        RequestState state = new RequestState(RunUntil, true, 5000, 1000);
        Assert.Equal(5000, state.Cutoff);
        Assert.Throws<Exception>(() => state.Accept(CairnFrame.Request, Request(2, 300), 1000));
        Assert.Throws<Exception>(() => state.Prepare(Armed(2, 1300), 1000));
        // EndInput is accepted only once, and reaching 5000 settles the state with cause 124.
        Assert.Null(state.Accept(CairnFrame.EndInput, new byte[0], 1000));
        Assert.Throws<Exception>(() => state.Accept(CairnFrame.EndInput, new byte[0], 1000));
        Assert.True(state.Done(5000)); Assert.Equal(124u, state.Cause);
    }
}
