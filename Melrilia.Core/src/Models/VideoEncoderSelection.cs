/*
 * Lists the video encoder choices that a recording's settings can hold.
 */
namespace Melrilia.Core.Models;

public enum VideoEncoderSelection
{
    Auto,
    Hevc,
    H264,
    Software,
}
