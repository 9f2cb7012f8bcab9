using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using Aurora.Api.DataType;
using Matrox.MatroxImagingLibrary;
using VisionCommon;
using Xunit;

namespace MilCamera.Tests
{
    public class MilCameraMockTests
    {
        /// <summary>
        /// The code every failing call in these tests returns.
        /// </summary>
        private const int Failed = -1000000;

        [Theory]
        [InlineData(eImageFlip.None, eImageRotation.Rotate_0, 0d, "123456", "123456")]
        [InlineData(eImageFlip.LeftRight, eImageRotation.Rotate_0, 0d, "321654", "123456")]
        [InlineData(eImageFlip.Updown, eImageRotation.Rotate_0, 0d, "456123", "123456")]
        [InlineData(eImageFlip.None, eImageRotation.Rotate_90, 0d, "415263", "123456")]
        [InlineData(eImageFlip.None, eImageRotation.Rotate_90, 180d, "362514", "123456")]
        [InlineData(eImageFlip.Updown, eImageRotation.Rotate_90, 0d, "142536", "456123")]
        public void FlipAndRotation_Settings_FlipsSourceThenTurnsClockwise(eImageFlip flip, eImageRotation rotation, double offset, string expected, string source)
        {
            var cfg = new CamConfig { FlipAndRotation = { ImageFlip = flip, ImageRotation = rotation, ImageRotationOffset = offset } };
            var turned = rotation == eImageRotation.Rotate_90;
            MIL_ID src = MIL.M_NULL, dst = MIL.M_NULL;
            MIL.MbufAlloc2d(MIL.M_DEFAULT, 3, 2, 8 + MIL.M_UNSIGNED, MIL.M_DEFAULT, ref src);
            // A quarter turn swaps the sides: 3 x 2 becomes 2 x 3.
            MIL.MbufAlloc2d(MIL.M_DEFAULT, turned ? 2 : 3, turned ? 3 : 2, 8 + MIL.M_UNSIGNED, MIL.M_DEFAULT, ref dst);
            MIL.MbufPut(src, Bytes("123456"));

            new MilImgFlipAndRotationTool(eCamId.CAM_1, cfg).FlipAndRotation(src, ref dst);

            Assert.Equal(Bytes(expected), TestHost.Pixels(dst, out _));
            // The source changes only when a flip is combined with a turn. The flip is then
            // applied to the source in place, as in the last row, where "123456" becomes "456123".
            Assert.Equal(Bytes(source), TestHost.Pixels(src, out _));
            MIL.MbufFree(src);
            MIL.MbufFree(dst);
        }

        [Theory]
        [InlineData(eTriggerMode.Software, false, 2, 300, 200, 0)]
        [InlineData(eTriggerMode.Hardware, false, 0, 2448, 2048, 2)]
        [InlineData(eTriggerMode.External, true, 2, 300, 200, 2)]
        public void Activate_Pictures_StopsAtLicenceThenSizesAndAllocatesPerTrigger(eTriggerMode mode, bool child, int pictures, int width, int height, int procCount)
        {
            var (agent, cam) = Start(new CamConfig { TriggerMode = { Mode = mode }, HwTrigConfig = { ProcBufSize = 2 }, ChildImage = { Enabled = child, ChildBufRowCols = { new RowCol(), new RowCol { Col = 1 } } } },
                new[] { 60, 120 }.Take(pictures).ToArray());
            // Activation stops at the licence check before any sizing or allocation is checked.
            Assert.Equal(Failed, agent.Activate());
            Assert.False(cam.IsActivated);
            Assert.All(TestHost.Field<List<string>>(cam, "_DummyImgPaths").Skip(1), m => Assert.EndsWith(".png", m));

            TestHost.ActivateBehindLicence(agent, cam);

            // Without pictures the size stays 2448 x 2048. Otherwise it follows the 300 x 200
            // pictures.
            Assert.Equal((width, height), (cam.CamConfig.ImageSize.Width, cam.CamConfig.ImageSize.Height));
            // Only Hardware and External allocate processing buffers, ProcBufSize of them.
            // Software gets none.
            Assert.Equal(procCount, cam.GetFlyingImages()?.Length ?? 0);
            Assert.All(cam.GetFlyingImages() ?? new object[0], m => Assert.Equal(width * height, TestHost.Pixels(m, out _).Length));
            // The parent holds two cells side by side: 2 * 300 * 200 pixels.
            Assert.Equal(child ? 2 * width * height : 0, cam.GetParentImage() == null ? 0 : TestHost.Pixels(cam.GetParentImage(), out _).Length);
            object img = null;
            // With no picture to serve, the grab fails.
            Assert.Equal(pictures > 0 ? ResultCode.OK : Failed, cam.GrabSync(null, ref img));
        }

