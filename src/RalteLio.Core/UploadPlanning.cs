/*
 * Turns upload sources into a plan. Each source root, or each selected path under it, is walked
 * recursively. Files and directories become entries carrying their target path, reparse points and
 * rule-excluded items become skips, and filesystem failures of the caught kinds become recorded
 * errors instead of escaping. The nested scan function shares the entry, skip, error and visited
 * collections across all sources of one Build call. After scanning, FindCollisions compares target
 * paths, and the UploadPlan allows queuing only when there are no errors and no collisions.
 */
namespace RalteLio.Core;
public sealed class UploadPlan
{
 public TransferPolicySnapshot Policy { get; }
 public System.Collections.ObjectModel.ReadOnlyCollection<UploadPlanEntry> Entries { get; }
 public System.Collections.ObjectModel.ReadOnlyCollection<UploadSkip> Skips { get; }
 public System.Collections.ObjectModel.ReadOnlyCollection<UploadScanError> Errors { get; }
 public System.Collections.ObjectModel.ReadOnlyCollection<UploadTargetCollision> Collisions { get; }
 /// <summary>
 /// Any recorded scan error marks the plan incomplete; CanQueue also requires that no entries
 /// conflict on their targets.
 /// </summary>
 public bool IsScanComplete => Errors.Count == 0;
 public bool CanQueue => IsScanComplete && Collisions.Count == 0;
 /// <summary>
 /// Copies each sequence into an array once, so the lazy collision sequence is evaluated here and
 /// later reads see a fixed snapshot.
 /// </summary>
 internal UploadPlan(TransferPolicySnapshot policy, IEnumerable<UploadPlanEntry> entries, IEnumerable<UploadSkip> skips, IEnumerable<UploadScanError> errors, IEnumerable<UploadTargetCollision> collisions)
 { Policy=policy;Entries=System.Array.AsReadOnly(entries.ToArray());Skips=System.Array.AsReadOnly(skips.ToArray());Errors=System.Array.AsReadOnly(errors.ToArray());Collisions=System.Array.AsReadOnly(collisions.ToArray()); }
}
public sealed class UploadPlanner
{
 private readonly Func<string,IEnumerable<string>> _enumerateDirectory;
 /// <summary>
 /// The enumerator can be replaced; scan checks that every path it returns is an immediate child of
 /// the directory listed.
 /// </summary>
 public UploadPlanner(Func<string,IEnumerable<string>>? enumerateDirectory=null) => _enumerateDirectory=enumerateDirectory??Directory.EnumerateFileSystemEntries;
 public UploadPlan Build(IEnumerable<UploadSource> sources,TransferPolicySnapshot policy,bool targetCaseSensitive=true,System.Threading.CancellationToken cancellationToken=default)
 {
   if(policy.Direction!=TransferDirection.Upload) throw new ArgumentException("Upload planning requires an upload policy.",nameof(policy));
   var matcher=new ExclusionMatcher(policy);var entries=new List<UploadPlanEntry>();var skips=new List<UploadSkip>();var errors=new List<UploadScanError>();
   // Keys on both local path and target, so overlapping selections such as a and a/b visit each
   // path only once; local paths compare ordinally.
   var visited=new HashSet<(string localPath,string target)>();
   // omitRootDirectory suppresses only the entry for this call's own directory, not its children.
   // Each call catches its own filesystem exceptions, so one unreadable child becomes an error
   // while its siblings are still scanned.
   void scan(string localPath,string relative,string targetPrefix,bool omitRootDirectory)
   {
     cancellationToken.ThrowIfCancellationRequested();
     var target=SafeRelativePath.Combine(targetPrefix,relative);
     if(!visited.Add((localPath,target)))return;
     try
     {
       var attributes=File.GetAttributes(localPath);var directory=attributes.HasFlag(FileAttributes.Directory);var name=Path.GetFileName(localPath);if(name.Length==0)name="(volume-root)";
       // Reparse points are recorded as skips and never enumerated, so their contents never enter
       // the plan.
       if(attributes.HasFlag(FileAttributes.ReparsePoint)){skips.Add(new(localPath,relative,"reparse-point",directory,null));return;}
       var rule=matcher.Match(relative,name,directory);
       if(rule!=null){skips.Add(new(localPath,relative,"excluded-by-rule",directory,rule));return;}
       // Files carry their length and UTC write time; directory entries carry no length.
       if(!directory){var info=new FileInfo(localPath);entries.Add(new(localPath,relative,target,new(EntryKind.File,info.Length,info.LastWriteTimeUtc,null,true,null)));return;}
       if(!omitRootDirectory)entries.Add(new(localPath,relative,target,new(EntryKind.Directory,null,Directory.GetLastWriteTimeUtc(localPath),null,true,null)));
       foreach(var child in _enumerateDirectory(localPath))
       {
         cancellationToken.ThrowIfCancellationRequested();
         var childPath=Path.GetFullPath(child);
         // Throwing here ends this directory's enumeration and records one scan error for the
         // directory itself. Case is ignored only on Windows.
         if(!string.Equals(Path.GetDirectoryName(childPath),localPath,OperatingSystem.IsWindows()?StringComparison.OrdinalIgnoreCase:StringComparison.Ordinal)) throw new IOException("Directory enumeration returned a path outside its immediate parent.");
         scan(childPath,SafeRelativePath.Combine(relative,Path.GetFileName(childPath)),targetPrefix,false);
       }
     }
     catch (Exception exception) when(exception is IOException||exception is UnauthorizedAccessException||exception is ArgumentException||exception is NotSupportedException||exception is System.Security.SecurityException){errors.Add(new(localPath,"scan-failed",exception.Message));}
   }
   foreach(var source in sources){cancellationToken.ThrowIfCancellationRequested();try{
     var root=Path.TrimEndingDirectorySeparator(Path.GetFullPath(source.RootPath));var targetPrefix=SafeRelativePath.Normalize(source.TargetPrefix,allowEmpty:true);
     // Checks the root and every parent up to the volume root, so a source lying inside a linked
     // directory is skipped as a whole.
     bool hasReparseAncestor(string path){for(var current=path;!string.IsNullOrEmpty(current);current=Path.GetDirectoryName(current)){if(File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint))return true;}return false;}
     if(hasReparseAncestor(root)){skips.Add(new(root,"","reparse-point",true,null));continue;}var rootAttributes=File.GetAttributes(root);
     // A directory root maps to the empty relative path, so its children's relative paths start at
     // their own names; a file root uses its file name, for example a root ending in a.txt gives
     // relative path a.txt.
     var rootIsDirectory=rootAttributes.HasFlag(FileAttributes.Directory);var rootName=Path.GetFileName(root);if(rootName.Length==0)rootName="(volume-root)";var rootRelative=rootIsDirectory?"":SafeRelativePath.Normalize(rootName,allowEmpty:false);
     var rootRule=matcher.Match(rootRelative,rootName,rootIsDirectory);if(rootRule!=null){skips.Add(new(root,rootRelative,"excluded-by-rule",rootIsDirectory,rootRule));continue;}
     // A directory root gets its own entry only when a target prefix is given; otherwise only its
     // contents are planned.
     if(source.SelectedRelativePaths==null)scan(root,rootRelative,targetPrefix,rootIsDirectory&&targetPrefix.Length==0);
     else if(!rootIsDirectory)errors.Add(new(root,"invalid-selection","Relative selections require a directory root."));
     else foreach(var selected in source.SelectedRelativePaths)
     {
       // An empty selection stands for the whole root and is handled like an unselected directory
       // source.
       cancellationToken.ThrowIfCancellationRequested();try{var relative=SafeRelativePath.Normalize(selected,allowEmpty:true);if(relative.Length==0){scan(root,"",targetPrefix,targetPrefix.Length==0);continue;}
         var current=root;var currentRelative="";var skipped=false;var components=relative.Split('/');
         // Checks every ancestor except the last component, which scan checks itself; for example,
         // a/b/c checks a and then a/b, so an excluded or linked ancestor skips the selection even
         // though scan never visits it.
         for(var index=0;index<components.Length-1;index++)
         {
           current=Path.Combine(current,components[index]);
           currentRelative=SafeRelativePath.Combine(currentRelative,components[index]);
           var attributes=File.GetAttributes(current);
           if(attributes.HasFlag(FileAttributes.ReparsePoint)){skips.Add(new(current,currentRelative,"reparse-point",true,null));skipped=true;break;}
           if(!attributes.HasFlag(FileAttributes.Directory))throw new IOException("A selected path ancestor is not a directory.");
           var ancestorRule=matcher.Match(currentRelative,components[index],directory:true);
           if(ancestorRule!=null){skips.Add(new(current,currentRelative,"excluded-by-rule",true,ancestorRule));skipped=true;break;}
         }
         // omitRootDirectory is false here, so a selected directory always gets its own entry.
         if(!skipped)scan(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar)),relative,targetPrefix,false);
       }
       catch (Exception exception) when(exception is IOException||exception is UnauthorizedAccessException||exception is ArgumentException||exception is NotSupportedException||exception is System.Security.SecurityException){errors.Add(new(root,"invalid-or-unreadable-selection",exception.Message));}
     }
   }
   catch (Exception exception) when(exception is IOException||exception is UnauthorizedAccessException||exception is ArgumentException||exception is NotSupportedException||exception is System.Security.SecurityException){errors.Add(new(source.RootPath,"source-unreadable",exception.Message));}}
   return new(policy,entries,skips,errors,FindCollisions(entries,targetCaseSensitive));
 }
 /// <summary>
 /// Lazily yields two kinds of conflict: several entries sharing one target, and a file whose
 /// target is an ancestor of another entry's target.
 /// </summary>
 private static IEnumerable<UploadTargetCollision> FindCollisions(List<UploadPlanEntry> entries,bool caseSensitive)
 {
   // Grouping follows the target's case rule, so with case-insensitive targets Docs and docs fall
   // into one group, and later ancestor lookups match the same way.
   var comparer=caseSensitive?StringComparer.Ordinal:StringComparer.OrdinalIgnoreCase;var groups=entries.GroupBy(entry=>entry.TargetRelativePath,comparer).ToDictionary(group=>group.Key,group=>group.ToList(),comparer);
   foreach(var group in groups.Values)
   {
     // Directories with identical spelling merge without conflict, as when two sources both
     // contain a folder x. Any file in the group, or directories differing only in case, makes it
     // a collision reported under the first entry's spelling.
     if(group.Count>1&&(group.Any(entry=>entry.Metadata.Kind==EntryKind.File)||group.Select(entry=>entry.TargetRelativePath).Distinct(StringComparer.Ordinal).Count()>1))yield return new(group[0].TargetRelativePath,System.Array.AsReadOnly(group.ToArray()),"multiple-sources-same-target");
   }
   foreach(var entry in entries)
   {
     var current=entry.TargetRelativePath;var separator=current.LastIndexOf('/');
     // Walks ancestors by cutting at the last slash: a/b/c checks a/b and then a. A file at any
     // ancestor would block creating that directory; each blocked entry yields its own collision
     // listing those files plus itself.
     while(separator>=0)
     {
       var ancestor=current[..separator];if(groups.TryGetValue(ancestor,out var ancestors)){var files=ancestors.Where(item=>item.Metadata.Kind==EntryKind.File).ToArray();if(files.Length>0)yield return new(ancestor,System.Array.AsReadOnly(files.Append(entry).ToArray()),"file-blocks-target-directory");}
       current=ancestor;separator=ancestor.LastIndexOf('/');
     }
   }
 }
}
