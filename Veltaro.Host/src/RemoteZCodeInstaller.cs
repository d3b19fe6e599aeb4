/*
 * Generates a shell-and-Python script that runs on a remote host from ssh stdin and installs or
 * removes process hooks in the ZCode CLI config.json, pointing them at a helper script; it also
 * lists the remote paths involved. Script embeds, as base64, the helper text that
 * RemotePluginGenerator.SpoolScript builds for a validated alias, and embeds the zcode event names
 * as Python literals; InstallScript and UninstallScript choose the mode. The Python edits
 * config.json by splicing character spans, so user formatting and foreign hooks survive. It keeps
 * a restoration record and a backup of the pre-install file, and it re-reads the config before
 * writing so that a concurrent change aborts the run.
 */
using System.Text;
using System.Text.Json;

namespace Veltaro.Host;

public static class RemoteZCodeInstaller
{
    /// <summary>
    /// Renders the zcode event names as comma-separated JSON string literals for the Python events
    /// list: names a and b become "a","b", giving events=["a","b"]. The order follows AgentEvents
    /// and fixes the order in which generated groups are appended.
    /// </summary>
    public static string QuotedEvents()
    {
        List<string> names = [];
        foreach (string name in RemoteSpoolParser.AgentEvents["zcode"]) names.Add(JsonSerializer.Serialize(name));
        return string.Join(",", names);
    }

    /// <summary>
    /// Install refuses when foreign hooks exist while hooks.enabled is not true. It returns the
    /// text unchanged when enabled is true and each event already has exactly the generated
    /// handler. Otherwise it strips owned handlers, ensures hooks, enabled true and events, and
    /// appends one generated group per event. The restoration record (base64 original plus mode, or
    /// 0600 when no config existed) is written only when the config had no owned handlers. The
    /// helper, state directory and marker follow, and the backup is written only if none exists.
    /// config.json is rewritten only when its bytes change.
    /// </summary>
    public static string InstallScript(string hostAlias) => Script(hostAlias, true);
    /// <summary>
    /// Uninstall starts from the config with owned handlers stripped. If a restoration record
    /// exists and merging its original reproduces the current text exactly, the original bytes and
    /// mode come back, and a null original deletes config.json. Otherwise cleanup drops only the
    /// empty event arrays, events object, enabled flag or hooks object that the original lacked.
    /// Without a record, the .veltaro-bak bytes are used if merging them reproduces the text. The
    /// restoration record and helper are then deleted, while the marker and spool stay.
    /// </summary>
    public static string UninstallScript(string hostAlias) => Script(hostAlias, false);

