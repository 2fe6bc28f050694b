// Stand-in for the DirectShow filter graph manager. FilterGraph is a COM class as in the real
// library, so that Marshal.ReleaseComObject works on it under Mono: creating it calls
// CoCreateInstance, which the native stand-in ole32.c hands on to the factory registered here.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    [ComImport, Guid("e436ebb3-524f-11ce-9f53-0020af0ba770")]
    public class FilterGraph
    {
    }

    internal class FilterGraphImplementation : IGraphBuilder, IMediaControl, IMediaEvent
    {
        private const int E_POINTER = unchecked((int)0x80004003);
        private const int E_ABORT = unchecked((int)0x80004004);
        private const int VFW_E_ALREADY_CONNECTED = unchecked((int)0x80040204);
        private const int VFW_E_INVALID_DIRECTION = unchecked((int)0x80040208);

        private readonly List<Filter> filters = new List<Filter>();

        public int AddFilter(IBaseFilter pFilter, string pName)
        {
            if (!(pFilter is Filter filter))
                return E_POINTER;
            filters.Add(filter);
            return 0;
        }

        public int ConnectDirect(IPin ppinOut, IPin ppinIn, AMMediaType pmt)
        {
            if (!(ppinOut is Pin output) || !(ppinIn is Pin input))
                return E_POINTER;
            if (!output.IsOutput || input.IsOutput)
                return VFW_E_INVALID_DIRECTION;
            if (output.Peer != null || input.Peer != null)
                return VFW_E_ALREADY_CONNECTED;
            output.Peer = input;
            input.Peer = output;
            return 0;
        }

        // Filters start in the order they were added, so that the crossbar has its signal before
        // the capture filter asks for it, and stop in the reverse order.
        public int Run()
        {
            for (int i = 0; i < filters.Count; i++)
            {
                int hr = filters[i].Run();
                if (hr < 0)
                {
                    for (int j = i - 1; j >= 0; j--)
                        filters[j].Stop();
                    return hr;
                }
            }
            return 0;
        }

        public int Stop()
        {
            for (int i = filters.Count - 1; i >= 0; i--)
                filters[i].Stop();
            return 0;
        }

        // The stand-in card raises no events, so the queue is always empty and no wait is made.
        public int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout)
        {
            lEventCode = 0;
            lParam1 = lParam2 = IntPtr.Zero;
            return E_ABORT;
        }

        public int FreeEventParams(EventCode lEventCode, IntPtr lParam1, IntPtr lParam2) => 0;
    }

    internal static class ClassFactory
    {
        private const int REGDB_E_CLASSNOTREG = unchecked((int)0x80040154);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int CreateInstance(ref Guid clsid, ref Guid iid, out IntPtr ppv);

        // Held here so that the delegate the native side calls is never collected.
        private static readonly CreateInstance create = Create;

        [DllImport("ole32.dll")]
        private static extern void RegisterClassFactory(CreateInstance factory);

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register() => RegisterClassFactory(create);

        private static int Create(ref Guid clsid, ref Guid iid, out IntPtr ppv)
        {
            ppv = IntPtr.Zero;
            if (clsid != typeof(FilterGraph).GUID)
                return REGDB_E_CLASSNOTREG;
            IntPtr unknown = Marshal.GetIUnknownForObject(new FilterGraphImplementation());
            try
            {
                return Marshal.QueryInterface(unknown, ref iid, out ppv);
            }
            finally
            {
                Marshal.Release(unknown);
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    // net48 lacks this attribute; the compiler needs only its name.
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    internal sealed class ModuleInitializerAttribute : Attribute
    {
    }
}
