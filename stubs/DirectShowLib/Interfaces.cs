// Stand-in for the DirectShowLib interop library: the DirectShow interfaces, enums and structures
// that VBIRecorder calls, with only the members it calls. The DirectShow runtime and the August
// VGB100 card are not on this machine; Filters.cs and FilterGraph.cs do their work instead.
using System;
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    public enum EventCode
    {
        Complete = 0x01,
        UserAbort = 0x02
    }

    public enum PhysicalConnectorType
    {
        Video_Composite = 2,
        Video_SVideo,
        Video_VideoDecoder = 0x1000
    }

    public struct PinInfo
    {
        public string name;
    }

    /// <summary>
    /// Only the major type and subtype are kept here. DirectShowLib's AMMediaType also carries the
    /// format type, sample size and format block, so a media type in this stub has no format to
    /// read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class AMMediaType
    {
        public Guid majorType;
        public Guid subType;
    }

    [ComImport, Guid("56a868a9-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IGraphBuilder
    {
        [PreserveSig]
        int AddFilter([In] IBaseFilter pFilter, [In, MarshalAs(UnmanagedType.LPWStr)] string pName);

        [PreserveSig]
        int ConnectDirect([In] IPin ppinOut, [In] IPin ppinIn, [In, MarshalAs(UnmanagedType.LPStruct)] AMMediaType pmt);
    }

    [ComImport, Guid("56a868b1-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaControl
    {
        [PreserveSig]
        int Run();

        [PreserveSig]
        int Stop();
    }

    [ComImport, Guid("56a868b6-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaEvent
    {
        [PreserveSig]
        int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout);

        [PreserveSig]
        int FreeEventParams(EventCode lEventCode, IntPtr lParam1, IntPtr lParam2);
    }

    [ComImport, Guid("56a86895-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IBaseFilter
    {
        [PreserveSig]
        int EnumPins(out IEnumPins ppEnum);
    }

    [ComImport, Guid("56a86891-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IPin
    {
        [PreserveSig]
        int QueryPinInfo(out PinInfo pInfo);

        [PreserveSig]
        int EnumMediaTypes(out IEnumMediaTypes ppEnum);
    }

    [ComImport, Guid("56a86892-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumPins
    {
        [PreserveSig]
        int Next(int cPins, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IPin[] ppPins, IntPtr pcFetched);
    }

    [ComImport, Guid("89c31040-846b-11ce-97d3-00aa0055595a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumMediaTypes
    {
        [PreserveSig]
        int Next(int cMediaTypes, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] AMMediaType[] ppMediaTypes, IntPtr pcFetched);
    }

    [ComImport, Guid("c6e13380-30ac-11d0-a18c-00a0c9118956"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IAMCrossbar
    {
        [PreserveSig]
        int get_PinCounts(out int OutputPinCount, out int InputPinCount);

        [PreserveSig]
        int Route(int OutputPinIndex, int InputPinIndex);

        [PreserveSig]
        int get_CrossbarPinInfo([MarshalAs(UnmanagedType.Bool)] bool IsInputPin, int PinIndex,
            out int PinIndexRelated, out PhysicalConnectorType PhysicalType);
    }

    /// <summary>
    /// This interface has no members here, so a sample passed to SampleCB exposes nothing.
    /// DirectShowLib's IMediaSample has buffer, length and time methods.
    /// </summary>
    [ComImport, Guid("56a8689a-0ad4-11ce-b03a-0020af0ba770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IMediaSample
    {
    }

    [ComImport, Guid("6b652fff-11fe-4fce-92ad-0266b5d7c78f"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISampleGrabber
    {
        [PreserveSig]
        int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
    }

    [ComImport, Guid("0579154a-2b53-4994-b0d0-e773148eff85"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISampleGrabberCB
    {
        [PreserveSig]
        int SampleCB(double SampleTime, IMediaSample pSample);

        [PreserveSig]
        int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }
}
