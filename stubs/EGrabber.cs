// Stand-in for the Euresys eGrabber SDK (namespace Euresys.EGrabber), a frame grabber device: the .cti
// file is read as the list of connected cameras, one per line: "DeviceUserID InterfaceIndex DeviceIndex
// IpAddress Width Height". While a grabber is started, its camera fills a free buffer every 5 ms with
// frame n, pixel (x, y) = (x + y + n) mod 256, and ProcessEventsAsync hands the filled buffers to the
// registered callback. Only the members the plug-in calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Euresys.EGrabber
{
    public enum EventType { NewBuffer, ANY }

    public enum STREAM_INFO_CMD { STREAM_INFO_NUM_AWAIT_DELIVERY }

    public class EGenTL : IDisposable
    {
        internal List<EGrabberInfo> Cameras { get; } = new List<EGrabberInfo>();

        /// <summary>
        /// Throws when the .cti file is missing.
        /// </summary>
        public EGenTL(string ctiPath)
        {
            foreach (var line in File.ReadAllLines(ctiPath))
            {
                var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 6)
                {
                    Cameras.Add(new EGrabberInfo
                    {
                        DeviceUserID = parts[0],
                        InterfaceIndex = int.Parse(parts[1]),
                        DeviceIndex = int.Parse(parts[2]),
                        IpAddress = parts[3],
                        Width = ulong.Parse(parts[4]),
                        Height = ulong.Parse(parts[5]),
                    });
                }
            }
        }

        public void Dispose()
        {
        }
    }

    public class EGrabberInfo
    {
        public string DeviceUserID { get; internal set; }
        public int InterfaceIndex { get; internal set; }
        public int DeviceIndex { get; internal set; }
        internal string IpAddress { get; set; }
        internal ulong Width { get; set; }
        internal ulong Height { get; set; }
    }

    public class EGrabberDiscovery : IDisposable
    {
        private readonly EGenTL _GenTL;

        public EGrabberDiscovery(EGenTL genTL)
        {
            _GenTL = genTL;
        }

        public List<EGrabberInfo> EGrabbers { get; } = new List<EGrabberInfo>();
        public int CameraCount => EGrabbers.Count;

        public void Discover(bool findCameras)
        {
            EGrabbers.Clear();
            EGrabbers.AddRange(_GenTL.Cameras);
        }

        public void Dispose()
        {
            EGrabbers.Clear();
        }
    }

    /// <summary>
    /// The features of one module; Get of a feature that was never set throws, as for a missing feature.
    /// </summary>
    public class FeatureModule
    {
        private readonly Dictionary<string, object> _Features = new Dictionary<string, object>();
        private readonly EGrabber _Grabber;

        internal FeatureModule(EGrabber grabber)
        {
            _Grabber = grabber;
        }

        public T Get<T>(string feature)
        {
            lock (_Features)
            {
                return (T)Convert.ChangeType(_Features[feature], typeof(T));
            }
        }

        public void Set<T>(string feature, T value)
        {
            lock (_Features)
            {
                _Features[feature] = value;
            }
        }

        /// <summary>
        /// STREAM_INFO_NUM_AWAIT_DELIVERY: the filled buffers waiting for delivery.
        /// </summary>
        public T GetInfo<T>(STREAM_INFO_CMD cmd)
        {
            return (T)Convert.ChangeType(_Grabber.AwaitDeliveryCount(), typeof(T));
        }
    }

    public class NewBufferData
    {
        internal IntPtr Memory { get; set; }
    }

    public class EGrabber : IDisposable
    {
        private readonly object _Lock = new object();
        private readonly List<IntPtr> _Buffers = new List<IntPtr>();
        private readonly Queue<IntPtr> _FreeBuffers = new Queue<IntPtr>();
        private readonly Queue<IntPtr> _FilledBuffers = new Queue<IntPtr>();
        private Action<EGrabber, NewBufferData> _Callback;
        private bool _IsEventEnabled;
        private Thread _Camera;
        private volatile bool _IsStarted;
        private int _FrameCount;

        public EGrabber(EGrabberInfo info)
        {
            Interface = new FeatureModule(this);
            Device = new FeatureModule(this);
            Remote = new FeatureModule(this);
            Stream = new FeatureModule(this);

            Interface.Set("InterfaceID", "Interface" + info.InterfaceIndex);
            Interface.Set("DeviceCurrentIPAddress", info.IpAddress);
            Device.Set("DeviceID", "Device" + info.DeviceIndex);
            Remote.Set("Width", info.Width);
            Remote.Set("Height", info.Height);
            Stream.Set("PixelSize", 8UL);
            Stream.Set("PixelComponentCount", 1UL);
        }

        public FeatureModule Interface { get; }
        public FeatureModule Device { get; }
        public FeatureModule Remote { get; }
        public FeatureModule Stream { get; }

        private int Width => (int)Remote.Get<ulong>("Width");
        private int Height => (int)Remote.Get<ulong>("Height");

        public void ReallocBuffers(uint count)
        {
            lock (_Lock)
            {
                FreeBuffers();
                for (int i = 0; i < count; i++)
                {
                    var memory = Marshal.AllocHGlobal(Width * Height);
                    _Buffers.Add(memory);
                    _FreeBuffers.Enqueue(memory);
                }
            }
        }

        public void RegisterEventCallback<TData>(Action<EGrabber, TData> callback) where TData : NewBufferData
        {
            _Callback = (grabber, data) => callback(grabber, (TData)data);
        }

        public void EnableEvent(EventType eventType) => _IsEventEnabled = true;

        public void DisableEvent(EventType eventType) => _IsEventEnabled = false;

        /// <summary>
        /// The filled buffers waiting for delivery go back to the free ones.
        /// </summary>
        public void FlushEvent(EventType eventType)
        {
            lock (_Lock)
            {
                while (_FilledBuffers.Count > 0)
                {
                    _FreeBuffers.Enqueue(_FilledBuffers.Dequeue());
                }
            }
        }

        public void Start(ulong frameCount)
        {
            _IsStarted = true;
            _Camera = new Thread(RunCamera) { IsBackground = true };
            _Camera.Start();
        }

        public void Stop()
        {
            _IsStarted = false;
            _Camera?.Join();
            _Camera = null;
        }

        /// <summary>
        /// Hands each filled buffer to the callback while the event is enabled, until the token is cancelled.
        /// </summary>
        public Task ProcessEventsAsync(EventType eventType, CancellationToken token)
        {
            return Task.Run(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    var data = _IsEventEnabled ? TakeFilledBuffer() : null;
                    if (data == null)
                    {
                        Thread.Sleep(1);
                        continue;
                    }
                    _Callback?.Invoke(this, data);
                }
            });
        }

        public void Dispose()
        {
            Stop();
            lock (_Lock)
            {
                FreeBuffers();
            }
        }

        internal int AwaitDeliveryCount()
        {
            lock (_Lock)
            {
                return _FilledBuffers.Count;
            }
        }

        internal NewBufferData TakeFilledBuffer()
        {
            lock (_Lock)
            {
                return _FilledBuffers.Count > 0 ? new NewBufferData { Memory = _FilledBuffers.Dequeue() } : null;
            }
        }

        internal void Push(IntPtr memory)
        {
            lock (_Lock)
            {
                if (_Buffers.Contains(memory))
                {
                    _FreeBuffers.Enqueue(memory);
                }
            }
        }

        /// <summary>
        /// The camera: a frame every 5 ms into a free buffer; none free, the frame is lost.
        /// </summary>
        private void RunCamera()
        {
            while (_IsStarted)
            {
                Thread.Sleep(5);
                lock (_Lock)
                {
                    if (_FreeBuffers.Count == 0)
                    {
                        continue;
                    }

                    var memory = _FreeBuffers.Dequeue();
                    var row = new byte[Width];
                    for (int y = 0; y < Height; y++)
                    {
                        for (int x = 0; x < Width; x++)
                        {
                            row[x] = (byte)((x + y + _FrameCount) % 256);
                        }
                        Marshal.Copy(row, 0, memory + y * Width, Width);
                    }
                    _FrameCount++;
                    _FilledBuffers.Enqueue(memory);
                }
            }
        }

        private void FreeBuffers()
        {
            _Buffers.ForEach(Marshal.FreeHGlobal);
            _Buffers.Clear();
            _FreeBuffers.Clear();
            _FilledBuffers.Clear();
        }
    }

    public class Buffer : IDisposable
    {
        private readonly EGrabber _Grabber;

        public Buffer(EGrabber grabber, NewBufferData data)
        {
            _Grabber = grabber;
            Pixels = data.Memory;
        }

        public IntPtr Pixels { get; }

        /// <summary>
        /// Gives the buffer back to the grabber to be filled again.
        /// </summary>
        public void Push() => _Grabber.Push(Pixels);

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Takes one filled buffer, waiting up to the time-out, and gives it back on Dispose.
    /// </summary>
    public class ScopedBuffer : IDisposable
    {
        private readonly Buffer _Buffer;

        public ScopedBuffer(EGrabber grabber, ulong timeoutMs)
        {
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            var data = grabber.TakeFilledBuffer();
            while (data == null && DateTime.Now < deadline)
            {
                Thread.Sleep(1);
                data = grabber.TakeFilledBuffer();
            }
            _Buffer = new Buffer(grabber, data ?? throw new TimeoutException());
        }

        public void Dispose() => _Buffer.Push();
    }
}
