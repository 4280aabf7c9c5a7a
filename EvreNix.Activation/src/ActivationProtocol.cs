/*
 * Builds and checks an offline activation exchange: the machine emits a checksummed challenge
 * string, and a grant string signed with ECDSA comes back and is verified against a PEM public
 * key. Both strings have three dot-separated parts: a prefix, a base64url JSON body, and then
 * either a short SHA-256 hex checksum (challenge) or a signature (grant). Parsing runs through
 * Decode, which limits length and alphabet, and Read, which caps size and rejects duplicate JSON
 * properties before deserializing. The caller checks challenge age separately through
 * ValidateChallengeTime, with a clock it supplies.
 */
using System;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvreNix.Activation;

public sealed record ActivationChallenge(
    int Version,
    string Purpose,
    string MachineHash,
    DateTimeOffset GeneratedAtUtc,
    int OffsetMinutes,
    string Nonce);

public sealed record ActivationGrant(
    int Version,
    string Purpose,
    string KeyId,
    string MachineHash,
    string ChallengeHash,
    string LicenseId,
    DateTimeOffset IssuedAtUtc,
    string NextActivationDate,
    DateTimeOffset ExpiresAtUtc);

public static class ActivationProtocol {
    public const string Purpose = "EvreNix.Updates";
    public static readonly TimeSpan ChallengeLifetime = TimeSpan.FromHours(24);
    public static readonly TimeSpan ClockTolerance = TimeSpan.FromMinutes(5);
    public static readonly JsonSerializerOptions Json = new(){PropertyNamingPolicy = JsonNamingPolicy.CamelCase};
    public static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Base64url without padding: 16 random bytes give 24 Base64 characters ending in "==", which
    /// become 22 here.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');
    public static byte[] Decode(string value) {
        if (value.Length > 8192 || value.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c is not('-' or'_'))) throw new InvalidDataException("Invalid activation encoding.");
        // Restores the padding that Encode dropped: a length of 22 gets (4 - 2) % 4 = 2 '='
        // characters, and a length of 24 gets none.
        return Convert.FromBase64String(value.Replace('-','+').Replace('_','/') + new string('=', (4 - value.Length % 4) % 4));
    }
    /// <summary>
    /// Removes every whitespace character, so codes pasted across line breaks or with spaces still
    /// split correctly.
    /// </summary>
    public static string Clean(string value) => string.Concat(value.Where(c=>!char.IsWhiteSpace(c)));
    public static string CreateChallenge(string machineHash, DateTimeOffset systemNow, int offsetMinutes) {
        var challenge = new ActivationChallenge(1,Purpose,machineHash,systemNow.ToUniversalTime(),offsetMinutes,Encode(RandomNumberGenerator.GetBytes(16)));
        Validate(challenge);
        var body=Encode(JsonSerializer.SerializeToUtf8Bytes(challenge,Json));
        // The checksum is the first 12 characters of the uppercase hex SHA-256 of the body text;
        // it needs no key and catches transcription errors.
        return $"VMC1.{body}.{Hash(body)[..12]}";
    }
    public static ActivationChallenge ReadChallenge(string value) {
        var p=Clean(value).Split('.');
        // The checksum is compared before any decoding, and Hash returns uppercase hex, so a
        // lowercased checksum is rejected.
        if (p.Length!=3||p[0]!="VMC1"||p[2]!=Hash(p[1])[..12]) throw new InvalidDataException("Invalid challenge checksum.");
        var c=Read<ActivationChallenge>(Decode(p[1])); Validate(c); return c;
    }
    public static void ValidateChallengeTime(ActivationChallenge challenge, DateTimeOffset now) {
        if (challenge.GeneratedAtUtc > now + ClockTolerance) throw new InvalidDataException("Challenge generation time is in the future.");
        // A challenge generated at 10:00 is accepted until just before 10:00 the next day; its
        // generation time may be up to 5 minutes ahead of now.
        if (now >= challenge.GeneratedAtUtc + ChallengeLifetime) throw new InvalidDataException("Challenge expired. Generate a new challenge.");
    }
    /// <summary>
    /// The key id is the first 16 hex characters of the SHA-256 of the DER SubjectPublicKeyInfo, so
    /// it matches the one public key.
    /// </summary>
    public static string PublicKeyId(ECDsa key)=>Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()))[..16];
    public static ActivationGrant VerifyGrant(string code,string publicKeyPem) {
        var p=Clean(code).Split('.'); if(p.Length!=3||p[0]!="VMA1") throw new InvalidDataException("Invalid activation code.");
        var payloadBytes=Decode(p[1]); var sig=Decode(p[2]); using var key=ECDsa.Create(); key.ImportFromPem(publicKeyPem);
        // The signature is checked over the raw decoded payload bytes before any JSON parsing; 64
        // bytes is r and s in fixed 32-byte fields.
        if(sig.Length!=64||!key.VerifyData(payloadBytes,sig,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation)) throw new InvalidDataException("Activation signature is invalid.");
        var g=Read<ActivationGrant>(payloadBytes);
        // The offset checks require both timestamps to be serialized in UTC, and KeyId must name
        // the key that verified the signature.
        if(g.Version!=1||g.Purpose!=Purpose||g.KeyId!=PublicKeyId(key)||!IsHash(g.MachineHash)||!IsHash(g.ChallengeHash)||!Guid.TryParseExact(g.LicenseId,"N",out _)||g.IssuedAtUtc.Offset!=TimeSpan.Zero||g.ExpiresAtUtc.Offset!=TimeSpan.Zero||!DateOnly.TryParseExact(g.NextActivationDate,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _)) throw new InvalidDataException("Invalid activation grant fields.");
        return g;
    }
    public static T Read<T>(byte[] data) {
        if(data.Length>4096) throw new InvalidDataException("Activation payload too large.");
        using var d=JsonDocument.Parse(data);
        // The ordinal grouping rejects an object that repeats a property name, so a payload cannot
        // carry two values for one field.
        if(d.RootElement.ValueKind!=JsonValueKind.Object||d.RootElement.EnumerateObject().GroupBy(p=>p.Name,StringComparer.Ordinal).Any(g=>g.Count()>1)) throw new InvalidDataException("Invalid activation document.");
        return JsonSerializer.Deserialize<T>(data,Json)??throw new InvalidDataException("Missing activation data.");
    }
    private static bool IsHash(string? value)=> value is{Length:64} && value.All(char.IsAsciiHexDigit);
    /// <summary>
    /// The range -840 to 840 minutes is ±14 hours; the nonce must decode to 16 bytes, the size
    /// CreateChallenge generates.
    /// </summary>
    private static void Validate(ActivationChallenge c){ if(c.Version!=1||c.Purpose!=Purpose||!IsHash(c.MachineHash)||c.GeneratedAtUtc.Offset!=TimeSpan.Zero|| c.OffsetMinutes is < -840 or >840 || Decode(c.Nonce).Length!=16) throw new InvalidDataException("Invalid challenge fields."); }
}
