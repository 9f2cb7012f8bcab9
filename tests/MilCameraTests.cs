using System;
using System.IO;
using System.Linq;
using System.Threading;
using Aurora.Api.DataType;
using Matrox.MatroxImagingLibrary;
using VisionCommon;
using Xunit;

namespace MilCamera.Tests
{
    public class MilCameraTests
    {
        private static readonly CropRoi Roi = new CropRoi { X = 10, Y = 500, Width = 100, Height = 60 };

        private static (MilCameraAgent, MilCamera) Start(eTriggerMode mode, bool behind = true)
        {
            TestHost.Reset();
            var agent = TestHost.StartCamera(new CamConfig
            {
                CamModel = eCamModel.DEFAULT,
                CamConnConfig = new CamConnConfig { BoardType = eBoardType.Coax },
                FlipAndRotation = new FlipAndRotation { ImageRotation = eImageRotation.Rotate_90 },
                CropRoi = Roi,
                TriggerMode = new TriggerMode { Mode = mode },
                HwTrigConfig = new HwTrigConfig { ProcBufSize = 3, OffDelay_Ms = 1 },
                LiveDelay_Ms = 10,
                ExposureTime_Ms = 7,
            });
            var dev = TestHost.Device<MilCamera>();
            if (behind)
            {
                TestHost.ActivateBehindLicence(agent, dev);
            }
            return (agent, dev);
        }

        // Frame n turned 90 degrees clockwise, then cropped.
        private static int FrameNo(MilCamera dev, object image)
        {
            var p = TestHost.Pixels(image, out _);
            var top = Roi.Y + dev.CamConfig.ImageSize.Height - 1 - Roi.X;
            var n = (p[0] - top) & 255;
            Assert.Equal(Enumerable.Range(0, Roi.Width * Roi.Height).Select(i => (byte)(top + i / Roi.Width - i % Roi.Width + n)), p);
            return n;
        }

        private static int Pulses(Action grab)
        {
            var stdout = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                grab();
            }
            finally
            {
                Console.SetOut(stdout);
            }
            return log.ToString().Split('\n').Count(m => m.Contains("TriggerOn"));
        }

        [Fact]
        public void Activate_NoLicence_FailsAfterDigitizerSetsImageSize()
        {
            var (agent, dev) = Start(eTriggerMode.Software, false);

            Assert.NotEqual(ResultCode.OK, agent.Activate());
            Assert.False(dev.IsActivated);
            var dig = TestHost.Field<MIL_ID>(dev, "_Digitizer");
            long w = 0, h = 0;
            Assert.Equal((MIL.MdigInquire(dig, MIL.M_SIZE_X, ref w), MIL.MdigInquire(dig, MIL.M_SIZE_Y, ref h)), (dev.CamConfig.ImageSize.Width, dev.CamConfig.ImageSize.Height));
            Assert.Equal(MIL.M_NULL, TestHost.Field<MIL_ID>(dev, "_OriginalImage"));
        }

        [Fact]
        public void GrabSync_Software_NextFrameRotatedCropped_ExposureInMicroseconds()
        {
            var (agent, dev) = Start(eTriggerMode.Software);
            var display = new TestDisplay();
            object image = null;

            Assert.Equal(ResultCode.OK, dev.GrabSync(display, ref image));
            var n = FrameNo(dev, image);
            Assert.Equal(ResultCode.OK, dev.GrabSync(display, ref image));
            Assert.Equal((n + 1) & 255, FrameNo(dev, image));
            Assert.Equal(image, display.Image);

            Assert.Equal(dev.CamConfig.ExposureTime_Ms * 1000, agent.GetExposure());
            Assert.Equal(ResultCode.OK, agent.SetExposure(12));
            Assert.Equal(12 * 1000, agent.GetExposure());
        }

        [Fact]
        public void GrabSync_Hardware_PulsesTriggerOnce_GrabFromBufferDoesNot()
        {
            var (_, dev) = Start(eTriggerMode.Hardware);
            object image = null, external = null;

            Assert.Equal(1, Pulses(() => Assert.Equal(ResultCode.OK, dev.GrabSync(new TestDisplay(), ref image))));
            var n = FrameNo(dev, image);
            Assert.Equal(0, Pulses(() => Assert.Equal(ResultCode.OK, dev.GetGrabImageFromBuffer(new TestDisplay(), ref external))));
            Assert.Equal((n + 1) & 255, FrameNo(dev, external));
        }

        [Fact]
        public void StartLive_FramesRiseOnDisplayUntilStopLive()
        {
            var (agent, dev) = Start(eTriggerMode.Software);
            var display = new TestDisplay();

            dev.StartLive(display);
            Assert.True(TestHost.WaitFor(() => display.SetImageCount >= 3));
            Assert.True(agent.IsLiveRunning());
            FrameNo(dev, display.Image);

            agent.StopLive();
            Thread.Sleep(100);
            var count = display.SetImageCount;
            Thread.Sleep(100);
            Assert.Equal(count, display.SetImageCount);
            Assert.False(dev.IsLiveOn());
        }

        [Fact]
        public void Flying_RingFilledAndWrapped_StartedOnce_DeactivateStopsAndFreesAll()
        {
            var (agent, dev) = Start(eTriggerMode.Flying);
            var ring = agent.GetFlyingImages();

            Assert.Equal(ResultCode.OK, agent.StartFlying(TestHost.Fov(1)));
            Assert.NotEqual(ResultCode.OK, agent.StartFlying(TestHost.Fov(1)));
            var seen = Enumerable.Range(0, 300).Select(_ => { Thread.Sleep(1); return agent.GetCurrentFlyingIdx(); }).ToList();
            Assert.Equal(Enumerable.Range(1, ring.Length), seen.Where(m => m > 0).Distinct().OrderBy(m => m));
            Assert.Contains(true, seen.Zip(seen.Skip(1), (a, b) => b < a));

            Assert.Equal(ResultCode.OK, agent.StopFlying());
            var idx = agent.GetCurrentFlyingIdx();
            Thread.Sleep(50);
            Assert.Equal(idx, agent.GetCurrentFlyingIdx());
            Assert.Equal(ring.Length, ring.Select(m => FrameNo(dev, m)).Distinct().Count());

            Assert.Equal(ResultCode.OK, agent.StartFlying(TestHost.Fov(1)));
            dev.StartLive(new TestDisplay());
            var dig = TestHost.Field<MIL_ID>(dev, "_Digitizer");
            var original = TestHost.Field<MIL_ID>(dev, "_OriginalImage");
            Assert.Equal(ResultCode.OK, agent.Deactivate());
            Thread.Sleep(100);
            Assert.False(dev.IsActivated || dev.IsLiveOn() || agent.IsFlyingRunning());
            long v = 0;
            Assert.Throws<ArgumentException>(() => MIL.MdigInquire(dig, MIL.M_SIZE_X, ref v));
            Assert.All(ring.Append(original), m => Assert.Throws<ArgumentException>(() => TestHost.Pixels(m, out _)));
        }
    }
}
