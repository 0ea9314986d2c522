namespace RalteLio.Core;
public enum ExclusionKind
{
 FileName,
 DirectoryName,
 RelativeFile,
 RelativeDirectory,
 RelativePath
}
public enum ConflictAction
{
 Transfer,
 Skip,
 Ask,
 MergeDirectory
}
public enum EntryKind
{
 File,
 Directory
}
