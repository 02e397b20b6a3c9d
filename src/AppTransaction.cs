/*
 * Declares an IOException subtype with a fixed Italian message, plus two positional records
 * holding transaction and validation data.
 */
namespace VelveVio;
sealed class UpdateBaselineRequiredException:IOException
{ public UpdateBaselineRequiredException():base("Aggiornamento richiesto senza una baseline validata disponibile.") {} }
/// <summary>
/// Callers passing only the first eight values get Recovery and Manual false, and null rollback
/// key, target, hashes and sequence.
/// </summary>
internal record AppTransaction(string Id,string FromVersion,string Intent,bool StartEngine,int ParentPid,long ParentTicks,string OldHash,string Status,bool Recovery=false,string? RollbackKey=null,string? TargetVersion=null,string? CandidateHash=null,bool Manual=false,long? TargetSequence=null,string? PackageHash=null);
internal record ValidationReceipt(string Version,string Hash,int Pid,long StartTicks,DateTimeOffset Utc);
