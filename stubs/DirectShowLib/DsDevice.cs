// Stand-in for DirectShowLib's device enumeration and helpers. The one device on this machine is
// the August VGB100 card of Filters.cs: its crossbar and its video capture filter.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    public static class FilterCategory
    {
        public static readonly Guid AMKSCrossbar = new Guid("a799a801-a46d-11d0-a18c-00a02401dcd4");
        public static readonly Guid VideoInputDevice = new Guid("860bb310-5d01-11d0-bd3b-00a0c911ce86");
    }

    public class DsDevice
    {
        public string Name { get; }
        public DeviceMoniker Mon { get; }

        private DsDevice(string name, Func<IBaseFilter> createFilter)
        {
            Name = name;
            Mon = new DeviceMoniker(createFilter);
        }

        public static DsDevice[] GetDevicesOfCat(Guid category)
        {
            if (category == FilterCategory.AMKSCrossbar)
                return new[] { new DsDevice("Conexant Polaris Crossbar", () => new CrossbarFilter()) };
            if (category == FilterCategory.VideoInputDevice)
                return new[] { new DsDevice("Conexant Polaris Video Capture", () => new CaptureFilter()) };
            return new DsDevice[0];
        }
    }

    /// <summary>
    /// The device's moniker, reduced to the one call that binds it: each bind makes a new filter
    /// for the device.
    /// </summary>
    public class DeviceMoniker
    {
        private readonly Func<IBaseFilter> createFilter;

        internal DeviceMoniker(Func<IBaseFilter> createFilter) { this.createFilter = createFilter; }

        public void BindToObject(IBindCtx pbc, IMoniker pmkToLeft, ref Guid riidResult, out object ppvResult)
        {
            ppvResult = createFilter();
        }
    }

    public static class DsError
    {
        public static void ThrowExceptionForHR(int hr)
        {
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
        }
    }

    /// <summary>
    /// The stand-in's pin infos and media types hold no COM reference and no unmanaged block, so
    /// there is nothing for these to free.
    /// </summary>
    public static class DsUtils
    {
        public static void FreePinInfo(PinInfo pinInfo) { }

        public static void FreeAMMediaType(AMMediaType mediaType) { }
    }
}