        [Fact]
        public void GrabSync_Pictures_ServesEachInTurnRotatedCroppedAndStamped()
        {
            // A clockwise quarter turn gives 200 x 300. The 200 x 150 crop keeps the top, where
            // the picture's left half lands.
            var (agent, cam) = Start(new CamConfig { FlipAndRotation = { ImageRotation = eImageRotation.Rotate_90 }, CropRoi = { Width = 200, Height = 150 } }, 60, 120, 180);
            TestHost.ActivateBehindLicence(agent, cam);
            var display = new TestDisplay();
            var grabs = new List<byte[]>();
            object img = null;

            for (int i = 0; i < 4; i++)
            {
                // Pictures are served in turn. The fourth call reads from the buffer and gets
                // picture 0 again.
                Assert.Equal(ResultCode.OK, i < 3 ? cam.GrabSync(display, ref img) : cam.GetGrabImageFromBuffer(display, ref img));
                grabs.Add(TestHost.Pixels(img, out var size));
                Assert.Equal((200, 150), (size.Width, size.Height));
                // the picture's left half, turned clockwise to the top, plus the white stamp
                Assert.Equal(new[] { Grey(cam, i % 3), 255 }, grabs[i].Distinct().Select(p => (int)p).OrderBy(p => p));
            }
            Assert.Equal(grabs[0], grabs[3]);
            // The stamp differs from frame to frame, while frames 0 and 3 match.
            Assert.NotEqual(grabs[0].Select(p => p == 255), grabs[1].Select(p => p == 255));
            Assert.Equal(img, cam.GetImageFromDisplay(display));
            Assert.Equal((200, 150), (agent.GetImageSize().Width, agent.GetImageSize().Height));
            Assert.Equal(ResultCode.OK, agent.SetExposure(7));
            var clone = agent.CloneImageBuffer();
            Assert.NotEqual(img, clone);

            agent.ResetFlipAndRotation(new FlipAndRotation { ImageRotation = eImageRotation.Rotate_270 });
            Assert.Equal(ResultCode.OK, cam.GrabSync(display, ref img));

            // After four grabs picture 1 is next. Turning 270 degrees brings its right half, grey
            // g / 2, to the top.
            Assert.Equal(new[] { Grey(cam, 1) / 2, 255 }, TestHost.Pixels(img, out _).Distinct().Select(p => (int)p).OrderBy(p => p));
            // The clone kept frame 3 although a later grab followed.
            Assert.Equal(grabs[3], TestHost.Pixels(clone, out _));
        }

        [Fact]
        public void LiveAndFlying_FlyingMode_ShowFramesFillTheRingAndDeactivateFrees()
        {
            var (agent, cam) = Start(new CamConfig { TriggerMode = { Mode = eTriggerMode.Flying }, HwTrigConfig = { ProcBufSize = 2 }, LiveDelay_Ms = 20 }, 60, 120, 180);
            var display = new TestDisplay();
            cam.StartLive(display);
            // Live is refused until the camera is activated.
            Assert.False(cam.IsLiveOn());
            TestHost.ActivateBehindLicence(agent, cam);

            cam.StartLive(display);
            Assert.True(TestHost.WaitFor(() => display.SetImageCount >= 3));
            agent.StopLive();
            Assert.False(agent.IsLiveRunning());
            Thread.Sleep(100);
            var shown = display.SetImageCount;
            Thread.Sleep(200);
            // No frame may reach the display after StopLive.
            Assert.Equal(shown, display.SetImageCount);

            Assert.Equal(ResultCode.OK, agent.StartFlying(TestHost.Fov(1)));
            Assert.Equal(Failed, agent.StartFlying(TestHost.Fov(1)));
            var frames = new List<byte[]>();
            object img = null;
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(ResultCode.OK, cam.GrabSync(null, ref img));
                frames.Add(TestHost.Pixels(img, out _));
                // With two buffers the index runs 1, 2, 1.
                Assert.Equal(i % 2 + 1, agent.GetCurrentFlyingIdx());
            }
            // The third frame overwrote buffer 0. Buffer 1 still holds the second.
            Assert.Equal(frames[2], TestHost.Pixels(agent.GetFlyingImage(0), out _));
            Assert.Equal(frames[1], TestHost.Pixels(agent.GetFlyingImage(1), out _));
            Assert.Equal(ResultCode.OK, agent.StopFlying());
            Assert.False(agent.IsFlyingRunning());

