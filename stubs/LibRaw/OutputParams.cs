// Working stand-in for the unserved Sdcb.LibRaw package: the processing options that
// RawContext.DcrawProcess hands to the Magick.NET decode.
namespace Sdcb.LibRaw;

public class OutputParams
{
    public bool UseCameraWb { get; set; }

    public bool HalfSize { get; set; }
}
