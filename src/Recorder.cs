/*
 * Builds and runs a DirectShow capture graph on a dedicated STA thread and records the capture
 * device's VBI stream into a file. A crossbar is routed from its composite input to its video
 * decoder output, which feeds the capture filter. The capture filter's VBI pin passes through a
 * Sample Grabber, whose callback receives every buffer, into a Null Renderer. The graph runs
 * independently of recording: BeginRecording and StopRecording only set or clear the file name the
 * callback checks, while FrameReceived fires for every buffer. Callers start with StartGraph and
 * end with StopGraph.
 */
using DirectShowLib;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;

namespace VBIRecorder
{
    public class Recorder
    {
        private IGraphBuilder graphBuilder;
        private IMediaControl mediaControl;
        private IMediaEvent mediaEvent;
        private Thread captureThread;
        /// <summary>
        /// Set by StopGraph from another thread; volatile so the graph loop sees the change on its
        /// next pass.
        /// </summary>
        private volatile bool stopGraphRequested;
        /// <summary>
        /// Restarted by BeginRecording and read by the graph thread for the elapsed reports.
        /// </summary>
        private readonly Stopwatch recordingStopwatch = new Stopwatch();

        // Non-null while actively writing a recording
        private volatile string recordingFilename;

        public event Action<string> StatusMessage;
        public event Action<TimeSpan> ElapsedUpdated;
        public event Action<string> ErrorOccurred;
        public event Action RecordingStopped;
        public event Action<byte[]> FrameReceived;

        public bool Debug { get; set; }

        // Start the capture graph (runs continuously, ready for recording or playback)
        public void StartGraph(bool debug)
        {
            Debug = debug;
            stopGraphRequested = false;
            // COM objects created on this thread live in its STA. It is a background thread, so it
            // does not keep the process alive.
            captureThread = new Thread(RunGraph);
            captureThread.SetApartmentState(ApartmentState.STA);
            captureThread.IsBackground = true;
            captureThread.Start();
        }

        // Begin writing frames to filename
        public void BeginRecording(string filename)
        {
            // The callback opens the file in append mode, so recording to an existing file adds to
            // its end rather than replacing it.
            recordingFilename = filename;
            recordingStopwatch.Restart();
        }

        /// <summary>
        /// Clearing the name stops writing from the next buffer on; a buffer already being written
        /// finishes. RecordingStopped is raised on the calling thread on every call, even when
        /// nothing was recording.
        /// </summary>
        public void StopRecording()
        {
            recordingFilename = null;
            recordingStopwatch.Stop();
            RecordingStopped?.Invoke();
        }

        /// <summary>
        /// Only sets the flag. The graph thread notices within about 100 ms, stops the graph and
        /// releases its objects itself.
        /// </summary>
        public void StopGraph()
        {
            stopGraphRequested = true;
        }

        public void DetachEvents()
        {
            StatusMessage   = null;
            ElapsedUpdated  = null;
            ErrorOccurred   = null;
            RecordingStopped = null;
            FrameReceived   = null;
        }

        /// <summary>
        /// Returns after the timeout even if the graph thread is still running, and does nothing
        /// before StartGraph has been called.
        /// </summary>
        public void WaitForStop(int timeoutMs = 3000)
        {
            captureThread?.Join(timeoutMs);
        }

