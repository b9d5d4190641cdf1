using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using SELNONOR.Desktop.Core.Models;

namespace SELNONOR.Desktop.Core.Services;

/// <summary>
/// Offline sign-in. The first successful online sign-in caches a
/// PBKDF2 password verifier plus the session (DPAPI-protected, CurrentUser
/// scope). Offline login is allowed only inside the configured
/// valid period measured from that online sign-in.
/// </summary>
public sealed class OfflineCredentials
{
    /// <summary>
    /// DPAPI mixes this value into every Protect and Unprotect, so changing
    /// ProductInfo.OfflineEntropy leaves every cached session unreadable. Unprotect then throws,
    /// and offline sign-in fails until the next online sign-in rewrites the row.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes(ProductInfo.OfflineEntropy);

    /// <summary>
    /// The count is stored per row in the iterations column, and TryLogin derives with the stored
    /// value, so rows written under an earlier count still verify.
    /// </summary>
    private const int Iterations = 210000;

    /// <summary>Wrong PINs in a row before that user's PIN is refused until an online sign-in.</summary>
    public const int MaxPinFailures = 3;

    private readonly LocalDb _db;

    /// <summary>Cache validity in days, measured from the last online sign-in.</summary>
    public int ValidDays { get; }

    public OfflineCredentials(LocalDb db, int validDays)
    {
        _db = db;
        ValidDays = validDays;
    }

    /// <summary>One PIN-eligible account: who, and whether its PIN may be used now.</summary>
    public sealed record PinUser(string UserKey, string DisplayName, bool Blocked, bool Expired)
    {
        /// <summary>Avatar initial on the quick sign-in screen.</summary>
        public string Initial => string.IsNullOrWhiteSpace(DisplayName)
            ? "?"
            : DisplayName.Trim()[..1].ToUpperInvariant();
    }

