/*
 * Builds the text a host pipes over SSH stdin to add or remove Veltaro's Codex hook handlers on a
 * remote machine. InstallScript and UninstallScript both go through Script, which validates the
 * alias, embeds the base64 spool helper from RemotePluginGenerator.SpoolScript and the event names
 * from QuotedEvents, and emits a shell prelude followed by a Python heredoc. The Python edits
 * ~/.codex/hooks.json by splicing character spans, so existing user entries and formatting
 * survive. It keeps backup and restoration files so uninstall can return the exact original bytes
 * and mode. The event list is RemoteSpoolParser's codex allowlist, so installed hooks match what
 * the parser accepts.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Veltaro.Host;

/// <summary>
/// Stateless: every call rebuilds the whole script from its arguments. Install and uninstall
/// therefore embed the same helper path and per-event command strings, and that equality is how
/// uninstall recognises the handlers that install added.
/// </summary>
public static class RemoteCodexInstaller
{
    /// <summary>
    /// The six home-relative paths that the script's Python resolves and checks for symlinked
    /// parents before doing anything: hooks.json, its one-time backup, the restoration record, the
    /// hook helper, the spool marker and the events spool.
    /// </summary>
    public static readonly IReadOnlyList<string> WrittenPaths = new[] { "~/.codex/hooks.json", "~/.codex/hooks.json.veltaro-bak", "~/.codex/hooks.json.veltaro-restore", "~/.local/share/veltaro/remote-agents/veltaro-codex-hook", "~/.local/state/veltaro/spool-enabled", "~/.local/state/veltaro/events.ndjson" };
    /// <summary>
    /// Produces a script that merges one Veltaro handler per codex event into hooks.json and writes
    /// the helper and marker. Running it again replaces the old Veltaro handlers rather than
    /// duplicating them, because merge strips owned handlers first. The restoration record and the
    /// .veltaro-bak copy are written only when hooks.json currently holds no Veltaro handlers, and
    /// the backup only if none exists yet. hooks.json is re-read and compared before it is
    /// overwritten, and a concurrent change aborts with a retry message.
    /// </summary>
    public static string InstallScript(string hostAlias) => Script(hostAlias, true);
    /// <summary>
    /// Produces a script that strips Veltaro handlers and deletes the helper and restoration
    /// record, leaving the marker and spool in place. When merging the recorded original reproduces
    /// the current text, the original bytes and mode are restored, and the file is deleted if there
    /// was no original. Without a restoration record, the .veltaro-bak copy is tried the same way.
    /// Otherwise the stripped text is written with the current mode.
    /// </summary>
    public static string UninstallScript(string hostAlias) => Script(hostAlias, false);
    /// <summary>
    /// Each name is serialised as a JSON string, so SessionStart becomes "SessionStart". Joined
    /// with commas, the result drops into the Python list literal events=[...] and fixes the order
    /// in which new handlers are inserted.
    /// </summary>
    public static string QuotedEvents() { var quoted = new List<string>(); foreach (var ev in RemoteSpoolParser.AgentEvents["codex"]) quoted.Add(JsonSerializer.Serialize(ev)); return string.Join(",", quoted); }
    /// <summary>
    /// The embedded Python lines end with CRLF, but the shell command lines and the heredoc
    /// terminator line end with a bare LF. The alias check runs before any text is built, so a rejected alias throws and no
    /// script is produced.
    /// </summary>
    private static string Script(string hostAlias, bool install) {
        // Install and uninstall are gated by different RemotePluginGenerator validators. The same
        // alias also feeds SpoolScript, so it is checked before it reaches any generated text.
        if (install ? !RemotePluginGenerator.IsValidHostAlias(hostAlias) : !RemotePluginGenerator.IsValidSshAlias(hostAlias)) throw RemoteInstallException.InvalidAlias(hostAlias);
        // The helper is base64-encoded because its text goes inside a single-quoted Python
        // literal. The base64 alphabet has no quotes, backslashes or newlines, so the helper's
        // content cannot end that literal early.
        var helper = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(RemotePluginGenerator.SpoolScript(hostAlias))); var events = QuotedEvents();
        // The quoted heredoc delimiter stops the remote shell from expanding anything in the
        // Python body, and a missing python3 or any caught Python error exits with status 10. In
        // the Python, entries returns (key, start, valueStart, end, value) spans, and
        // deletion_ranges removes items together with their separators. For three items with index
        // 2 owned, first stays 0 and the range runs from item 1's end to item 2's end, deleting ",
        // third". With index 0 owned, the range runs from item 0's start to item 1's start. Ranges
        // and inserts are applied from the highest offset down, so earlier offsets stay valid.
        return "# Veltaro remote Codex hooks; script arrives on SSH stdin, no ports or credentials.\r\n"
        + "command -v python3 >/dev/null 2>&1 || { echo 'veltaro: python3 is required on this host' >&2; exit 10; }\n"
        + "python3 - <<'VELTARO_REMOTE_CODEX_PY'\n"
        + "import base64,json,os,pathlib,shlex,stat,sys,tempfile\r\n"
        + $"install={(install ? "True" : "False")}\r\n"
        + "home=pathlib.Path.home().resolve()\r\nhooks=home/'.codex/hooks.json'\r\nbackup=home/'.codex/hooks.json.veltaro-bak'\r\nrestore=home/'.codex/hooks.json.veltaro-restore'\r\nhelper=home/'.local/share/veltaro/remote-agents/veltaro-codex-hook'\r\nstate=home/'.local/state/veltaro'\r\nmarker=state/'spool-enabled'\r\n"
        + $"events=[{events}]\r\n"
        + "commands={e:shlex.quote(str(helper))+' '+e+' codex' for e in events}\r\n"
        + "decoder=json.JSONDecoder()\r\n"
        + "def unique(pairs):\r\n    obj={}\r\n    for key,value in pairs:\r\n        if key in obj: raise ValueError('duplicate JSON key: '+key)\r\n        obj[key]=value\r\n    return obj\r\n"
        + "def parse(text):\r\n    obj=json.loads(text,object_pairs_hook=unique,parse_constant=lambda _: (_ for _ in ()).throw(ValueError('nonfinite JSON')))\r\n    if not isinstance(obj,dict): raise ValueError('hooks.json must be an object')\r\n    block=obj.get('hooks',{})\r\n    if not isinstance(block,dict): raise ValueError('hooks must be an object')\r\n    for event,groups in block.items():\r\n        if not isinstance(groups,list): raise ValueError('event hooks must be arrays')\r\n        for group in groups:\r\n            if not isinstance(group,dict) or not isinstance(group.get('hooks'),list) or not group['hooks']: raise ValueError('invalid hook group')\r\n            if any(not isinstance(h,dict) for h in group['hooks']): raise ValueError('invalid hook handler')\r\n    return obj\r\n"
        + "def skip(text,k):\r\n    while k<len(text) and text[k] in ' \\t\\r\\n': k+=1\r\n    return k\r\n"
        + "def entries(text,start):\r\n"
        + "    # Spans are character offsets; slicing UTF-8-decoded text preserves its bytes.\r\n"
        + "    array=text[start]=='['; k=skip(text,start+1); result=[]\r\n"
        + "    while text[k] not in ']}':\r\n        key=None; beginning=k\r\n        if not array:\r\n            key,k=decoder.raw_decode(text,k); k=skip(text,k)\r\n            if text[k]!=':': raise ValueError('invalid object')\r\n            k=skip(text,k+1)\r\n        value,end=decoder.raw_decode(text,k)\r\n        result.append((key,beginning,k,end,value)); k=skip(text,end)\r\n        if text[k] in ']}': break\r\n        k=skip(text,k+1)\r\n    return result\r\n"
        + "def own(handler,event):\r\n    return event in commands and handler.get('type')=='command' and handler.get('command')==commands[event]\r\n"
        + "def deletion_ranges(items,removed):\r\n"
        + "    if not removed: return []\r\n    if len(removed)==len(items): return [(items[0][1],items[-1][3])]\r\n"
        + "    first=0; ranges=[]\r\n"
        + "    while first in removed: first+=1\r\n"
        + "    if first: ranges.append((items[0][1],items[first][1]))\r\n"
        + "    ranges.extend((items[i-1][3],items[i][3]) for i in sorted(removed) if i>first)\r\n    return ranges\r\n"
        + "def strip(text):\r\n"
        + "    parse(text); ranges=[]\r\n"
        + "    block=next((m for m in entries(text,skip(text,0)) if m[0]=='hooks'),None)\r\n    if block is None: return text\r\n"
        + "    for event in entries(text,block[2]):\r\n        groups=entries(text,event[2]); removed=set()\r\n"
        + "        for index,group in enumerate(groups):\r\n"
        + "            handlers=next(m for m in entries(text,group[2]) if m[0]=='hooks')\r\n"
        + "            items=entries(text,handlers[2]); owned={i for i,h in enumerate(items) if own(h[4],event[0])}\r\n"
        + "            if owned and len(owned)==len(items): removed.add(index)\r\n"
        + "            else: ranges.extend(deletion_ranges(items,owned))\r\n"
        + "        ranges.extend(deletion_ranges(groups,removed))\r\n    for start,end in sorted(ranges,reverse=True): text=text[:start]+text[end:]\r\n    return text\r\n"
        + "def group(event):\r\n    return json.dumps({'hooks':[{'type':'command','command':commands[event],'timeout':3,'async':True}]},ensure_ascii=False,separators=(',',':'))\r\n"
        + "def append_at(items,start):\r\n    return (items[-1][3],',') if items else (start+1,'')\r\n"
        + "def merge(text):\r\n"
        + "    text=strip(text); root=entries(text,skip(text,0)); inserts=[]\r\n"
        + "    block=next((m for m in root if m[0]=='hooks'),None)\r\n"
        + "    if block is None:\r\n        position,comma=append_at(root,skip(text,0))\r\n"
        + "        inserts.append((position,comma+'\"hooks\":{'+','.join(json.dumps(e)+':['+group(e)+']' for e in events)+'}'))\r\n"
        + "    else:\r\n"
        + "        members=entries(text,block[2]); missing=[]\r\n"
        + "        for event in events:\r\n"
        + "            member=next((m for m in members if m[0]==event),None)\r\n"
        + "            if member is None: missing.append(json.dumps(event)+':['+group(event)+']')\r\n"
        + "            else:\r\n"
        + "                position,comma=append_at(entries(text,member[2]),member[2])\r\n"
        + "                inserts.append((position,comma+group(event)))\r\n"
        + "        if missing:\r\n"
        + "            position,comma=append_at(members,block[2]); inserts.append((position,comma+','.join(missing)))\r\n"
        + "    for position,value in sorted(inserts,reverse=True): text=text[:position]+value+text[position:]\r\n"
        + "    parse(text); return text\r\n"
        + "def read(path,limit=2*1024*1024):\r\n"
        + "    if path.is_symlink(): raise ValueError(str(path)+' is a symlink; left unchanged')\r\n    if not path.exists(): return None\r\n"
        + "    if path.stat().st_size>limit: raise ValueError(str(path)+' is too large')\r\n    return path.read_bytes()\r\n"
        + "def safe_parent(path):\r\n    if any(p.is_symlink() for p in [path]+list(path.parents) if p!=home.parent): raise ValueError(str(path)+' has a symlink parent; left unchanged')\r\n"
        + "def write(path,data,mode):\r\n"
        + "    safe_parent(path); path.parent.mkdir(parents=True,exist_ok=True,mode=0o700)\r\n"
        + "    fd,tmp=tempfile.mkstemp(prefix='.veltaro-',dir=str(path.parent))\r\n"
        + "    try:\r\n"
        + "        os.fchmod(fd,mode)\r\n"
        + "        with os.fdopen(fd,'wb') as out: out.write(data)\r\n"
        + "        os.replace(tmp,path)\r\n    finally:\r\n"
        + "        if os.path.exists(tmp): os.unlink(tmp)\r\n    print('veltaro: wrote '+str(path))\r\n"
        + "try:\r\n"
        + "    for path in [hooks,backup,restore,helper,marker,state/'events.ndjson']: safe_parent(path)\r\n"
        + "    current=read(hooks); saved=read(backup); restoration=read(restore,3*1024*1024)\r\n"
        + "    baseline=None\r\n"
        + "    if restoration is not None:\r\n"
        + "        baseline=json.loads(restoration,object_pairs_hook=unique)\r\n"
        + "        if not isinstance(baseline,dict) or set(baseline)!={'original','mode'}: raise ValueError('invalid Veltaro restoration record')\r\n"
        + "        if baseline['original'] is not None:\r\n"
        + "            baseline['original']=base64.b64decode(baseline['original'],validate=True)\r\n"
        + "        if type(baseline['mode']) is not int or not 0<=baseline['mode']<=0o7777: raise ValueError('invalid restoration mode')\r\n"
        + "    text=current.decode('utf-8') if current is not None and current.strip() else '{}'\r\n"
        + "    stripped=strip(text)\r\n"
        + "    if install:\r\n"
        + "        merged=merge(text).encode('utf-8')\r\n"
        + "        if len(merged)>2*1024*1024: raise ValueError('merged hooks.json is too large; left unchanged')\r\n"
        + "        # Each install cycle needs its own original; the first backup stays intact.\r\n"
        + "        if stripped==text:\r\n"
        + "            baseline={'original':base64.b64encode(current).decode('ascii') if current is not None else None,\r\n                      'mode':stat.S_IMODE(hooks.stat().st_mode) if current is not None else 0o600}\r\n"
        + "        # Finish validation before touching any remote file.\r\n"
        + "        if baseline is not None and (stripped==text or restoration is None):\r\n"
        + "            write(restore,json.dumps(baseline,separators=(',',':')).encode('utf-8'),0o600)\r\n"
        + "        write(helper,base64.b64decode('" + helper + "'),0o700)\r\n"
        + "        state.mkdir(parents=True,exist_ok=True,mode=0o700); os.chmod(state,0o700)\r\n"
        + "        if not marker.exists(): write(marker,b'',0o600)\r\n"
        + "        if read(hooks)!=current: raise ValueError('hooks.json changed concurrently; retry')\r\n"
        + "        if current is not None and stripped==text and saved is None: write(backup,current,stat.S_IMODE(hooks.stat().st_mode))\r\n"
        + "        if merged!=current: write(hooks,merged,stat.S_IMODE(hooks.stat().st_mode) if current is not None else 0o600)\r\n"
        + "        print('veltaro: Codex hooks installed; on this host, open interactive Codex and review/trust them with /hooks. config.toml was not changed.')\r\n"
        + "    else:\r\n"
        + "        target=stripped.encode('utf-8') if stripped!=text else current\r\n"
        + "        mode=stat.S_IMODE(hooks.stat().st_mode) if current is not None else 0o600\r\n"
        + "        if baseline is not None and stripped!=text:\r\n"
        + "            original=baseline['original']\r\n"
        + "            original_text=original.decode('utf-8') if original is not None and original.strip() else '{}'\r\n"
        + "            if merge(original_text)==text:\r\n"
        + "                target=original; mode=baseline['mode']\r\n"
        + "        elif saved is not None and stripped!=text:\r\n"
        + "            try:\r\n"
        + "                original=saved.decode('utf-8')\r\n"
        + "                if merge(original if original.strip() else \"{}\")==text: target=saved\r\n"
        + "            except (ValueError,UnicodeError): pass\r\n"
        + "        if read(hooks)!=current: raise ValueError('hooks.json changed concurrently; retry')\r\n"
        + "        if current is not None and target!=current:\r\n"
        + "            if target is None: hooks.unlink(); print('veltaro: removed '+str(hooks))\r\n            else: write(hooks,target,mode)\r\n"
        + "        if restore.exists(): restore.unlink()\r\n"
        + "        if helper.exists(): helper.unlink(); print('veltaro: removed '+str(helper))\r\n"
        + "        print('veltaro: Codex hooks removed; shared Claude spool and marker kept.')\r\n"
        + "except (ValueError,TypeError,UnicodeError,OSError,RecursionError) as error:\r\n"
        + "    print('veltaro: '+str(error),file=sys.stderr); sys.exit(10)\r\n"
        + "VELTARO_REMOTE_CODEX_PY\n";
    }
}