        private void RunGraph()
        {
            try
            {
                // The crossbar is routed before any pins are connected, and every step goes
                // through CheckHR. The first failure ends the build: its message is sent as a
                // status, then the thrown exception reaches the catch below as ErrorOccurred.
                graphBuilder = (IGraphBuilder)new FilterGraph();

                IBaseFilter crossbarFilter = CreateFilterByName(
                    "Conexant Polaris Crossbar", FilterCategory.AMKSCrossbar);
                int hr = graphBuilder.AddFilter(crossbarFilter, "Conexant Polaris Crossbar");
                CheckHR(hr, "Failed to add Conexant Polaris Crossbar to the graph.");

                IAMCrossbar crossbar = (IAMCrossbar)crossbarFilter;
                SelectCrossbarInput(crossbar,
                    PhysicalConnectorType.Video_Composite,
                    PhysicalConnectorType.Video_VideoDecoder);

                IBaseFilter captureFilter = CreateFilterByName(
                    "Conexant Polaris Video Capture", FilterCategory.VideoInputDevice);
                hr = graphBuilder.AddFilter(captureFilter, "Conexant Polaris Video Capture");
                CheckHR(hr, "Failed to add Conexant Polaris Video Capture to the graph.");

                IBaseFilter sampleGrabber = AddSampleGrabber();

                IBaseFilter nullRenderer = (IBaseFilter)new NullRenderer();
                hr = graphBuilder.AddFilter(nullRenderer, "Null Renderer");
                CheckHR(hr, "Failed to add Null Renderer to the graph.");

                hr = graphBuilder.ConnectDirect(
                    GetPin(crossbarFilter, "0: Video Decoder Out"),
                    GetPin(captureFilter, "Analog Video In"), null);
                CheckHR(hr, "Failed to connect Conexant Polaris Crossbar and Conexant Polaris Video Capture.");

                hr = graphBuilder.ConnectDirect(
                    GetPin(captureFilter, "VBI"),
                    GetPin(sampleGrabber, "Input"), null);
                CheckHR(hr, "Failed to connect VBI pin to Sample Grabber.");

                hr = graphBuilder.ConnectDirect(
                    GetPin(sampleGrabber, "Output"),
                    GetPin(nullRenderer, "In"), null);
                CheckHR(hr, "Failed to connect Sample Grabber to Null Renderer.");

                // Both interfaces are casts of the same graph object.
                mediaControl = (IMediaControl)graphBuilder;
                mediaEvent   = (IMediaEvent)graphBuilder;

                hr = mediaControl.Run();
                CheckHR(hr, "Failed to run the graph.");

                StatusMessage?.Invoke("Ready.");

                bool graphRunning = true;
                while (graphRunning && !stopGraphRequested)
                {
                    Thread.Sleep(100);

                    // A zero timeout makes GetEvent return at once, and a result of 0 means an
                    // event was returned. The inner loop drains every queued event, freeing each
                    // one's parameters, before the next 100 ms sleep.
                    while (mediaEvent.GetEvent(out EventCode ec, out IntPtr p1, out IntPtr p2, 0) == 0)
                    {
                        if (Debug)
                            StatusMessage?.Invoke("Event received: " + ec);
                        mediaEvent.FreeEventParams(ec, p1, p2);
                        // Completion or a user abort ends the outer loop just as StopGraph does,
                        // after which the graph is stopped.
                        if (ec == EventCode.Complete || ec == EventCode.UserAbort)
                            graphRunning = false;
                    }

                    // Only send elapsed updates when actively recording
                    if (recordingFilename != null)
                        ElapsedUpdated?.Invoke(recordingStopwatch.Elapsed);
                }

                hr = mediaControl.Stop();
                CheckHR(hr, "Failed to stop the graph.");
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(ex.Message);
            }
            finally
            {
                // Runs on the graph thread after a normal stop or an error, releasing the COM
                // references and clearing the fields.
                CleanUp();
            }
        }

        private void CleanUp()
        {
            if (mediaEvent != null)   { Marshal.ReleaseComObject(mediaEvent);   mediaEvent   = null; }
            if (mediaControl != null)  { Marshal.ReleaseComObject(mediaControl);  mediaControl = null; }
            if (graphBuilder != null)  { Marshal.ReleaseComObject(graphBuilder);  graphBuilder = null; }
        }

        private void CheckHR(int hr, string msg)
        {
            // Negative HRESULTs are failures; success codes, including positive ones, pass. On
            // failure the message goes out as a status first and then the exception is thrown.
            if (hr < 0)
            {
                StatusMessage?.Invoke(msg);
                Marshal.ThrowExceptionForHR(hr);
            }
        }

        /// <summary>
        /// Provides the bind context that the moniker's BindToObject needs to create the device's
        /// filter.
        /// </summary>
        [DllImport(@"ole32.dll")]
        private static extern int CreateBindCtx(int reserved, out IBindCtx ppbc);

        /// <summary>
        /// Returns the first device in the category whose friendly name matches exactly, bound as
        /// an IBaseFilter, or null when none matches. The bind context is released whether binding
        /// succeeds or throws.
        /// </summary>
        private IBaseFilter CreateFilterByName(string filterName, Guid category)
        {
            foreach (DsDevice device in DsDevice.GetDevicesOfCat(category))
            {
                if (device.Name == filterName)
                {
                    IBaseFilter filter = null;
                    IBindCtx bindCtx = null;
                    try
                    {
                        DsError.ThrowExceptionForHR(CreateBindCtx(0, out bindCtx));
                        Guid guid = typeof(IBaseFilter).GUID;
                        device.Mon.BindToObject(bindCtx, null, ref guid, out object obj);
                        filter = (IBaseFilter)obj;
                    }
                    finally
                    {
                        if (bindCtx != null) Marshal.ReleaseComObject(bindCtx);
                    }
                    return filter;
                }
            }
            return null;
        }

        private IPin GetPin(IBaseFilter filter, string pinname)
        {
            int hr = filter.EnumPins(out IEnumPins enumPins);
            CheckHR(hr, "Can't enumerate pins");

            // No fetched count is needed for one pin at a time. The enumerator and any
            // non-matching pins are not released.
            IntPtr fetched = IntPtr.Zero;
            IPin[] pins = new IPin[1];
            // Next returns 0 only when it fetched a pin, so the loop ends at the end of the list.
            // Pin names are compared exactly and case-sensitively.
            while (enumPins.Next(1, pins, fetched) == 0)
            {
                pins[0].QueryPinInfo(out PinInfo pinInfo);
                bool found = pinInfo.name == pinname;
                // PinInfo holds a reference to the owning filter, which FreePinInfo releases.
                DsUtils.FreePinInfo(pinInfo);
                if (found)
                {
                    if (Debug) StatusMessage?.Invoke("Found pin: " + pinname);
                    try
                    {
                        // A failure while listing media types in debug mode is only reported as a
                        // warning, and the pin is still returned.
                        if (Debug) EnumeratePinMediaTypes(pins[0]);
                    }
                    catch (Exception ex)
                    {
                        StatusMessage?.Invoke("Warning: " + ex.Message);
                    }
                    return pins[0];
                }
            }
            // A negative code makes CheckHR send the message and throw, so the null return is not
            // reached.
            CheckHR(-1, "Pin not found: " + pinname);
            return null;
        }

