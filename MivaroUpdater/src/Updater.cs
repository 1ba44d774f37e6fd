/*
 * Brings a local install up to the release described by a signed manifest, and returns the version
 * folder to launch. Run reads the active folder's manifest and fetches the remote one; Parse
 * verifies both with the embedded RSA key. Index then checks the file index against the manifest's
 * length and hash, and checks the index's entries. Entries are split into zip resources and loose
 * runtime files. When anything differs, a new folder under "versions" is built from valid local
 * copies and downloads, checked again, and switched in by rewriting the pointer files. Cleanup
 * then prunes stale .part files and old version folders.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
internal static class Updater {
    const string Endpoint = "https://update.launcher-host.example/";
    /// <summary>
    /// Caps each index entry's length and also the running sum of all entry lengths.
    /// </summary>
    const long MaxTotal = 2147483648L;
    /// <summary>
    /// Upper bound for the index length a manifest may declare; Get also uses it as its byte cap
    /// when downloading the index.
    /// </summary>
    const int MaxIndex = 33554432;
    /// <summary>
    /// Has no byte-order mark and throws on invalid bytes, so an index name whose decoded bytes are
    /// not valid UTF-8 aborts parsing.
    /// </summary>
    static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Raw keeps the exact manifest bytes so they can be written unchanged into a new version
    /// folder.
    /// </summary>
    class Release { public int Version; public long Length; public string Hash; public byte[] Raw; }
    /// <summary>
    /// Runtime is true for index lines of kind "R", which are loose files next to data.zip; the
    /// others are entries inside data.zip.
    /// </summary>
    class Entry { public string Name; public string Hash; public long Length; public bool Runtime; }
    /// <summary>
    /// Gives uppercase hex with no separators, the same form the manifest and index use for hashes,
    /// so ordinal string comparison works.
    /// </summary>
    static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }
    static string HashBytes(byte[] b) { using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(b)); }
    static string HashFile(string p) { using (var s=File.OpenRead(p)) using (var sha=SHA256.Create()) return Hex(sha.ComputeHash(s)); }

    static string PublicKey() {
        // The key is an RSA key in XML form embedded as a resource; without it no manifest can be
        // verified.
        using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("MivaroUpdatePublic")) {
            if (s==null) throw new InvalidDataException("Chave publica ausente.");
            using (var r = new StreamReader(s, Encoding.ASCII)) return r.ReadToEnd();
        }
    }

    /// <summary>
    /// Takes six newline-terminated lines: a header, a channel, a version, the index length, the
    /// index SHA-256, and a base64 signature. The numbers have at most nine digits and no leading
    /// zero, so int.Parse cannot overflow. For example, lines "12" and "3456" give Version 12 and
    /// Length 3456.
    /// </summary>
    static Release Parse(byte[] raw, string key) {
        if (raw.Length==0 || raw.Length>4096) throw new InvalidDataException("Manifesto invalido.");
        Match m = Regex.Match(Encoding.ASCII.GetString(raw), @"\AMIVARO-UPDATE-3\nPRODUCAO\n([1-9][0-9]{0,8})\n([1-9][0-9]{0,8})\n([A-F0-9]{64})\n([A-Za-z0-9+/]+={0,2})\n\z", RegexOptions.CultureInvariant);
        if(!m.Success) throw new InvalidDataException("Formato de manifesto invalido.");
        long len=long.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture); if(len>MaxIndex) throw new InvalidDataException("Indice muito grande.");
        // The signature is checked over a string rebuilt from the captured fields rather than over
        // the raw bytes, so only what the regex accepted is covered.
        string signed="MIVARO-UPDATE-3\nPRODUCAO\n"+m.Groups[1].Value+"\n"+m.Groups[2].Value+"\n"+m.Groups[3].Value+"\n";
        // PersistKeyInCsp is false so the imported public key is not kept in a key container after
        // disposal.
        using(var rsa=new RSACryptoServiceProvider(new CspParameters(24))) { rsa.PersistKeyInCsp=false; rsa.FromXmlString(key);
        if(!rsa.VerifyData(Encoding.ASCII.GetBytes(signed), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(m.Groups[4].Value)))
            throw new InvalidDataException("Assinatura invalida."); }
        return new Release { Version=int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), Length=len, Hash=m.Groups[3].Value, Raw=raw };
    }

    /// <summary>
    /// Accepts only relative forward-slash paths that are either init.lua or under data, modules,
    /// mods or layouts. Backslashes, colons and control characters are rejected.
    /// </summary>
    static bool SafeName(string p) {
        if (p.Length>1024 || p.IndexOf('\\')>=0 || p.IndexOf(':')>=0 || p.IndexOfAny(new char[]{'\0','\r','\n','\t'})>=0 || !Regex.IsMatch(p, @"\A(init\.lua|(data|modules|mods|layouts)/.+)\z")) return false;
        // Empty, "." and ".." segments are rejected, so "data/../x" or "data//x" cannot resolve
        // outside the target.
        foreach(string c in p.Split('/')) if(c=="" || c=="." || c=="..") return false;
        return true;
    }
    static bool SafeRuntime(string n) {
        // Allows the two fixed executables or a flat .dll name with no path separators; names
        // starting with a reserved device name and a dot are refused.
        return n=="MivaroLauncher.exe" || n=="otclient.exe" || (Regex.IsMatch(n, @"\A[A-Za-z0-9][A-Za-z0-9_.-]{0,120}\.dll\z", RegexOptions.IgnoreCase) && !Regex.IsMatch(n, @"\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\.", RegexOptions.IgnoreCase));
    }
    static Dictionary<string,Entry> Index(byte[] raw, Release r) {
        // The raw index must match the signed length and hash before any of it is parsed.
        if (raw.LongLength!=r.Length || HashBytes(raw)!=r.Hash) throw new InvalidDataException("SHA-256 do indice invalido.");
        string[] lines = Encoding.ASCII.GetString(raw).Split('\n');
        // The index is a header line, one line per entry and a trailing newline, so the last split
        // element is empty. The count 12 to 100002 therefore allows 10 to 100000 entries.
        if (lines.Length<12 || lines.Length>100002 || lines[0]!="MIVARO-INDEX-2" || lines[lines.Length-1]!="") throw new InvalidDataException("Indice invalido.");
        // The dictionary ignores case, so two names differing only in case count as duplicates and
        // are rejected.
        var map=new Dictionary<string,Entry>(StringComparer.OrdinalIgnoreCase); long total=0; bool templates=false;
        for(int i=1;i<lines.Length-1;i++) {
            string[] f=lines[i].Split('\t'); long len;
            // Each entry line has four tab-separated fields: kind, base64 name, length and hash.
            // The length must be at least 4 because Check always inspects a four-byte header.
            if(f.Length!=4 || (f[0]!="R" && f[0]!="E") || !Regex.IsMatch(f[2], @"\A[0-9]{1,10}\z") || !long.TryParse(f[2],NumberStyles.None,CultureInfo.InvariantCulture,out len) || len<4 || len>MaxTotal || !Regex.IsMatch(f[3],@"\A[A-F0-9]{64}\z")) throw new InvalidDataException("Entrada de indice invalida.");
            string name=Utf8.GetString(Convert.FromBase64String(f[1]));
            bool runtime=(f[0]=="R");
            // Besides the name checks, names already present, the default_configs folder and the
            // excluded template suffix are all refused.
            if(!(runtime ? SafeRuntime(name) : SafeName(name)) || map.ContainsKey(name) || name.StartsWith("modules/game_bot/default_configs/", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".nto586template", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Nome de recurso invalido.");
            // The total is checked after every addition, so an oversized index fails at the first
            // entry that pushes it over the limit.
            total += len; if(total>MaxTotal) throw new InvalidDataException("Recursos acima do limite.");
            // Unlike the other name tests, this prefix test is case-sensitive.
            if(name.StartsWith("modules/game_bot/mivaro_templates/", StringComparison.Ordinal)) templates=true;
            map.Add(name,new Entry{Name=name,Length=len,Hash=f[3],Runtime=runtime});
        }
        string[] required={"init.lua","data/things/860/Tibia.dat","data/things/860/Tibia.spr","data/images/clienticon.png"};
        foreach(string n in required) if(!map.ContainsKey(n)) throw new InvalidDataException("Recurso obrigatorio ausente: "+n);
        string[] requiredRuntime={"MivaroLauncher.exe","otclient.exe","libEGL.dll","libGLESv2.dll","d3dcompiler_47.dll"};
        // Each required runtime name must also be of kind "R"; a zip entry with the same name does
        // not count.
        foreach(string n in requiredRuntime) if(!map.ContainsKey(n) || !map[n].Runtime) throw new InvalidDataException("Runtime obrigatorio ausente: "+n);
        if(!templates) throw new InvalidDataException("Modelos do bot ausentes.");
        return map;
    }

    /// <summary>
    /// Disables redirects, proxy and caching, and sets 20-second timeouts. Any status other than
    /// 200 fails, as does a declared length above the limit. An unknown length (-1) passes here and
    /// is capped by the caller.
    /// </summary>
    static HttpWebResponse Response(string path, long limit) {
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        HttpWebRequest req=(HttpWebRequest)WebRequest.Create(Endpoint+path); req.AllowAutoRedirect=false; req.Proxy=null; req.Timeout=20000; req.ReadWriteTimeout=20000;
        req.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        var resp=(HttpWebResponse)req.GetResponse();
        if(resp.StatusCode!=HttpStatusCode.OK || resp.ContentLength>limit) { resp.Dispose(); throw new IOException("Resposta HTTP invalida."); }
        return resp;
    }
    static byte[] Get(string path, int limit) {
        using(var resp=Response(path,limit)) using(var s=resp.GetResponseStream()) using(var ms=new MemoryStream()) {
            byte[] b=new byte[32768]; int r;
            // The limit is enforced while reading because the server may omit or misstate
            // Content-Length.
            while((r=s.Read(b,0,b.Length))>0) { if(ms.Length+r>limit) throw new IOException("Resposta acima do limite."); ms.Write(b,0,r); }
            return ms.ToArray();
        }
    }
    /// <summary>
    /// Hashes the stream in chunks and returns false once more bytes arrive than the entry allows.
    /// A valid result needs an exact length, the expected header and the expected hash.
    /// </summary>
    static bool Check(Stream s, Entry e) {
        using(var sha=SHA256.Create()) {
            byte[] buf=new byte[131072]; int r; long n=0; byte[] first=new byte[4];
            // Collects the first four bytes across chunk boundaries. For reads of 2 then 3 bytes,
            // it copies 2 bytes at offset 0, then min(3, 2) = 2 bytes at offset 2.
            while((r=s.Read(buf,0,buf.Length))>0) { if(n<4) Buffer.BlockCopy(buf,0,first,(int)n,Math.Min(r,4-(int)n)); n+=r; if(n>e.Length) return false; sha.TransformBlock(buf,0,r,buf,0); }
            sha.TransformFinalBlock(new byte[0],0,0);
            // Runtime files must start with two fixed bytes; zip resources must start with the
            // ASCII text "ENC3".
            bool magic = e.Runtime ? (first[0]==0x4D && first[1]==0x5A) : Encoding.ASCII.GetString(first)=="ENC3";
            return n==e.Length && magic && Hex(sha.Hash)==e.Hash;
        }
    }
    static Dictionary<string,ZipArchiveEntry> ZipEntries(ZipArchive z) {
        var m=new Dictionary<string,ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        // Directory entries are skipped. An unsafe or duplicate name throws, which ArchiveMatches
        // and Rebuild turn into "archive unusable".
        foreach(ZipArchiveEntry e in z.Entries) { if(e.FullName.EndsWith("/")) continue; if(!SafeName(e.FullName) || m.ContainsKey(e.FullName)) throw new InvalidDataException("ZIP com entrada invalida."); m.Add(e.FullName,e); }
        return m;
    }
    /// <summary>
    /// The name comparison is ordinal, so an entry whose name differs only in case from the index
    /// does not validate.
    /// </summary>
    static bool Valid(ZipArchiveEntry z, Entry e) { if(z==null || z.FullName!=e.Name || z.Length!=e.Length) return false; using(var s=z.Open()) return Check(s,e); }
    static bool ArchiveMatches(string path, Dictionary<string,Entry> index) {
        try {
            using(ZipArchive z=ZipFile.OpenRead(path)) {
                // Equal counts plus every index entry validating means the archive holds no extra
                // entries.
                Dictionary<string,ZipArchiveEntry> m=ZipEntries(z); if(m.Count!=index.Count) return false;
                foreach(Entry e in index.Values) { ZipArchiveEntry item; if(!m.TryGetValue(e.Name,out item) || !Valid(item,e)) return false; }
                return true;
            }
        } catch(InvalidDataException) { return false; } catch(FileNotFoundException) { return false; }
    }
    /// <summary>
    /// A path that does not exist counts as plain; an existing one must not be a reparse point.
    /// </summary>
    static bool Plain(string path) { return !File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint)==0; }
    /// <summary>
    /// Stores partial data as "&lt;hash&gt;.part" in the cache, so identical content shares one
    /// file and survives across runs. For a length of 1000 with 400 bytes cached, it requests bytes
    /// from 400 on. It then expects Content-Range "bytes 400-999/1000" and a length of 600.
    /// </summary>
    static string Download(Entry e, string cache, Action<string,int> report) {
        string part=Path.Combine(cache,e.Hash+".part");
        if(!Plain(part)) throw new InvalidDataException("Cache redirecionado.");
        long offset=File.Exists(part)?new FileInfo(part).Length:0;
        // A cached file at or beyond the full length is reused only if it is exactly complete and
        // valid; otherwise it is deleted and the download restarts.
        if(offset>=e.Length) { if(offset==e.Length && ValidFile(part,e)) return part; File.Delete(part); offset=0; }
        ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
        HttpWebRequest req=(HttpWebRequest)WebRequest.Create(Endpoint+"obj-"+e.Hash+".bin"); req.AllowAutoRedirect=false; req.Proxy=null; req.Timeout=20000; req.ReadWriteTimeout=20000;
        req.CachePolicy=new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
        if(offset>0) { req.AddRange(offset); report("Retomando download... "+(offset*100/e.Length)+"%", (int)(offset*100/e.Length)); }
        using(HttpWebResponse resp=(HttpWebResponse)req.GetResponse()) {
            // A 200 reply means the server ignored the range, so writing restarts from zero and
            // FileMode.Create truncates the file. A 206 reply is accepted only when a range was
            // requested.
            if(resp.StatusCode==HttpStatusCode.OK) offset=0; else if(resp.StatusCode==HttpStatusCode.PartialContent && offset>0) {
                string range="bytes "+offset.ToString(CultureInfo.InvariantCulture)+"-"+(e.Length-1).ToString(CultureInfo.InvariantCulture)+"/"+e.Length.ToString(CultureInfo.InvariantCulture);
                if(resp.Headers["Content-Range"]!=range) throw new IOException("Resposta Range invalida.");
            } else throw new IOException("Resposta HTTP invalida.");
            if(resp.ContentLength>=0 && resp.ContentLength!=e.Length-offset) throw new IOException("Tamanho HTTP invalido.");
            using(var src=resp.GetResponseStream()) using(var dst=new FileStream(part,offset==0?FileMode.Create:FileMode.Open,FileAccess.Write,FileShare.None)) {
                // Catches the file changing length between the earlier size check and opening it
                // for writing.
                if(dst.Length!=offset) throw new IOException("Cache mudou durante a atualizacao.");
                dst.Position=offset; byte[] b=new byte[131072]; int r; long total=offset; int last=-1;
                try {
                    while((r=src.Read(b,0,b.Length))>0) {
                        if(total+r>e.Length) throw new IOException("Objeto excede tamanho assinado.");
                        dst.Write(b,0,r); total+=r; int pct=(int)(total*100/e.Length);
                        if(pct!=last) { report("Baixando arquivo... "+pct+"%", pct); last=pct; }
                    }
                } finally { dst.Flush(true); }
                // A short transfer leaves the .part file in place for resumption.
                if(total!=e.Length) throw new IOException("Download interrompido. Abra o Mivaro novamente para continuar.");
            }
        }
        if(!ValidFile(part,e)) { File.Delete(part); throw new InvalidDataException("SHA-256 ou cabecalho invalido: "+e.Name); }
        return part;
    }
    /// <summary>
    /// After a failure, .part files named in the current index are kept for resuming; after
    /// success, every hash-named .part file is removed. Errors while scanning the cache are
    /// ignored.
    /// </summary>
    static void Cleanup(string root, string active, string previous, string cache, Dictionary<string,Entry> desired, bool success) {
        try {
            var live=new HashSet<string>(StringComparer.Ordinal);
            if(!success) foreach(Entry e in desired.Values) live.Add(e.Hash+".part");
            foreach(string f in Directory.GetFiles(cache)) {
                string n=Path.GetFileName(f);
                if(Regex.IsMatch(n,@"\A[A-F0-9]{64}\.part\z") && Plain(f) && !live.Contains(n)) File.Delete(f);
            }
        } catch(IOException) {} catch(UnauthorizedAccessException) {}
        string[] generations; try { generations=Directory.GetDirectories(Path.Combine(root,"versions")); } catch(IOException) { return; } catch(UnauthorizedAccessException) { return; }
        foreach(string d in generations) {
            string n=Path.GetFileName(d);
            // The active and previous folders are always kept, and only folders whose names match
            // the generated version pattern are touched.
            if(n==active || n==previous || !Regex.IsMatch(n,@"\Av[1-9][0-9]{0,8}-[A-F0-9]{64}-[a-f0-9]{32}\z")) continue;
            try {
                if((File.GetAttributes(d)&FileAttributes.ReparsePoint)!=0 || Directory.GetDirectories(d).Length>0) continue;
                string[] files=Directory.GetFiles(d); bool safe=true;
                foreach(string f in files) {
                    string name=Path.GetFileName(f);
                    // A folder is deleted only if it is flat, not a reparse point, and holds
                    // nothing but files this updater writes or the client logs; any other file
                    // leaves it alone.
                    if(!Plain(f) || !(SafeRuntime(name) || name=="data.zip" || name=="mivaro.version" || name=="mivaro.index" || name=="mivaro.version.nto588tmp" || name=="mivaro.index.nto588tmp" || name=="otclientv8.log" || name=="otclient.log")) { safe=false; break; }
                }
                if(!safe) continue;
                foreach(string f in files) File.Delete(f);
                Directory.Delete(d,false);
            } catch(IOException) {} catch(UnauthorizedAccessException) {}
        }
    }
    static string Previous(string root) {
        string p=Path.Combine(root,"mivaro.previous");
        // Returns an empty string when the pointer is missing, over 128 bytes or not a valid
        // version folder name.
        if(!File.Exists(p) || new FileInfo(p).Length>128) return "";
        string v=File.ReadAllText(p,Encoding.ASCII).Trim();
        return Regex.IsMatch(v,@"\Av[1-9][0-9]{0,8}-[A-F0-9]{64}-[a-f0-9]{32}\z") ? v : "";
    }
    static void Save(string path, byte[] raw) {
        // The temporary suffix is one Cleanup recognises, so a leftover temp file does not block
        // folder removal.
        string tmp=path+".nto588tmp"; if(File.Exists(tmp)) File.Delete(tmp);
        using(var s=new FileStream(tmp,FileMode.CreateNew)) { s.Write(raw,0,raw.Length); s.Flush(true); }
        // The content is written and flushed to disk first, then swapped in with File.Replace or
        // moved, so the target holds either the old or the new content.
        if(File.Exists(path)) File.Replace(tmp,path,null); else File.Move(tmp,path);
    }
    static void Rebuild(string data, string temp, string downloadCache, Dictionary<string,Entry> index, Action<string,int> report) {
        ZipArchive oldz=null;
        Dictionary<string,ZipArchiveEntry> old=new Dictionary<string,ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        try {
        // A missing or invalid old archive leaves "old" empty, so every entry is downloaded.
        try { oldz=ZipFile.OpenRead(data); old=ZipEntries(oldz); }
        catch(InvalidDataException) { if(oldz!=null) oldz.Dispose(); oldz=null; old.Clear(); }
        catch(FileNotFoundException) {}
        var copy=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long expectedTotal=0,doneBytes=0; int total=0;
        foreach(Entry e in index.Values) {
            ZipArchiveEntry item;
            // Entries that already validate in the old archive are copied; only the rest count
            // toward the download total used for progress.
            if(old.TryGetValue(e.Name,out item) && Valid(item,e)) copy.Add(e.Name);
            else { expectedTotal+=e.Length; total++; }
        }
        report("Atualizacao: "+total+" recurso(s)",-1);
        using(ZipArchive z=ZipFile.Open(temp,ZipArchiveMode.Create)) {
            foreach(Entry e in index.Values) {
                ZipArchiveEntry dst=z.CreateEntry(e.Name,CompressionLevel.Optimal);
                // Copying goes through decompressed streams, so reused entries are recompressed
                // into the new archive.
                if(copy.Contains(e.Name)) { using(Stream src=old[e.Name].Open()) using(Stream dstm=dst.Open()) src.CopyTo(dstm); continue; }
                string tempFile=Download(e,downloadCache,report);
                using(Stream src=File.OpenRead(tempFile)) using(Stream dstm=dst.Open()) src.CopyTo(dstm);
                doneBytes+=e.Length;
                // With 5000 bytes expected and 1250 done, progress is 25%; when nothing needs
                // downloading, it reports 100.
                int p=expectedTotal==0?100:(int)(doneBytes*100/expectedTotal); report("Baixando atualizacao... "+p+"%",p);
            }
        }
        report("Validando pacote...",100);
        // The rebuilt archive is reopened and fully verified before the caller trusts it.
        if(!ArchiveMatches(temp,index)) throw new InvalidDataException("Pacote reconstruido invalido.");
        } finally { if(oldz!=null) oldz.Dispose(); }
    }
    static bool RuntimeMatches(string dir, Dictionary<string,Entry> runtime) {
        foreach(Entry e in runtime.Values) if(!ValidFile(Path.Combine(dir,e.Name),e)) return false;
        // Any .dll or .exe in the folder that the index does not list also makes the folder fail.
        foreach(string f in Directory.GetFiles(dir)) { string n=Path.GetFileName(f); if((n.EndsWith(".dll",StringComparison.OrdinalIgnoreCase)||n.EndsWith(".exe",StringComparison.OrdinalIgnoreCase)) && !runtime.ContainsKey(n)) return false; }
        return true;
    }
    static bool ValidFile(string path, Entry e) { if(!File.Exists(path) || new FileInfo(path).Length!=e.Length) return false; using(var s=File.OpenRead(path)) return Check(s,e); }
    static string Generation(string dir, string name) {
        // Names are "v<version>-<hash>-<32 lowercase hex>", which matches Guid "N" formatting.
        // Rejecting anything else keeps a pointer file from leading outside "versions".
        if(!Regex.IsMatch(name,@"\Av[1-9][0-9]{0,8}-[A-F0-9]{64}-[a-f0-9]{32}\z")) throw new InvalidDataException("Ponteiro de versao invalido.");
        return Path.Combine(Path.Combine(dir,"versions"),name);
    }

    /// <summary>
    /// Returns the folder path to launch. It throws on missing pointer files, redirected folders,
    /// bad signatures, rollback or failed verification.
    /// </summary>
    internal static string Run(string dir, Action<string,int> report) {
        string cur=Path.Combine(dir,"mivaro.current");
        if(!File.Exists(cur) || new FileInfo(cur).Length>128) throw new IOException("Instalacao incompleta.");
        string versions=Path.Combine(dir,"versions");
        // GetAttributes throws if "versions" is missing, which also stops the run.
        if((File.GetAttributes(versions)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Pasta de versoes redirecionada.");
        string cache=Path.Combine(dir,"update-cache"); Directory.CreateDirectory(cache);
        if((File.GetAttributes(cache)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Pasta de cache redirecionada.");
        string active=Generation(dir,File.ReadAllText(cur,Encoding.ASCII).Trim());
        if((File.GetAttributes(active)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Pasta ativa redirecionada.");
        string localSigned=Path.Combine(active,"mivaro.version");
        string localIndexPath=Path.Combine(active,"mivaro.index");
        string data=Path.Combine(active,"data.zip");
        if(!File.Exists(localSigned) || new FileInfo(localSigned).Length>4096) throw new IOException("Manifesto local ausente.");
        string key=PublicKey();
        Release local=Parse(File.ReadAllBytes(localSigned),key);
        // The active folder's name must start with the version and index hash of its own manifest,
        // tying the folder to its signed contents.
        if(!Path.GetFileName(active).StartsWith("v"+local.Version.ToString(CultureInfo.InvariantCulture)+"-"+local.Hash+"-",StringComparison.Ordinal)) throw new InvalidDataException("Pasta e manifesto divergentes.");
        report("Verificando atualizacoes...",-1);
        Release remote=Parse(Get("manifest.txt",4096),key);
        // Refuses an older remote version, and a same-numbered one whose hash or length differs.
        if(remote.Version<local.Version || (remote.Version==local.Version && (remote.Hash!=local.Hash || remote.Length!=local.Length))) throw new InvalidDataException("Versao anterior ou conflitante recusada.");
        byte[] rawIndex=null;
        // The local index is reused only when it matches the remote manifest's length and hash
        // exactly; otherwise it is downloaded by hash.
        if(File.Exists(localIndexPath) && new FileInfo(localIndexPath).Length==remote.Length) {
            byte[] b=File.ReadAllBytes(localIndexPath); if(HashBytes(b)==remote.Hash) rawIndex=b;
        }
        if(rawIndex==null) rawIndex=Get("index-"+remote.Hash+".txt",(int)remote.Length);
        Dictionary<string,Entry> index=Index(rawIndex,remote);
        Dictionary<string,Entry> zip=new Dictionary<string,Entry>(StringComparer.OrdinalIgnoreCase), runtime=new Dictionary<string,Entry>(StringComparer.OrdinalIgnoreCase);
        foreach(Entry e in index.Values) (e.Runtime ? runtime : zip).Add(e.Name,e);
        // Runs before verification with success false, so partial downloads for this index are
        // kept.
        Cleanup(dir,Path.GetFileName(active),Previous(dir),cache,index,false);
        report("Verificando arquivos...",-1);
        bool dataOk=ArchiveMatches(data,zip), runtimeOk=RuntimeMatches(active,runtime);
        // With an unchanged version and a fully valid install, the current folder is returned
        // without building anything.
        if(remote.Version==local.Version && dataOk && runtimeOk) { Cleanup(dir,Path.GetFileName(active),Previous(dir),cache,index,true); report("Versao "+remote.Version+" - Iniciando o jogo...",-1); return active; }
        // A fresh GUID makes the new folder name unique, even when rebuilding the same version.
        string name="v"+remote.Version.ToString(CultureInfo.InvariantCulture)+"-"+remote.Hash+"-"+Guid.NewGuid().ToString("N");
        string next=Generation(dir,name);
        // Checked again right before creating the new folder, because the folder may have changed
        // since the earlier check.
        if((File.GetAttributes(versions)&FileAttributes.ReparsePoint)!=0) throw new InvalidDataException("Pasta de versoes redirecionada.");
        Directory.CreateDirectory(next);
        bool success=false;
        try {
            string tempData=Path.Combine(next,"data.zip");
            if(dataOk) File.Copy(data,tempData); else Rebuild(data,tempData,cache,zip,report);
            foreach(Entry e in runtime.Values) {
                string tempFile=Path.Combine(next,e.Name), existing=Path.Combine(active,e.Name);
                // Runtime files that already validate in the active folder are copied instead of
                // downloaded.
                if(ValidFile(existing,e)) File.Copy(existing,tempFile);
                else { report("Baixando "+e.Name+"...",-1); File.Copy(Download(e,cache,report),tempFile); }
            }
            report("Validando nova versao...",100);
            // The whole new folder is verified before any pointer file changes.
            if(!ArchiveMatches(tempData,zip) || !RuntimeMatches(next,runtime)) throw new InvalidDataException("Falha na verificacao da nova versao.");
            Save(Path.Combine(next,"mivaro.version"),remote.Raw); Save(Path.Combine(next,"mivaro.index"),rawIndex);
            // The previous pointer is written before the current pointer, so the old folder is
            // protected from Cleanup once the switch happens.
            Save(Path.Combine(dir,"mivaro.previous"),Encoding.ASCII.GetBytes(Path.GetFileName(active)));
            // Switching mivaro.current is the last step; a failure before it leaves the old
            // folder active.
            Save(cur,Encoding.ASCII.GetBytes(name));
            success=true;
            Cleanup(dir,name,Path.GetFileName(active),cache,index,true);
        } finally { if(!success && Directory.Exists(next)) { try { Directory.Delete(next,true); } catch(IOException) {} catch(UnauthorizedAccessException) {} } }
        report("Versao "+remote.Version+" - Iniciando o jogo...",-1);
        return next;
    }
}
