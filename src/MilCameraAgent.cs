/*
 * Adapts one FOV's camera device, held in _CamDev by the base class, to the agent interface,
 * mostly by forwarding calls. Its own logic checks for a missing device, config or buffer and for
 * activation before grabbing. Before grabs and live view it queues a fit-and-clear of a MIL
 * display onto the UI dispatcher, and it switches live buttons through CamLiveBtnManager. When the
 * device is inactive, it hands out a blank MIL buffer sized from the camera config. Failures are
 * returned as ErrorCode integers and logged under a logger named after the FOV.
 */
using System;
using Aurora.Api;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using VisionCommon;

namespace MilCamera
{
    public class MilCameraAgent : CameraAgentBase
    {
        private Logger _Logger;

        public MilCameraAgent(FovInfo fovInfo) : base(fovInfo)
        {
            // Tagging the logger with the FOV name lets messages from several agents be told
            // apart.
            _Logger = new Logger($"CamAgent[{fovInfo.FovName}]");
        }

        public override Aurora.Api.DataType.ImageSize GetImageSize()
        {
            return _CamDev.GetImageSize();
        }

        /// <summary>
        /// Without an active device, callers get a fresh zero-filled buffer instead of a copy of
        /// the grab; that buffer is M_NULL when the license check fails or no config is set.
        /// </summary>
        public override object CloneImageBuffer()
        {
            if (_CamDev != null && _CamDev.IsActivated)
            {
                return _CamDev.CloneImageBuffer();
            }
            else
            {
                return AllocDefaultImageBuffer();
            }
        }

        /// <summary>
        /// Allocates an 8-bit unsigned 2D buffer on the MIL system selected by board type and slot,
        /// with width and height from _CamConfig.ImageSize, then clears it to 0.
        /// </summary>
        private MIL_ID AllocDefaultImageBuffer()
        {
            if (MilEnvironment.Instance.HasValidLicense() == false)
            {
                return MIL.M_NULL;
            }

            if(_CamConfig == null)
            {
                _Logger.FuncE("_CamConfig is null.");
                return MIL.M_NULL;
            }

            MIL_ID bufferImage = MIL.M_NULL;
            MIL_ID system = MilEnvironment.Instance.GetSystem(_CamConfig.CamConnConfig.BoardType, _CamConfig.CamConnConfig.BoardSlotPos);
            MIL.MbufAlloc2d(system, _CamConfig.ImageSize.Width, _CamConfig.ImageSize.Height, 8 + MIL.M_UNSIGNED, 60L, ref  bufferImage);
            MIL.MbufClear(bufferImage, 0);

            return bufferImage;
        }

        public override int GetGrabImageFromBuffer(ICameraDisplay cameraDisplay, ref object image)
        {
            IMilCameraDisplay milCameraDisplay = cameraDisplay as IMilCameraDisplay;
            // The display reset is queued before the checks, so it happens even when this returns
            // CameraNotActivated or NullBuffer.
            FitAndClearImage(milCameraDisplay);

            if (!_CamDev.IsActivated)
            {
                _Logger.FuncE("Camera Not Activated.");
                return ErrorCode.CameraNotActivated;
            }

            // A null image returns NullBuffer without reaching the device.
            if (image == null)
            {
                _Logger.FuncE("image buffer is null.");
                return ErrorCode.NullBuffer;
            }

            return _CamDev.GetGrabImageFromBuffer(cameraDisplay, ref image);
        }

        public override int GrabSync(ICameraDisplay cameraDisplay, ref object image)
        {
            // Presence is checked before the display reset, giving CameraNotCreated; activation is
            // checked after it.
            if (_CamDev == null || _CamConfig == null)
            {
                _Logger.FuncE("_CamDev or _CamConfig is null.");
                return ErrorCode.CameraNotCreated;
            }

            IMilCameraDisplay milCameraDisplay = cameraDisplay as IMilCameraDisplay;
            FitAndClearImage(milCameraDisplay);

            if (!_CamDev.IsActivated)
            {
                _Logger.FuncE("Camera Not Activated.");
                return ErrorCode.CameraNotActivated;
            }

            // milCameraDisplay is null when the display is not a MIL display; the device receives
            // that null.
            return _CamDev.GrabSync(milCameraDisplay, ref image);
        }

