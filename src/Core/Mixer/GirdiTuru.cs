/*
 * Lists input kinds; with no explicit values, each member's number follows declaration order from
 * zero.
 */
namespace CynoBex.Core.Mixer;

public enum GirdiTuru
{
    Video,
    Image,
    Colour,
    Blank,
    Audio,
    NDI,
    OMT,
    Camera,
    Stream,
    Browser,
    List,
    Photos,
    Title,
    Output,
    Preview,
    AudioInput,
    Desktop,
    ImageSequence,
    VideoDelay,
    PowerPoint,
    Virtual,
    Mix,
    VirtualSet,
    Telestrator,
}
