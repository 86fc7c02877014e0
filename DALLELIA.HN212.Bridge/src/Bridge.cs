/*
 * Declares a mutable per-session state holder and two request records whose nullable fields let
 * callers omit any value.
 */
using DALLELIA.HN212;
using DALLELIA.HN212.Vellalio;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace DALLELIA.HN212.Bridge;
sealed class Sess
{
public CitizenCard?Card;
public VerificationFlags Flags=new();
public int FaceTries;
/// <summary>
/// Set in UTC when the session object is constructed.
/// </summary>
public DateTime Created=DateTime.UtcNow;
}
record ReadReq(string?AccessCode,int?TimeoutSec);
record FaceReq(bool?Skip,int?TimeoutSec);
