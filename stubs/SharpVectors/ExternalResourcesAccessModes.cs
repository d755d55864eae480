// Working stand-in for the unserved SharpVectors package: how an SVG's external resources are treated.
namespace SharpVectors.Dom;

public enum ExternalResourcesAccessModes
{
    Allow,
    Ignore,
    ThrowError,
}
