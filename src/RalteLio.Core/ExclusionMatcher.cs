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
/// <summary>One exclusion rule; <c>CaseSensitive=null</c> takes the policy's case sensitivity.</summary>
public sealed record ExclusionRule(string Id, ExclusionKind Kind, string Pattern, bool Enabled = true, bool? CaseSensitive = null);
public sealed record EffectiveExclusionRule(ExclusionRule Rule, PolicySource Source);
/// <summary>Matches '/'-relative paths and leaf names against the enabled rules of a snapshot: '*' stays within one segment, '**' spans segments.</summary>
public sealed class ExclusionMatcher
{
 /// <summary>
 /// Compiled once per matcher in snapshot order, so Match returns the first enabled rule that
 /// matches.
 /// </summary>
 private readonly (EffectiveExclusionRule Effective, System.Text.RegularExpressions.Regex Glob)[] _rules;
 public ExclusionMatcher(TransferPolicySnapshot policy)
 {
   ArgumentNullException.ThrowIfNull(policy);
   _rules=policy.Exclusions.Where(static entry=>entry.Rule.Enabled).Select(entry=>(entry,Glob(entry.Rule.Pattern,entry.Rule.CaseSensitive??policy.CaseSensitive))).ToArray();
 }
 /// <summary>
 /// Only '/' separates segments in the globs, so relativePath must already be in '/' form. Name
 /// kinds test only the leaf name. RelativePath matches files and directories alike.
 /// </summary>
 public EffectiveExclusionRule? Match(string relativePath,string name,bool directory)
 {
   foreach(var (effective,glob) in _rules)
   {
     var matched=effective.Rule.Kind switch
     {
       ExclusionKind.FileName=>!directory&&glob.IsMatch(name),
       ExclusionKind.DirectoryName=>directory&&glob.IsMatch(name),
       ExclusionKind.RelativeFile=>!directory&&glob.IsMatch(relativePath),
       ExclusionKind.RelativeDirectory=>directory&&glob.IsMatch(relativePath),
       ExclusionKind.RelativePath=>glob.IsMatch(relativePath),
       _=>false
     };
     if(matched)return effective;
   }
   return null;
 }
 public static void Validate(ExclusionRule rule)
 {
   ArgumentNullException.ThrowIfNull(rule);
   if(string.IsNullOrWhiteSpace(rule.Id))throw new ArgumentException("An exclusion rule needs an ID.",nameof(rule));
   if(!Enum.IsDefined(rule.Kind))throw new ArgumentException("Unknown exclusion rule kind.",nameof(rule));
   if(string.IsNullOrWhiteSpace(rule.Pattern)||rule.Pattern.Contains('\0'))throw new ArgumentException("An exclusion rule needs a pattern.",nameof(rule));
   // A name pattern may not hold a separator. A relative pattern must pass SafeRelativePath, so it
   // cannot have a leading '/', a ':' or a ".." segment.
   if(rule.Kind is ExclusionKind.FileName or ExclusionKind.DirectoryName){if(rule.Pattern.IndexOfAny(['/','\\'])>=0)throw new ArgumentException("A name rule matches one path segment and cannot contain a separator.",nameof(rule));}
   else SafeRelativePath.Normalize(rule.Pattern);
 }
 private static System.Text.RegularExpressions.Regex Glob(string pattern,bool caseSensitive)
 {
   pattern=pattern.Replace('\\','/');var regex=new System.Text.StringBuilder("^");
   for(var index=0;index<pattern.Length;index++)
   {
     if(pattern[index]!='*')regex.Append(System.Text.RegularExpressions.Regex.Escape(pattern[index].ToString()));
     else if(index+1>=pattern.Length||pattern[index+1]!='*')regex.Append("[^/]*");
     else if(index+2<pattern.Length&&pattern[index+2]=='/'){regex.Append("(?:.*/)?");index+=2;}
     else{regex.Append(".*");index++;}
   }
   return new(regex.Append('$').ToString(),System.Text.RegularExpressions.RegexOptions.CultureInvariant|(caseSensitive?0:System.Text.RegularExpressions.RegexOptions.IgnoreCase));
 }
}
