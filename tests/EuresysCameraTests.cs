using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Euresys.EGrabber;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using VisionCommon;
using VisionCommon.VisionEnv;
using Xunit;
using static MilCamera.Tests.TestHost;
using static VisionCommon.eBoardType;
using static VisionCommon.eRetCode;
using static VisionCommon.eTriggerMode;

namespace MilCamera.Tests
{
    public class EuresysCameraTests
    {
        /// <summary>
        /// Three cameras, one per line: name, slot, port, IP address, then width and height. The
        /// widths differ (64, 32, 16), so a test can tell from the image size which camera was
        /// connected.
        /// </summary>
        private const string Cams = "A 0 0 127.0.0.2 64 48\nB 1 2 127.0.0.3 32 24\nC 3 4 127.0.0.4 16 12";
        private const int Fail = (int)R_NotOkCamActivateFail;

        private static MilCameraAgent Start(out EuresysCamera cam, Action<CamConfig> set, string cameras = Cams)
        {
            Reset();
            var c = new CamConfig { ExposureTime_Ms = 7, CamConnConfig = { BoardType = Euresys_EGrabber, IpAddress = "127.0.0.2", ConnFilePath = Path.Combine(DataPath, "e.cti") } };
            File.WriteAllText(c.CamConnConfig.ConnFilePath, cameras);
            set(c);
            var agent = StartCamera(c);
            cam = Device<EuresysCamera>();
            return agent;
        }

        private static MilCameraAgent Active(eTriggerMode mode, out EuresysCamera cam, Action<CamConfig> set = null)
        {
            var agent = Start(out cam, c => { c.TriggerMode.Mode = mode; set?.Invoke(c); });
            ActivateBehindLicence(agent, cam);
            return agent;
        }

        /// <summary>
        /// Only non-public instance methods are searched. A public or misspelled name gives null
        /// here, so the Invoke throws NullReferenceException.
        /// </summary>
        private static object Call(object o, string name) => o.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);

        private static string Feature(FeatureModule m, string name)
        {
            // A feature the fake grabber never received throws on Get, so it is read as null and
            // can be compared directly.
            try { return m.Get<string>(name); } catch { return null; }
        }

        // n for frame n: (x + y + n) mod 256, x mirrored when flipped; else -1.
        private static int Frame(object image, bool flip = false)
        {
            var p = Pixels(image, out var s);
            // When flipped, pixel x = 0 of row 0 sits at column w - 1. For w = 64 that is index
            // 63.
            int w = s.Width, n = p[flip ? w - 1 : 0];
            // The byte cast wraps mod 256. For w = 64, n = 10, index 65 (x 1, y 1) must hold 12.
            // One mismatch gives -1.
            return p.Where((v, i) => v != (byte)((flip ? w - 1 - i % w : i % w) + i / w + n)).Any() ? -1 : n;
        }

        private static bool LiveRunsUntilStop(EuresysCamera cam)
        {
            var display = new TestDisplay();
            cam.StartLive(display);
            // More than 3 images shows the loop keeps running, not just one grab.
            var live = WaitFor(() => display.SetImageCount > 3);
            cam.StopLive();
            // The first pause lets a frame already in flight land. The count must then stay still
            // over the second pause.
            Thread.Sleep(200);
            var count = display.SetImageCount;
            Thread.Sleep(200);
            return live && Frame(display.Image) >= 0 && count == display.SetImageCount;
        }

        [Fact]
        public void GrabberManager_Create_LoadsOnceAndIsDisposedOnShutdown()
        {
            // Activate fails only at the licence check, after the grabber manager has loaded the
            // three-camera file. A second Create returns 0 without reading "missing.cti".
            Assert.Equal(Fail, Start(out _, c => { }).Activate());
            Assert.True(EuresysGrabberManager.IsCreated());
            Assert.Equal(3, EuresysGrabberManager.EGrabberDiscovery.CameraCount);
            Assert.Equal(0, EuresysGrabberManager.Create("missing.cti"));

            VisionEnv.AuroraEnv.EventObservable.Publish("AURORA_SYS_SHUTDOWN");
            // The shutdown event disposes the manager, so Create has to load "missing.cti" this
            // time and fails.
            Assert.False(EuresysGrabberManager.IsCreated());
            Assert.Equal(-1000000, EuresysGrabberManager.Create("missing.cti"));
        }

