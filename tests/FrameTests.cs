/*
 * Exercises the framed wire format by writing frames and reading them back against one expected
 * run id. Each of the reader's checks is triggered with a crafted frame: length, run, sequence,
 * kind, payload text and diagnostic size. The helpers wrap a body in a 4-byte length prefix and
 * hand it to a fresh reader whose first Read is expected to throw.
 */
using System;
using System.IO;
using Xunit;

public class FrameTests
{
    /// <summary>
    /// Run id used by every frame unless a case supplies another one; its byte order is asserted in
    /// the last test.
    /// </summary>
    static readonly byte[] Run = CairnFrame.RunBytes("0123abcd-4567-89ef-0123-456789abcdef");

    /// <summary>
    /// Prefixes a body with its length as a 4-byte value, so that hand-built or corrupted bodies
    /// can be fed to the reader.
    /// </summary>
    static byte[] Wire(byte[] body)
    {
        byte[] wire = new byte[4 + body.Length];
        CairnFrame.PutU32(wire, 0, (uint)body.Length); Buffer.BlockCopy(body, 0, wire, 4, body.Length);
        return wire;
    }

    static Exception Refused(byte[] wire)
    {
        return Assert.Throws<Exception>(() => new CairnFrame.Reader(new MemoryStream(wire), Run).Read());
    }

    [Fact]
    public void WrittenFramesReadBackInSequence()
    {
        MemoryStream stream = new MemoryStream();
        CairnFrame.Write(stream, CairnFrame.Ready, Run, 1, new byte[] { 1, 2, 3 });
        CairnFrame.Write(stream, CairnFrame.Terminal, Run, 2, new byte[0]);
        stream.Position = 0;
        CairnFrame.Reader reader = new CairnFrame.Reader(stream, Run);
        CairnFrame.Item first = reader.Read(), second = reader.Read();
        Assert.Equal(CairnFrame.Ready, first.Kind); Assert.Equal(1UL, first.Sequence); Assert.Equal(new byte[] { 1, 2, 3 }, first.Payload);
        Assert.Equal(CairnFrame.Body(CairnFrame.Ready, Run, 1, new byte[] { 1, 2, 3 }), first.Body);
        Assert.Equal(CairnFrame.Terminal, second.Kind); Assert.Equal(2UL, second.Sequence); Assert.Empty(second.Payload);
        // The stream is exhausted after two frames, so a third Read throws instead of returning an
        // item.
        Assert.Throws<Exception>(() => reader.Read());
    }

    [Fact]
    public void ReaderRefusesMalformedFrames()
    {
        Assert.Equal("frame belongs to another run", Refused(Wire(CairnFrame.Body(CairnFrame.Ready, CairnFrame.RunBytes("ffffffff-4567-89ef-0123-456789abcdef"), 1, new byte[0]))).Message);
        // A first frame with sequence 2 is refused, so the reader expects the sequence to start at
        // 1.
        Assert.Equal("frame is out of sequence", Refused(Wire(CairnFrame.Body(CairnFrame.Ready, Run, 2, new byte[0]))).Message);
        Assert.Equal("frame kind is unknown", Refused(Wire(CairnFrame.Body(0, Run, 1, new byte[0]))).Message);
        // Kinds 0 and 19 both fall outside the set the reader knows.
        Assert.Equal("frame kind is unknown", Refused(Wire(CairnFrame.Body(19, Run, 1, new byte[0]))).Message);
        // Writing 3 at offset 26 while the payload holds 4 bytes makes the payload length in the
        // header disagree with the frame size.
        byte[] body = CairnFrame.Body(CairnFrame.Ready, Run, 1, new byte[4]); CairnFrame.PutU32(body, 26, 3);
        Assert.Equal("frame lengths disagree", Refused(Wire(body)).Message);
        // A zero length prefix is refused before any body is read.
        Assert.Equal("frame length is out of range", Refused(new byte[4]).Message);
        // A 29-byte body is refused as too short, which fits a header ending after the 4-byte
        // length field at offset 26, at 30 bytes.
        Assert.Equal("frame is shorter than its header", Refused(Wire(new byte[29])).Message);
        // Fault payloads are decoded as strict UTF-8, so the lone 0xff byte surfaces as the
        // decoder's own exception rather than as a refusal message.
        Assert.Throws<System.Text.DecoderFallbackException>(() => new CairnFrame.Reader(new MemoryStream(Wire(CairnFrame.Body(CairnFrame.Fault, Run, 1, new byte[] { 0xff }))), Run).Read());
        // One byte over MaxDiagnosticBytes is refused, while exactly MaxDiagnosticBytes is
        // accepted on the next line.
        Assert.Equal("diagnostic is over its limit", Refused(Wire(CairnFrame.Body(CairnFrame.Fault, Run, 1, new byte[CairnFrame.MaxDiagnosticBytes + 1]))).Message);
        new CairnFrame.Reader(new MemoryStream(Wire(CairnFrame.Body(CairnFrame.Fault, Run, 1, new byte[CairnFrame.MaxDiagnosticBytes]))), Run).Read();
    }

    [Fact]
    public void ReaderRefusesEverythingAfterItsFirstRefusal()
    {
        MemoryStream stream = new MemoryStream();
        CairnFrame.Write(stream, CairnFrame.Ready, Run, 2, new byte[0]);
        CairnFrame.Write(stream, CairnFrame.Ready, Run, 1, new byte[0]);
        stream.Position = 0;
        CairnFrame.Reader reader = new CairnFrame.Reader(stream, Run);
        Assert.Equal("frame is out of sequence", Assert.Throws<Exception>(() => reader.Read()).Message);
        // Once the reader has refused a frame it stays failed, even though the stream still holds
        // a sequence-1 frame.
        Assert.Equal("reader already failed", Assert.Throws<Exception>(() => reader.Read()).Message);
    }

    [Fact]
    public void RunBytesKeepTextOrderAndRefuseOtherText()
    {
        Assert.Equal(new byte[] { 0x01, 0x23, 0xab, 0xcd, 0x45, 0x67, 0x89, 0xef, 0x01, 0x23, 0x45, 0x67, 0x89, 0xab, 0xcd, 0xef }, Run);
        // Uppercase hex, a non-hyphen separator, a short string, a non-hex digit and null are all
        // refused.
        foreach (string run in new[] { null, "0123ABCD-4567-89ef-0123-456789abcdef", "0123abcd04567-89ef-0123-456789abcdef", "0123abcd-4567-89ef-0123-456789abcde", "0123abcg-4567-89ef-0123-456789abcdef" })
            Assert.Throws<Exception>(() => CairnFrame.RunBytes(run));
        // Sequence 0 is refused when a body is built, which matches the reader expecting 1 first.
        Assert.Throws<Exception>(() => CairnFrame.Body(CairnFrame.Ready, Run, 0, new byte[0]));
    }
}
