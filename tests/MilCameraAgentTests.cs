using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Aurora.Api.DataType;
using Matrox.MatroxImagingLibrary;
using VisionCommon;
using Xunit;

namespace MilCamera.Tests
{
    public class MilCameraAgentTests
    {
        private static MilCameraAgent Start(CamConfig config, out MilCameraMock device)
        {
            TestHost.Reset();
            // One 160 x 120 picture for the mock to serve.
            var dir = Directory.CreateDirectory(Path.Combine(TestHost.DataPath, "_dummyImages", "CAM_1")).FullName;
            using (var bmp = new Bitmap(160, 120)) bmp.Save(Path.Combine(dir, "a.bmp"));
            var agent = TestHost.StartCamera(config);
            var dev = device = TestHost.Device<MilCameraMock>();
            // The mock loads its pictures in the background, so tests wait until they are in.
            Assert.True(TestHost.WaitFor(() => TestHost.Field<List<Bitmap>>(dev, "_DummyImgs").Count == 1));
            return agent;
        }

        [Fact]
        public void Agent_NoDevice_GrabSyncNotCreatedAndLiveRefused()
        {
            TestHost.Reset();
            // An unknown model, so no device is created behind the agent.
            File.WriteAllText(Path.Combine(TestHost.DataPath, "_config_device", "CAM_1.json"), "{\"CamModel\":\"NoSuchModel\"}");
            TestHost.Start(TestHost.Def<VisionRecipeDef>(eCamId.CAM_1));
            var agent = TestHost.Agent(1);
            Assert.Null(TestHost.Device<CameraBase>());

            object image = null;
            Assert.Equal(ErrorCode.CameraNotCreated, agent.GrabSync(new TestDisplay(), ref image));
            agent.StartLive(new TestDisplay());
            agent.StopLive();
            // A refused live start must leave the live button off.
            Assert.False(CamLiveBtnManager.IsLiveOn(TestHost.Fov(1)));
        }

        [Fact]
        public void CloneImageBuffer_Activated_ClonesDeviceImage_ElseNull()
        {
            var agent = Start(new CamConfig(), out var device);
            // Before activation there is no device image to clone.
            Assert.Equal(MIL.M_NULL, (MIL_ID)agent.CloneImageBuffer());

            TestHost.ActivateBehindLicence(agent, device);
            object image = null;
            Assert.Equal(ResultCode.OK, device.GrabSync(null, ref image));
            var clone = agent.CloneImageBuffer();

            Assert.NotEqual(image, clone);
            var pixels = TestHost.Pixels(clone, out var size);
            Assert.Equal(160, size.Width);
            // The saved bitmap is all zero, so a non-zero pixel shows the clone holds the grabbed
            // image and not an empty buffer.
            Assert.Contains(pixels, p => p != 0);
            Assert.Equal(TestHost.Pixels(device.CloneImageBuffer(), out _), pixels);
            device.Deactivate();
        }

        [Fact]
        public void Live_RefusedUntilActivated_StopLiveStopsDevice()
        {
            var agent = Start(new CamConfig { LiveDelay_Ms = 10 }, out var device);
            var fov = TestHost.Fov(1);
            var display = new TestDisplay();
            agent.StartLive(display);
            Assert.False(device.IsLiveOn());
            Assert.False(CamLiveBtnManager.IsLiveOn(fov));

            TestHost.ActivateBehindLicence(agent, device);
            device.StartLive(display);
            Assert.True(TestHost.WaitFor(() => display.SetImageCount > 0));
            Assert.True(agent.IsLiveRunning());
            // The button is set live by hand so the next step shows that StopLive turns it off.
            CamLiveBtnManager.SetVisibilityAsLiveStart(eDisplayType.NormalDisplay, fov);

            agent.StopLive();
            Assert.False(CamLiveBtnManager.IsLiveOn(fov));
            Assert.False(device.IsLiveOn());
            Assert.False(agent.IsLiveRunning());
        }

        [Fact]
        public void PassThroughs_Activated_AnswerAsDevice()
        {
            var config = new CamConfig { TriggerMode = new TriggerMode { Mode = eTriggerMode.Flying } };
            config.ChildImage = new ChildImage { Enabled = true, ChildBufRowCols = { new RowCol(), new RowCol { Col = 1 } } };
            var agent = Start(config, out var device);
            TestHost.ActivateBehindLicence(agent, device);

            var flip = new FlipAndRotation { ImageFlip = eImageFlip.Updown };
            Assert.Equal(ResultCode.OK, agent.ResetFlipAndRotation(flip));
            // The agent hands the same object to the device, not a copy.
            Assert.Same(flip, device.CamConfig.FlipAndRotation);

            Assert.Equal(ResultCode.OK, agent.StartFlying(TestHost.Fov(1)));
            Assert.True(agent.IsFlyingRunning());
            Assert.NotEqual(ResultCode.OK, agent.StartFlying(TestHost.Fov(1)));
            object image = null;
            device.GrabSync(null, ref image);
            // One grab while flying moves the index to the first buffer.
            Assert.Equal(1, agent.GetCurrentFlyingIdx());
            Assert.Same(device.GetFlyingImages(), agent.GetFlyingImages());
            Assert.Equal(ResultCode.OK, agent.StopFlying());
            Assert.False(device.IsFlyingRunning());

            image = null;
            Assert.Equal(ResultCode.OK, agent.VerifyChildImage(null, ref image));
            Assert.Equal(device.GetParentImage(), image);
            Assert.Equal(image, agent.GetParentImage());
            Assert.Equal(device.GetInitialExposure(), agent.GetInitialExposure());
            Assert.Equal(160, agent.GetImageSize().Width);

            var log = new StringWriter();
            var stdout = Console.Out;
            // The messages below go to stdout only.
            Console.SetOut(log);
            var exposure = agent.SetExposure(7);
            var deactivated = agent.Deactivate();
            var activated = agent.Activate();
            Console.SetOut(stdout);
            Assert.Equal(ResultCode.OK, exposure);
            Assert.Contains("Exposure Time Set : 7 ms", log.ToString());
            Assert.Equal(ResultCode.OK, deactivated);
            // Reactivating fails at the licence check, and the device stays deactivated.
            Assert.NotEqual(ResultCode.OK, activated);
            Assert.Contains("No MIL License.", log.ToString());
            Assert.False(device.IsActivated);
        }
    }
}