        [Theory]
        [InlineData(Euresys_EGrabber, Cams, "C", 1, 0, 16)]
        [InlineData(Euresys_EGrabber, Cams, "", 1, 0, 32)]
        [InlineData(Euresys_EGrabber, Cams, "X", 9, Fail, 0)]
        [InlineData(CXP_GL, Cams, "C", 1, 0, 64)]
        [InlineData(Gig_E, Cams, "C", 1, (int)R_WrongBoardType, 16)]
        [InlineData(Euresys_MultiCamMx4, "", "C", 1, (int)R_ZeroCameraDiscovered, 0)]
        public void Activate_ConnectsByIpUserIdThenSlotPort_StopsAtLicence(eBoardType board, string cameras, string name, int slot, int code, int width)
        {
            var agent = Start(out var cam, c => { c.Name = name; c.CamConnConfig.BoardSlotPos = slot; c.CamConnConfig.BoardPortPos = slot + 1; }, cameras);
            Assert.Equal(Fail, agent.Activate());
            // Set after the failed Activate, so the digitizer step below runs again with this
            // board against the same camera file.
            cam.CamConfig.CamConnConfig.BoardType = board;
            // CXP_GL is no Euresys board type: its IP connection lies behind InitDigitizer's check.
            Assert.Equal(code, Call(cam, board == CXP_GL ? "InitDigitizerImpl" : "InitDigitizer"));
            // InitDigitizerImpl is called alone, so the image size checked below needs
            // SetImageSize as well.
            if (board == CXP_GL) Call(cam, "SetImageSize");

            Assert.Equal(width > 0, Field<EGrabber>(cam, "_eGrabber") != null);
            // Height is always width * 3 / 4 in the camera file. Width 0 means no camera was
            // connected and the size stayed empty.
            Assert.Equal((width, width * 3 / 4), (cam.CamConfig.ImageSize.Width, cam.CamConfig.ImageSize.Height));
            // Stopping at the licence leaves the image buffers unallocated.
            Assert.True(Field<MIL_ID>(cam, "_OriginalImage") == MIL.M_NULL);
        }

        [Theory]
        [InlineData(Software, Euresys_EGrabber, "RC Immediate")]
        [InlineData(Hardware, Euresys_EGrabber, "RC LIN1")]
        [InlineData(Hardware, CXP_GL, " ")]
        public void ActivateBehindLicence_SetsBuffersTriggerExposureAndStream(eTriggerMode mode, eBoardType fileBoard, string device)
        {
            var agent = Start(out var cam, c => c.TriggerMode.Mode = mode);
            // SetTrigger reads the board type from the device file.
            var config = (CamConfig)cam.Config;
            // Only the device file gets this board. The in-memory config goes back to
            // Euresys_EGrabber so the digitizer check still passes.
            config.CamConnConfig.BoardType = fileBoard;
            WriteConfig(eCamId.CAM_1, config);
            config.CamConnConfig.BoardType = Euresys_EGrabber;
            ActivateBehindLicence(agent, cam);
            var g = Field<EGrabber>(cam, "_eGrabber");
            // A last buffer is set only once the stream has delivered a frame.
            var hooked = WaitFor(() => Field<object>(cam, "_eLastBuffer") != null);
            var width = MilEnvironment.GetImageSize(Field<MIL_ID>(cam, "_CroppedImage")).Width;
            var procImages = cam.GetFlyingImages()?.Length;
            agent.Deactivate();

            Assert.True(hooked);
            Assert.Equal(64, width);
            Assert.Equal(mode == Hardware ? 4 : (int?)null, procImages);
            // Unset features read as null and join as "", so the CXP_GL row expects a single
            // space.
            Assert.Equal(device, Feature(g.Device, "CameraControlMethod") + " " + Feature(g.Device, "CycleTriggerSource"));
            Assert.Equal(mode == Hardware ? "On" : "Off", Feature(g.Remote, "TriggerMode"));
            Assert.Equal(mode == Hardware ? "IIN11" : null, Feature(g.Interface, "LineInputToolSource"));
            // The config holds 7 ms and the remote feature holds microseconds: 7 * 1000.
            Assert.Equal(7000.0, g.Remote.Get<double>("ExposureTime"));
        }

        [Fact]
        public void SoftwareTrigger_GrabsNewestFrame_DeactivateReleasesGrabber()
        {
            // A crop ROI, so the live loop's filtered and cropped buffers differ.
            var agent = Active(Software, out var cam, c => c.CropRoi = new CropRoi { X = 8, Width = 32, Height = 48 });
            var display = new TestDisplay();
            object image = null;
            var live = LiveRunsUntilStop(cam);
            var first = cam.GrabSync(display, ref image) == 0 ? Frame(image) : -1;
            Assert.Equal(0, agent.SetExposure(12));
            Assert.Equal(12000, agent.GetExposure());
            Assert.Equal(0, agent.ResetFlipAndRotation(new FlipAndRotation { ImageFlip = eImageFlip.LeftRight }));
            // Time for newer frames to arrive, so the second grab cannot return the first frame.
            Thread.Sleep(100);
            var second = cam.GrabSync(display, ref image) == 0 ? Frame(image, true) : -1;
            var original = Field<MIL_ID>(cam, "_OriginalImage");

            Assert.Equal(0, agent.Deactivate());
            Assert.True(first >= 0 && second >= 0 && live);
            // Newer frame, wrap-safe. First 250 and second 3 give (3 - 250 + 256) % 256 = 9.
            Assert.InRange((second - first + 256) % 256, 1, 127);
            Assert.Null(Field<object>(cam, "_ProcessEventsTask"));
            Assert.Null(Field<EGrabber>(cam, "_eGrabber"));
            // Deactivate freed the original buffer, so its size can no longer be read.
            Assert.Throws<ArgumentException>(() => MilEnvironment.GetImageSize(original));
        }

