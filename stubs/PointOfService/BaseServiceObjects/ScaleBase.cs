// Stand-in for Microsoft.PointOfService.BaseServiceObjects.ScaleBase (POS for .NET SDK): the base class of a scale
// service object; the service object implements the scale, the base checks the device state.
namespace Microsoft.PointOfService.BaseServiceObjects
{
    public abstract class ScaleBase : Scale
    {
        /// <summary>Zeroing needs the scale claimed and enabled.</summary>
        public override void ZeroScale()
        {
            VerifyState(true, true);
        }
    }
}
