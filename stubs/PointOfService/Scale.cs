// Stand-in for Microsoft.PointOfService.Scale (POS for .NET SDK): the scale device class as an application uses it.
namespace Microsoft.PointOfService
{
    public abstract class Scale : PosCommon
    {
        public abstract bool CapPriceCalculating { get; }

        public abstract decimal SalesPrice { get; }

        public abstract decimal ScaleLiveWeight { get; }

        public abstract decimal TareWeight { get; set; }

        public abstract decimal UnitPrice { get; set; }

        public abstract void DisplayText(string data);

        public abstract decimal ReadWeight(int timeout);

        public abstract void ZeroScale();
    }
}
