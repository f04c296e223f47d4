/*
 * Encodes and decodes length-prefixed frames for one run: a 4-byte body length, then a 30-byte
 * header holding version, kind, 16 run-id bytes, a 64-bit sequence and a 32-bit payload length,
 * then the payload. Writers choose the sequence numbers, and Reader accepts only this run's frames
 * numbered 1, 2, 3 in order, refusing everything after its first bad frame.
 */
using System;
using System.IO;
using System.Text;
public static class CairnFrame
{
 public const int Version = 1, MaxBytes = 1048576, HeaderBytes = 30, MaxDiagnosticBytes = 8192;
 public const byte ServerHello = 1, ClientProof = 2, ServerProof = 3, Budget = 4,
  BudgetBound = 5, Staged = 6, StagedAck = 7, Terminal = 8, TerminalAck = 9, Fault = 10,
  Launch = 11, Ready = 12, Request = 13, Armed = 14, Complete = 15, Next = 16,
  EndInput = 17, Cancel = 18;
 /// <summary>
 /// Integers are little-endian: the byte at offset o holds the lowest 8 bits.
 /// </summary>
 public static void PutU32(byte[] b, int o, uint v) { for (int i = 0; i < 4; i++) b[o + i] = (byte)(v >> (8 * i)); }
 public static void PutU64(byte[] b, int o, ulong v) { for (int i = 0; i < 8; i++) b[o + i] = (byte)(v >> (8 * i)); }
 public static uint GetU32(byte[] b, int o) { uint r = 0; for (int i = 3; i >= 0; i--) r = (r << 8) | b[o + i]; return r; }
 public static ulong GetU64(byte[] b, int o) { ulong r = 0; for (int i = 7; i >= 0; i--) r = (r << 8) | b[o + i]; return r; }
 /// <summary>
 /// Accepts only 36-character lowercase GUID text with hyphens at positions 8, 13, 18 and 23; the
 /// 32 hex digits become 16 bytes in text order, not the byte order of System.Guid.
 /// </summary>
 public static byte[] RunBytes(string run)
 {
  if (run == null || run.Length != 36) throw new Exception("run id is not a lowercase GUID");
  StringBuilder hex = new StringBuilder();
  for (int i = 0; i < 36; i++) {
   char c = run[i];
   if (i == 8 || i == 13 || i == 18 || i == 23) { if (c != '-') throw new Exception("run id is not a lowercase GUID"); continue; }
   if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) throw new Exception("run id is not a lowercase GUID");
   hex.Append(c);
  }
  byte[] data = new byte[16];
  for (int i = 0; i < data.Length; i++) data[i] = Convert.ToByte(hex.ToString(i * 2, 2), 16);
  return data;
 }
 public static byte[] Body(byte kind, byte[] run, ulong sequence, byte[] payload)
 {
  // Sequence 0 is refused because Reader starts counting at 1, and the payload is capped so that
  // header plus payload stays within MaxBytes.
  if (sequence == 0 || payload.Length > MaxBytes - HeaderBytes) throw new Exception("frame is out of range");
  byte[] b = new byte[HeaderBytes + payload.Length];
  b[0] = Version; b[1] = kind; Buffer.BlockCopy(run, 0, b, 2, 16); PutU64(b, 18, sequence); PutU32(b, 26, (uint)payload.Length);
  Buffer.BlockCopy(payload, 0, b, HeaderBytes, payload.Length); return b;
 }
 public static void Write(Stream stream, byte kind, byte[] run, ulong sequence, byte[] payload)
 {
  byte[] body = Body(kind, run, sequence, payload), wire = new byte[4 + body.Length];
  // The prefix and body go out as one buffer, then the stream is flushed.
  PutU32(wire, 0, (uint)body.Length); Buffer.BlockCopy(body, 0, wire, 4, body.Length); stream.Write(wire, 0, wire.Length); stream.Flush();
 }
 public sealed class Item { public byte Kind; public ulong Sequence; public byte[] Payload, Body; }
 public sealed class Reader
 {
  /// <summary>
  /// expected is the next sequence to accept; failed latches after any error.
  /// </summary>
  Stream stream; byte[] run; ulong expected = 1; bool failed;
  public Reader(Stream stream, byte[] run) { this.stream = stream; this.run = run; }
  /// <summary>
  /// Loops over partial reads, and an end of stream before count bytes have arrived throws, even
  /// before the length prefix.
  /// </summary>
  byte[] Exactly(int count) { byte[] data = new byte[count]; int at = 0; while (at < count) { int n = stream.Read(data, at, count - at); if (n <= 0) throw new Exception("stream ended inside a frame"); at += n; } return data; }
  // Fail-closed sum type: any malformed frame poisons this monotonic stream.
  public Item Read() { if (failed) throw new Exception("reader already failed"); try { return ReadOne(); } catch (Exception) { failed = true; throw; } }
  Item ReadOne()
  {
   uint length = GetU32(Exactly(4), 0);
   // The bounds check limits the allocation before the body is read.
   if (length < 1 || length > MaxBytes) throw new Exception("frame length is out of range");
   byte[] frame = Exactly((int)length);
   if (frame.Length < HeaderBytes) throw new Exception("frame is shorter than its header");
   if (frame[0] != Version) throw new Exception("frame version is not supported");
   // Only kinds 1 through 18 are known.
   if (frame[1] < ServerHello || frame[1] > Cancel) throw new Exception("frame kind is unknown");
   for (int i = 0; i < 16; i++) if (frame[2 + i] != run[i]) throw new Exception("frame belongs to another run");
   ulong sequence = GetU64(frame, 18);
   if (sequence != expected) throw new Exception("frame is out of sequence");
   // The header's payload length must agree with the one taken from the prefix.
   if (GetU32(frame, 26) != frame.Length - HeaderBytes) throw new Exception("frame lengths disagree");
   byte[] payload = new byte[frame.Length - HeaderBytes];
   Buffer.BlockCopy(frame, HeaderBytes, payload, 0, payload.Length);
   // The throwing decoder checks that a Fault payload is valid UTF-8; the decoded string is
   // discarded.
   if (frame[1] == Fault) { if (payload.Length > MaxDiagnosticBytes) throw new Exception("diagnostic is over its limit"); new UTF8Encoding(false, true).GetString(payload); }
   // The sequence advances only after every check has passed.
   expected++;
   // Body keeps the whole frame, header included.
   Item item = new Item(); item.Kind = frame[1]; item.Sequence = sequence; item.Payload = payload; item.Body = frame; return item;
  }
 }
}