        [Fact]
        public void HardwareTrigger_PulsesPerTry_ExternalGrabWaitsForFrame()
        {
            Active(Hardware, out var cam, c => c.GrabRetry = 3);
            var display = new TestDisplay();
            var (stdout, log) = (Console.Out, new StringWriter());
            // Trigger pulses go to stdout from other threads, hence the synchronized writer. Each
            // "TriggerOn" line counts as one pulse.
            Console.SetOut(TextWriter.Synchronized(log));
            int Pulses() => Regex.Matches(log.ToString(), "TriggerOn").Count;
            object image = null;
            var grab = cam.GrabSync(display, ref image) == 0 ? Frame(image) : -1;
            var live = LiveRunsUntilStop(cam);
            cam.CamConfig.GrabTimeout_Ms = 100;
            // In Hardware mode a read from the buffer waits for no frame and fails within the 100
            // ms timeout.
            var hardware = cam.GetGrabImageFromBuffer(display, ref image);
            cam.CamConfig.TriggerMode.Mode = External;
            Thread.Sleep(50);
            var external = cam.GetGrabImageFromBuffer(display, ref image) == 0 ? Frame(image) : -1;
            // With the stream stopped, GrabSync can only time out, and it pulses once per retry:
            // GrabRetry = 3 gives 3.
            Call(cam, "StopStream");
            var before = Pulses();
            var timeOut = cam.GrabSync(display, ref image);
            var tries = Pulses() - before;
            Console.SetOut(stdout);
            cam.Deactivate();

            Assert.True(grab >= 0 && live && external >= 0);
            Assert.Equal((Fail, Fail), (hardware, timeOut));
            Assert.Equal(3, tries);
        }

        [Fact]
        public void Flying_EachFrameFillsNextProcessingBuffer()
        {
            var agent = Active(Flying, out var cam, c => c.HwTrigConfig.ProcBufSize = 3);
            var display = new TestDisplay();
            CameraDisplayManager.SetDisplay(Fov(1), eDisplayType.NormalDisplay, display);
            Assert.Equal(0, agent.StartFlying(Fov(1)));
            // A second start while flying is refused.
            Assert.Equal(Fail, agent.StartFlying(Fov(1)));
            Assert.True(WaitFor(() => display.SetImageCount > 10));
            Assert.Equal(0, agent.StopFlying());
            // The stream is stopped first so the index and the buffers stop changing while they
            // are read.
            Call(cam, "StopStream");
            var idx = agent.GetCurrentFlyingIdx();
            var frames = agent.GetFlyingImages().Select(m => Frame(m)).ToArray();
            cam.Deactivate();
            CameraDisplayManager.SetDisplay(Fov(1), eDisplayType.NormalDisplay, null);

            // The index is 1-based and names the buffer filled last.
            Assert.InRange(idx, 1, 3);
            for (int j = 0; j < 3; j++)
            {
                // Going back around the ring, each buffer holds the frame one before. For idx = 2
                // with frames[1] = n: frames[0] = n - 1 and frames[2] = n - 2, so no frame was
                // skipped.
                Assert.Equal((frames[idx - 1] - j + 256) % 256, frames[(idx + 2 - j) % 3]);
            }
        }

        [Fact]
        public void VerifyChildImage_TwoCells_ReturnsMosaicWithAFramePerChild()
        {
            var agent = Active(Hardware, out var cam, c =>
                c.ChildImage = new ChildImage { Enabled = true, ChildBufRowCols = { new RowCol(), new RowCol { Col = 1 } } });
            object image = null;
            Assert.Equal(0, agent.VerifyChildImage(new TestDisplay(), ref image));
            // Each child cell is 64 x 48, with the second cell to the right at x = 64.
            int Cell(int x) => Frame(MilEnvironment.CropImage((MIL_ID)image, new CropRoi { X = x, Width = 64, Height = 48 }));
            int left = Cell(0), right = Cell(64);
            var exposure = agent.GetExposure();
            var clone = Frame(agent.CloneImageBuffer());
            agent.Deactivate();

            Assert.Equal(cam.GetParentImage(), image);
            Assert.True(left >= 0 && right >= 0 && left != right);
            Assert.Equal(10000, exposure);
            // The clone matches the last cell grabbed.
            Assert.Equal(right, clone);
        }
    }
}
