/*
 * Replaces the app's installed files from a staging folder as a journaled transaction that can be
 * rolled back. Apply first runs Recover to finish or undo any earlier attempt. It then copies each
 * existing owned file into updates/component-transaction and writes journal.json, mapping every
 * relative path to whether it existed. Staged files are copied over the live folder and ones the
 * stage lacks are deleted. A committed marker is written after the caller's health check passes;
 * without it, Recover restores the backups, deletes files that did not exist before, and raises
 * the generation counter in component-state.json through NextEpoch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

internal static class ComponentTransaction
{
    /// <summary>
    /// Catalog paths plus three files the transaction also manages; a journal must list all of them
    /// except the host service executable.
    /// </summary>
    internal static readonly string[] Owned = SignedCatalog.Owned.Concat(new[] { "module-catalog.json", "installation.json", "QuietGuard.Components.exe" }).ToArray();
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    /// <summary>
    /// Writes to a uniquely named sibling file, then swaps it in with File.Replace or File.Move, so
    /// the target holds either its old or its new full content. The text is written as UTF-8
    /// without a byte-order mark.
    /// </summary>
    internal static void Atomic(string path, string text)
    {
        string next = path + "." + Guid.NewGuid().ToString("N") + ".new";
        File.WriteAllText(next, text, new UTF8Encoding(false));
        if (File.Exists(path)) File.Replace(next, path, null);
        else File.Move(next, path);
    }

    /// <summary>
    /// Walks from the full path up to the drive root and refuses if any existing ancestor is a
    /// reparse point; parts that do not exist yet are skipped, so it can be called before the
    /// folder is created.
    /// </summary>
    internal static void SafeRoot(string folder)
    {
        folder = Path.GetFullPath(folder);
        for (DirectoryInfo info = new DirectoryInfo(folder); info != null; info = info.Parent)
            if (info.Exists && (info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new IOException("연결된 폴더에는 설치할 수 없습니다.");
    }

    /// <summary>
    /// Writes component-state.json with the installation id and a generation one above the largest
    /// of the stored, before and attempted values. Example: stored 4, before 2, attempted 5 gives
    /// generation 6. The checked addition throws instead of wrapping at int.MaxValue.
    /// </summary>
    internal static Dictionary<string, object> NextEpoch(string folder, Dictionary<string, object> before, Dictionary<string, object> attempted = null)
    {
        string path = Path.Combine(folder, "component-state.json");
        Dictionary<string, object> current = File.Exists(path) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) : null;
        // The id comes from before if given, else from the stored state, else from attempted, else
        // a new GUID.
        string id = before == null ? (current == null ? (attempted == null ? Guid.NewGuid().ToString() : (string)attempted["installationId"]) : (string)current["installationId"]) : (string)before["installationId"];
        Guid parsedId;
        // Every source that is present must carry that same id, and it must parse as a GUID.
        if (!Guid.TryParse(id, out parsedId) || (current != null && !object.Equals(current["installationId"], id)) || (attempted != null && !object.Equals(attempted["installationId"], id))) throw new IOException("설치 정체성 복구 정보가 다릅니다.");
        int generation = Math.Max(current == null ? 0 : Convert.ToInt32(current["generation"]), Math.Max(before == null ? 0 : Convert.ToInt32(before["generation"]), attempted == null ? 0 : Convert.ToInt32(attempted["generation"])));
        Dictionary<string, object> next = new Dictionary<string, object> { { "installationId", id }, { "generation", checked(generation + 1) } };
        Atomic(path, Json.Serialize(next));
        return next;
    }

    internal static void Recover(string folder)
    {
        string journal = Path.Combine(folder, "updates", "component-transaction");
        // No journal means no interrupted update, so nothing is done.
        if (!Directory.Exists(journal)) return;
        SafeRoot(journal);
        string committed = Path.Combine(journal, "committed");
        // A committed marker means the new files were accepted; only cleanup remains, and its
        // failures are ignored because the marker lets a later run finish it.
        if (File.Exists(committed))
        {
            try { DeleteCommitted(journal); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return;
        }
        string state = Path.Combine(journal, "journal.json");
        // Without journal.json the backup set may be partial and it is unknown which files
        // existed, so recovery stops.
        if (!File.Exists(state)) throw new IOException("불완전한 설치 백업을 확인하세요.");
        Dictionary<string, bool> files = Json.Deserialize<Dictionary<string, bool>>(File.ReadAllText(state));
        // The journal's keys must be owned paths and must include every owned path except the host
        // service executable.
        if (files.Keys.Any(k => !Owned.Contains(k)) || Owned.Any(k => !files.ContainsKey(k) && k != "QuietGuard.HostService.exe")) throw new IOException("설치 복구 목록 오류");
        string liveIdentity = Path.Combine(folder, "installation.json");
        string backupIdentity = Path.Combine(journal, "installation.json");
        Dictionary<string, object> identity = File.Exists(liveIdentity) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(liveIdentity)) : null;
        // The pre-update identity is read from the backup only when installation.json existed
        // before the update.
        Dictionary<string, object> oldIdentity = files.ContainsKey("installation.json") && files["installation.json"] ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(backupIdentity)) : null;
        // The epoch is taken before files are restored, with the old identity as before and the
        // live one as attempted, so the new generation exceeds both.
        Dictionary<string, object> epoch = identity == null && oldIdentity == null ? null : NextEpoch(folder, oldIdentity, identity);
        foreach (KeyValuePair<string, bool> pair in files)
        {
            string live = Path.Combine(folder, pair.Key);
            string backup = Path.Combine(journal, pair.Key);
            SafeRoot(Path.GetDirectoryName(live));
            // True means the file existed before and its backup is copied back; false means the
            // update created it, so the live copy is deleted.
            if (pair.Value)
            {
                if (!File.Exists(backup) || (File.GetAttributes(backup) & FileAttributes.ReparsePoint) != 0) throw new IOException("복구 파일 누락");
                Directory.CreateDirectory(Path.GetDirectoryName(live)); File.Copy(backup, live, true);
            }
            else if (File.Exists(live)) File.Delete(live);
        }
        // The restored installation.json carries the generation just written to
        // component-state.json instead of its old value.
        if (oldIdentity != null && epoch != null) { oldIdentity["generation"] = epoch["generation"]; Atomic(liveIdentity, Json.Serialize(oldIdentity)); }
        // The journal is removed only after every file is restored; a failure earlier leaves it
        // for another Recover.
        Directory.Delete(journal, true);
    }

    internal static void Apply(string folder, string stage, Func<bool> healthy)
    {
        // The stage is checked for reparse points but not created.
        folder = Path.GetFullPath(folder); SafeRoot(folder); SafeRoot(stage); Directory.CreateDirectory(folder);
        // Any previous journal is resolved first; the backup copies below use File.Copy without
        // overwrite and would throw on a leftover backup.
        Recover(folder);
        string journal = Path.Combine(folder, "updates", "component-transaction");
        Directory.CreateDirectory(journal);
        Dictionary<string, bool> existing = new Dictionary<string, bool>();
        try
        {
            foreach (string relative in Owned)
            {
                string target = Path.Combine(folder, relative);
                SafeRoot(Path.GetDirectoryName(target));
                bool exists = File.Exists(target);
                existing[relative] = exists;
                if (exists)
                {
                    if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("설치 대상 연결 파일 거부");
                    string backup = Path.Combine(journal, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(backup));
                    File.Copy(target, backup);
                }
            }
            // journal.json is written only after every backup copy succeeded; its presence is what
            // lets Recover rely on the backup set.
            Atomic(Path.Combine(journal, "journal.json"), Json.Serialize(existing));
        }
        catch { if (!File.Exists(Path.Combine(journal, "journal.json"))) Directory.Delete(journal, true); throw; }
        try
        {
            foreach (string relative in Owned)
            {
                string source = Path.Combine(stage, relative), target = Path.Combine(folder, relative);
                // A file missing from the stage is deleted from the live folder, so the stage must
                // hold every owned file that should remain.
                if (File.Exists(source)) { Directory.CreateDirectory(Path.GetDirectoryName(target)); File.Copy(source, target, true); }
                else if (File.Exists(target)) File.Delete(target);
            }
            // A false or throwing health check triggers Recover, which puts the previous files
            // back.
            if (!healthy()) throw new IOException("새 설치본 상태 확인 실패");
            // Writing this marker is the commit point; after it Recover no longer rolls back.
            Atomic(Path.Combine(journal, "committed"), "ok");
        }
        catch { Recover(folder); throw; }
        // Cleanup failures are ignored; the remaining marker lets the next Recover finish the job.
        try { DeleteCommitted(journal); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Deletes a committed journal with its marker last, so a delete that fails part way still
    /// leaves the marker that tells Recover the update finished.
    /// </summary>
    static void DeleteCommitted(string journal)
    {
        // Every entry but the marker goes first, so an interrupted delete leaves the marker in
        // place.
        foreach (string entry in Directory.GetFileSystemEntries(journal))
            if (Path.GetFileName(entry) != "committed")
            {
                if (Directory.Exists(entry)) Directory.Delete(entry, true);
                else File.Delete(entry);
            }
        // The recursive delete then removes the marker and anything left.
        Directory.Delete(journal, true);
    }
}
