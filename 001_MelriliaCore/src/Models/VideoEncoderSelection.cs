using Melrilia.Core.Diagnostics;
using Melrilia.Core.Paths;

namespace Melrilia.Core.Models;

public enum VideoEncoderSelection
{
    /// <summary>
    /// First member, so an unset or default value means Auto.
    /// </summary>
    Auto,
    HevcHardware,
    H264Hardware,
    Software,
}