        private IBaseFilter AddSampleGrabber()
        {
            var grabber = new SampleGrabber() as ISampleGrabber;
            IBaseFilter filter = (IBaseFilter)grabber;

            int hr = graphBuilder.AddFilter(filter, "Sample Grabber");
            CheckHR(hr, "Failed to add Sample Grabber to the graph.");

            // Mode 1 selects BufferCB, which receives a pointer to the sample data; mode 0 would
            // call SampleCB instead, which here does nothing.
            grabber.SetCallback(new SampleGrabberCallback(this), 1);
            return filter;
        }

        private class SampleGrabberCallback : ISampleGrabberCB
        {
            private readonly Recorder recorder;
            public SampleGrabberCallback(Recorder recorder) { this.recorder = recorder; }

            /// <summary>
            /// Runs on the graph's streaming thread for each sample. The native data is copied into
            /// a managed array first, because the pointer is valid only during the call.
            /// </summary>
            public int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen)
            {
                byte[] buffer = new byte[BufferLen];
                Marshal.Copy(pBuffer, buffer, 0, BufferLen);

                // Write to file only while recording
                string filename = recorder.recordingFilename;
                // The name is read once into a local, so StopRecording clearing it between this
                // check and the FileStream cannot produce a null path.
                if (filename != null)
                {
                    // Append creates the file if it is missing. Opening and closing it for every
                    // buffer means no handle stays open after StopRecording.
                    using (var fileOut = new FileStream(filename, FileMode.Append, FileAccess.Write))
                        fileOut.Write(buffer, 0, BufferLen);
                }

                // Subscribers receive the same array that was just written, on the streaming
                // thread.
                recorder.FrameReceived?.Invoke(buffer);
                // Returning 0 (S_OK) lets the graph carry on streaming.
                return 0;
            }

            public int SampleCB(double SampleTime, IMediaSample pSample) => 0;
        }

        private void EnumeratePinMediaTypes(IPin pin)
        {
            // Gives up without a message if the pin cannot enumerate its types. Each fetched type
            // is freed after it is reported.
            if (pin.EnumMediaTypes(out IEnumMediaTypes enumMediaTypes) < 0) return;

            AMMediaType[] mediaTypes = new AMMediaType[1];
            IntPtr fetched = IntPtr.Zero;
            while (enumMediaTypes.Next(1, mediaTypes, fetched) == 0)
            {
                StatusMessage?.Invoke(
                    $"Media Type: MajorType={mediaTypes[0].majorType}, SubType={mediaTypes[0].subType}");
                DsUtils.FreeAMMediaType(mediaTypes[0]);
            }
        }

        /// <summary>
        /// Picks the first input pin of inputType and the first output pin of outputType, then
        /// routes between them. get_PinCounts returns the output count first, and Route takes the
        /// output index before the input index.
        /// </summary>
        private void SelectCrossbarInput(IAMCrossbar crossbar,
            PhysicalConnectorType inputType, PhysicalConnectorType outputType)
        {
            int hr = crossbar.get_PinCounts(out int outputPins, out int inputPins);
            CheckHR(hr, "Failed to get pin counts from crossbar.");

            int inputPin = -1, outputPin = -1;

            for (int i = 0; i < inputPins; i++)
            {
                hr = crossbar.get_CrossbarPinInfo(true, i,
                    out int relPin, out PhysicalConnectorType inputTypeCandidate);
                CheckHR(hr, "Failed to get crossbar input pin info.");
                if (inputTypeCandidate == inputType) { inputPin = i; break; }
            }
            for (int i = 0; i < outputPins; i++)
            {
                hr = crossbar.get_CrossbarPinInfo(false, i,
                    out int relPin, out PhysicalConnectorType outputTypeCandidate);
                CheckHR(hr, "Failed to get crossbar output pin info.");
                if (outputTypeCandidate == outputType) { outputPin = i; break; }
            }

            // When either pin is missing, the graph build continues with whatever routing the
            // crossbar already has, after a status message.
            if (inputPin >= 0 && outputPin >= 0)
            {
                hr = crossbar.Route(outputPin, inputPin);
                CheckHR(hr, $"Failed to route input {inputPin} to output {outputPin}.");
                if (Debug)
                    StatusMessage?.Invoke($"Successfully routed input {inputPin} to output {outputPin}.");
            }
            else
            {
                StatusMessage?.Invoke("Could not find the specified input/output on the crossbar.");
            }
        }
    }
}
