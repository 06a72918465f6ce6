/*
 * Points one layer slot at an input by its Guid, with visibility and view.
 */
namespace CynoBex.Core.Mixer;

public sealed class GirdiKatmani
{
    public Guid Girdi { get; set; }
    public bool Acik { get; set; } = true;
    public Gorunum Gorunum { get; set; } = new();
}