        /// <summary>
        /// The as-casts yield null for non-MIL displays, and null means there is nothing to fit.
        /// The work is posted with BeginInvoke to the WPF dispatcher, the UI thread, and callers
        /// don't wait, so the fit may run after the grab has started.
        /// </summary>
        private void FitAndClearImage(IMilCameraDisplay milCameraDisplay)
        {
            if (milCameraDisplay == null)
            {
                return;
            }

            System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The image size is read when the dispatcher runs the action, not when it is
                // queued.
                milCameraDisplay.FitImage(_CamDev.GetImageSize());
                milCameraDisplay.ClearMeasureGraphics(eGraphicToClear.ClearAll);
            }));
        }

        public override void StartLive(ICameraDisplay cameraDisplay)
        {
            // Both guards only log and return, so live button visibility stays unchanged.
            if (_CamDev == null)
            {
                _Logger.FuncE("_CamDev is null.");
                return;
            }

            if (!_CamDev.IsActivated)
            {
                _Logger.FuncE("Camera Not Activated.");
                return;
            }

            IMilCameraDisplay milCameraDisplay = cameraDisplay as IMilCameraDisplay;

            // Buttons switch to the live state before live view starts on the device.
            CamLiveBtnManager.SetVisibilityAsLiveStart(milCameraDisplay.GetDisplayType(), _FovInfo);
            FitAndClearImage(milCameraDisplay);

            _Logger.I("Start Live.");
            _CamDev.StartLive(milCameraDisplay);
        }

        public override void StopLive()
        {
            if (_CamDev == null)
            {
                _Logger.FuncE("_CamDev is null.");
                return;
            }
            // Unlike StartLive, no activation check is made before stopping.
            CamLiveBtnManager.SetVisibilityAsLiveStop(_FovInfo);
            _Logger.I("Stop Live.");
            _CamDev.StopLive();
        }

        /// <summary>
        /// This and every later member forward straight to _CamDev, returning its values and codes
        /// unchanged, with no null or activation check.
        /// </summary>
        public override bool IsLiveRunning()
        {
            return _CamDev.IsLiveOn();
        }

        public override int GetExposure()
        {
            return _CamDev.GetExposure();
        }

        public override int SetExposure(int exposureTime_ms)
        {
            return _CamDev.SetExposure(exposureTime_ms);
        }

        public override int ResetFlipAndRotation(FlipAndRotation flipAndRotation)
        {
            return _CamDev.ResetFlipAndRotation(flipAndRotation);
        }

        public override int Activate()
        {
            return _CamDev.Activate();
        }

        public override int Deactivate()
        {
            return _CamDev.Deactivate();
        }

        public override int StartFlying(FovInfo fovInfo, object param = null)
        {
            // Only fovInfo reaches the device; param is not passed on.
            return _CamDev.StartFlying(fovInfo);
        }

        public override int StopFlying(object param = null)
        {
            // param is ignored.
            return _CamDev.StopFlying();
        }

        public override bool IsFlyingRunning()
        {
            return _CamDev.IsFlyingRunning();
        }

        public override int GetCurrentFlyingIdx()
        {
            return _CamDev.GetCurrentFlyingIdx();
        }

        public override object GetFlyingImage(int flyingIdx)
        {
            return _CamDev.GetFlyingImage(flyingIdx);
        }

        public override object[] GetFlyingImages()
        {
            return _CamDev.GetFlyingImages();
        }

        public override object GetParentImage()
        {
            return _CamDev.GetParentImage();
        }

        public override int VerifyChildImage(ICameraDisplay cameraDisplay, ref object image)
        {
            return _CamDev.VerifyChildImage(cameraDisplay, ref image);
        }

        public override int GetInitialExposure()
        {
            return _CamDev.GetInitialExposure();
        }
    }
}