            Assert.Equal(ResultCode.OK, agent.Deactivate());
            Assert.False(cam.IsActivated);
            // Deactivate frees the ring buffers and the grabbed image, so reading them throws.
            Assert.Throws<ArgumentException>(() => TestHost.Pixels(agent.GetFlyingImage(0), out _));
            Assert.Throws<ArgumentException>(() => TestHost.Pixels(img, out _));
        }

        [Fact]
        public void VerifyChildImage_TwoCells_ReturnsParentWithOnePicturePerCell()
        {
            var (agent, cam) = Start(new CamConfig { TriggerMode = { Mode = eTriggerMode.Hardware }, ChildImage = { Enabled = true, ChildBufRowCols = { new RowCol(), new RowCol { Col = 1 } } } }, 60, 120);
            TestHost.ActivateBehindLicence(agent, cam);
            object img = null;

            Assert.Equal(ResultCode.OK, agent.VerifyChildImage(new TestDisplay(), ref img));

            Assert.Equal(cam.GetParentImage(), img);
            var px = TestHost.Pixels(img, out var size);
            // Two 300 x 200 cells side by side.
            Assert.Equal((600, 200), (size.Width, size.Height));
            for (int i = 0; i < 2; i++)
            {
                var g = Grey(cam, i);
                // k % 600 / 300 gives the cell of pixel k. For k = 750: 150 / 300 = 0. Each cell
                // holds both halves plus the white stamp.
                Assert.Equal(new[] { g / 2, g, 255 }, px.Where((p, k) => k % 600 / 300 == i).Distinct().Select(p => (int)p).OrderBy(p => p));
            }
            // The scratch clone is freed, not the camera's own image.
            TestHost.Pixels(cam.CloneImageBuffer(), out var cloneSize);
            Assert.Equal(300, cloneSize.Width);
        }

        /// <summary>
        /// Writes 300 x 200 pictures (left half grey g, right half g / 2; the first as png, named by g),
        /// registers CAM_1 and waits for the mock to load them.
        /// </summary>
        private static (MilCameraAgent, MilCameraMock) Start(CamConfig config, params int[] greys)
        {
            TestHost.Reset();
            var dir = Directory.CreateDirectory(Path.Combine(TestHost.DataPath, "_dummyImages", "CAM_1")).FullName;
            foreach (var g in greys)
            {
                using (var bmp = new Bitmap(300, 200))
                using (var gr = Graphics.FromImage(bmp))
                using (var half = new SolidBrush(Color.FromArgb(g / 2, g / 2, g / 2)))
                {
                    gr.Clear(Color.FromArgb(g, g, g));
                    // The right half is g / 2, so a crop or turn shows which half it kept.
                    gr.FillRectangle(half, 150, 0, 150, 200);
                    // Only the first picture is png, so both file types are loaded.
                    var png = g == greys[0];
                    bmp.Save(Path.Combine(dir, g + (png ? ".png" : ".bmp")), png ? ImageFormat.Png : ImageFormat.Bmp);
                }
            }
            var agent = TestHost.StartCamera(config);
            var cam = TestHost.Device<MilCameraMock>();
            Assert.True(TestHost.WaitFor(() => TestHost.Field<List<Bitmap>>(cam, "_DummyImgs").Count == greys.Length));
            return (agent, cam);
        }

        /// <summary>
        /// Each picture file is named by its grey value.
        /// </summary>
        private static int Grey(MilCameraMock cam, int index) => int.Parse(Path.GetFileNameWithoutExtension(TestHost.Field<List<string>>(cam, "_DummyImgPaths")[index]));

        /// <summary>
        /// Each digit becomes one pixel value: "12" gives 1, 2.
        /// </summary>
        private static byte[] Bytes(string digits) => digits.Select(c => (byte)(c - '0')).ToArray();
    }
}
