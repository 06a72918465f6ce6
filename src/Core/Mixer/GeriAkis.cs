namespace CynoBex.Core.Mixer;

/// <summary>
/// Arama konuklarına giden geri akış: program ya da önizleme kanalının CPU önizleme karesi JPEG
/// olarak okunur; Son, son isteğin zamanıdır (Environment.TickCount64) ve uzun süre istenmeyen
/// akış bırakılır.
/// </summary>
public sealed class GeriAkis
{
    public required KareJpeg Kare { get; init; }
    public long Son { get; set; }
}
