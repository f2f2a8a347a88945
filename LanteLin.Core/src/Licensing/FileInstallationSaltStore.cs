using System.Security.Cryptography;

namespace LanteLin.Core.Licensing;

/// <summary>
/// Persiste el soft installation salt en un archivo de texto (el propio salt, en base64). Si todavía no existe,
/// genera 32 bytes aleatorios con <see cref="RandomNumberGenerator"/>, lo guarda y lo devuelve; en sondas
/// posteriores devuelve siempre el mismo valor. Se protege de forma interna con un lock monitor para que sea
/// seguro entre hilos.
/// </summary>
public sealed class FileInstallationSaltStore : IInstallationSaltStore
{
    private readonly string _path;
    private readonly object _gate = new();

    public FileInstallationSaltStore(string filePath)
    {
        _path = filePath ?? throw new ArgumentNullException(nameof(filePath));
    }

    public string GetOrCreateSalt()
    {
        // The lock covers only this instance; two stores on the same path, or two processes, can
        // still each create a salt.
        lock (_gate)
        {
            if (File.Exists(_path))
            {
                // Trimmed so a trailing newline added by hand does not alter the salt; a
                // whitespace-only file is treated as missing and overwritten.
                var existing = File.ReadAllText(_path).Trim();
                if (!string.IsNullOrWhiteSpace(existing))
                    return existing;
            }

            // 32 random bytes encode to a 44-character base64 string.
            var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // Overwrites any existing blank file; IO failures propagate to the caller.
            File.WriteAllText(_path, salt);
            return salt;
        }
    }
}
