/*
 * Encrypts and restores database backups. CreateBackup copies the database into memory, encrypts
 * it with AES-GCM under a key derived from a fresh salt, and writes the header and ciphertext.
 * Restore reads that layout back, checks the magic and the tag, and swaps the plaintext in through
 * a temporary file. Both methods share DeriveKey, and both use the Magic bytes as associated data,
 * so the header text is also authenticated. The two use cases only forward to the service.
 */
using System.Security.Cryptography;
using System.Text;

namespace FortuneKit.Security;

/// <summary>バックアップファイルの形式。Magic はファイル先頭に置く識別文字列。</summary>
public sealed record BackupFormat(string Magic);

public sealed record BackupResult(string OutputPath);

public interface IApplicationBackupService
{
    /// <summary>データベースファイルを暗号化して outputPath に書く。</summary>
    BackupResult CreateBackup(string outputPath);

    /// <summary>バックアップを復号してデータベースファイルを置き換える。形式・鍵が違えば InvalidDataException。</summary>
    void Restore(string backupPath);
}

/// <summary>
/// AES-256-GCM で暗号化したデータベースのバックアップ。
/// ファイル: Magic (UTF-8) | salt 16 | nonce 12 | tag 16 | 暗号文。
/// 鍵は「マシン名|ユーザー名」を鍵材料、salt を塩、Magic を情報として HKDF-SHA256 で導く。
/// したがって同じ端末・同じユーザーでだけ復元できる。
/// </summary>
public sealed class EncryptedBackupService(string databasePath, BackupFormat format) : IApplicationBackupService
{
    /// <summary>
    /// A 12-byte nonce is the standard size for AES-GCM, and 16 bytes is the largest tag it allows.
    /// </summary>
    private const int SaltSize = 16, NonceSize = 12, TagSize = 16;

    public BackupResult CreateBackup(string outputPath)
    {
        byte[] plain;
        // FileShare.ReadWrite lets the copy open even while another handle has the database open
        // for writing.
        using (var source = new FileStream(databasePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (var copy = new MemoryStream())
        {
            source.CopyTo(copy);
            plain = copy.ToArray();
        }

        var magic = Encoding.UTF8.GetBytes(format.Magic);
        // A fresh salt and nonce per backup give every file its own key, so no key and nonce pair
        // is ever reused.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var tag = new byte[TagSize];
        // GCM does not change the length, so the ciphertext is exactly as long as the database.
        var cipher = new byte[plain.Length];
        using (var aes = new AesGcm(DeriveKey(salt), TagSize))
            aes.Encrypt(nonce, plain, cipher, tag, magic);

        // GetFullPath resolves a bare file name against the current directory, so the folder is
        // empty only for a root path.
        var folder = Path.GetDirectoryName(Path.GetFullPath(outputPath));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        using (var output = File.Create(outputPath))
        {
            output.Write(magic);
            output.Write(salt);
            output.Write(nonce);
            output.Write(tag);
            output.Write(cipher);
        }
        return new BackupResult(outputPath);
    }

    public void Restore(string backupPath)
    {
        var data = File.ReadAllBytes(backupPath);
        var magic = Encoding.UTF8.GetBytes(format.Magic);
        var header = magic.Length + SaltSize + NonceSize + TagSize;
        // The length check comes before any slicing, so a short file raises InvalidDataException
        // rather than an out-of-range error. With a 6-byte magic, the header is 6 + 16 + 12 + 16 =
        // 50 bytes.
        if (data.Length < header || !data.AsSpan(0, magic.Length).SequenceEqual(magic))
            throw new InvalidDataException($"バックアップファイルの形式が違います（{format.Magic} ではありません）。");

        var salt = data.AsSpan(magic.Length, SaltSize);
        var nonce = data.AsSpan(magic.Length + SaltSize, NonceSize);
        var tag = data.AsSpan(magic.Length + SaltSize + NonceSize, TagSize);
        var cipher = data.AsSpan(header);
        var plain = new byte[cipher.Length];
        try
        {
            using var aes = new AesGcm(DeriveKey(salt.ToArray()), TagSize);
            // A tag mismatch occurs both for a damaged file and for a key derived on another
            // machine or under another user name, since both change the result.
            aes.Decrypt(nonce, cipher, tag, plain, magic);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new InvalidDataException("バックアップを復号できません（別の端末で作成されたか、ファイルが壊れています）。");
        }

        var folder = Path.GetDirectoryName(Path.GetFullPath(databasePath));
        if (!string.IsNullOrEmpty(folder)) Directory.CreateDirectory(folder);
        // Writing to a side file first means a failure during the write leaves the current
        // database untouched; the move then replaces it.
        var temp = databasePath + ".restoring";
        File.WriteAllBytes(temp, plain);
        File.Move(temp, databasePath, overwrite: true);
    }

    /// <summary>
    /// The 32-byte output gives an AES-256 key, bound to this machine and user name and to the
    /// format's Magic.
    /// </summary>
    private byte[] DeriveKey(byte[] salt) => HKDF.DeriveKey(HashAlgorithmName.SHA256,
        Encoding.UTF8.GetBytes(Environment.MachineName + "|" + Environment.UserName), 32, salt, Encoding.UTF8.GetBytes(format.Magic));
}

public sealed class CreateBackupUseCase(IApplicationBackupService backup)
{
    public BackupResult Execute(string outputPath) => backup.CreateBackup(outputPath);
}

public sealed class RestoreBackupUseCase(IApplicationBackupService backup)
{
    public void Execute(string backupPath) => backup.Restore(backupPath);
}
