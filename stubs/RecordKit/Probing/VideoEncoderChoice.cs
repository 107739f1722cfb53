// Stand-in for RecordKit's resolved video encoder: which encoder a recording actually uses.
namespace RecordKit.Probing;

public enum VideoEncoderChoice
{
    Hevc,
    H264,
    Software,
}
