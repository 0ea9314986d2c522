/*
 * Builds a preview of an upload or download as a list of transfer items plus notices, without
 * moving any data. Each entry is checked against a validated remote root, its current local and
 * remote state is read again, and ConflictResolver picks an action from the policy. Failures for a
 * single entry become notices and the preview carries on with the other entries. A failure of the
 * root or a wrong policy direction gives a preview with no items. Cancellation is never caught, so
 * it always reaches the caller.
 */
using System.Threading;
using RalteLio.Core;
using RalteLio.Protocols;
namespace RalteLio.Transfers;
/// <summary>
/// Turns an earlier local scan into upload items, rechecking every scanned entry against the disk
/// and the remote side as they are now.
/// </summary>
public sealed class TransferPlanner { public async Task<TransferPreview> PreviewUploadAsync(IRemoteFileSystem remote, UploadPlan plan, string remoteRoot, CancellationToken ct = default) {
 ArgumentNullException.ThrowIfNull(remote); ArgumentNullException.ThrowIfNull(plan); // preserve local scan outcomes in the preview contract
 // Skips are stored with false as the fourth notice argument, while scan errors and collisions are
 // stored with true.
 var items=new List<TransferItem>();var notices=new List<TransferNotice>();foreach(var skip in plan.Skips)notices.Add(new(skip.RelativePath,skip.Reason,skip.ContentsNotScanned?"Excluded; directory contents were not scanned.":"Excluded by upload rules.",false,skip.MatchedRule?.Rule.Pattern,skip.ContentsNotScanned));foreach(var error in plan.Errors)notices.Add(new(error.LocalPath,error.Reason,"Local scan was incomplete; repair it and create a new preview.",true));foreach(var collision in plan.Collisions)notices.Add(new(collision.TargetRelativePath,collision.Reason,"Multiple local entries map to the same target.",true));
 // If the root fails, the result holds only the plan's notices and an invalid-root notice. Entries
 // are sorted by slash count and then directories first, so "a" (depth 0) comes before "a/b.txt"
 // (depth 1).
 try{if(plan.Policy.Direction!=TransferDirection.Upload)throw new IOException("An upload policy is required.");remoteRoot=TransferSafety.RemoteRoot(remoteRoot);await TransferSafety.CheckRemoteChainAsync(remote,remoteRoot,true,false,ct).ConfigureAwait(false);}catch(Exception e) when(e is not OperationCanceledException){notices.Add(new(remoteRoot,"invalid-root",e.GetType().Name+": remote root could not be validated.",true));return new(items.AsReadOnly(),notices.AsReadOnly());}var seenTargets=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var entry in plan.Entries.OrderBy(entry=>entry.TargetRelativePath.Count(ch=>ch=='/')).ThenBy(entry=>entry.Metadata.Kind==EntryKind.Directory?0:1)){ct.ThrowIfCancellationRequested();
 // The seen set ignores case, so "Doc.txt" after "doc.txt" throws and becomes a notice. For files,
 // the local source must still match the scanned size and modification time. Remote metadata is
 // read only when the chain check returns true; otherwise the target counts as absent. An existing
 // remote file is read again with its fourth argument set to true, and the decision is made again,
 // unless the first decision was Skip under a policy other than Skip.
 try{var relative=TransferSafety.Relative(entry.TargetRelativePath);if(!seenTargets.Add(relative))throw new IOException("Case-insensitive target collision.");var local=Path.GetFullPath(entry.LocalPath);var anchor=DeriveUploadRoot(local,entry.RelativePath);TransferSafety.RequireLocalWithin(anchor,local);var localMetadata=await TransferSafety.LocalMetadataAsync(local,ct,true).ConfigureAwait(false);if(localMetadata is null)throw new IOException("Local source disappeared after the scan.");if(localMetadata.Kind!=entry.Metadata.Kind||localMetadata.Kind==EntryKind.File&&(localMetadata.Size!=entry.Metadata.Size||localMetadata.ModifiedAt!=entry.Metadata.ModifiedAt))throw new IOException("Local source changed after the scan.");var target=TransferSafety.RemoteJoin(remoteRoot,relative);var remoteMetadata=await TransferSafety.CheckRemoteChainAsync(remote,target,false,true,ct).ConfigureAwait(false)?await TransferSafety.RemoteMetadataAsync(remote,target,ct,false,false).ConfigureAwait(false):null;var remoteObservation=TransferSafety.Observe(remoteMetadata);var decision=ConflictResolver.Decide(localMetadata,remoteObservation,plan.Policy);if(remoteObservation.Metadata?.Kind==EntryKind.File&&(decision.Action!=ConflictAction.Skip||plan.Policy.Conflict==ConflictPolicy.Skip)){remoteObservation=TransferSafety.Observe(await TransferSafety.RemoteMetadataAsync(remote,target,ct,true,false).ConfigureAwait(false));decision=ConflictResolver.Decide(localMetadata,remoteObservation,plan.Policy);}
 // A file/directory type clash still adds the item, together with a type-conflict notice. Any
 // failure records a notice under the original target path and moves on to the next entry.
 items.Add(new(Guid.NewGuid(),TransferDirection.Upload,relative,anchor,remoteRoot,local,target,localMetadata,remoteObservation,decision){Ascii=localMetadata.Kind==EntryKind.File&&remote.UseAscii(target)});if(remoteObservation.Metadata is not null&&remoteObservation.Metadata.Kind!=localMetadata.Kind)notices.Add(new(relative,"type-conflict","A file and directory conflict cannot be overwritten automatically.",true));}catch(Exception e) when(e is not OperationCanceledException){notices.Add(new(entry.TargetRelativePath,"preview-incomplete",e.GetType().Name+": source or target could not be safely observed; create a new preview after resolving it.",true));}}return new(items.AsReadOnly(),notices.AsReadOnly());}
