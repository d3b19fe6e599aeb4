/*
 * Builds and reads the identifiers that address pending Kimi interactions, and decodes the
 * server's snapshot reply. Owner and digest values are lowercase hex SHA-256 hashes of pipe-joined
 * fields, so any change to a field's text changes the hash. RequestID joins them into a
 * colon-separated string, which Parse splits back into a KimiInteractionIdentity.
 */
namespace Veltaro.Sessions;
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Security.Cryptography; using System.Text;
public sealed record KimiInteractionIdentity(string Owner, int Generation, string SessionID, string InteractionID, string Digest)
{
 /// <summary>
 /// Whole-number start times keep one decimal, so 1700000000 becomes "1700000000.0"; others use
 /// G17, so the full double is written, e.g. "1.5".
 /// </summary>
 public static string OwnerHash(string serverID,int pid,double startedAt,string host,int port){string stamp=startedAt==Math.Truncate(startedAt)?startedAt.ToString("0.0",CultureInfo.InvariantCulture):startedAt.ToString("G17",CultureInfo.InvariantCulture);return Hash($"{serverID}|{pid}|{stamp}|{host}|{port}");}
 /// <summary>
 /// A null turnID hashes as 0 and the other null optionals as empty text, so null gives the same
 /// digest as 0 or "".
 /// </summary>
 public static string ApprovalDigest(string owner,string sessionID,string approvalID,string agentID,int? turnID,string toolCallID,string toolName,string action,string commandSummary,string? command=null,string? cwd=null,string? kind=null,string? language=null)=>Hash($"approval|{owner}|{sessionID}|{approvalID}|{agentID}|{turnID??0}|{toolCallID}|{toolName}|{action}|{commandSummary}|{command??""}|{cwd??""}|{kind??""}|{language??""}");
 /// <summary>
 /// Each question renders as id:question:header:body:true|false:[options], with questions joined by
 /// ';' and options by ','; a null MultiSelect counts as false.
 /// </summary>
 public static string QuestionDigest(string owner,string sessionID,string questionID,string? agentID,int? turnID,string? toolCallID,IReadOnlyList<KimiQuestionItem>questions)=>Hash($"question|{owner}|{sessionID}|{questionID}|{agentID??""}|{turnID??0}|{toolCallID??""}|{string.Join(";",questions.Select(q=>$"{q.ID}:{q.Question}:{q.Header??""}:{q.Body??""}:{(q.MultiSelect==true?"true":"false")}:[{string.Join(",",q.Options.Select(o=>$"{o.ID}:{o.Label}:{o.Description??""}"))}]"))}");
 /// <summary>
 /// Owner o, session s, interaction i and digest d give "kimi:o:s:i:d:1"; Parse splits on ':', so
 /// the parts must not contain colons.
 /// </summary>
 public static string RequestID(string owner,string sessionID,string interactionID,string digest,int generation=1)=>$"kimi:{owner}:{sessionID}:{interactionID}:{digest}:{generation}";
 /// <summary>
 /// Needs exactly 5 or 6 parts, a first part of "kimi", and non-empty parts 1–4. A missing, signed,
 /// non-numeric or zero generation becomes 1, so "kimi:o:s:i:d:0" parses with generation 1.
 /// </summary>
 public static KimiInteractionIdentity? Parse(string requestID){var parts=requestID.Split(':');if(parts.Length<5||parts[0]!="kimi")return null;int generation=1;if(parts.Length>=6&&(!int.TryParse(parts[5],NumberStyles.None,CultureInfo.InvariantCulture,out generation)||generation<1))generation=1;if((parts.Length!=5&&parts.Length!=6)||parts.Skip(1).Take(4).Any(string.IsNullOrEmpty))return null;return new(parts[1],generation,parts[2],parts[3],parts[4]);}
 /// <summary>
 /// "session_" is 8 characters and a hyphenated GUID in D format is 36, giving the required length
 /// of 44.
 /// </summary>
 public static bool IsValidSessionID(string id)=>id.StartsWith("session_",StringComparison.Ordinal)&&id.Length==44&&Guid.TryParseExact(id.AsSpan(8),"D",out _);
 static string Hash(string value){return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();}
}
/// <summary>
/// Any code other than the five listed maps to Unknown.
/// </summary>
public static class KimiServerEnvelopeCodeExtensions{public static KimiServerEnvelopeCode FromRawValue(int value)=>value switch{0=>KimiServerEnvelopeCode.Success,40001=>KimiServerEnvelopeCode.InvalidRequest,40401=>KimiServerEnvelopeCode.SessionNotFound,40404=>KimiServerEnvelopeCode.InteractionNotFound,40902=>KimiServerEnvelopeCode.AlreadyResolved,_=>KimiServerEnvelopeCode.Unknown};}
public sealed record KimiSnapshotSession(string ID,string? PendingInteraction);
public sealed record KimiSnapshotData(KimiSnapshotSession? Session,IReadOnlyList<KimiPendingApproval>PendingApprovals,IReadOnlyList<KimiPendingQuestion>PendingQuestions);
public sealed record KimiSnapshotResponse(int Code,KimiSnapshotData? Data,string? Message=null)
{
 /// <summary>
 /// Replies over 2 MiB, invalid or over-deep JSON, or a non-int32 code give null. A missing or
 /// non-object data gives a response with null Data. A session without an id, or any non-array or
 /// undecodable pending list, nulls the whole result, while absent lists become empty.
 /// </summary>
 public static KimiSnapshotResponse? Decode(byte[]bytes){if(bytes.Length>2_097_152)return null;try{using var document=System.Text.Json.JsonDocument.Parse(bytes,new(){MaxDepth=64});var root=document.RootElement;if(!root.TryGetProperty("code",out var code)||!code.TryGetInt32(out var value))return null;string?message=root.TryGetProperty("msg",out var msg)&&msg.ValueKind==System.Text.Json.JsonValueKind.String?msg.GetString():null;if(!root.TryGetProperty("data",out var data)||data.ValueKind!=System.Text.Json.JsonValueKind.Object)return new(value,null,message);KimiSnapshotSession? session=null;if(data.TryGetProperty("session",out var sessionElement)&&sessionElement.ValueKind==System.Text.Json.JsonValueKind.Object){string? id=Text(sessionElement,"id");if(string.IsNullOrEmpty(id))return null;session=new(id,Text(sessionElement,"pending_interaction"));}var approvals=new List<KimiPendingApproval>();if(data.TryGetProperty("pending_approvals",out var approvalsElement)){if(approvalsElement.ValueKind!=System.Text.Json.JsonValueKind.Array)return null;foreach(var item in approvalsElement.EnumerateArray()){var approval=KimiPendingApproval.Decode(item);if(approval==null)return null;approvals.Add(approval);}}var questions=new List<KimiPendingQuestion>();if(data.TryGetProperty("pending_questions",out var questionsElement)){if(questionsElement.ValueKind!=System.Text.Json.JsonValueKind.Array)return null;foreach(var item in questionsElement.EnumerateArray()){var question=KimiPendingQuestion.Decode(item);if(question==null)return null;questions.Add(question);}}return new(value,new(session,approvals,questions),message);}catch(System.Text.Json.JsonException){return null;}}
 /// <summary>
 /// Returns null when the property is missing or is not a JSON string.
 /// </summary>
 internal static string? Text(System.Text.Json.JsonElement element,string name)=>element.TryGetProperty(name,out var v)&&v.ValueKind==System.Text.Json.JsonValueKind.String?v.GetString():null;
}
