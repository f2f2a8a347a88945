namespace LanteLin.Core.Settings;

/// <summary>
/// Kryteria pojedynczego skanowania.
/// </summary>
public sealed record ScanSettings
{
    /// <summary>Maksymalna głębokość zejścia do drzewa.</summary>
    public int ScanMaxDepth { get; init; } = 32;

    /// <summary>Maksymalna liczba obejrzanych obiektów drzewa.</summary>
    public long ScanMaxFiles { get; init; } = 1_000_000;

    /// <summary>Czy pominąć pliki przekraczające <see cref="MaxFileSizeBytes"/>.</summary>
    public bool SkipLargeFiles { get; init; } = true;

    /// <summary>Próg rozmiaru pominięcia, w bajtach.</summary>
    public long MaxFileSizeBytes { get; init; } = 64 * 1024 * 1024;
}
