// Stand-in for RecordKit's recording quality levels.
namespace RecordKit.Recorders;

public enum QualityLevel
{
    Low,
    Medium,
    High,
    Ultra,
}
