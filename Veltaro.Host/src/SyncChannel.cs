/*
 * Connects the settings store to sync. StoreSyncedSettings exposes the rule-validated store values
 * and writes validated incoming ones. SettingsSyncBridge watches store changes, diffs them against
 * a snapshot and reports local edits through OnEdit, skipping changes caused by its own Apply.
 */
using System.Text.Json.Nodes;

namespace Veltaro.Host;

// Maps host settings onto the runtime-neutral relay model.
internal sealed class StoreSyncedSettings:ISyncedSettings{
 private readonly WindowsSettingsStore store;
 private readonly IReadOnlyList<SettingsRule>rules;
 public StoreSyncedSettings(WindowsSettingsStore store,IReadOnlyList<SettingsRule>rules){this.store=store;this.rules=rules;}
 public IReadOnlyList<SettingsRule>Rules=>rules;
 public Dictionary<string,JsonNode?>Values()=>store.RuleValues(rules);
 public Dictionary<string,JsonNode?>Defaults()=>[];
 /// <summary>
 /// Only keys that have a rule and pass it are written, each through its own Set, so every accepted
 /// key means one file write and one Changed event.
 /// </summary>
 public void Apply(IReadOnlyDictionary<string,JsonNode?>values){
  foreach(var rule in rules)
    if(values.TryGetValue(rule.StoreKey,out var raw)&&rule.Validate(raw)is{}cooked)
      store.Set(rule.StoreKey,cooked.DeepClone());
 }
 public event Action?Changed{add=>store.Changed+=value;remove=>store.Changed-=value;}
}

// OS-neutral side of settings sync. This class has no lock.
public sealed class SettingsSyncBridge:IDisposable{
 private readonly ISyncedSettings settings;
 private bool applying,observing;
 private Dictionary<string,JsonNode?>previousValues = [];
 public Action<IReadOnlyDictionary<string,JsonNode?>>?OnEdit{get;set;}
 public Action?OnApply{get;set;}
 public SettingsSyncBridge(WindowsSettingsStore store,IReadOnlyList<SettingsRule>?rules=null):this(new StoreSyncedSettings(store,rules??WindowsSettings.Rules)){}
 public SettingsSyncBridge(ISyncedSettings settings){this.settings=settings;}
 public IReadOnlyList<SettingsRule>Rules=>settings.Rules;
 public Dictionary<string,JsonNode?>Values=>settings.Values();
 public Dictionary<string,JsonNode?>Defaults=>settings.Defaults();
 public void Apply(IReadOnlyDictionary<string,JsonNode?>values){
  applying=true;
  // The snapshot is taken again after applying, even on failure, so applied values are not later
  // reported as local edits.
  try{settings.Apply(values);OnApply?.Invoke();}finally{previousValues=Values;applying=false;}
 }
 private void StoreChanged(){
  if(!observing||applying)return;
  var current=Values;
  // Only added or changed keys are reported, never removed ones: a previous {a:1} and a current
  // {a:2,b:true} give {a:2,b:true}.
  var changed=current.Where(pair=>!previousValues.TryGetValue(pair.Key,out var old)||!JsonNode.DeepEquals(old,pair.Value)).ToDictionary(pair=>pair.Key,pair=>pair.Value);
  previousValues=current;
  if(changed.Count>0)OnEdit?.Invoke(changed);
 }
 /// <summary>
 /// The baseline is taken before subscribing, so the first change is diffed against the state when
 /// observing began.
 /// </summary>
 public void StartObserving(){if(observing)return;observing=true;previousValues=Values;settings.Changed+=StoreChanged;}
 public void StopObserving(){if(!observing)return;settings.Changed-=StoreChanged;observing=false;}
 public void Dispose(){StopObserving();}
}
