// Stand-in for the DirectShow filters that VBIRecorder builds its graph from: the August VGB100
// card's crossbar and video capture filter, the sample grabber and the null renderer. The card's
// signal is the raw file named by the environment setting VBI_INPUT, on its composite jack.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DirectShowLib
{
    /// <summary>
    /// A filter of the stand-in graph: its pins, and what the graph calls on it. Samples are
    /// pushed from an output pin to the input pin it is joined to.
    /// </summary>
    public abstract class Filter : IBaseFilter
    {
        internal readonly List<Pin> Pins = new List<Pin>();

        internal Filter() { }

        internal Pin AddPin(string name, bool isOutput, params AMMediaType[] mediaTypes)
        {
            var pin = new Pin(this, name, isOutput, mediaTypes);
            Pins.Add(pin);
            return pin;
        }

        public int EnumPins(out IEnumPins ppEnum)
        {
            ppEnum = new PinEnumerator(Pins);
            return 0;
        }

        internal virtual int Run() => 0;

        internal virtual void Stop() { }

        internal virtual void Receive(Pin input, byte[] sample, double time) { }
    }

    internal class Pin : IPin
    {
        internal readonly Filter Owner;
        internal readonly string Name;
        internal readonly bool IsOutput;
        private readonly AMMediaType[] mediaTypes;
        internal Pin Peer;

        internal Pin(Filter owner, string name, bool isOutput, AMMediaType[] mediaTypes)
        {
            Owner = owner;
            Name = name;
            IsOutput = isOutput;
            this.mediaTypes = mediaTypes;
        }

        public int QueryPinInfo(out PinInfo pInfo)
        {
            pInfo = new PinInfo { name = Name };
            return 0;
        }

        public int EnumMediaTypes(out IEnumMediaTypes ppEnum)
        {
            ppEnum = new MediaTypeEnumerator(mediaTypes);
            return 0;
        }

        internal void Deliver(byte[] sample, double time) => Peer?.Owner.Receive(Peer, sample, time);
    }

    internal class ListEnumerator<T>
    {
        private readonly IList<T> items;
        private int position;

        internal ListEnumerator(IList<T> items) { this.items = items; }

        // S_OK when all that was asked for is given, S_FALSE when the list ends first.
        public int Next(int count, T[] into, IntPtr fetched)
        {
            int n = 0;
            for (; n < count && position < items.Count; n++)
                into[n] = items[position++];
            if (fetched != IntPtr.Zero)
                Marshal.WriteInt32(fetched, n);
            return n == count ? 0 : 1;
        }
    }

    internal class PinEnumerator : ListEnumerator<IPin>, IEnumPins
    {
        internal PinEnumerator(List<Pin> pins) : base(pins.ConvertAll(p => (IPin)p)) { }
    }

    internal class MediaTypeEnumerator : ListEnumerator<AMMediaType>, IEnumMediaTypes
    {
        internal MediaTypeEnumerator(AMMediaType[] mediaTypes) : base(mediaTypes) { }
    }

    internal static class MediaTypes
    {
        private static readonly Guid AnalogVideo = new Guid("0482dde1-7817-11cf-8a03-00aa006ecbb8");
        private static readonly Guid AnalogVideo_PAL_B = new Guid("0482dde5-7817-11cf-8a03-00aa006ecbb8");
        private static readonly Guid VBI = new Guid("f72a76e1-eb0a-11d0-ace4-0000c0cc16ba");
        private static readonly Guid RAW8 = new Guid("ca20d9a0-3e3e-11d1-9bd7-0000f81ef8e6");

        internal static AMMediaType PalVideo => new AMMediaType { majorType = AnalogVideo, subType = AnalogVideo_PAL_B };
        internal static AMMediaType RawVbi => new AMMediaType { majorType = VBI, subType = RAW8 };
    }

    /// <summary>
    /// The card's crossbar: an S-Video and a composite jack, of which one at a time is routed to
    /// the video decoder. At power-on the S-Video jack is routed, and only the composite jack
    /// carries the VBI_INPUT signal.
    /// </summary>
    internal class CrossbarFilter : Filter, IAMCrossbar
    {
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private static readonly PhysicalConnectorType[] inputs =
            { PhysicalConnectorType.Video_SVideo, PhysicalConnectorType.Video_Composite };
        private static readonly PhysicalConnectorType[] outputs = { PhysicalConnectorType.Video_VideoDecoder };

        // The input routed to each output.
        private readonly int[] routing = { 0 };
        private FileStream signal;

        internal CrossbarFilter()
        {
            AddPin("0: Video SVideo In", false, MediaTypes.PalVideo);
            AddPin("1: Video Composite In", false, MediaTypes.PalVideo);
            AddPin("0: Video Decoder Out", true, MediaTypes.PalVideo);
        }

        public int get_PinCounts(out int OutputPinCount, out int InputPinCount)
        {
            OutputPinCount = outputs.Length;
            InputPinCount = inputs.Length;
            return 0;
        }

        public int get_CrossbarPinInfo(bool IsInputPin, int PinIndex, out int PinIndexRelated, out PhysicalConnectorType PhysicalType)
        {
            PhysicalConnectorType[] types = IsInputPin ? inputs : outputs;
            // No jack has a related audio pin.
            PinIndexRelated = -1;
            PhysicalType = PinIndex >= 0 && PinIndex < types.Length ? types[PinIndex] : 0;
            return PhysicalType == 0 ? E_INVALIDARG : 0;
        }

        public int Route(int OutputPinIndex, int InputPinIndex)
        {
            if (OutputPinIndex < 0 || OutputPinIndex >= outputs.Length || InputPinIndex < 0 || InputPinIndex >= inputs.Length)
                return E_INVALIDARG;
            routing[OutputPinIndex] = InputPinIndex;
            return 0;
        }

        internal override int Run()
        {
            string path = Environment.GetEnvironmentVariable("VBI_INPUT");
            if (string.IsNullOrEmpty(path))
                return 0;
            try
            {
                signal = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return 0;
            }
            catch (Exception ex)
            {
                return Marshal.GetHRForException(ex);
            }
        }

        internal override void Stop()
        {
            signal?.Dispose();
            signal = null;
        }

        /// <summary>
        /// The next sample of the signal on the jack routed to the output pin: the VBI_INPUT file
        /// sample by sample, started again at its end, where a trailing part shorter than a sample
        /// is dropped. Any other jack, and no file, give zero bytes.
        /// </summary>
        internal byte[] ReadSignal(Pin output, int length)
        {
            var sample = new byte[length];
            int outputIndex = Pins.IndexOf(output) - inputs.Length;
            if (signal == null || inputs[routing[outputIndex]] != PhysicalConnectorType.Video_Composite)
                return sample;
            if (signal.Read(sample, 0, length) < length)
            {
                signal.Position = 0;
                if (signal.Read(sample, 0, length) < length)
                    Array.Clear(sample, 0, length);
            }
            return sample;
        }
    }

    /// <summary>
    /// The card's video capture filter: takes the decoder's signal on "Analog Video In" and sends
    /// its VBI part, 50 samples a second of 18 lines of 1440 bytes, out of the "VBI" pin.
    /// </summary>
    internal class CaptureFilter : Filter
    {
        internal const int SampleSize = 18 * 1440;
        private const int SamplesPerSecond = 50;
        private readonly Pin analogIn;
        private readonly Pin vbi;
        private Thread stream;
        private volatile bool stopping;

        internal CaptureFilter()
        {
            analogIn = AddPin("Analog Video In", false, MediaTypes.PalVideo);
            vbi = AddPin("VBI", true, MediaTypes.RawVbi);
        }

        internal override int Run()
        {
            stopping = false;
            stream = new Thread(Stream) { IsBackground = true };
            stream.Start();
            return 0;
        }

        internal override void Stop()
        {
            stopping = true;
            stream?.Join();
            stream = null;
        }

        private void Stream()
        {
            var clock = Stopwatch.StartNew();
            for (long n = 0; !stopping; n++)
            {
                Pin source = analogIn.Peer;
                byte[] sample = (source?.Owner as CrossbarFilter)?.ReadSignal(source, SampleSize) ?? new byte[SampleSize];
                vbi.Deliver(sample, (double)n / SamplesPerSecond);

                long wait = (n + 1) * 1000 / SamplesPerSecond - clock.ElapsedMilliseconds;
                if (wait > 0)
                    Thread.Sleep((int)wait);
            }
        }
    }

    /// <summary>
    /// Hands each sample that reaches "Input" to the callback, then sends it on from "Output".
    /// </summary>
    public class SampleGrabber : Filter, ISampleGrabber
    {
        private readonly Pin output;
        private ISampleGrabberCB callback;
        private int whichMethod;

        // Set up for raw VBI, the media type a caller would otherwise set with SetMediaType.
        public SampleGrabber()
        {
            AddPin("Input", false, MediaTypes.RawVbi);
            output = AddPin("Output", true, MediaTypes.RawVbi);
        }

        public int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback)
        {
            callback = pCallback;
            whichMethod = WhichMethodToCallback;
            return 0;
        }

        // Only mode 1, BufferCB, is served: mode 0 would need a media sample, which the stand-in
        // does not make.
        internal override void Receive(Pin input, byte[] sample, double time)
        {
            if (callback != null && whichMethod == 1)
            {
                GCHandle pinned = GCHandle.Alloc(sample, GCHandleType.Pinned);
                try
                {
                    callback.BufferCB(time, pinned.AddrOfPinnedObject(), sample.Length);
                }
                catch (Exception)
                {
                    // COM turns a callback's exception into a failing HRESULT, which the grabber
                    // ignores; the stream goes on.
                }
                finally
                {
                    pinned.Free();
                }
            }
            output.Deliver(sample, time);
        }
    }

    /// <summary>
    /// Takes samples of any media type on "In" and drops them.
    /// </summary>
    public class NullRenderer : Filter
    {
        public NullRenderer()
        {
            AddPin("In", false);
        }
    }
}