    /// <summary>
    /// The $$ raw string treats doubled braces as interpolation, so single braces stay literal
    /// Python text. The shell part exits 10 when python3 is missing. The heredoc delimiter is
    /// quoted, so the shell expands nothing inside the Python. Each ValueError, TypeError,
    /// UnicodeError, OSError or RecursionError is printed to stderr with exit status 10.
    /// </summary>
    private static string Script(string hostAlias, bool install)
    {
        // Install and uninstall check the alias with different validators, and a rejected alias
        // throws InvalidAlias before any script text is built.
        if (install ? !RemotePluginGenerator.IsValidHostAlias(hostAlias) : !RemotePluginGenerator.IsValidSshAlias(hostAlias)) throw RemoteInstallException.InvalidAlias(hostAlias);
        // Base64 lets arbitrary helper text sit inside a single-quoted Python string literal
        // without escaping. The script decodes it and writes the bytes as the helper with mode
        // 0700.
        var spool = Convert.ToBase64String(Encoding.UTF8.GetBytes(RemotePluginGenerator.SpoolScript(hostAlias)));
        // A handler counts as installer-owned only when it is a process handler whose
        // veltaro_remote is '1', whose command is the helper path and whose args are [event,
        // 'zcode'] for an event in this list. Every other handler is treated as foreign and kept.
        var quotedEvents = QuotedEvents();
        // config.json is never re-serialized: entries() finds member and element spans with
        // raw_decode, and each edit splices text so the user's layout stays. parse() rejects
        // duplicate keys, NaN or Infinity, and unknown hook fields. deletion_ranges removes
        // separators together with elements. For items i0,i1,i2, removing {1} cuts from the end of
        // i0 to the end of i1. Removing {0} cuts from the start of i0 to the start of i1, and
        // removing all cuts from the first start to the last end.
        return $$"""
# Veltaro remote ZCode hooks; script arrives on SSH stdin, no ports or credentials.
command -v python3 >/dev/null 2>&1 || { echo 'veltaro: python3 is required on this host' >&2; exit 10; }
python3 - <<'VELTARO_REMOTE_CODEX_PY'
import base64,json,math,os,pathlib,shlex,stat,sys,tempfile
install={{(install ? "True" : "False")}}
home=pathlib.Path.home().resolve()
hooks=home/'.zcode/cli/config.json'
backup=home/'.zcode/cli/config.json.veltaro-bak'
restore=home/'.zcode/cli/config.json.veltaro-restore'
helper=home/'.local/share/veltaro/remote-agents/veltaro-zcode-hook'
state=home/'.local/state/veltaro'
marker=state/'spool-enabled'
events=[{{quotedEvents}}]
commands={e:str(helper) for e in events}
decoder=json.JSONDecoder()
def unique(pairs):
    obj={}
    for key,value in pairs:
        if key in obj: raise ValueError('duplicate JSON key: '+key)
        obj[key]=value
    return obj
def parse(text):
    obj=json.loads(text,object_pairs_hook=unique,parse_constant=lambda _: (_ for _ in ()).throw(ValueError('nonfinite JSON')))
    if not isinstance(obj,dict): raise ValueError('config.json must be an object')
    block=obj.get('hooks',{})
    if not isinstance(block,dict) or set(block)-{'enabled','timeoutMs','maxOutputBytes','events'}: raise ValueError('invalid hooks keys')
    def boolean(h,k):
        if k in h and type(h[k]) is not bool: raise ValueError('invalid '+k)
    def positive(h,k):
        if k in h and (type(h[k]) not in (int,float) or not math.isfinite(h[k]) or h[k]<=0): raise ValueError('invalid '+k)
    boolean(block,'enabled')
    for k in ['timeoutMs','maxOutputBytes']: positive(block,k)
    ev=block.get('events',{})
    if not isinstance(ev,dict) or set(ev)-set(events): raise ValueError('invalid events')
    for event,groups in ev.items():
        if not isinstance(groups,list): raise ValueError('event hooks must be arrays')
        for group in groups:
            if not isinstance(group,dict) or set(group)-{'matcher','hooks'}: raise ValueError('invalid group keys')
            if 'matcher' in group and (not isinstance(group['matcher'],str) or not group['matcher']): raise ValueError('invalid matcher')
            handlers=group.get('hooks')
            if not isinstance(handlers,list) or not handlers: raise ValueError('invalid hook group')
            for h in handlers:
                if not isinstance(h,dict) or h.get('type') not in ['process','command'] or not isinstance(h.get('command'),str) or not h['command']: raise ValueError('invalid hook handler')
                boolean(h,'enabled'); positive(h,'timeoutMs')
                if 'statusMessage' in h and (not isinstance(h['statusMessage'],str) or not h['statusMessage']): raise ValueError('invalid statusMessage')
                if h['type']=='process':
                    if 'args' in h and (not isinstance(h['args'],list) or any(not isinstance(v,str) for v in h['args'])): raise ValueError('invalid args')
                else:
                    boolean(h,'async'); positive(h,'timeout')
                    if 'shell' in h and h['shell'] is not True and (not isinstance(h['shell'],str) or not h['shell']): raise ValueError('invalid shell')
    return obj
def skip(text,k):
    while k<len(text) and text[k] in ' \t\r\n': k+=1
    return k
def entries(text,start):
    # Spans are character offsets; slicing UTF-8-decoded text preserves its bytes.
    array=text[start]=='['; k=skip(text,start+1); result=[]
    while text[k] not in ']}':
        key=None; beginning=k
        if not array:
            key,k=decoder.raw_decode(text,k); k=skip(text,k)
            if text[k]!=':': raise ValueError('invalid object')
            k=skip(text,k+1)
        value,end=decoder.raw_decode(text,k)
        result.append((key,beginning,k,end,value)); k=skip(text,end)
        if text[k] in ']}': break
        k=skip(text,k+1)
    return result
def own(handler,event):
    return event in commands and handler.get('veltaro_remote')=='1' and handler.get('type')=='process' and handler.get('command')==commands[event] and handler.get('args')==[event,'zcode']
def deletion_ranges(items,removed):
    if not removed: return []
    if len(removed)==len(items): return [(items[0][1],items[-1][3])]
    first=0; ranges=[]
    while first in removed: first+=1
    if first: ranges.append((items[0][1],items[first][1]))
    ranges.extend((items[i-1][3],items[i][3]) for i in sorted(removed) if i>first)
    return ranges
def strip(text):
    parse(text); ranges=[]
    block=next((m for m in entries(text,skip(text,0)) if m[0]=='hooks'),None)
    if block is None: return text
    block=next((m for m in entries(text,block[2]) if m[0]=='events'),None)
    if block is None: return text
    for event in entries(text,block[2]):
        groups=entries(text,event[2]); removed=set()
        for index,group in enumerate(groups):
            handlers=next(m for m in entries(text,group[2]) if m[0]=='hooks')
            items=entries(text,handlers[2]); owned={i for i,h in enumerate(items) if own(h[4],event[0])}
            if owned and len(owned)==len(items): removed.add(index)
            else: ranges.extend(deletion_ranges(items,owned))
        ranges.extend(deletion_ranges(groups,removed))
    for start,end in sorted(ranges,reverse=True): text=text[:start]+text[end:]
    return text
def group(event):
    return json.dumps({'hooks':[{'type':'process','command':commands[event],'args':[event,'zcode'],'timeoutMs':3000,'veltaro_remote':'1'}]},ensure_ascii=False,separators=(',',':'))
def append_at(items,start):
    return (items[-1][3],',') if items else (start+1,'')
def set_member(text,start,key,value):
    members=entries(text,start); member=next((m for m in members if m[0]==key),None)
    if member is not None: return text[:member[2]]+value+text[member[3]:]
    position,comma=append_at(members,start)
    return text[:position]+comma+json.dumps(key)+':'+value+text[position:]
def remove_member(text,start,key):
    members=entries(text,start)
    removed={i for i,m in enumerate(members) if m[0]==key}
    for beginning,end in sorted(deletion_ranges(members,removed),reverse=True): text=text[:beginning]+text[end:]
    return text
def cleanup(text,original):
    # Remove only installer-added scaffolding; preserve source spans and later hooks.
    old=parse(original); old_hooks=old.get('hooks',{}); old_events=old_hooks.get('events',{})
    def hooks_span(): return next(m for m in entries(text,skip(text,0)) if m[0]=='hooks')
    for event in events:
        obj=parse(text)
        if event not in old_events and obj.get('hooks',{}).get('events',{}).get(event) == []:
            ev=next(m for m in entries(text,hooks_span()[2]) if m[0]=='events')
            text=remove_member(text,ev[2],event)
    obj=parse(text)
    if obj.get('hooks',{}).get('events') == {} and 'events' not in old_hooks:
        text=remove_member(text,hooks_span()[2],'events')
    obj=parse(text)
    if obj.get('hooks',{}).get('enabled') is True and obj.get('hooks',{}).get('events') == old_hooks.get('events'):
        text=set_member(text,hooks_span()[2],'enabled',json.dumps(old_hooks['enabled'])) if 'enabled' in old_hooks else remove_member(text,hooks_span()[2],'enabled')
    if parse(text).get('hooks') == {} and 'hooks' not in old:
        text=remove_member(text,skip(text,0),'hooks')
    parse(text); return text
def merge(text):
    obj=parse(text)
    foreign=any(not own(h,e) for e,groups in obj.get('hooks',{}).get('events',{}).items() for g in groups for h in g['hooks'])
    if obj.get('hooks',{}).get('enabled') is not True and foreign: raise ValueError('dormant user hooks; enabling them was refused')
    # Existing exact generated handlers: reinstall does not change source formatting.
    ev=obj.get('hooks',{}).get('events',{})
    if obj.get('hooks',{}).get('enabled') is True and all([h for g in ev.get(e,[]) for h in g['hooks'] if own(h,e)]==json.loads(group(e))['hooks'] for e in events): return text
    text=strip(text); root=entries(text,skip(text,0))
    block=next((m for m in root if m[0]=='hooks'),None)
    if block is None: text=set_member(text,skip(text,0),'hooks','{}')
    block=next(m for m in entries(text,skip(text,0)) if m[0]=='hooks')
    text=set_member(text,block[2],'enabled','true')
    block=next(m for m in entries(text,skip(text,0)) if m[0]=='hooks')
    ev=next((m for m in entries(text,block[2]) if m[0]=='events'),None)
    if ev is None: text=set_member(text,block[2],'events','{}')
    for event in events:
        block=next(m for m in entries(text,skip(text,0)) if m[0]=='hooks')
        ev=next(m for m in entries(text,block[2]) if m[0]=='events')
        member=next((m for m in entries(text,ev[2]) if m[0]==event),None)
        if member is None: text=set_member(text,ev[2],event,'['+group(event)+']')
        else:
            position,comma=append_at(entries(text,member[2]),member[2]); text=text[:position]+comma+group(event)+text[position:]
    parse(text); return text
def read(path,limit=2*1024*1024):
    if path.is_symlink(): raise ValueError(str(path)+' is a symlink; left unchanged')
    if not path.exists(): return None
    if path.stat().st_size>limit: raise ValueError(str(path)+' is too large')
    return path.read_bytes()
def safe_parent(path):
    if any(p.is_symlink() for p in [path]+list(path.parents) if p!=home.parent): raise ValueError(str(path)+' has a symlink parent; left unchanged')
def write(path,data,mode):
    safe_parent(path); path.parent.mkdir(parents=True,exist_ok=True,mode=0o700)
    fd,tmp=tempfile.mkstemp(prefix='.veltaro-',dir=str(path.parent))
    try:
        os.fchmod(fd,mode)
        with os.fdopen(fd,'wb') as out: out.write(data)
        os.replace(tmp,path)
    finally:
        if os.path.exists(tmp): os.unlink(tmp)
    print('veltaro: wrote '+str(path))
try:
    for path in [hooks,backup,restore,helper,marker,state/'events.ndjson']: safe_parent(path)
    current=read(hooks); saved=read(backup); restoration=read(restore,3*1024*1024)
    if current is not None and stat.S_IMODE(hooks.stat().st_mode)&0o222==0: raise ValueError('config.json is read-only; left unchanged')
    baseline=None
    if restoration is not None:
        baseline=json.loads(restoration,object_pairs_hook=unique)
        if not isinstance(baseline,dict) or set(baseline)!={'original','mode'}: raise ValueError('invalid Veltaro restoration record')
        if baseline['original'] is not None:
            baseline['original']=base64.b64decode(baseline['original'],validate=True)
        if type(baseline['mode']) is not int or not 0<=baseline['mode']<=0o7777: raise ValueError('invalid restoration mode')
    text=current.decode('utf-8') if current is not None and current.strip() else '{}'
    stripped=strip(text)
    if install:
        merged=merge(text).encode('utf-8')
        if len(merged)>2*1024*1024: raise ValueError('merged config.json is too large; left unchanged')
        # Each install cycle needs its own original; the first backup stays intact.
        if stripped==text:
            baseline={'original':base64.b64encode(current).decode('ascii') if current is not None else None,
                      'mode':stat.S_IMODE(hooks.stat().st_mode) if current is not None else 0o600}
        if read(hooks)!=current: raise ValueError('config.json changed concurrently; retry')
        # Finish validation before touching any remote file.
        if baseline is not None and (stripped==text or restoration is None):
            write(restore,json.dumps(baseline,separators=(',',':')).encode('utf-8'),0o600)
        write(helper,base64.b64decode('{{spool}}'),0o700)
        state.mkdir(parents=True,exist_ok=True,mode=0o700); os.chmod(state,0o700)
        if not marker.exists(): write(marker,b'',0o600)
        if read(hooks)!=current: raise ValueError('config.json changed concurrently; retry')
        if current is not None and stripped==text and saved is None: write(backup,current,stat.S_IMODE(hooks.stat().st_mode))
        if merged!=current: write(hooks,merged,stat.S_IMODE(hooks.stat().st_mode) if current is not None else 0o600)
        print('veltaro: ZCode display hooks installed; start a new CLI session on this host.')
    else:
        target=stripped.encode('utf-8') if stripped!=text else current
        mode=stat.S_IMODE(hooks.stat().st_mode) if current is not None else 0o600
        if baseline is not None and stripped!=text:
            original=baseline['original']
            original_text=original.decode('utf-8') if original is not None and original.strip() else '{}'
            if merge(original_text)==text:
                target=original; mode=baseline['mode']
            else: target=cleanup(stripped,original_text).encode('utf-8')
        elif saved is not None and stripped!=text:
            try:
                original=saved.decode('utf-8')
                if merge(original if original.strip() else "{}")==text: target=saved
            except (ValueError,UnicodeError): pass
        if read(hooks)!=current: raise ValueError('config.json changed concurrently; retry')
        if current is not None and target!=current:
            if target is None: hooks.unlink(); print('veltaro: removed '+str(hooks))
            else: write(hooks,target,mode)
        if restore.exists(): restore.unlink()
        if helper.exists(): helper.unlink(); print('veltaro: removed '+str(helper))
        print('veltaro: ZCode hooks removed; shared Claude spool and marker kept.')
except (ValueError,TypeError,UnicodeError,OSError,RecursionError) as error:
    print('veltaro: '+str(error),file=sys.stderr); sys.exit(10)
VELTARO_REMOTE_CODEX_PY
""" + "\n";
    }
    /// <summary>
    /// Lists, in home-relative form, the remote paths that the script checks for symlinked parents.
    /// events.ndjson is only checked and is not written by the script. Uninstall deletes only the
    /// config edits, restoration record and helper, keeping the backup, marker and state files.
    /// </summary>
    public static readonly IReadOnlyList<string> WrittenPaths = ["~/.zcode/cli/config.json", "~/.zcode/cli/config.json.veltaro-bak", "~/.zcode/cli/config.json.veltaro-restore", "~/.local/share/veltaro/remote-agents/veltaro-zcode-hook", "~/.local/state/veltaro/spool-enabled", "~/.local/state/veltaro/events.ndjson"];
}
