/*
 * Validates peer-relayed setting values and keeps host settings in one JSON file. A SettingsRule
 * turns an incoming value into a fresh copy or null. WindowsSettings holds the rule set and the
 * sync key names. WindowsSettingsStore loads the file lazily under one lock, rewrites the whole
 * file on every Set and raises Changed afterwards.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Veltaro.Host;

public sealed record SettingsRule{
 public required string WireKey{get;init;}
 public required string StoreKey{get;init;}
 public required SettingsRuleKind Kind{get;init;}
 public string Category{get;init;}=string.Empty;
 public double Minimum{get;init;}=0;
 public double Maximum{get;init;}=double.MaxValue;
 public string[]Choices{get;init;}=[];
 public Func<JsonNode,JsonNode?>? Validator{get;init;}
 /// <summary>
 /// An accepted value comes back as a copy and a rejected one as null; Delegated rules defer to
 /// Validator and yield null when none is set.
 /// </summary>
 public JsonNode? Validate(JsonNode?value){
  if(Kind==SettingsRuleKind.Delegated)return Validator?.Invoke(value!);
  // Objects, arrays and JSON null are rejected for every non-delegated kind.
  if(value is not JsonValue json)return null;
  // With Minimum 0 and Maximum 10, an Integer rule keeps 5 but drops 5.5 and 11, and a whole value
  // not readable as int or long, such as 5.0, is rebuilt as a double; Choice needs an exact string
  // in Choices.
  return Kind switch{
    SettingsRuleKind.Boolean when json.GetValueKind() is JsonValueKind.True or JsonValueKind.False=>json.DeepClone(),
    SettingsRuleKind.Number when json.TryGetValue<double?>(out var number)&&double.IsFinite(number.Value)&&number>=Minimum&&number<=Maximum=>json.DeepClone(),
    SettingsRuleKind.Integer when json.TryGetValue<double?>(out var number)&&double.IsFinite(number.Value)&&number==Math.Floor(number.Value)&&number>=Minimum&&number<=Maximum=>
      json.TryGetValue<int>(out _)||json.TryGetValue<long>(out _)?json.DeepClone():JsonValue.Create(number.Value),
    SettingsRuleKind.Choice when json.TryGetValue<string?>(out var text)&&Choices.Contains(text!)=>json.DeepClone(),
    _=>null
  };
 }
}

public static class WindowsSettings{
 public const int MaximumBytes=16*1024;
 public const int MaximumEntries=64;
 public const string SyncEnabledKey="veltaro.app.syncEnabled";
 public const string SyncDeviceIDKey="veltaro.app.syncDeviceID";
 public const string SyncHasJoinedKey="veltaro.app.syncHasJoined";
 public const string SyncCategoriesKey="veltaro.app.syncCategories";
 public const string SyncCodeAccountIDKey="veltaro.app.syncCodeAccountID";
 public const string SyncAccountCodeRemovalPendingKey="veltaro.app.syncAccountCodeRemovalPending";

 // New peer-writable rules must be added here before Apply accepts them.
 public static readonly SettingsRule[]Rules=[];
 public static readonly string[]SyncCategories=["look","keys","menubar"];
}

/// Durable JSON settings file. Access is serialized by the gate so relayed
/// input and host UI edits cannot interleave a save.
public sealed class WindowsSettingsStore:IDisposable,IUpdateSettings{
 private readonly string path;
 private readonly object gate=new();
 private JsonObject values;
 private bool loaded;
 public WindowsSettingsStore(string? path=null){
  // Without a path, the file sits in the hook protocol's state directory, and nothing is read
  // until first access.
  this.path=path??Path.Combine(HookProtocol.StateDirectory,"settings.json");
  values=new JsonObject();
 }
 public event Action?Changed;
 /// <summary>
 /// A deep copy is returned so callers cannot change the cached tree outside the lock.
 /// </summary>
 public JsonNode?Get(string key){lock(gate){Load();return values[key]?.DeepClone();}}
 public void Set(string key,JsonNode?value){
  lock(gate){Load();
   // A null value removes the key, and each Set rewrites the whole file, creating its directory
   // first if needed.
   if(value==null)values.Remove(key);else values[key]=value.DeepClone();
   Directory.CreateDirectory(Path.GetDirectoryName(path)!);
   File.WriteAllText(path,values.ToJsonString(Json.Indented));
  }
  // Changed fires after the lock is released, so handlers run without holding gate.
  Changed?.Invoke();
 }
 // These convenience paths store local-only workflow state through the same lock.
 public bool GetBoolean(string key)=>(Get(key) is JsonValue value&&value.TryGetValue<bool>(out var flag))&&flag;
 public string GetString(string key)=>Get(key) is JsonValue value&&value.TryGetValue<string>(out var text)?text:"";
 public void Set(string key,bool value)=>Set(key,JsonValue.Create(value));
 public void SetString(string key,string?value)=>Set(key,value==null?null:JsonValue.Create(value));
 /// Validated relayed values only. Unknown or invalid values are dropped.
 public Dictionary<string,JsonNode?>RuleValues(IEnumerable<SettingsRule>rules){
  lock(gate){Load();var result=new Dictionary<string,JsonNode?>();
   // Stored values are validated again on read, so an entry that fails its rule is left out.
   foreach(var rule in rules){var value=values[rule.StoreKey];if(value!=null&&rule.Validate(value)is{}cooked)result[rule.StoreKey]=cooked.DeepClone();}
   return result;}
 }
 /// <summary>
 /// Load succeeds at most once. Because loaded is set only after a successful read, the file is
 /// reread on the next call after an exception below.
 /// </summary>
 private void Load(){if(loaded)return;if(!File.Exists(path)){loaded=true;return;}
  // A reparse point throws before any read, leaving loaded false.
  if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("Settings file is a reparse point");
  // Malformed JSON or a non-object root gives an empty object, and the next Set then overwrites
  // the file.
  try{values=JsonNode.Parse(File.ReadAllBytes(path),null,new JsonDocumentOptions{MaxDepth=32})as JsonObject??new();}
  catch(JsonException){values=new();}
  loaded=true;}
 /// <summary>
 /// This only clears the Changed subscribers; Get and Set keep working.
 /// </summary>
 public void Dispose(){lock(gate)Changed=null;}
}
