// Part of the stand-in of the Robobase host geometry: the Norvilin.Robobase.GeometryExtension namespace.
namespace Norvilin.Robobase.GeometryExtension
{
    /// <summary>
    /// The component library imports this namespace (AckermanParticleFilter, DifferenceParticleFilter) but
    /// calls nothing from it; the class only makes the namespace exist.
    /// </summary>
    public static class GeometryExtension
    {
    }
}
