/*
 * Encrypts named string values with AES-256-GCM and keeps them as a JSON map from name to a
 * "v1:"-prefixed base64 blob in one folder. The encryption key is derived once with HKDF-SHA256
 * from a random 32-byte key file, and then cached. The map is also loaded lazily and cached. Each
 * public method takes the one lock, so Load, Key and Save only run under it. Set changes the
 * cached map and then rewrites the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Registration.Secrets;

/// <summary>
/// Stocheaza credentialele pluginului in <c>secrets.enc.json</c>, criptate AES-256-GCM cu o cheie
/// derivata HKDF din cheia masinii (<c>secrets.key</c>, generata o data), legata de produs si serverId.
/// </summary>
public sealed class SecretStore
{
    public const string FileName = "secrets.enc.json";
    public const string KeyFileName = "secrets.key";

    private const string Prefix = "v1:";

    private readonly string _folder;
    private readonly string _serverId;
    private readonly string _product;

    /// <summary>
    /// Null until a Load succeeds. After that it is the same dictionary that Save was last given.
    /// </summary>
    private Dictionary<string, string>? _items;
    private byte[]? _key;
    private readonly object _lock = new();

    /// <summary>Semnalizeaza probleme operationale (keystore corupt, IO) fara exceptii la cald.</summary>
    public event Action<string>? Warning;

    public SecretStore(string folder, string serverId, string product)
    {
        this._folder = folder;
        this._serverId = serverId ?? string.Empty;
        this._product = product;
    }

    private string FilePath => Path.Combine(this._folder, FileName);

    private string KeyPath => Path.Combine(this._folder, KeyFileName);

    public string Get(string name)
    {
        lock (this._lock)
        {
            // Load keeps only values that start with Prefix, so slicing Prefix off below is always
            // possible.
            if (!this.Load().TryGetValue(name, out string? stored))
            {
                return string.Empty;
            }

            try
            {
                // format: v1:base64(nonce[12] + tag[16] + ciphertext)
                byte[] raw = Convert.FromBase64String(stored[Prefix.Length..]);
                // A raw value shorter than 28 bytes makes these ranges throw
                // ArgumentOutOfRangeException. That is an ArgumentException, so the catch below
                // handles it. For example, a 5-byte secret is stored as 12 + 16 + 5 = 33 bytes.
                byte[] nonce = raw[..12], tag = raw[12..28], payload = raw[28..];

                byte[] plain = new byte[payload.Length];
                using var aes = new AesGcm(this.Key(), 16);
                // The check fails, with a CryptographicException, if the key, the name (used as
                // associated data) or any byte of the blob differs from what Set used.
                aes.Decrypt(nonce, payload, tag, plain, this.Aad(name));
                return Encoding.UTF8.GetString(plain);
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or ArgumentException)
            {
                this.Warning?.Invoke($"secretul {name} nu se poate decripta (cheia sau id-ul serverului s-a schimbat); reintrodu-l in pagina plugin-ului");
                return string.Empty;
            }
        }
    }

    public bool Has(string name)
    {
        lock (this._lock)
        {
            return this.Load().ContainsKey(name);
        }
    }

    /// <summary>Numele secretelor prezente.</summary>
    public IReadOnlyList<string> Names()
    {
        lock (this._lock)
        {
            // Returns a sorted copy, so callers never see the cached dictionary itself.
            return [.. this.Load().Keys.OrderBy(k => k, StringComparer.Ordinal)];
        }
    }

    /// <summary>Cripteaza valoarea; <c>value</c> nula/goala sterge secretul.</summary>
    public void Set(string name, string? value)
    {
        lock (this._lock)
        {
            Dictionary<string, string> items = this.Load();

            if (string.IsNullOrEmpty(value))
            {
                // Removing a name that is not there returns before Save, so the file is not
                // rewritten.
                if (!items.Remove(name))
                {
                    return;
                }
            }
            else
            {
                byte[] plain = Encoding.UTF8.GetBytes(value);
                // A new random 12-byte nonce for every encryption. AES-GCM needs a nonce that is
                // never reused under the same key.
                byte[] nonce = RandomNumberGenerator.GetBytes(12);
                var cipher = new byte[plain.Length];
                var tag = new byte[16];

                using (var aes = new AesGcm(this.Key(), 16))
                {
                    aes.Encrypt(nonce, plain, cipher, tag, this.Aad(name));
                }

                // Same layout that Get slices: nonce, then tag, then ciphertext.
                items[name] = Prefix + Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
            }

            this.Save(items);
        }
    }

    // numele e legat la AAD: un blob mutat/copiat intre nume de secret nu se mai deschide
    private byte[] Aad(string name) => Encoding.UTF8.GetBytes(this._product + "|" + name);

    private Dictionary<string, string> Load()
    {
        if (this._items is not null)
        {
            return this._items;
        }

        var loaded = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(this.FilePath))
            {
                var parsed = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(this.FilePath));
                if (parsed is not null)
                {
                    // Drops entries whose value is null or lacks the "v1:" prefix. Get relies on
                    // the prefix being there.
                    foreach (KeyValuePair<string, string> kv in parsed.Where(kv => kv.Value is not null && kv.Value.StartsWith(Prefix, StringComparison.Ordinal)))
                    {
                        loaded[kv.Key] = kv.Value;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            this.Warning?.Invoke("fisierul secrets.enc.json nu se poate citi: " + ex.Message);
            // Not cached, so the next call reads the file again before a Save replaces it.
            return loaded;
        }

        // A missing file also ends here, so an empty map is cached and the file is not checked
        // again.
        return this._items = loaded;
    }

    private void Save(Dictionary<string, string> items)
    {
        Directory.CreateDirectory(this._folder);
        // The data is written to a temp file, its mode is restricted, and only then is it moved
        // over the real file. This way the real file is swapped whole and never gets permissive
        // modes.
        string tmp = this.FilePath + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(items));
        Restrict(tmp);
        File.Move(tmp, this.FilePath, true);
        this._items = items;
    }

    private byte[] Key()
    {
        if (this._key is not null)
        {
            return this._key;
        }

        byte[] machineKey;
        if (File.Exists(this.KeyPath))
        {
            // A key file that is not valid base64 throws FormatException here. Inside Get that is
            // caught and reported through Warning.
            machineKey = Convert.FromBase64String(File.ReadAllText(this.KeyPath).Trim());
        }
        else
        {
            Directory.CreateDirectory(this._folder);
            machineKey = RandomNumberGenerator.GetBytes(32);
            string tmp = this.KeyPath + ".tmp";
            File.WriteAllText(tmp, Convert.ToBase64String(machineKey));
            Restrict(tmp);
            File.Move(tmp, this.KeyPath, true);
        }

        // The salt binds the derived key to the product and serverId. If either changes, stored
        // blobs no longer decrypt, and Get reports each one through Warning.
        return this._key = HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            machineKey,
            32,
            Encoding.UTF8.GetBytes($"{this._product}:{this._serverId}"),
            Encoding.UTF8.GetBytes("plugin-secrets"));
    }

    private static void Restrict(string path)
    {
        // On Windows the file mode is left unchanged.
        if (!OperatingSystem.IsWindows())
        {
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
    }
}
