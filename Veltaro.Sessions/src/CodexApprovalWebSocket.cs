/*
 * Implements the client side of a WebSocket connection as a pure byte state machine, with no I/O
 * of its own. Handshake supplies the upgrade request, and ClientFrame builds masked outgoing
 * frames. Receive is fed raw bytes in chunks of any size and returns the events those bytes
 * complete. Receive checks the HTTP 101 response once, then decodes frames from a buffer that
 * persists across calls. Protocol errors are thrown as Failure with a kind, and once a close frame
 * arrives, later input yields no events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
namespace Veltaro.Sessions;
public sealed class CodexApprovalWebSocket {
public const int MaxHeaderBytes=16*1024, MaxMessageBytes=4*1024*1024;
bool opened, closed;
/// <summary>
/// bytes holds unparsed input between calls; fragmented is non-null only while a fragmented text
/// message is being reassembled.
/// </summary>
List<byte> bytes=new(), fragmented;
string key;
/// <summary>
/// ValidHandshake hashes this same key, so it must not change after Handshake is sent.
/// </summary>
public CodexApprovalWebSocket(string key=null)=>this.key=key??Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
public byte[] Handshake=>Encoding.UTF8.GetBytes("GET / HTTP/1.1\r\nHost: localhost\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: "+key+"\r\nSec-WebSocket-Version: 13\r\n\r\n");
/// <summary>
/// The buffer limit is checked before copying, so buffered input never exceeds one header plus one
/// maximum message.
/// </summary>
public List<Event> Receive(ReadOnlySpan<byte> data) { if(closed)return []; if(data.Length>MaxMessageBytes+MaxHeaderBytes||bytes.Count+data.Length>MaxMessageBytes+MaxHeaderBytes)throw new Failure(FailureKind.Oversized); bytes.AddRange(data.ToArray()); List<Event> events=[];
// end+4 includes the blank-line terminator; any frame bytes after it stay buffered and are decoded
// in this same call.
if(!opened){int end=IndexOf(bytes,[13,10,13,10]);if(end>=0){if(end+4>MaxHeaderBytes)throw new Failure(FailureKind.Handshake);string header;try{header=new UTF8Encoding(false,true).GetString(bytes.GetRange(0,end).ToArray());}catch(DecoderFallbackException){throw new Failure(FailureKind.Handshake);}if(!ValidHandshake(header))throw new Failure(FailureKind.Handshake);bytes.RemoveRange(0,end+4);opened=true;events.Add(new Event.Opened());}else{if(bytes.Count>MaxHeaderBytes)throw new Failure(FailureKind.Oversized);return events;}}
// Reserved bits and a masked server frame are rejected, and extended lengths must be minimal: a
// 16-bit length of 100 fails because it fits in 7 bits. A partial frame header breaks out of the
// loop to wait for more data.
while(bytes.Count>=2){byte b0=bytes[0],b1=bytes[1];bool fin=(b0&0x80)!=0;int opcode=b0&0x0f;if((b0&0x70)!=0||(b1&0x80)!=0)throw new Failure(FailureKind.Frame);ulong len=(ulong)(b1&0x7f);int at=2;if(len==126){if(bytes.Count<4)break;len=(ulong)bytes[2]<<8|bytes[3];if(len<126)throw new Failure(FailureKind.Frame);at=4;}else if(len==127){if(bytes.Count<10)break;if((bytes[2]&0x80)!=0)throw new Failure(FailureKind.Frame);len=0;for(int i=2;i<10;i++)len=(len<<8)|bytes[i];if(len<=65535)throw new Failure(FailureKind.Frame);at=10;}
// Control opcodes (8 and above) must be single frames of at most 125 bytes.
if(len>MaxMessageBytes)throw new Failure(FailureKind.Oversized);if(opcode>=0x8&&(!fin||len>125))throw new Failure(FailureKind.Frame);
// len is at most MaxMessageBytes here, so the int casts fit; the frame is consumed only once it is
// complete.
if(bytes.Count<at+(int)len)break;byte[] payload=bytes.GetRange(at,(int)len).ToArray();bytes.RemoveRange(0,at+(int)len);
switch(opcode){
case 0x1:if(fragmented!=null)throw new Failure(FailureKind.Frame);if(fin){ValidateText(payload);events.Add(new Event.Message(payload));}else fragmented=new(payload);break;
case 0x0:if(fragmented==null)throw new Failure(FailureKind.Frame);if(fragmented.Count+payload.Length>MaxMessageBytes)throw new Failure(FailureKind.Oversized);fragmented.AddRange(payload);if(fin){byte[] message=fragmented.ToArray();ValidateText(message);fragmented=null;events.Add(new Event.Message(message));}break;
// A close code takes two bytes, so a one-byte close payload is invalid; leftover buffered data is
// dropped.
case 0x8:if(payload.Length==1)throw new Failure(FailureKind.Frame);closed=true;bytes.Clear();fragmented=null;events.Add(new Event.Closed());return events;
// Pings are surfaced for the caller to answer; pongs are ignored, and binary or unknown opcodes
// fail.
case 0x9:events.Add(new Event.Ping(payload));break;case 0xa:break;default:throw new Failure(FailureKind.Frame);
}}
return events;}
/// <summary>
/// FIN and the mask bit are always set; a 300-byte payload gets 254, then 0x01 and 0x2C as its
/// length.
/// </summary>
public static byte[] ClientFrame(ReadOnlySpan<byte> payload,byte opcode=1,byte[] mask=null) {mask??=RandomNumberGenerator.GetBytes(4);if(mask.Length!=4||payload.Length>MaxMessageBytes)throw new ArgumentException("invalid frame");var output=new List<byte>(payload.Length+14){(byte)(0x80|opcode)};if(payload.Length<126)output.Add((byte)(0x80|payload.Length));else if(payload.Length<=65535){output.Add(254);output.Add((byte)(payload.Length>>8));output.Add((byte)payload.Length);}else{output.Add(255);ulong n=(ulong)payload.Length;for(int i=56;i>=0;i-=8)output.Add((byte)(n>>i));}output.AddRange(mask);for(int i=0;i<payload.Length;i++)output.Add((byte)(payload[i]^mask[i%4]));return output.ToArray();}
/// <summary>
/// Header names are lowercased and a repeated name fails; the accept value is base64 of SHA-1 over
/// the key plus the fixed GUID.
/// </summary>
bool ValidHandshake(string header) { string[] lines=header.Split("\r\n"); if(lines.Length==0)return false; string[] status=lines[0].Split(' ');if(status.Length<2||status[0]!="HTTP/1.1"||status[1]!="101")return false;Dictionary<string,string>h=new(StringComparer.Ordinal);foreach(string line in lines.Skip(1)){int i=line.IndexOf(':');if(i<0||!h.TryAdd(line[..i].ToLowerInvariant(),line[(i+1)..].Trim(' ','\t')))return false;}string expected=Convert.ToBase64String(SHA1.HashData(Encoding.UTF8.GetBytes(key+"258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));var connection=(h.GetValueOrDefault("connection")??"").ToLowerInvariant().Split(',').Select(s=>s.Trim(' ','\t'));return h.GetValueOrDefault("upgrade")?.ToLowerInvariant()=="websocket"&&connection.Contains("upgrade")&&h.GetValueOrDefault("sec-websocket-accept")==expected&&!h.ContainsKey("sec-websocket-extensions")&&!h.ContainsKey("sec-websocket-protocol");}
static void ValidateText(byte[] data) { try { new UTF8Encoding(false,true).GetString(data); } catch(DecoderFallbackException){ throw new Failure(FailureKind.InvalidText); }}
static int IndexOf(List<byte> haystack,byte[] needle) { for(int index=0;index+needle.Length<=haystack.Count;index++) { int cursor=0; while(cursor<needle.Length&&haystack[index+cursor]==needle[cursor])cursor++; if(cursor==needle.Length)return index; } return -1; }
/// <summary>
/// Message and Ping compare payload contents, and the hash uses only the length so that equal
/// contents hash alike.
/// </summary>
public abstract record Event { public sealed record Opened:Event; public sealed record Message(byte[] Data):Event { public bool Equals(Message o)=>o is not null&&Data.AsSpan().SequenceEqual(o.Data); public override int GetHashCode()=>Data.Length; } public sealed record Ping(byte[] Data):Event { public bool Equals(Ping o)=>o is not null&&Data.AsSpan().SequenceEqual(o.Data); public override int GetHashCode()=>Data.Length; } public sealed record Closed:Event; }
public enum FailureKind { Handshake, Frame, Oversized, InvalidText }
public sealed class Failure:Exception { public FailureKind Kind { get; } public Failure(FailureKind kind):base("websocket "+kind)=>Kind=kind; }
}
