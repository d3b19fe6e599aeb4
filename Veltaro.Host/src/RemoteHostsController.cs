/*
 * Manages a list of remote SSH hosts and keeps one RemoteEventStream running for each wanted host.
 * Each stream runs RemoteCommand through ssh and receives the bytes from ReaderScript for the
 * remote Python to read on stdin. Add, Remove and Reconnect change the stored list or drop a
 * stream, then call Sync. Sync reconciles the streams against the policy-or-stored hosts and homes
 * while holding the gate lock, and starts new streams after releasing it. While policy permits,
 * stream callbacks forward events and connection changes through Event, HostConnected and Changed.
 * The install and uninstall methods run one remote script per alias at a time, tracked in busy,
 * and record each outcome as a per-alias message.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Host;

/// <summary>
/// Owner of the Remote Hosts settings: the persistent host list plus one <see cref="RemoteEventStream"/> per host,
/// started and stopped according to the enterprise-policy switch. Shared state is guarded by a single lock; streams
/// are started and stopped outside of it where possible.
/// </summary>
public sealed class RemoteHostsController : IDisposable {
    /// <summary>
    /// Persistent host list and per-host homes. Add and Remove change it, and it is consulted only
    /// when the matching policy key is unset.
    /// </summary>
    readonly RemoteHostsStore store;
    /// <summary>
    /// Policy switch, read again by every public action, by each Sync and inside every stream
    /// callback. Turning it off therefore silences running streams before the next Sync stops them.
    /// </summary>
    readonly Func<bool> permitted;
    /// <summary>
    /// Policy lookup, queried with "remoteHosts" and "remoteCodexHomes". A null result means the
    /// key is unset, and the code then falls back to the store.
    /// </summary>
    readonly Func<string, object?> policyDisplay;
    /// <summary>
    /// One launcher shared by every stream and by every remote install or uninstall run.
    /// </summary>
    readonly IRemoteProcessLauncher launcher;
    readonly string executable;
    /// <summary>
    /// A single backoff instance, handed to every stream that Sync creates.
    /// </summary>
    readonly RemoteBackoff backoff;
    /// <summary>
    /// Passed unchanged to each stream; this class does not interpret it.
    /// </summary>
    readonly double connectedAfter;
    /// <summary>
    /// Optional time source. When it is null, null is passed through to the streams.
    /// </summary>
    readonly Func<double>? clock;

    /// <summary>
    /// Receives each event from a stream, tagged with the alias that stream was created for. It
    /// only fires while policy permits and the stream is not in the "stopped" state.
    /// </summary>
    public Action<string, RemoteHookEvent>? Event;
    /// <summary>
    /// Raised at the end of every Sync, after every SetMessage, and on each stream state change
    /// while policy permits.
    /// </summary>
    public Action? Changed;
    /// <summary>
    /// Raised with false when a stream is dropped by Sync or reports "disconnected", and with true
    /// when it reports "connected".
    /// </summary>
    public Action<string, bool>? HostConnected;

    /// <summary>
    /// Shell command run on the host: the Python reader fed on stdin when python3 is present, otherwise a plain tail
    /// of the hook spool file.
    /// </summary>
    public const string RemoteCommand = @"if command -v python3 >/dev/null 2>&1; then exec python3 -B -u -; else exec tail -n0 -F ~/.local/state/veltaro/events.ndjson; fi";

    /// <summary>
    /// Python reader library sent to the remote interpreter. Roughly once a second, run() does two
    /// things. First it tails the hook spool file: it starts at the file's current end and restarts
    /// from zero when the file is replaced or shrinks. Then it polls one nonempty home's session
    /// rollouts. Discovery reruns every five seconds, using a SQLite threads table when one is
    /// usable and a bounded newest-first directory scan otherwise. selected() reduces rollout
    /// records to a whitelist of capped fields. These are wrapped in version-1 envelopes, each
    /// envelope limited to 16 KiB, and written to stdout as newline-delimited JSON within shared
    /// byte, line and file limits.
    /// </summary>
    private const string ReaderLibrary = @"
import os, stat, json, time, urllib.parse, datetime, sys
try:
    import sqlite3
except ImportError:
    sqlite3 = None

MAX_LINE = 128 * 1024
MAX_READ = 1024 * 1024
MAX_FILES = 32
MAX_LINES = 256
MAX_OUTPUT_LINES = 128
MAX_ENTRIES = 4096
MAX_DIRECTORIES = 128
MAX_DB_BYTES = 64 * 1024 * 1024
MAX_SIDE_BYTES = 256 * 1024
MAX_HOMES = 4
LOOKBACK = 24 * 60 * 60

def text(value, cap, tail=False):
    if not isinstance(value, str) or not value: return None
    data = value.encode('utf-8')
    return (data[-cap:] if tail else data[:cap]).decode('utf-8', 'ignore')

def selected(record):
    if not isinstance(record, dict) or not isinstance(record.get('payload'), dict): return None
    p=record['payload']; kind=record.get('type'); out={}
    if kind == 'session_meta':
        for k, cap in [('id',1024),('cwd',4096),('originator',197),('source',197),('cli_version',197)]:
            v=text(p.get(k),cap)
            if v: out[k]=v
        if 'id' not in out or 'source' not in out: return None
    elif kind == 'turn_context':
        for k,cap in [('cwd',4096),('model',197)]:
            v=text(p.get(k),cap)
            if v: out[k]=v
    elif kind == 'event_msg':
        typ=p.get('type')
        if typ not in ('task_started','task_complete','turn_aborted','item_completed'): return None
        out['type']=typ
        if typ == 'item_completed':
            item=p.get('item')
            if not isinstance(item,dict) or item.get('type') != 'AgentMessage': return None
            parts=item.get('content')
            if not isinstance(parts,list) or len(parts)>32: return None
            message=''.join(x.get('text','') for x in parts if isinstance(x,dict) and isinstance(x.get('text'),str))
            message=text(message,2045,True)
            if not message: return None
            out['item']={'type':'AgentMessage','content':[{'text':message}]}
            turn=text(p.get('turn_id'),1024)
            if turn: out['turn_id']=turn
            ident=text(item.get('id'),1024)
            if ident: out['item']['id']=ident
        else:
            for k,cap in [('turn_id',1024),('last_agent_message',2045),('reason',197)]:
                if k == 'last_agent_message' and typ != 'task_complete': continue
                if k == 'reason' and typ != 'turn_aborted': continue
                v=text(p.get(k),cap,k=='last_agent_message')
                if v: out[k]=v
            error=p.get('error')
            if isinstance(error,dict): error=error.get('type') or error.get('codex_error_info') or 'error'
            if error is not None and not isinstance(error,str): error='error'
            if typ == 'task_complete' and isinstance(error,str):
                # Keep a failure class, never a nested error/message blob.
                out['error']=text(error,197) if error and all(c.isalnum() or c in '_-' for c in error) else 'error'
    else: return None
    result={'type':kind,'payload':out}
    stamp=text(record.get('timestamp'),64)
    if stamp: result['timestamp']=stamp
    ordinal=record.get('ordinal')
    if type(ordinal) is int and 0<=ordinal<=9007199254740991: result['ordinal']=ordinal
    return result

class Reader:
    def __init__(self, root):
        self.logical_root=os.path.abspath(root)
        self.root=os.path.join(os.path.realpath(os.path.dirname(self.logical_root)),os.path.basename(self.logical_root))
        self.tails={}; self.rotation=0; self.discovery_bytes=MAX_READ; self.candidates=0
        self.header_read_bytes=0; self.import_read_bytes=0
    def normalize(self,path):
        path=os.path.abspath(path)
        if os.path.commonpath([self.logical_root,path]) == self.logical_root:
            return os.path.join(self.root,os.path.relpath(path,self.logical_root))
        return path
    def open(self, path, directory=False):
        # Resolve each component using openat + O_NOFOLLOW, including the root itself.
        absolute=self.normalize(path)
        if os.path.commonpath([self.root,absolute]) != self.root: raise ValueError('outside Codex home')
        parts=absolute.split(os.sep)
        fd=os.open(os.sep,os.O_RDONLY|os.O_DIRECTORY)
        try:
            for index, part in enumerate(parts[1:]):
                flags=os.O_RDONLY|os.O_NOFOLLOW|os.O_NONBLOCK
                if index < len(parts)-2 or directory: flags|=os.O_DIRECTORY
                new=os.open(part,flags,dir_fd=fd); os.close(fd); fd=new
            mode=os.fstat(fd).st_mode
            if not (stat.S_ISDIR(mode) if directory else stat.S_ISREG(mode)): raise ValueError('not a regular file')
            return fd
        except Exception:
            os.close(fd); raise
    def small(self,path,cap):
        fd=self.open(path)
        try:
            if os.fstat(fd).st_size>cap: raise ValueError('oversize')
            return os.read(fd,cap+1)
        finally: os.close(fd)
    def imports(self):
        self.import_read_bytes=0
        path=os.path.join(self.root,'external_agent_session_imports.json')
        try:
            raw=self.small(path,MAX_SIDE_BYTES)
            self.import_read_bytes=len(raw)
            data=json.loads(raw)
            records=data.get('records',[])
            if not isinstance(records,list) or len(records)>4096: return None
            return set(x['imported_thread_id'] for x in records if isinstance(x,dict) and isinstance(x.get('imported_thread_id'),str))
        except FileNotFoundError: return set()
        except Exception: return None
    def entries(self,path,limit=MAX_ENTRIES):
        fd=self.open(path,True)
        try:
            with os.scandir(fd) as it:
                result=[]
                for i,entry in enumerate(it):
                    if i>=limit: break
                    result.append((entry.name,entry.is_dir(follow_symlinks=False),entry.is_file(follow_symlinks=False)))
                return result
        finally: os.close(fd)
    def database(self):
        if sqlite3 is None: return []
        try:
            choices=[]
            for name,_,regular in self.entries(self.root):
                if regular and name.startswith('state_') and name.endswith('.sqlite') and name[6:-7].isdigit():
                    choices.append((int(name[6:-7]),name))
            if not choices: return []
            path=os.path.join(self.root,max(choices)[1])
            # Immutable main-file reads are safe only without WAL. Do not create -shm.
            if os.path.lexists(path+'-wal'): return []
            fd=self.open(path)
            try:
                if os.fstat(fd).st_size>MAX_DB_BYTES: return []
                uri='file:'+urllib.parse.quote('/dev/fd/'+str(fd))+'?mode=ro&immutable=1'
                db=sqlite3.connect(uri,uri=True,timeout=0)
                try:
                    deadline=time.monotonic()+0.05
                    db.set_progress_handler(lambda: int(time.monotonic()>deadline),1000)
                    db.execute('PRAGMA query_only=ON')
                    db.execute('PRAGMA trusted_schema=OFF')
                    columns={row[1] for row in db.execute('PRAGMA table_info(threads)')}
                    if not {'id','rollout_path'}<=columns: return []
                    col=lambda name: name if name in columns else 'NULL'
                    recency=next((x for x in ('recency_at_ms','updated_at_ms','updated_at') if x in columns),None)
                    if recency is None: return []
                    fields=['id','rollout_path','cwd','model','name','archived']
                    caps={'id':1024,'rollout_path':4096,'cwd':4096,'model':197,'name':197}
                    sql='SELECT '+','.join(('substr('+col(x)+',1,'+str(caps[x])+')') if x in caps else col(x) for x in fields)+' FROM threads WHERE '+recency+'>=? ORDER BY '+recency+' DESC LIMIT '+str(MAX_FILES)
                    rows=db.execute(sql,((time.time()-LOOKBACK)*(1000 if recency.endswith('_ms') else 1),)).fetchall()
                    if os.path.lexists(path+'-wal'): return []
                    return [dict(zip(fields,row)) for row in rows if not row[5]]
                finally: db.close()
            finally: os.close(fd)
        except Exception: return []
    def header(self,fd,info,imported,budget):
        # Revalidate the header on the same descriptor used for tail reads. Chunking stops
        # at the first newline, without spending a full 128 KiB on every small header.
        self.header_read_bytes=0
        if info.st_mtime<time.time()-LOOKBACK: return None
        data=b''
        while len(data)<=MAX_LINE and self.header_read_bytes<budget:
            chunk=os.pread(fd,min(4096,MAX_LINE+1-len(data),budget-self.header_read_bytes),len(data))
            self.header_read_bytes+=len(chunk)
            if not chunk: return None
            data+=chunk
            if b'\n' in chunk: break
        if b'\n' not in data: return None
        raw=json.loads(data.split(b'\n',1)[0])
        if not isinstance(raw,dict) or raw.get('type')!='session_meta': return None
        p=raw.get('payload',{})
        if not isinstance(p,dict): return None
        sid=p.get('id'); source=p.get('source')
        if not isinstance(sid,str) or not sid or len(sid.encode())>1024 or sid in imported: return None
        if source not in ('cli','exec','vscode'): return None
        clean=selected(raw)
        if clean is None: return None
        clean['ordinal']=0
        if 'timestamp' not in clean: clean['timestamp']=datetime.datetime.fromtimestamp(info.st_mtime,datetime.timezone.utc).isoformat().replace('+00:00','Z')
        return clean
    def metadata(self,path,imported):
        # DB paths never authorize reads outside sessions.
        sessions=os.path.join(self.root,'sessions')
        path=self.normalize(path)
        if os.path.commonpath([sessions,path]) != sessions or not os.path.basename(path).startswith('rollout-') or not path.endswith('.jsonl'): return None
        if self.candidates>=64 or self.discovery_bytes<=0: return None
        self.candidates+=1
        fd=self.open(path)
        try:
            try: clean=self.header(fd,os.fstat(fd),imported,self.discovery_bytes)
            finally: self.discovery_bytes-=self.header_read_bytes
            if clean is None: return None
            return {'id':clean['payload']['id'],'path':path,'meta':clean}
        finally: os.close(fd)
    def discover(self):
        self.discovery_bytes=MAX_READ; self.candidates=0
        imported=self.imports()
        self.discovery_bytes-=self.import_read_bytes
        if imported is None: return [] # An unreadable import exclusion list fails closed.
        found={}
        for row in self.database():
            try:
                item=self.metadata(row['rollout_path'],imported)
                if item and item['id']==row['id']:
                    for key,column,cap in [('cwd','cwd',4096),('model','model',197),('session_title','name',197)]:
                        value=text(row.get(column),cap)
                        if value: item[key]=value
                    found[item['id']]=item
            except Exception: pass
        # Live WAL, unavailable DB and schema drift fall back to a finite, newest-directory-first scan.
        todo=[(os.path.join(self.root,'sessions'),0)]; visited=0; examined=0
        while todo and visited<MAX_DIRECTORIES and examined<MAX_ENTRIES and len(found)<MAX_FILES and self.candidates<64 and self.discovery_bytes>0:
            path,depth=todo.pop(0); visited+=1
            try: entries=sorted(self.entries(path,MAX_ENTRIES-examined),reverse=True)
            except Exception: continue
            for name,directory,regular in entries:
                examined+=1
                if examined>MAX_ENTRIES: break
                child=os.path.join(path,name)
                if directory and depth<3: todo.append((child,depth+1))
                elif regular and name.startswith('rollout-') and name.endswith('.jsonl'):
                    try:
                        item=self.metadata(child,imported)
                        if item and item['id'] not in found: found[item['id']]=item
                    except Exception: pass
                    if len(found)>=MAX_FILES: break
        return list(found.values())[:MAX_FILES]
    def envelope(self,item,record,replay):
        payload={'session_id':item['id'],'rollout':record,'replay':replay}
        for key in ('cwd','model','session_title'):
            if key in item: payload[key]=item[key]
        return {'v':1,'agent':'codex','event':'VeltaroRollout','payload':payload}
    def poll(self,items):
        live={x['id'] for x in items}
        self.tails={k:v for k,v in self.tails.items() if k in live}
        imported=self.imports()
        if imported is None: return []
        output=[]; remaining=MAX_READ-self.import_read_bytes; lines=0
        items=items[:MAX_FILES]
        if items:
            offset=self.rotation%len(items); items=items[offset:]+items[:offset]; self.rotation+=1
        for item in items:
            if remaining<=0 or lines>=MAX_LINES or len(output)>=MAX_OUTPUT_LINES: break
            try:
                fd=self.open(item['path'])
                try:
                    info=os.fstat(fd); key=(info.st_dev,info.st_ino)
                    try: current_meta=self.header(fd,info,imported,remaining)
                    finally: remaining-=self.header_read_bytes
                    if current_meta is None or current_meta['payload']['id']!=item['id']:
                        self.tails.pop(item['id'],None)
                        continue
                    item=dict(item); item['meta']=current_meta
                    state=self.tails.get(item['id'])
                    if state is None or state['key']!=key or info.st_size<state['offset']:
                        offset=max(0,info.st_size-256*1024)
                        state={'key':key,'offset':offset,'buffer':b'','discard':offset>0,'bootstrap_end':info.st_size}
                        self.tails[item['id']]=state
                        output.append(self.envelope(item,item['meta'],True))
                    os.lseek(fd,state['offset'],os.SEEK_SET)
                    read_start=state['offset']
                    data=os.read(fd,min(remaining,256*1024)); remaining-=len(data); state['offset']+=len(data)
                finally: os.close(fd)
                pieces=data.split(b'\n')
                consumed=0
                for i,piece in enumerate(pieces):
                    consumed+=len(piece)+1
                    complete=i<len(pieces)-1
                    if state['discard']:
                        if complete: state['discard']=False
                        continue
                    if len(state['buffer'])+len(piece)>MAX_LINE:
                        state['buffer']=b''; state['discard']=not complete; continue
                    state['buffer']+=piece
                    if not complete: continue
                    if lines>=MAX_LINES or len(output)>=MAX_OUTPUT_LINES:
                        state['buffer']=state['buffer'][:len(state['buffer'])-len(piece)]; state['offset']=read_start+consumed-len(piece)-1; break
                    line=state['buffer']; state['buffer']=b''; lines+=1
                    try:
                        record=selected(json.loads(line))
                        if record and record['type']!='session_meta':
                            record['ordinal']=read_start+consumed
                            if record['payload'].get('type')=='item_completed' and 'id' not in record['payload']['item']:
                                record['payload']['item']['id']='remote:'+str(record['ordinal'])
                            if 'timestamp' not in record: record['timestamp']=datetime.datetime.fromtimestamp(info.st_mtime,datetime.timezone.utc).isoformat().replace('+00:00','Z')
                            output.append(self.envelope(item,record,record['ordinal']<=state['bootstrap_end']))
                    except Exception: pass
            except Exception: continue
        return output

class HomeReaders:
    def __init__(self, homes=None):
        self.readers=[]; self.items=[]; self.rotation=0
        home=os.path.realpath(os.path.expanduser('~'))
        if homes is None: homes=['~/.codex','~/.codex-bots']
        if not isinstance(homes,list): homes=[]
        roots=set()
        for path in homes[:MAX_HOMES]:
            if not isinstance(path,str) or not path or len(path.encode('utf-8'))>4096 or '\x00' in path: continue
            if path.startswith('~/'): path=os.path.join(home,path[2:])
            if not os.path.isabs(path): continue
            root=os.path.abspath(path)
            if root in roots: continue
            roots.add(root)
            reader=Reader(root)
            # Preserve the explicit root components for openat/O_NOFOLLOW. Resolving a
            # custom root's parent would silently accept a symlinked ancestor.
            reader.root=root
            self.readers.append(reader); self.items.append([])
    def discover(self):
        seen=set(); groups=[]
        for reader in self.readers:
            try: found=reader.discover()
            except Exception: found=[]
            unique=[]
            for item in found:
                if item['id'] not in seen:
                    seen.add(item['id']); unique.append(item)
            groups.append(unique)
            # Evict a previous winner before a later poll can reuse its tail cursor.
            live={x['id'] for x in unique}
            reader.tails={k:v for k,v in reader.tails.items() if k in live}
        self.items=groups
    def poll(self):
        # One nonempty home per tick: unchanged host-wide byte/line limits and no
        # consumption of another home's tail that cannot fit on the shared stream.
        for _ in self.readers:
            index=self.rotation%len(self.readers); self.rotation+=1
            if not self.items[index]: continue
            try: return self.readers[index].poll(self.items[index])
            except Exception: return []
        return []

def run(homes=None):
    readers=HomeReaders(homes)
    spool=os.path.join(os.path.expanduser('~'),'.local','state','veltaro','events.ndjson')
    spool_state=None; next_discovery=0
    while True:
        start=time.monotonic(); output=[]
        # The hook spool remains available even when discovery, SQLite or rollout parsing fails.
        try:
            fd=os.open(spool,os.O_RDONLY|os.O_NOFOLLOW|os.O_NONBLOCK)
            try:
                info=os.fstat(fd)
                if not stat.S_ISREG(info.st_mode): raise ValueError('spool not regular')
                key=(info.st_dev,info.st_ino)
                if spool_state is None: spool_state={'key':key,'offset':info.st_size,'buffer':b'','discard':False}
                elif spool_state['key']!=key or info.st_size<spool_state['offset']:
                    spool_state={'key':key,'offset':0,'buffer':b'','discard':False}
                os.lseek(fd,spool_state['offset'],os.SEEK_SET)
                data=os.read(fd,MAX_READ); spool_state['offset']+=len(data)
            finally: os.close(fd)
            pieces=data.split(b'\n')
            for i,piece in enumerate(pieces):
                complete=i<len(pieces)-1
                if spool_state['discard']:
                    if complete: spool_state['discard']=False
                    continue
                if complete and len(output)>=MAX_OUTPUT_LINES:
                    spool_state['offset']-=len(b'\n'.join(pieces[i:])); break
                if len(spool_state['buffer'])+len(piece)>2*1024*1024:
                    spool_state['buffer']=b''; spool_state['discard']=not complete; continue
                spool_state['buffer']+=piece
                if complete:
                    if len(output)<MAX_OUTPUT_LINES: output.append(spool_state['buffer'])
                    spool_state['buffer']=b''
        except Exception: pass
        if start>=next_discovery:
            readers.discover()
            next_discovery=start+5
        try:
            for item in readers.poll() if len(output)<MAX_OUTPUT_LINES else []:
                if len(output)>=MAX_OUTPUT_LINES: break
                encoded=json.dumps(item,separators=(',',':'),ensure_ascii=False).encode('utf-8')
                if len(encoded)<=16*1024: output.append(encoded)
        except Exception: pass
        output_bytes=0
        for line in output:
            if len(line)>4*1024*1024-output_bytes: continue
            output_bytes+=len(line)
            if len(line)<=2*1024*1024:
                sys.stdout.buffer.write(line+b'\n')
        sys.stdout.buffer.flush()
        time.sleep(max(0.01,1-(time.monotonic()-start)))";
    /// <summary>
    /// Guards streams, homesFor, messages and busy. Stream Start always runs outside it; Stop runs
    /// outside it only in Dispose.
    /// </summary>
    readonly object gate = new();
    /// <summary>
    /// Running streams keyed by trimmed alias. Sync is the only place that adds entries.
    /// </summary>
    readonly Dictionary<string,RemoteEventStream> streams = new();
    /// <summary>
    /// The homes the current streams were built with, replaced at the end of each Sync. SameHomes
    /// compares the next Sync's homes against this copy to decide whether a stream must be rebuilt.
    /// </summary>
    readonly Dictionary<string,string[]> homesFor = new();
    /// <summary>
    /// Last status text per alias. This class only adds or overwrites entries, so a message
    /// outlives the alias's removal.
    /// </summary>
    readonly Dictionary<string,string> messages = new();
    /// <summary>
    /// Aliases with an install or uninstall in flight. Entries are added on entry to RunInstall or
    /// RunUninstall and always removed in their finally block.
    /// </summary>
    readonly HashSet<string> busy = new();
    /// <summary>
    /// Every dependency is optional and defaults to the production policy, store, launcher and
    /// system ssh path. Tests can therefore supply fakes for any subset.
    /// </summary>
    public RemoteHostsController(RemoteHostsStore? store = null, Func<bool>? permitted = null,
        Func<string, object?>? policyDisplay = null, IRemoteProcessLauncher? launcher = null,
        string? executable = null, RemoteBackoff? backoff = null, double connectedAfter = 3, Func<double>? clock = null) {
        this.store = store ?? new RemoteHostsStore();
        this.permitted = permitted ?? EnterprisePolicy.RemoteHostsPermitted;
        this.policyDisplay = policyDisplay ?? EnterprisePolicy.DisplayValue;
        this.launcher = launcher ?? new SystemRemoteProcessLauncher();
        // DefaultSshPath points at the OpenSSH client under the Windows system folder.
        this.executable = executable ?? DefaultSshPath;
        this.backoff = backoff ?? new RemoteBackoff();
        this.connectedAfter = connectedAfter;
        this.clock = clock;
    }

    /// <summary>OpenSSH client the live streams and installs run under.</summary>
    public static string DefaultSshPath => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "OpenSSH", "ssh.exe");

    /// <summary>Script piped to the remote Python: the reader library with its default homes, or with the explicit,
    /// already bounded home strings when configuration supplies them.</summary>
    public static byte[] ReaderScript(string[]? homes) {
        // With no configured homes the script ends in a bare run(), so the library falls back to
        // its built-in default home list.
        if (homes == null) return System.Text.Encoding.UTF8.GetBytes(ReaderLibrary + "\nrun()\n");
        // Take(4) runs before the byte filter. For example, with five homes where the second is
        // 5000 bytes, the first four are taken, the second is dropped, three remain, and the fifth
        // is never considered. Empty strings pass here; the Python side skips them.
        var clean = homes.Take(4).Where(h => System.Text.Encoding.UTF8.GetByteCount(h) <= 4096).ToArray();
        // Explicit home strings cross the library boundary only after JSON escaping + Base64 framing.
        return System.Text.Encoding.UTF8.GetBytes(ReaderLibrary + "\nimport base64\nrun(json.loads(base64.b64decode('" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(clean))) + "')))\n");
    }

    /// <summary>One row per running stream for the settings window table, ordered by alias; the detail carries the
    /// reason only while disconnected.</summary>
    public IReadOnlyList<RemoteHostRow> Rows() {
        // Builds a snapshot of every stream under the lock. Detail is empty unless the state kind
        // is "disconnected", and rows come back sorted by alias with ordinal-insensitive default
        // ordering.
        lock (gate) return streams.Values.Select(s => new RemoteHostRow(s.Alias, s.State.Kind,
            s.State.RetryIn, s.State.Kind == "disconnected" ? s.State.Reason : "")).OrderBy(r => r.Alias).ToArray();
    }

    /// <summary>Validate and persist a new alias, then reconcile (starts its stream at once). Null on success, error text otherwise.</summary>
    public string? Add(string alias) {
        // Trimming first means " box " is checked and stored as "box". A null alias throws before
        // any check.
        var value = alias.Trim();
        // The policy check comes before the empty and format checks, so a disabled policy reports
        // that message for any input.
        if (!permitted()) return "Remote Hosts are disabled by policy";
        if (value.Length == 0) return "Enter a host alias";
        if (!RemoteAlias.IsValidHostTag(value)) return "'" + value + "' is not a valid host alias";
        // Storing the alias does not guarantee a stream. When policy sets "remoteHosts",
        // EffectiveHosts ignores the store, and Sync will not start a stream for the new alias.
        store.Add(value);
        Sync();
        return null;
    }

    /// <summary>Forget an alias and reconcile (stops its stream). Null on success, error text otherwise.</summary>
    public string? Remove(string alias) {
        // Removal itself does no alias validation; only the policy check can refuse it.
        if (!permitted()) return "Remote Hosts are disabled by policy";
        // After the store drops the alias, Sync stops its stream because the alias is no longer
        // wanted. A policy host list keeps it running regardless of the store.
        store.Remove(alias.Trim());
        Sync();
        return null;
    }

    /// <summary>Tear a host's stream down so the next reconcile starts it fresh (a test connection or manual retry).</summary>
    public string? Reconnect(string alias) {
        if (!permitted()) return "Remote Hosts are disabled by policy";
        // The stream is removed and its callbacks are cleared before Stop, so its shutdown state
        // changes reach no listener. The following Sync then sees the alias missing and builds a
        // fresh stream if the alias is still wanted.
        lock (gate) if (streams.Remove(alias.Trim(), out var stream)) { stream.OnEvent = null; stream.OnStateChange = null; stream.Stop(); }
        Sync();
        return null;
    }

    /// <summary>
    /// A set "remoteHosts" policy replaces the stored list entirely. The two lists are never
    /// merged.
    /// </summary>
    string[] EffectiveHosts() => PolicyHosts("remoteHosts") ?? store.Hosts;

    string[]? PolicyHosts(string key) {
        var value = policyDisplay(key);
        // Null means the key is unset, which tells EffectiveHosts to fall back to the store.
        if (value == null) return null;
        // Only a string array is honoured, and invalid aliases are filtered out of it. Any other
        // value type, such as a single string, yields an empty array, which means no hosts at all
        // rather than the stored ones.
        return value is string[] configured ? configured.Where(RemoteAlias.IsValidHostTag).ToArray() : Array.Empty<string>();
    }

    /// <summary>An unset policy key falls back to the stored per-host homes; a configured key is authoritative, and a
    /// non-string or unparsable value yields no homes.</summary>
    Dictionary<string, string[]> EffectiveHomes() {
        var value = policyDisplay("remoteCodexHomes");
        // Copies the stored homes so that later store changes cannot alter the dictionary Sync
        // compares against.
        if (value == null) return store.CodexHomes.ToDictionary(p => p.Key, p => p.Value);
        // A configured non-string value gives an empty map. Every host then has no entry, so
        // ReaderScript receives null and the remote side uses its default homes.
        if (value is not string raw) return new();
        try {
            using var document = System.Text.Json.JsonDocument.Parse(raw);
            var result = new Dictionary<string, string[]>();
            // Only an object root is read; a root such as "[]" leaves the map empty. Properties
            // whose values are not arrays are skipped, and non-string, empty or over-4096-byte
            // elements are dropped before Take(4). For example, {"box":["~/a","",5]} gives box →
            // ["~/a"]. By contrast, {"box":[]} gives box → [], and the remote reader then scans no
            // home and only tails the hook spool.
            if (document.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var property in document.RootElement.EnumerateObject())
                    if (property.Value.ValueKind == System.Text.Json.JsonValueKind.Array)
                        result[property.Name] = property.Value.EnumerateArray()
                            .Where(v => v.ValueKind == System.Text.Json.JsonValueKind.String).Select(v => v.GetString()!)
                            .Where(s => s.Length > 0 && System.Text.Encoding.UTF8.GetByteCount(s) <= 4096)
                            .Take(4).ToArray();
            // A JsonException on malformed text is the only failure caught here. It falls through
            // to the same empty map.
            return result;
        } catch (System.Text.Json.JsonException) { return new(); }
    }

    /// <summary>Reconcile running streams to the effective list: start any host without one, stop and drop any stream
    /// whose host was removed or whose homes changed. Disabled policy desires an EMPTY list, so it stops and forgets
    /// every stream. Called on add/remove/reconnect.</summary>
    public void Sync() {
        // Policy is read once, so the hosts and homes chosen in this pass are consistent with each
        // other.
        var enabled = permitted();
        // Distinct ensures a host listed twice gets one stream.
        var wanted = enabled ? EffectiveHosts().Distinct().ToList() : new List<string>();
        var homes = enabled ? EffectiveHomes() : new Dictionary<string, string[]>();
        // Collects new streams so they can be started after the lock is released.
        List<RemoteEventStream> started = new();
        lock (gate) {
            // ToArray materialises the doomed entries before the dictionary is mutated. SameHomes
            // still sees the previous pass's homesFor here, because homesFor is only rewritten
            // after both loops.
            foreach (var (key, stream) in streams.Where(kv => !wanted.Contains(kv.Key) || !SameHomes(homes, kv.Key)).ToArray()) {
                // Callbacks are detached before Stop so the stopping stream cannot raise Event or
                // Changed for a host that is being dropped.
                stream.OnEvent = null; stream.OnStateChange = null; stream.Stop(); streams.Remove(key);
                // Fires inside the lock, once for each stream dropped because its host is unwanted
                // or its homes changed.
                HostConnected?.Invoke(key, false);
            }
            // This runs after the removals. A stream dropped for changed homes, or by Reconnect,
            // is therefore rebuilt in the same pass with the new homes.
            foreach (var alias in wanted.Where(a => !streams.ContainsKey(a))) {
                // Only an invalid stored alias can reach this, because policy entries were already
                // filtered. It gets a message but no stream, so it is checked again on every Sync.
                if (!RemoteAlias.IsValidHostTag(alias)) { messages[alias] = "invalid host alias"; continue; }
                // The alias appears both in the ssh arguments and in the reader bytes built from
                // that alias's homes. When the alias has no homes entry, ReaderScript(null)
                // selects the remote defaults.
                var stream = new RemoteEventStream(alias, executable, RemoteEventStream.SshArguments(alias, RemoteCommand),
                    ReaderScript(homes.GetValueOrDefault(alias)), permitted, launcher, backoff, connectedAfter, clock);
                // A per-iteration copy, so each callback reports the alias its own stream was
                // created for.
                var owner = alias;
                // Drops events once policy is off or once this stream has reached the "stopped"
                // state.
                stream.OnEvent = incoming => { if (!permitted() || stream.State.Kind == "stopped") return; Event?.Invoke(owner, incoming); };
                stream.OnStateChange = state => {
                    // With policy off, state changes raise neither HostConnected nor Changed.
                    if (!permitted()) { return; }
                    // Only the "connected" and "disconnected" kinds map to HostConnected; other
                    // kinds just raise Changed.
                    if (state.Kind is "disconnected" or "connected") { HostConnected?.Invoke(owner, state.Kind == "connected"); }
                    Changed?.Invoke();
                };
                // The stream is registered before it starts, so Rows and a concurrent Reconnect
                // can already see it.
                streams[alias] = stream;
                started.Add(stream);
            }
            // Rebuilt from every effective homes entry, including aliases that have no stream.
            // This keeps SameHomes accurate on the next pass.
            homesFor.Clear();
            foreach (var pair in homes) homesFor[pair.Key] = pair.Value;
        }
        // Started after the lock is released with callbacks already attached. Early state changes
        // therefore reach listeners without re-entering the gate while it is held.
        foreach (var stream in started) stream.Start();
        // Raised once per Sync even when nothing changed.
        Changed?.Invoke();
    }

    /// <summary>
    /// Returns true when both sides hold equal sequences, or when the alias is absent from both.
    /// For example, with stored ["~/x"] against active ["~/x"] the stream is kept, but ["~/y"] or a
    /// one-sided entry forces a rebuild. Order matters: ["a","b"] differs from ["b","a"].
    /// </summary>
    bool SameHomes(Dictionary<string, string[]> homes, string alias) {
        var wantedAvailable = homes.TryGetValue(alias, out var wanted);
        var activeAvailable = homesFor.TryGetValue(alias, out var active);
        // && binds tighter than ||, so this reads as (both present and equal) or (both absent).
        return wantedAvailable && activeAvailable && wanted!.SequenceEqual(active!) || !wantedAvailable && !activeAvailable;
    }

    /// <summary>Last user-facing message (connection/install) for an alias, or null.</summary>
    public string? Message(string alias) { lock (gate) return messages.TryGetValue(alias, out var text) ? text : null; }

    /// <summary>True while an install or uninstall is in flight for this alias.</summary>
    public bool Busy(string alias) { lock (gate) return busy.Contains(alias); }

    /// <summary>
    /// Only the write is locked; Changed is raised after the lock is released.
    /// </summary>
    void SetMessage(string alias, string message) { lock (gate) messages[alias] = message; Changed?.Invoke(); }

    /// <summary>Run a remote action with the shared busy/message discipline; one per alias at a time.</summary>
    async System.Threading.Tasks.Task<string?> RunInstall(string alias, Func<System.Threading.Tasks.Task<RemoteInstallResult>> body,
        Func<RemoteInstallResult, string> success) {
        // Both early refusals record the message for the alias and also return it to the caller.
        if (!permitted()) return SetAndReturn(alias, "Remote Hosts are disabled by policy");
        if (!RemoteAlias.IsValidHostTag(alias)) return SetAndReturn(alias, "\"" + alias + "\" is not a valid ssh host alias");
        // A second action for an alias that is already busy returns null without touching its
        // message. The caller sees the same result as a success.
        lock (gate) if (!busy.Add(alias)) return null;
        try {
            // body runs the remote script and interprets its output. The success callback turns
            // the result into the status text.
            var result = await body();
            SetMessage(alias, success(result));
            return null;
        } catch (RemoteInstallException error) {
            SetMessage(alias, error.Message);
            return error.Message;
        } finally { lock (gate) busy.Remove(alias); }
    }

    /// <summary>
    /// Follows the same busy and message flow as RunInstall. The difference is that body yields no
    /// result, the success text is fixed, and the alias is checked with IsValidSshWord.
    /// </summary>
    async System.Threading.Tasks.Task<string?> RunUninstall(string alias, Func<System.Threading.Tasks.Task> body, string success) {
        if (!permitted()) return SetAndReturn(alias, "Remote Hosts are disabled by policy");
        if (!RemoteAlias.IsValidSshWord(alias)) return SetAndReturn(alias, "\"" + alias + "\" is not a valid ssh host alias");
        lock (gate) if (!busy.Add(alias)) return null;
        // Success and failure both overwrite the alias's message. Only failure returns non-null.
        try { await body(); SetMessage(alias, success); return null; }
        catch (RemoteInstallException error) { SetMessage(alias, error.Message); return error.Message; }
        finally { lock (gate) busy.Remove(alias); }
    }

    /// <summary>
    /// Used by both early-refusal paths so the stored message and the returned text are always
    /// identical.
    /// </summary>
    string SetAndReturn(string alias, string message) { SetMessage(alias, message); return message; }

    /// <summary>Install (or update to) the plugin on the host. Null on success, error text otherwise.</summary>
    public System.Threading.Tasks.Task<string?> InstallClaude(string alias) =>
        RunInstall(alias, async () => RemoteInstaller.InterpretInstall(await RemoteInstaller.RunRemote(
            launcher, executable, alias, RemotePluginGenerator.InstallScript(alias), TimeSpan.FromSeconds(120), default)),
            result => "Plugin " + result.Version + " installed");

    /// <summary>Remove the plugin from the host. Null on success, error text otherwise.</summary>
    public System.Threading.Tasks.Task<string?> UninstallClaude(string alias) =>
        RunUninstall(alias, async () => RemoteInstaller.InterpretUninstall(await RemoteInstaller.RunRemote(
            launcher, executable, alias, RemotePluginGenerator.UninstallScript(), TimeSpan.FromSeconds(60), default)),
            "Claude Code plugin removed");

    /// <summary>
    /// Runs the install script with a 120-second timeout. The return value of InterpretAgent is not
    /// used.
    /// </summary>
    public System.Threading.Tasks.Task<string?> InstallCodex(string alias) => RunInstall(alias, async () => {
            var r = await RemoteInstaller.RunRemote(launcher, executable, alias, RemoteCodexInstaller.InstallScript(alias), TimeSpan.FromSeconds(120), default);
            RemoteInstaller.InterpretAgent(r, "Codex hook install");
            // Builds a fixed result record from the combined output. The success text below
            // ignores this record entirely.
            return new RemoteInstallResult("1.0.0", true, r.Combined);
        }, _ => "Codex hooks installed; review/trust them with /hooks on the host, then start a new session");

    /// <summary>
    /// Uninstall runs with a 60-second timeout, and InterpretAgent's outcome is the only work done
    /// with the output.
    /// </summary>
    public System.Threading.Tasks.Task<string?> UninstallCodex(string alias) => RunUninstall(alias,
        async () => RemoteInstaller.InterpretAgent(await RemoteInstaller.RunRemote(launcher, executable, alias, RemoteCodexInstaller.UninstallScript(alias), TimeSpan.FromSeconds(60), default), "Codex hook uninstall"),
        "Codex hooks removed; Claude Code tracking is unchanged");

    /// <summary>
    /// Follows the same shape as InstallCodex, with a different script and a different success
    /// text.
    /// </summary>
    public System.Threading.Tasks.Task<string?> InstallZCode(string alias) => RunInstall(alias, async () => {
            var r = await RemoteInstaller.RunRemote(launcher, executable, alias, RemoteZCodeInstaller.InstallScript(alias), TimeSpan.FromSeconds(120), default);
            RemoteInstaller.InterpretAgent(r, "ZCode hook install");
            return new RemoteInstallResult("1.0.0", true, r.Combined);
        }, _ => "ZCode display hooks installed; start a new CLI session on the host");

    /// <summary>
    /// Same 60-second uninstall flow as UninstallCodex, using the ZCode script.
    /// </summary>
    public System.Threading.Tasks.Task<string?> UninstallZCode(string alias) => RunUninstall(alias,
        async () => RemoteInstaller.InterpretAgent(await RemoteInstaller.RunRemote(launcher, executable, alias, RemoteZCodeInstaller.UninstallScript(alias), TimeSpan.FromSeconds(60), default), "ZCode hook uninstall"),
        "ZCode hooks removed; shared remote tracking remains available");

    /// <summary>
    /// The streams are taken and the dictionary cleared under the lock, and each stream is stopped
    /// outside it. The callbacks are not detached first, so stopping streams may still report state
    /// changes while policy permits.
    /// </summary>
    public void Dispose() {
        RemoteEventStream[] all;
        lock (gate) { all = streams.Values.ToArray(); streams.Clear(); }
        // Streams are stopped outside the lock.
        foreach (var stream in all) stream.Stop();
    }

    /// <summary>One line of the settings window's host table.</summary>
    public sealed record RemoteHostRow(string Alias, string State, double RetryIn, string Detail);
}
