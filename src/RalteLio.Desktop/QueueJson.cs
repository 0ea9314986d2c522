/*
 * Checks that persisted queue JSON contains every field that transfer items, checkpoints and site
 * profiles depend on before the serializer builds those objects. Each converter buffers the value
 * into a JsonDocument, passes its property names through QueueJson.Require, and then deserializes
 * the same element with the caller's options. Property names are matched after the options' naming
 * policy converts them. A missing field raises JsonException rather than leaving the property at
 * its default. A field that is present with a null value still passes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RalteLio.Core;
using RalteLio.Transfers;
using RalteLio.Persistence;

namespace RalteLio.Desktop;
public sealed class QueueTransferItemConverter:JsonConverter<TransferItem>{
public override TransferItem Read(ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options){
// The value is parsed into a document first, so the field checks and the final deserialization
// both read the same buffered element.
using var document=JsonDocument.ParseValue(ref reader);var root=document.RootElement;
QueueJson.Require(root,options,nameof(TransferItem.Id),nameof(TransferItem.Direction),nameof(TransferItem.RelativePath),nameof(TransferItem.LocalRoot),nameof(TransferItem.RemoteRoot),nameof(TransferItem.LocalPath),nameof(TransferItem.RemotePath),nameof(TransferItem.Source),nameof(TransferItem.Target),nameof(TransferItem.Decision));
// Source is checked as a full metadata object. Unlike the target's metadata below, it is not
// allowed to be JSON null.
QueueJson.RequireMetadata(root.GetProperty(QueueJson.Name(options,nameof(TransferItem.Source))),options);
var target=root.GetProperty(QueueJson.Name(options,nameof(TransferItem.Target)));QueueJson.Require(target,options,nameof(TargetObservation.Presence),nameof(TargetObservation.Metadata));
// A target can be recorded with no metadata, so a null here is accepted. A non-null value must
// carry every metadata field.
var metadata=target.GetProperty(QueueJson.Name(options,nameof(TargetObservation.Metadata)));if(metadata.ValueKind!=JsonValueKind.Null)QueueJson.RequireMetadata(metadata,options);
QueueJson.Require(root.GetProperty(QueueJson.Name(options,nameof(TransferItem.Decision))),options,nameof(ConflictDecision.Action),nameof(ConflictDecision.Reason),nameof(ConflictDecision.Basis),nameof(ConflictDecision.ContentVerified));
// Deserialization runs only after all the nested checks above have passed.
return JsonSerializer.Deserialize<TransferItem>(root,options)!;}
/// <summary>
/// Writing has no extra checks and goes straight to the serializer.
/// </summary>
public override void Write(Utf8JsonWriter writer,TransferItem value,JsonSerializerOptions options)=>JsonSerializer.Serialize(writer,value,options);}
public sealed class QueueCheckpointConverter:JsonConverter<TransferCheckpoint>{
public override TransferCheckpoint Read(ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options){
using var document=JsonDocument.ParseValue(ref reader);QueueJson.Require(document.RootElement,options,nameof(TransferCheckpoint.ItemId),nameof(TransferCheckpoint.Phase),nameof(TransferCheckpoint.StagingPath),nameof(TransferCheckpoint.BackupPath),nameof(TransferCheckpoint.Detail));
return JsonSerializer.Deserialize<TransferCheckpoint>(document.RootElement,options)!;}
public override void Write(Utf8JsonWriter writer,TransferCheckpoint value,JsonSerializerOptions options)=>JsonSerializer.Serialize(writer,value,options);}
public sealed class QueueSiteProfileConverter:JsonConverter<SiteProfile>{
public override SiteProfile Read(ref Utf8JsonReader reader,Type typeToConvert,JsonSerializerOptions options){
using var document=JsonDocument.ParseValue(ref reader);QueueJson.Require(document.RootElement,options,nameof(SiteProfile.Id),nameof(SiteProfile.Name),nameof(SiteProfile.Protocol),nameof(SiteProfile.Host),nameof(SiteProfile.Port),nameof(SiteProfile.UserName),nameof(SiteProfile.ExpectedTlsCertificateSha256),nameof(SiteProfile.ExpectedSshHostKeySha256),nameof(SiteProfile.LocalDirectory),nameof(SiteProfile.RemoteDirectory));
return JsonSerializer.Deserialize<SiteProfile>(document.RootElement,options)!;}
public override void Write(Utf8JsonWriter writer,SiteProfile value,JsonSerializerOptions options)=>JsonSerializer.Serialize(writer,value,options);}
internal static class QueueJson{
/// <summary>
/// Maps a C# property name to the name stored in JSON. For example, under a camel-case policy
/// "RelativePath" becomes "relativePath". With no policy the name is unchanged.
/// </summary>
public static string Name(JsonSerializerOptions options,string name)=>options.PropertyNamingPolicy?.ConvertName(name)??name;
/// <summary>
/// Only checks that each property exists. A property whose value is null counts as present.
/// Anything that is not a JSON object is rejected outright.
/// </summary>
public static void Require(JsonElement element,JsonSerializerOptions options,params string[] properties){if(element.ValueKind!=JsonValueKind.Object||properties.Any(property=>!element.TryGetProperty(Name(options,property),out _)))throw new JsonException("A persisted queue object is missing safety-critical fields.");}
/// <summary>
/// The hash may be null. When it is not, it must include its algorithm, value and reliability flag.
/// </summary>
public static void RequireMetadata(JsonElement metadata,JsonSerializerOptions options){Require(metadata,options,nameof(EntryMetadata.Kind),nameof(EntryMetadata.Size),nameof(EntryMetadata.ModifiedAt),nameof(EntryMetadata.TimePrecision),nameof(EntryMetadata.TimestampReliable),nameof(EntryMetadata.Hash));var hash=metadata.GetProperty(Name(options,nameof(EntryMetadata.Hash)));if(hash.ValueKind!=JsonValueKind.Null)Require(hash,options,nameof(ContentFingerprint.Algorithm),nameof(ContentFingerprint.Value),nameof(ContentFingerprint.Reliable));}}