/// <summary>
/// The seen set is shared by every recursive PreviewAsync call, so collisions are found across all
/// selected trees.
/// </summary>
public async Task<TransferPreview> PreviewDownloadAsync(IRemoteFileSystem remote,string remoteRoot,string localRoot,IReadOnlyList<string> selectedNames,TransferPolicySnapshot policy,CancellationToken ct=default, bool verifyContent=true, Action<int, string>? scanProgress = null, bool recursive = true){ArgumentNullException.ThrowIfNull(remote);ArgumentNullException.ThrowIfNull(selectedNames);var items=new List<TransferItem>();var notices=new List<TransferNotice>();var matcher=new ExclusionMatcher(policy);var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
 // When recursion is on, only direct children of the root may be selected. Without recursion,
 // deeper paths are accepted and each one is previewed on its own.
 try{if(policy.Direction!=TransferDirection.Download)throw new IOException("A download policy is required.");remoteRoot=TransferSafety.RemoteRoot(remoteRoot);localRoot=TransferSafety.LocalRoot(localRoot);await TransferSafety.CheckRemoteChainAsync(remote,remoteRoot,true,false,ct).ConfigureAwait(false);foreach(var selected in selectedNames){ct.ThrowIfCancellationRequested();try{if(recursive && TransferSafety.Relative(selected).Contains('/'))throw new IOException("Select direct children of the remote root.");await PreviewAsync(selected).ConfigureAwait(false);}catch(Exception e) when(e is not OperationCanceledException){notices.Add(new(selected,"selection-incomplete",e.GetType().Name+": selected entry could not be safely previewed.",true));}}}catch(Exception e) when(e is not OperationCanceledException){notices.Add(new(remoteRoot,"invalid-root",e.GetType().Name+": selected roots could not be validated.",true));}
 return new TransferPreview(items.AsReadOnly(),notices.AsReadOnly());
 // Local recursive function that uses the normalized remoteRoot and localRoot and adds results to
 // the shared items and notices.
 async Task PreviewAsync(string relative)
 {
    relative=TransferSafety.Relative(relative);
    var remotePath=TransferSafety.RemoteJoin(remoteRoot,relative);
    await TransferSafety.CheckRemoteChainAsync(remote,remotePath,false,false,ct).ConfigureAwait(false);
    var remoteMetadata=await TransferSafety.RemoteMetadataAsync(remote,remotePath,ct).ConfigureAwait(false);
    if(remoteMetadata is null)throw new IOException("Remote entry disappeared or its name is not supported.");
    // The collision check runs only after the remote entry is confirmed to exist.
    if(!seen.Add(relative))throw new IOException("Case-insensitive target collision.");
    var isDirectory=remoteMetadata.Kind==EntryKind.Directory;
    // An excluded directory returns here, so its children are never listed.
    if(matcher.Match(relative,relative.Split('/')[^1],isDirectory) is {} rule){notices.Add(new(relative,"excluded-by-rule",isDirectory?"Excluded; directory contents were not scanned.":"Excluded by download rules.",false,rule.Rule.Pattern,isDirectory));return;}
    // The local path is built one segment at a time and then checked to stay inside localRoot once
    // it is fully resolved.
    var segments=relative.Split('/');var current=localRoot;foreach(var segment in segments)current=Path.Combine(current,segment);
    var localEntry=Path.GetFullPath(current);TransferSafety.RequireLocalWithin(localRoot,localEntry);
    EntryMetadata? local=null;
    // Local metadata stays null when nothing exists at the path, which Observe treats as no
    // target.
    if(Directory.Exists(localEntry))local=await TransferSafety.LocalMetadataAsync(localEntry,ct,requireCaseExact:true).ConfigureAwait(false);
    else if(File.Exists(localEntry))local=await TransferSafety.LocalMetadataAsync(localEntry,ct,requireCaseExact:true).ConfigureAwait(false);
    var target=TransferSafety.Observe(local);
    var decision=ConflictResolver.Decide(remoteMetadata,target,policy);
    if(target.Metadata is not null&&target.Metadata.Kind!=remoteMetadata.Kind)notices.Add(new(relative,"type-conflict","A file and directory conflict cannot be resolved automatically.",true));
    // An existing target is read again, with a content hash when verifyContent is set, unless the
    // first decision was Skip under a policy other than Skip.
    if(target.Metadata is not null&&(decision.Action!=ConflictAction.Skip||policy.Conflict==ConflictPolicy.Skip))
    {
        target=TransferSafety.Observe(await TransferSafety.LocalMetadataAsync(localEntry,ct,computeHash:verifyContent,requireCaseExact:true).ConfigureAwait(false));
        decision=ConflictResolver.Decide(remoteMetadata,target,policy);
    }
    items.Add(new(Guid.NewGuid(),TransferDirection.Download,relative,localRoot,remoteRoot,localEntry,remotePath,remoteMetadata,target,decision)
        {Ascii=remoteMetadata.Kind==EntryKind.File&&remote.UseAscii(remotePath)});
    if(target.Metadata?.Kind==EntryKind.File&&target.Metadata.Size!=remoteMetadata.Size)notices.Add(new(
        relative,"size-mismatch","Existing file size differs from the remote entry.",!policy.IsSafeNonInteractive()));
    if(remoteMetadata.Kind==EntryKind.Directory&&recursive)
    {
        // Progress shows how many items exist so far and which directory is about to be listed.
        scanProgress?.Invoke(items.Count,relative);
        var entries=await remote.ListAsync(remotePath,ct).ConfigureAwait(false);
        // Children are sorted in ordinal order so the item order stays the same across repeated
        // previews.
        foreach(var entry in entries.OrderBy(entry=>entry.Name,StringComparer.Ordinal))
        {
            ct.ThrowIfCancellationRequested();
            // A name flagged as unsupported is replaced by a hex-encoded placeholder segment
            // instead of the raw name.
            var childRelative=string.Equals(entry.Warning,"unsupported path name",StringComparison.Ordinal)? relative+"/.raltelio-unsupported-"+TransferSafety.Hex(entry.Name): relative+"/"+entry.Name;
            try
            {
                await PreviewAsync(childRelative).ConfigureAwait(false);
            }
            catch(Exception e) when(e is not OperationCanceledException)
            {
                // A failed child adds a notice and its siblings are still previewed.
                notices.Add(new(childRelative,"preview-incomplete",e.GetType().Name+": remote entry could not be safely observed; create a new preview after resolving it.",true));
            }
        }
    }
 }
 }
 /// <summary>
 /// Removes one parent directory per segment of the relative path. For example, "C:\src\a\b.txt"
 /// with "a/b.txt" gives "C:\src", which is accepted because recombining it gives back the local
 /// path (compared ignoring case). An empty relative path makes the local path itself the root.
 /// </summary>
 private static string DeriveUploadRoot(string localPath,string relative){string root=localPath;if(relative.Length!=0){relative=TransferSafety.Relative(relative);foreach(var _ in relative.Split('/'))root=Path.GetDirectoryName(root)??throw new IOException("Invalid local scan anchor.");if(!string.Equals(Path.GetFullPath(Path.Combine(root,relative.Replace('/',Path.DirectorySeparatorChar))),localPath,StringComparison.OrdinalIgnoreCase))throw new IOException("Local scan anchor does not match its relative path.");}return TransferSafety.LocalRoot(root);}
}
