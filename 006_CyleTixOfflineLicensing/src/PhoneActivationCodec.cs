/*
 * Encodes and checks two phone-friendly codes, each written as a prefix plus CrockfordBase32 text.
 * A PA1 activation ID is a 30-byte body of version, product, 16-byte device fingerprint, 8-byte
 * random nonce, day number and CRC-16. A PR1 response is a 40-byte payload plus a 64-byte P-256
 * ECDSA signature. CreateId builds an ID and ParseId reads one back, checking its CRC.
 * BuildResponseFromOai turns an ID into a payload bound to its fingerprint and nonce, SignResponse
 * packs and signs it, and VerifyResponse checks signature, device, expiry and revocation in that
 * order. Other helpers create P-256 keys and move them through PEM.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace CyleTix.OfflineLicensing;

/// <summary>Phone-friendly OAI (PA1) and PR1 response codes.</summary>
public static class PhoneActivationCodec
{
    public const byte OaiVersion = 1;
    public const byte ResponseVersion = 1;
    public const string OaiPrefix = "PA1";
    public const string ResponsePrefix = "PR1";
    /// <summary>
    /// VerifyResponse always asks its resolver for this key identifier, because a PR1 code carries
    /// none of its own.
    /// </summary>
    public const string DefaultPhoneKid = "offline-phone-qa-1";

    public const byte ProductTotalSecurity = 1;

    /// <summary>
    /// Only "total-security", in any letter case, maps to 1. Every other code, null included, gives
    /// 0, which CreateId rejects.
    /// </summary>
    public static byte ProductIdOf(string productCode) =>
        string.Equals(productCode, OfflineContract.DefaultProduct, StringComparison.OrdinalIgnoreCase)
            ? ProductTotalSecurity : (byte)0;

    /// <summary>
    /// Each call draws a new random nonce, so two IDs for the same device and day differ. A
    /// fingerprint that is not 32 characters after trimming throws ArgumentException, and non-hex
    /// characters throw FormatException from Convert.FromHexString.
    /// </summary>
    public static OfflineActivationId CreateId(string deviceFingerprintHex, string productCode = null)
    {
        var fp = ParseFp(deviceFingerprintHex);
        var nonce = RandomNumberGenerator.GetBytes(8);
        var day = DayNumberUtc(DateTime.UtcNow);
        var product = ProductIdOf(productCode ?? OfflineContract.DefaultProduct);
        if (product == 0) throw new ArgumentException("Unsupported product for phone OAI.", nameof(productCode));

        var body = BuildOaiBody(product, fp, nonce, day);
        var display = OaiPrefix + "-" + CrockfordBase32.Encode(body, 5);
        return new OfflineActivationId
        {
            Version = OaiVersion,
            ProductCodeId = product,
            DeviceFingerprint = fp,
            Nonce = nonce,
            DayNumber = day,
            Display = display,
        };
    }

    public static OfflineActivationId ParseId(string display)
    {
        if (string.IsNullOrWhiteSpace(display))
            throw new FormatException("Empty Offline Activation ID.");
        // Case and spaces are folded before any check, so a lower-case ID typed with spaces still
        // parses.
        var clean = display.Trim().ToUpperInvariant().Replace(" ", "");
        if (!clean.StartsWith(OaiPrefix, StringComparison.Ordinal))
            throw new FormatException("Offline Activation ID must start with PA1.");
        // Any dashes right after the prefix are dropped, and the rest goes to
        // CrockfordBase32.Decode.
        var body = CrockfordBase32.Decode(clean[OaiPrefix.Length..].TrimStart('-'));
        if (body.Length < 30) throw new FormatException("Offline Activation ID too short.");
        // Bytes past the 30th are ignored and take no part in the checksum.
        if (body.Length > 30) body = body.AsSpan(0, 30).ToArray();
        var ver = body[0];
        if (ver != OaiVersion) throw new FormatException("Unsupported OAI version.");
        var product = body[1];
        var fp = body.AsSpan(2, 16).ToArray();
        var nonce = body.AsSpan(18, 8).ToArray();
        var day = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(26, 2));
        var chkStored = BinaryPrimitives.ReadUInt16BigEndian(body.AsSpan(28, 2));
        // The CRC covers bytes 0 to 27 and is stored big-endian in bytes 28 and 29, which is how
        // BuildOaiBody writes it.
        var chkCalc = Crc16Ccitt(body.AsSpan(0, 28));
        if (chkStored != chkCalc)
            throw new FormatException("Offline Activation ID checksum failed (typo?).");

        return new OfflineActivationId
        {
            Version = ver,
            ProductCodeId = product,
            DeviceFingerprint = fp,
            Nonce = nonce,
            DayNumber = day,
            Display = OaiPrefix + "-" + CrockfordBase32.Encode(body, 5),
        };
    }

    public static bool TryParseId(string display, out OfflineActivationId id, out string error)
    {
        // Any exception, not only FormatException, becomes false with its message. On success,
        // error is empty.
        try { id = ParseId(display); error = ""; return true; }
        catch (Exception ex) { id = null; error = ex.Message; return false; }
    }

    public static string SignResponse(ECDsa privateKey, PhoneResponsePayload payload)
    {
        var packed = PackResponse(payload);
        // IEEE P1363 format gives r followed by s, 32 bytes each on P-256, so a key on a larger
        // curve fails the length check below.
        var sig = privateKey.SignData(packed, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        if (sig.Length != 64) throw new CryptographicException("Unexpected ECDSA signature length.");
        var all = new byte[packed.Length + sig.Length];
        Buffer.BlockCopy(packed, 0, all, 0, packed.Length);
        Buffer.BlockCopy(sig, 0, all, packed.Length, sig.Length);
        return ResponsePrefix + "-" + CrockfordBase32.Encode(all, 5);
    }

    /// <summary>
    /// Returns a result rather than throwing. The reasons are bad_prefix, too_short, too_long,
    /// bad_format, unknown_kid, bad_signature, wrong_device, expired, revoked, error or ok. The
    /// version byte is checked before the signature, so a wrong version reports bad_format.
    /// </summary>
    public static PhoneVerifyResult VerifyResponse(string responseCode,
        Func<string, ECDsa> resolvePublicKey,
        string expectedDeviceFingerprintHex,
        DateTime utcNow,
        ISet<string> revokedActivationIds = null)
    {
        try
        {
            var clean = (responseCode ?? "").Trim().ToUpperInvariant().Replace(" ", "");
            if (!clean.StartsWith(ResponsePrefix, StringComparison.Ordinal))
                return Fail("bad_prefix");
            var raw = CrockfordBase32.Decode(clean[ResponsePrefix.Length..].TrimStart('-'));
            // Decoded lengths of 104 or 105 bytes are accepted, and a 105th byte is never read.
            if (raw.Length < 40 + 64) return Fail("too_short");
            if (raw.Length > 40 + 64 + 1) return Fail("too_long");

            var packed = raw.AsSpan(0, 40).ToArray();
            var sig = raw.AsSpan(40, 64).ToArray();
            var payload = UnpackResponse(packed);

            // The resolver must return a fresh ECDsa on each call, because it is disposed here
            // after one verification. A null result gives unknown_kid.
            var ecdsa = resolvePublicKey(DefaultPhoneKid);
            if (ecdsa is null) return Fail("unknown_kid");
            try
            {
                if (!ecdsa.VerifyData(packed, sig, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return Fail("bad_signature");
            }
            finally { ecdsa.Dispose(); }

            // A fingerprint of the wrong length throws ArgumentException and ends as "error",
            // while non-hex text ends as "bad_format".
            var expFp = ParseFp(expectedDeviceFingerprintHex);
            if (!expFp.AsSpan().SequenceEqual(payload.DeviceFingerprint))
                return Fail("wrong_device");

            // An ExpiresUnix of 0 means no expiry.
            if (payload.ExpiresUnix != 0)
            {
                var exp = DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresUnix).UtcDateTime;
                // An expiry equal to utcNow still passes. A utcNow of Unspecified kind is treated
                // as local time by ToUniversalTime.
                if (exp < utcNow.ToUniversalTime())
                    return Fail("expired");
            }

            var actHex = payload.ActivationIdHex;
            // ActivationIdHex is upper-case hex from Convert.ToHexString, so set entries must
            // match that form unless the set's comparer ignores case.
            if (revokedActivationIds is not null && revokedActivationIds.Contains(actHex))
                return Fail("revoked");

            return new PhoneVerifyResult { Ok = true, Reason = "ok", Payload = payload };
        }
        catch (FormatException) { return Fail("bad_format"); }
        catch { return Fail("error"); }
    }

    /// <summary>Link response to OAI fields (same device / nonce).</summary>
    public static PhoneResponsePayload BuildResponseFromOai(OfflineActivationId oai,
        byte seatsTotal, DateTime? expiresUtc, byte[] activationId = null)
    {
        // The fingerprint and nonce arrays are shared with oai, not copied. An ActivationId is
        // used only when it is exactly 8 bytes; otherwise 8 random bytes are drawn. Zero seats
        // become 1. SpecifyKind relabels the expiry as UTC without converting it, so a local time
        // is read as if it were UTC. No expiry gives 0.
        return new PhoneResponsePayload
        {
            Version = ResponseVersion,
            ProductCodeId = oai.ProductCodeId,
            DeviceFingerprint = oai.DeviceFingerprint,
            Nonce = oai.Nonce,
            ActivationId = activationId?.Length == 8 ? activationId : RandomNumberGenerator.GetBytes(8),
            SeatsTotal = seatsTotal == 0 ? (byte)1 : seatsTotal,
            ExpiresUnix = expiresUtc.HasValue
                ? (uint)new DateTimeOffset(DateTime.SpecifyKind(expiresUtc.Value, DateTimeKind.Utc)).ToUnixTimeSeconds()
                : 0,
            Flags = 0x03, // scan + update
        };
    }

    /// <summary>
    /// The licence key is trimmed and upper-cased. RequestId is "REQ-" plus the 16 hex characters
    /// of the nonce, and RequestedAt uses the round-trip "o" format.
    /// </summary>
    public static PavreqDocument ToPavreq(OfflineActivationId oai, string licenceKey, string appVersion,
        string os = null)
    {
        return new PavreqDocument
        {
            FormatVersion = OfflineContract.FormatVersion,
            Kind = OfflineContract.KindPavreq,
            ProductCode = oai.ProductCode,
            LicenceKey = (licenceKey ?? "").Trim().ToUpperInvariant(),
            DeviceFingerprint = oai.DeviceFingerprintHex,
            Os = os ?? Environment.OSVersion.VersionString,
            AppVersion = appVersion ?? "",
            Nonce = oai.NonceHex,
            RequestId = "REQ-" + oai.NonceHex,
            RequestedAt = DateTime.UtcNow.ToString("o"),
            SeatHint = "1",
            PhoneActivationId = oai.Display,
        };
    }

    /// <summary>
    /// P-256 is what gives the 64-byte signatures that SignResponse requires.
    /// </summary>
    public static ECDsa CreatePhoneKey() => ECDsa.Create(ECCurve.NamedCurves.nistP256);

    /// <summary>
    /// Creates both parent folders first. It then writes the private key as EC PEM and the public
    /// key as SubjectPublicKeyInfo PEM, replacing any existing files.
    /// </summary>
    public static void ExportPhonePem(ECDsa key, string privatePemPath, string publicPemPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(privatePemPath)));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(publicPemPath)));
        File.WriteAllText(privatePemPath, key.ExportECPrivateKeyPem());
        File.WriteAllText(publicPemPath, key.ExportSubjectPublicKeyInfoPem());
    }

    public static ECDsa ImportPhonePrivatePem(string pemOrPath)
    {
        // Text containing "BEGIN " is taken as PEM itself, and anything else is read as a file
        // path.
        var pem = pemOrPath.Contains("BEGIN ", StringComparison.Ordinal)
            ? pemOrPath : File.ReadAllText(pemOrPath);
        var e = ECDsa.Create();
        // ImportFromPem loads whatever the PEM label holds, so the private and public importers
        // behave alike.
        e.ImportFromPem(pem.AsSpan());
        return e;
    }

    public static ECDsa ImportPhonePublicPem(string pemOrPath)
    {
        var pem = pemOrPath.Contains("BEGIN ", StringComparison.Ordinal)
            ? pemOrPath : File.ReadAllText(pemOrPath);
        var e = ECDsa.Create();
        e.ImportFromPem(pem.AsSpan());
        return e;
    }

    /// <summary>
    /// Layout is byte 0 version, 1 product, 2–17 fingerprint, 18–25 nonce, 26–27 day big-endian,
    /// and 28–29 the CRC over the first 28 bytes. fp must hold 16 bytes and nonce 8, or BlockCopy
    /// throws.
    /// </summary>
    private static byte[] BuildOaiBody(byte product, byte[] fp, byte[] nonce, ushort day)
    {
        var body = new byte[30];
        body[0] = OaiVersion;
        body[1] = product;
        Buffer.BlockCopy(fp, 0, body, 2, 16);
        Buffer.BlockCopy(nonce, 0, body, 18, 8);
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(26, 2), day);
        var chk = Crc16Ccitt(body.AsSpan(0, 28));
        BinaryPrimitives.WriteUInt16BigEndian(body.AsSpan(28, 2), chk);
        return body;
    }

    /// <summary>
    /// Layout is byte 0 version, 1 product, 2–17 fingerprint, 18–25 nonce, 26–33 activation ID, 34
    /// seats, 35–38 expiry big-endian, and 39 flags. The default empty arrays make BlockCopy throw,
    /// so all three must be filled.
    /// </summary>
    private static byte[] PackResponse(PhoneResponsePayload p)
    {
        var b = new byte[40];
        b[0] = p.Version;
        b[1] = p.ProductCodeId;
        Buffer.BlockCopy(p.DeviceFingerprint, 0, b, 2, 16);
        Buffer.BlockCopy(p.Nonce, 0, b, 18, 8);
        Buffer.BlockCopy(p.ActivationId, 0, b, 26, 8);
        b[34] = p.SeatsTotal;
        BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(35, 4), p.ExpiresUnix);
        b[39] = p.Flags;
        return b;
    }

    private static PhoneResponsePayload UnpackResponse(byte[] b)
    {
        if (b.Length < 40) throw new FormatException("response payload short");
        if (b[0] != ResponseVersion) throw new FormatException("bad response version");
        return new PhoneResponsePayload
        {
            Version = b[0],
            ProductCodeId = b[1],
            DeviceFingerprint = b.AsSpan(2, 16).ToArray(),
            Nonce = b.AsSpan(18, 8).ToArray(),
            ActivationId = b.AsSpan(26, 8).ToArray(),
            SeatsTotal = b[34],
            ExpiresUnix = BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(35, 4)),
            Flags = b[39],
        };
    }

    private static byte[] ParseFp(string hex)
    {
        // Null counts as empty and fails the 32-character rule. Thirty-two hex characters give 16
        // bytes.
        var c = (hex ?? "").Trim();
        if (c.Length != 32) throw new ArgumentException("device fingerprint must be 32 hex chars.");
        return Convert.FromHexString(c);
    }

    private static ushort DayNumberUtc(DateTime utc)
    {
        var epoch = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Counts whole UTC days since 2020-01-01, clamped to 0–65535. For example, 2020-01-11 at
        // any hour gives 10.
        var days = (int)(utc.ToUniversalTime().Date - epoch).TotalDays;
        if (days < 0) days = 0;
        if (days > ushort.MaxValue) days = ushort.MaxValue;
        return (ushort)days;
    }

    private static ushort Crc16Ccitt(ReadOnlySpan<byte> data)
    {
        // Uses initial value 0xFFFF, polynomial 0x1021, high bit first and no final XOR, applied
        // to each byte in turn.
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= (ushort)(b << 8);
            for (var i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }

    private static PhoneVerifyResult Fail(string reason) => new() { Ok = false, Reason = reason };

    public sealed class OfflineActivationId
    {
        public byte Version { get; init; } = OaiVersion;
        public byte ProductCodeId { get; init; } = ProductTotalSecurity;
        public byte[] DeviceFingerprint { get; init; } = Array.Empty<byte>();
        public byte[] Nonce { get; init; } = Array.Empty<byte>();
        public ushort DayNumber { get; init; }
        /// <summary>Display form PA1-XXXX...</summary>
        public string Display { get; init; } = "";
        /// <summary>
        /// Id 1 reads as total-security. Any other id, for example 5, reads as "product-5".
        /// </summary>
        public string ProductCode => ProductCodeId == ProductTotalSecurity ? OfflineContract.DefaultProduct : $"product-{ProductCodeId}";
        public string DeviceFingerprintHex => Convert.ToHexString(DeviceFingerprint);
        public string NonceHex => Convert.ToHexString(Nonce);

        /// <summary>First4…last4 hex for UI.</summary>
        public string MaskedDevice
        {
            get
            {
                // With the usual 16-byte fingerprint, the hex has 32 characters and this shows the
                // first and last four. The default empty fingerprint gives "****".
                if (DeviceFingerprintHex.Length < 8) return "****";
                return DeviceFingerprintHex[..4] + "…" + DeviceFingerprintHex[^4..];
            }
        }
    }

    public sealed class PhoneResponsePayload
    {
        public byte Version { get; init; } = ResponseVersion;
        public byte ProductCodeId { get; init; } = ProductTotalSecurity;
        public byte[] DeviceFingerprint { get; init; } = Array.Empty<byte>();
        public byte[] Nonce { get; init; } = Array.Empty<byte>();
        public byte[] ActivationId { get; init; } = Array.Empty<byte>();
        public byte SeatsTotal { get; init; } = 1;
        public uint ExpiresUnix { get; init; }
        public byte Flags { get; init; } = 0x03;
        public string ProductCode => ProductCodeId == ProductTotalSecurity ? OfflineContract.DefaultProduct : $"product-{ProductCodeId}";
        public string DeviceFingerprintHex => Convert.ToHexString(DeviceFingerprint);
        public string NonceHex => Convert.ToHexString(Nonce);
        public string ActivationIdHex => Convert.ToHexString(ActivationId);
        /// <summary>
        /// Bit 0x01 allows scanning and bit 0x02 allows updates. BuildResponseFromOai sets both.
        /// </summary>
        public bool ScanAllowed => (Flags & 0x01) != 0;
        public bool UpdateAllowed => (Flags & 0x02) != 0;
        public DateTime? ExpiresUtc => ExpiresUnix != 0 ? DateTimeOffset.FromUnixTimeSeconds(ExpiresUnix).UtcDateTime : null;
    }

    public sealed class PhoneVerifyResult
    {
        public bool Ok { get; init; }
        /// <summary>
        /// Payload is set only when Ok is true, and Fail leaves it null.
        /// </summary>
        public PhoneResponsePayload Payload { get; init; }
        public string Reason { get; init; } = "";
    }
}