    /// <summary>Every account that has a PIN, ordered by name (quick sign-in).</summary>
    public IReadOnlyList<PinUser> ListPinUsers()
    {
        // Any database or timestamp parse failure yields an empty list instead of an exception.
        try
        {
            return _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = """
                    SELECT user_key, COALESCE(display_name, user_key), pin_failures, updated_utc
                    FROM offline_user WHERE pin_hash IS NOT NULL ORDER BY COALESCE(display_name, user_key);
                    """;
                using var r = cmd.ExecuteReader();
                var list = new List<PinUser>();
                while (r.Read())
                {
                    // Blocked and Expired both come from the row: the failure counter and the
                    // updated_utc of the last online sign-in. Remember resets both.
                    list.Add(new PinUser(
                        r.GetString(0), r.GetString(1),
                        r.GetInt32(2) >= MaxPinFailures, IsExpired(r.GetString(3))));
                }
                return list;
            });
        }
        catch { return Array.Empty<PinUser>(); }
    }

    /// <summary>Outcome of a PIN attempt.</summary>
    /// <param name="Session">The verified session, or null when the PIN is wrong/blocked.</param>
    /// <param name="RemainingTries">Tries left for this account before the PIN is refused.</param>
    public sealed record PinResult(LoginResponse? Session, int RemainingTries, bool Blocked, bool Expired);

    /// <summary>
    /// PIN sign-in: the PIN is verified against its stored hash.
    /// Failures are counted per account; the third refuses the PIN, and only an
    /// online sign-in (re-provisioning) clears the block.
    /// </summary>
    public PinResult TryPin(string userKey, string pin)
    {
        try
        {
            var row = Row(userKey);
            // An unknown account, or one without a PIN, is reported exactly like a blocked PIN: no
            // session and zero tries.
            if (row is not { PinHash: not null }) return new PinResult(null, 0, true, false);
            // The block is checked before expiry and before hashing, so a blocked account never
            // reaches the counter update below.
            if (row.Value.Failures >= MaxPinFailures) return new PinResult(null, 0, true, false);
            // An expired cache leaves the failure counter untouched and reports the tries still
            // left.
            if (IsExpired(row.Value.Updated)) return new PinResult(null, MaxPinFailures - row.Value.Failures, false, true);

            // A malformed PIN skips the costly derivation but still counts as a failure.
            // FixedTimeEquals takes the same time wherever the bytes first differ.
            var ok = IsValidPin(pin) && CryptographicOperations.FixedTimeEquals(
                Convert.FromBase64String(row.Value.PinHash),
                Derive(pin, Convert.FromBase64String(row.Value.PinSalt), row.Value.Iter));
            // The counter lives in the database, so failures survive a restart. A correct PIN
            // resets it to zero.
            _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = ok
                    ? "UPDATE offline_user SET pin_failures = 0 WHERE user_key = $u;"
                    : "UPDATE offline_user SET pin_failures = pin_failures + 1 WHERE user_key = $u;";
                cmd.Parameters.AddWithValue("$u", userKey);
                cmd.ExecuteNonQuery();
            });

            if (!ok)
            {
                // This uses the count read before the increment. For example, Failures 1 gives 3 -
                // 2 = 1 try left. Zero means this was the third failure, so it is reported as
                // Blocked.
                var left = Math.Max(0, MaxPinFailures - (row.Value.Failures + 1));
                return new PinResult(null, left, left == 0, false);
            }

            // A DPAPI CurrentUser blob only opens under the Windows account that protected it.
            // Otherwise Unprotect throws and the catch returns no session.
            return new PinResult(Unprotect(row.Value.Session), MaxPinFailures, false, false);
        }
        catch { return new PinResult(null, 0, false, false); }
    }

    /// <summary>
    /// Exactly four characters. char.IsDigit also accepts non-ASCII decimal digits.
    /// </summary>
    public static bool IsValidPin(string? pin) => pin is { Length: 4 } && pin.All(char.IsDigit);

    private UserRow? Row(string userKey)
    {
        return _db.Run<UserRow?>(cn =>
        {
            using var cmd = cn.CreateCommand();
            cmd.CommandText = """
                SELECT salt, hash, iterations, session_protected, updated_utc, pin_salt, pin_hash, pin_failures
                FROM offline_user WHERE user_key = $u;
                """;
            cmd.Parameters.AddWithValue("$u", userKey);
            using var r = cmd.ExecuteReader();
            // The PIN columns stay NULL until SetPin runs, so they are read as nullable.
            return r.Read() ? new UserRow(
                r.GetString(0), r.GetString(1), r.GetInt32(2), r.GetString(3), r.GetString(4),
                r.IsDBNull(5) ? null : r.GetString(5), r.IsDBNull(6) ? null : r.GetString(6), r.GetInt32(7)) : null;
        });
    }

    private readonly record struct UserRow(
        string? Salt, string? Hash, int Iter, string Session, string Updated,
        string? PinSalt, string? PinHash, int Failures);

    /// <summary>True when the last online sign-in at this UTC timestamp is older than the validity period.</summary>
    private bool IsExpired(string updatedUtc)
    {
        // RoundtripKind keeps the Utc kind of the "O" string written by Remember, so the
        // subtraction from UtcNow is not shifted by the local offset. A malformed value throws
        // into the callers' catch.
        var last = DateTime.Parse(
            updatedUtc,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind);
        // The comparison is strict: with ValidDays 7, a sign-in exactly 7 days old is still valid.
        // ValidDays 0 expires as soon as any time has passed.
        return DateTime.UtcNow - last > TimeSpan.FromDays(ValidDays);
    }

    private static LoginResponse Unprotect(string protectedB64)
    {
        var bytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedB64), Entropy, DataProtectionScope.CurrentUser);
        return Json.Read<LoginResponse>(Encoding.UTF8.GetString(bytes));
    }

    /// <summary>Result of a remembered-password sign-in attempt.</summary>
    public sealed record PasswordResult(LoginResponse? Session, bool Known, bool Expired);

    /// <summary>
    /// Caches the password verifier and session after online sign-in and clears
    /// any PIN failures for the account.
    /// </summary>
    public void Remember(string userName, string password, LoginResponse session)
    {
        try
        {
            // A fresh 16-byte salt on every online sign-in means the same password never yields
            // the same stored hash twice.
            var salt = RandomNumberGenerator.GetBytes(16);
            var hash = Derive(password, salt, Iterations);
            var protectedSession = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(Json.Write(session)), Entropy, DataProtectionScope.CurrentUser);

            // pin_failures = 0 in both branches is what lifts a PIN block after an online sign-in.
            _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                // A new online sign-in replaces verifier, session and timestamp; an existing PIN stays.
                cmd.CommandText = """
                    INSERT INTO offline_user (user_key, salt, hash, iterations, session_protected, updated_utc, display_name, pin_failures)
                    VALUES ($u, $s, $h, $i, $p, $t, $d, 0)
                    ON CONFLICT(user_key) DO UPDATE SET salt = excluded.salt, hash = excluded.hash,
                        iterations = excluded.iterations, session_protected = excluded.session_protected,
                        updated_utc = excluded.updated_utc, display_name = excluded.display_name, pin_failures = 0;
                    """;
                // The same Key normalisation is used for every lookup, so names differing only by
                // case or surrounding spaces share one row.
                cmd.Parameters.AddWithValue("$u", Key(userName));
                cmd.Parameters.AddWithValue("$s", Convert.ToBase64String(salt));
                cmd.Parameters.AddWithValue("$h", Convert.ToBase64String(hash));
                cmd.Parameters.AddWithValue("$i", Iterations);
                cmd.Parameters.AddWithValue("$p", Convert.ToBase64String(protectedSession));
                cmd.Parameters.AddWithValue("$t", DateTime.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
                // Falls back to the typed user name. ListPinUsers sorts and displays by this
                // column.
                cmd.Parameters.AddWithValue("$d", string.IsNullOrWhiteSpace(session.DisplayName) ? userName : session.DisplayName);
                cmd.ExecuteNonQuery();
            });
        }
        catch
        {
            // Best effort: a failed cache only means no password re-login next time.
        }
    }

    /// <summary>Refreshes the cached session only. Password and PIN stay unchanged until next online sign-in.</summary>
    public void UpdateSession(string userName, LoginResponse session)
    {
        try
        {
            var protectedSession = ProtectedData.Protect(
                Encoding.UTF8.GetBytes(Json.Write(session)), Entropy, DataProtectionScope.CurrentUser);
            _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                // This leaves updated_utc alone, so refreshing the session never extends the
                // offline validity period. With no row, nothing changes.
                cmd.CommandText = "UPDATE offline_user SET session_protected = $p WHERE user_key = $u;";
                cmd.Parameters.AddWithValue("$p", Convert.ToBase64String(protectedSession));
                cmd.Parameters.AddWithValue("$u", Key(userName));
                cmd.ExecuteNonQuery();
            });
        }
        catch { }
    }

    /// <summary>Cached credentials are ignored once the offline validity period has elapsed.</summary>
    public PasswordResult TryLogin(string userName, string password)
    {
        try
        {
            // TryLogin normalises the name here, whereas TryPin receives a key that is used as is.
            var row = Row(Key(userName));
            if (row == null) return new PasswordResult(null, Known: false, Expired: false);
            // Expiry is checked before the derivation, so an expired cache costs no PBKDF2 run.
            if (IsExpired(row.Value.Updated)) return new PasswordResult(null, Known: true, Expired: true);

            var attempt = Derive(password, Convert.FromBase64String(row.Value.Salt), row.Value.Iter);
            return CryptographicOperations.FixedTimeEquals(Convert.FromBase64String(row.Value.Hash), attempt)
                ? new PasswordResult(Unprotect(row.Value.Session), Known: true, Expired: false)
                : new PasswordResult(null, Known: true, Expired: false);
        }
        catch { return new PasswordResult(null, Known: false, Expired: false); }
    }

    public bool HasAny()
    {
        try
        {
            return _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT COUNT(*) FROM offline_user;";
                return Convert.ToInt32(cmd.ExecuteScalar(), System.Globalization.CultureInfo.InvariantCulture) > 0;
            });
        }
        catch { return false; }
    }

    /// <summary>True when this account can use the quick PIN sign-in.</summary>
    public bool HasPin(string userName)
    {
        try
        {
            return _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "SELECT pin_hash IS NOT NULL FROM offline_user WHERE user_key = $u;";
                cmd.Parameters.AddWithValue("$u", Key(userName));
                // ExecuteScalar returns null when no row exists; ?? 0 turns that into false.
                // SQLite returns the IS NOT NULL test as the integer 0 or 1.
                return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L, System.Globalization.CultureInfo.InvariantCulture) == 1L;
            });
        }
        catch { return false; }
    }

    /// <summary>
    /// Sets or replaces the PIN using the same PBKDF2 derivation the password uses.
    /// The account needs a cached
    /// record — i.e. at least one online sign-in happened before.
    /// </summary>
    public bool SetPin(string userName, string pin)
    {
        // This check sits outside the try, so an invalid PIN returns false without touching the
        // database.
        if (!IsValidPin(pin)) return false;
        try
        {
            var salt = RandomNumberGenerator.GetBytes(16);
            // Same verifier function as password sign-in, over a PIN-only salt.
            var hash = Derive(pin, salt, Iterations);
            return _db.Run(cn =>
            {
                using var cmd = cn.CreateCommand();
                cmd.CommandText = "UPDATE offline_user SET pin_salt = $s, pin_hash = $h, pin_failures = 0 WHERE user_key = $u;";
                cmd.Parameters.AddWithValue("$s", Convert.ToBase64String(salt));
                cmd.Parameters.AddWithValue("$h", Convert.ToBase64String(hash));
                cmd.Parameters.AddWithValue("$u", Key(userName));
                // Exactly one row is updated only when Remember already cached the account.
                // Otherwise nothing is written and false is returned.
                return cmd.ExecuteNonQuery() == 1;
            });
        }
        catch { return false; }
    }

    /// <summary>
    /// "  Admin " and "admin" map to the same key.
    /// </summary>
    public static string Key(string userName) => userName.Trim().ToLowerInvariant();

    /// <summary>
    /// The output is 32 bytes of PBKDF2-HMAC-SHA256. Stored verifiers are compared byte for byte,
    /// so changing the algorithm or length makes every cached password and PIN fail.
    /// </summary>
    private static byte[] Derive(string secret, byte[] salt, int iterations) =>
        Rfc2898DeriveBytes.Pbkdf2(secret, salt, iterations, HashAlgorithmName.SHA256, 32);
}
