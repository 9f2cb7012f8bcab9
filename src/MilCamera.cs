using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Aurora.Api;
using Aurora.Api.DataType;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using VisionCommon;
using VisionCommonUI;

namespace MilCamera
{
    /// <summary>
    /// Camera on a Matrox frame grabber, grabbing through the MIL digitizer of the board's system.
    /// </summary>
    public class MilCamera : CameraBase
    {
        /// <summary>
        /// M_NULL means no digitizer is held. InitDigitizer reuses a held one, and the exposure
        /// calls refuse to run without one.
        /// </summary>
        private MIL_ID _Digitizer = MIL.M_NULL;

        /// <summary>
        /// These come from the DCF through the digitizer, not from the config, and SetImageSize
        /// copies them into CamConfig.ImageSize.
        /// </summary>
        private int _Width;
        private int _Height;
        private int _BandSize;
        private int _BitDepth;

        // Matrox Original Image
        private MIL_ID _OriginalImage = MIL.M_NULL;

        // Matrox Filterd Image
        private MIL_ID _FilteredImage = MIL.M_NULL;

        // Matrox Filterd Live Image
        private MIL_ID _FilteredLiveImage = MIL.M_NULL;

        /// <summary>
        /// CropImage replaces these handles on every frame with what MilEnvironment.CropImage
        /// returns, so FreeImages frees whichever handle is current.
        /// </summary>
        private MIL_ID _CroppedImage = MIL.M_NULL;
        private MIL_ID _CroppedLiveImage = MIL.M_NULL;

        /// <summary>
        /// Null when the display given to SetDisplay is not an IMilCameraDisplay. Every user of
        /// this field checks for that.
        /// </summary>
        private IMilCameraDisplay _MilCameraDisplay = null;

        private MilImgFlipAndRotationTool _MilImgFlipAndRotationTool = null;

        // Held while MdigProcess runs, so the hook delegate is not collected under the digitizer.
        private MIL_DIG_HOOK_FUNCTION_PTR _HookHandler = null;

        /// <summary>
        /// The log module reads, for example, "MilCamera[CAM_1]".
        /// </summary>
        public MilCamera(string deviceId) : base(deviceId)
        {
            string funcModule = string.Format("MilCamera[{0}]", deviceId);
            LOG = new Logger(funcModule);
            TactTimeChecker = new TactTimeChecker(funcModule);
        }

        /// <summary>
        /// A second activation returns Ok without touching the hardware or the config.
        /// </summary>
        protected override int DoActivate(IDeviceConfig config)
        {
            if (IsActivated)
            {
                LOG.FuncI("Already Activated!");
                return (int)eRetCode.R_Ok;
            }

            // The config must be a CamConfig. Any other type leaves CamConfig null, and Init then
            // fails on its first line.
            CamConfig = config as CamConfig;

            var camId = CamRecipe.GetCamIdFromDevId(DeviceId);
            _MilImgFlipAndRotationTool = new MilImgFlipAndRotationTool(camId, CamConfig);

            var ret = Init();
            if (ret == (int)eRetCode.R_Ok)
            {
                // This runs only after a fully successful Init.
                CheckImageBufferRotationChanged();
            }
            return ret;
        }

        /// <summary>
        /// The digitizer sets the size, the size drives image allocation, and trigger and exposure
        /// need the digitizer.
        /// </summary>
        private int Init()
        {
            // The system must exist before InitDigitizer, which asks for it by the same board type
            // and slot.
            MilEnvironment.Instance.AllocSys(CamConfig.CamConnConfig.BoardType, CamConfig.CamConnConfig.BoardSlotPos);

            var ret = InitDigitizer();
            if (ret != (int)eRetCode.R_Ok)
            {
                MessageBoxUtil.ShowMessageBoxError(Resources.StrTokens.MSG_E_DigitizerInitError);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }

            ret = SetImageSize();
            if (ret != (int)eRetCode.R_Ok)
            {
                MessageBoxUtil.ShowMessageBoxError(Resources.StrTokens.MSG_E_ImageSizeSettingError);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }

            // Failures up to here return without Dispose, so an allocated digitizer is kept and
            // reused by the next InitDigitizer.
            bool hasLicense = MilEnvironment.Instance.HasValidLicense();
            if (!hasLicense)
            {
                MessageBoxUtil.ShowMessageBoxError(Resources.StrTokens.MSG_E_NoMilLicense);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }

            ret = AllocImages();
            if (ret != (int)eRetCode.R_Ok)
            {
                MessageBoxUtil.ShowMessageBoxError(Resources.StrTokens.MSG_E_ImageNotAllocated);
                // From here on a failure frees the images and the digitizer again.
                Dispose();
                return (int)eRetCode.R_NotOkCamActivateFail;
            }

            ret = SetTrigger();
            if (ret != (int)eRetCode.R_Ok)
            {
                MessageBoxUtil.ShowMessageBoxError(Resources.StrTokens.MSG_E_TriggerSettingError);
                Dispose();
                return (int)eRetCode.R_NotOkCamActivateFail;
            }

            ret = SetExposureTimeFromConfig();
            if (ret != (int)eRetCode.R_Ok)
            {
                MessageBoxUtil.ShowMessageBoxError(Resources.StrTokens.MSG_E_ExposureTimeSettingError);
                Dispose();
                return (int)eRetCode.R_NotOkCamActivateFail;
            }

            return (int)eRetCode.R_Ok;
        }

        /// <summary>
        /// The digitizer is device BoardPortPos of the board's system, set up by the DCF in ConnFilePath.
        /// </summary>
        private int InitDigitizer()
        {
            try
            {
                // Kept from an activation that stopped before its buffers were allocated; freed by Deactivate.
                if (_Digitizer == MIL.M_NULL)
                {
                    var system = MilEnvironment.Instance.GetSystem(CamConfig.CamConnConfig.BoardType, CamConfig.CamConnConfig.BoardSlotPos);
                    MIL.MdigAlloc(system, CamConfig.CamConnConfig.BoardPortPos, CamConfig.CamConnConfig.ConnFilePath, MIL.M_DEFAULT, ref _Digitizer);
                }

                if (_Digitizer == MIL.M_NULL)
                {
                    LOG.FuncE("Failed to allocate digitizer.");
                    return (int)eRetCode.R_NotOkCamActivateFail;
                }

                // Each inquiry also returns the value it writes into value, so value can be
                // shared.
                long value = 0;
                _Width = (int)MIL.MdigInquire(_Digitizer, MIL.M_SIZE_X, ref value);
                _Height = (int)MIL.MdigInquire(_Digitizer, MIL.M_SIZE_Y, ref value);
                _BandSize = (int)MIL.MdigInquire(_Digitizer, MIL.M_SIZE_BAND, ref value);
                _BitDepth = (int)MIL.MdigInquire(_Digitizer, MIL.M_SIZE_BIT, ref value);

                LOG.FuncI("DCF :        " + CamConfig.CamConnConfig.ConnFilePath);
                LOG.FuncI(string.Format("Resolution : {0}x{1}", _Width, _Height));
                LOG.FuncI(string.Format("Band : {0} / Bit : {1}", _BandSize, _BitDepth));

                return (int)eRetCode.R_Ok;
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }

            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        private int SetImageSize()
        {
            try
            {
                // AllocImages sizes its buffers from CamConfig, so these must be set before it
                // runs.
                CamConfig.ImageSize.Width = _Width;
                CamConfig.ImageSize.Height = _Height;
                CamConfig.ImageSize.Channel = _BandSize;
                CamConfig.ImageSize.BitDepth = _BitDepth;
            }
            catch (Exception err)
            {
                LOG.E(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }
            return (int)eRetCode.R_Ok;
        }

        private int SetExposureTimeFromConfig()
        {
            try
            {
                // The config holds milliseconds; SetExposure turns them into microseconds.
                SetExposure(CamConfig.ExposureTime_Ms);
            }
            catch (Exception err)
            {
                LOG.E(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }
            return (int)eRetCode.R_Ok;
        }

        protected int AllocImages()
        {
            try
            {
                // Every allocation is attempted even after one fails. Init then calls Dispose to
                // free the ones that succeeded.
                var results = new List<int>();

                results.Add(MilEnvironment.Instance.AllocOriginalImage(CamConfig, ref _OriginalImage));
                results.Add(MilEnvironment.Instance.AllocFilteredImage(CamConfig, ref _FilteredImage));      // Flip And Rotation
                results.Add(MilEnvironment.Instance.AllocFilteredImage(CamConfig, ref _FilteredLiveImage)); // Flip And Rotation
                results.Add(MilEnvironment.Instance.AllocCroppedImage(CamConfig, ref _CroppedImage));        // Cropped image
                results.Add(MilEnvironment.Instance.AllocCroppedImage(CamConfig, ref _CroppedLiveImage));   // Cropped Live image

                results.AddRange(AllocProcImages());

                foreach (var ret in results)
                {
                    if (ret != (int)eRetCode.R_Ok)
                    {
                        return (int)eRetCode.R_NotOkCamActivateFail;
                    }
                }
            }
            catch (Exception err)
            {
                LOG.E(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }
            return (int)eRetCode.R_Ok;
        }

        /// <summary>
        /// Processing buffers are skipped when the config always uses software trigger.
        /// </summary>
        private List<int> AllocProcImages()
        {
            var results = new List<int>();

            // A software-trigger-only config leaves _ProcImages as it was, so flying and
            // VerifyChildImage get no fresh buffers.
            if (!CamConfig.IsAlwaysSwTrigger())
            {
                // Buffers left from an earlier activation are freed before they are replaced.
                if (_ProcImages != null && _ProcImages.Length > 0)
                {
                    MilEnvironment.FreeProcImages(_ProcImages.Length, _ProcImages);
                }

                if (CamConfig.ChildImage.Enabled)
                {
                    // The parent comes first because the child images are cut from it.
                    results.Add(MilEnvironment.Instance.AllocParentImage(CamConfig, ref _ParentImage));

                    results.Add(MilEnvironment.Instance.AllocChildImages(CamConfig, _ParentImage, ref _ProcImages));
                }
                else
                {
                    // The array is sized before the allocation fills each slot.
                    _ProcImages = new object[CamConfig.HwTrigConfig.ProcBufSize];

                    results.Add(MilEnvironment.Instance.AllocProcImages(CamConfig, CamConfig.HwTrigConfig.ProcBufSize, ref _ProcImages));
                }
            }

            return results;
        }

        /// <summary>
        /// Software trigger grabs synchronously; otherwise a grab is armed and waits for the trigger
        /// from TrigSrc.
        /// </summary>
        private int SetTrigger()
        {
            try
            {
                if (CamConfig.TriggerMode.IsSoftware)
                {
                    // With the trigger disabled and a synchronous mode, MdigGrab returns only when
                    // the frame is in.
                    MIL.MdigControl(_Digitizer, MIL.M_GRAB_TRIGGER_STATE, MIL.M_DISABLE);
                    MIL.MdigControl(_Digitizer, MIL.M_GRAB_MODE, MIL.M_SYNCHRONOUS);
                }
                else
                {
                    MIL.MdigControl(_Digitizer, MIL.M_GRAB_TRIGGER_SOURCE, (int)CamConfig.TrigSrc);
                    MIL.MdigControl(_Digitizer, MIL.M_GRAB_TRIGGER_STATE, MIL.M_ENABLE);
                    // In asynchronous mode MdigGrab returns at once and MdigGrabWait waits for the
                    // frame.
                    MIL.MdigControl(_Digitizer, MIL.M_GRAB_MODE, MIL.M_ASYNCHRONOUS);
                }

                // The timeout is set in both trigger modes.
                MIL.MdigControl(_Digitizer, MIL.M_GRAB_TIMEOUT, CamConfig.GrabTimeout_Ms);
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }
            return (int)eRetCode.R_Ok;
        }

        protected override int DoDeactivate()
        {
            if (!IsActivated)
            {
                LOG.I("Already Deactivated!");
                return (int)eRetCode.R_Ok;
            }

            return Dispose();
        }

        /// <summary>
        /// Live and flying stop before the images are freed because both write into them.
        /// </summary>
        private int Dispose()
        {
            try
            {
                // StopBufLive takes LockThis, so it waits for a grab that is in progress.
                StopBufLive();
                StopFlying();

                FreeImages();

                if (_Digitizer != MIL.M_NULL)
                {
                    MIL.MdigFree(_Digitizer);
                    _Digitizer = MIL.M_NULL;
                }

                return (int)eRetCode.R_Ok;
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }

            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        private void StopBufLive()
        {
            try
            {
                lock (LockThis)
                {
                    StopLive();
                }
            }
            catch (Exception err)
            {
                LOG.E(err.Message);
            }
        }

        // Release Image
        private void FreeImages()
        {
            try
            {
                MilEnvironment.FreeImage(_OriginalImage);
                MilEnvironment.FreeImage(_FilteredImage);
                MilEnvironment.FreeImage(_FilteredLiveImage);
                MilEnvironment.FreeImage(_CroppedImage);
                MilEnvironment.FreeImage(_CroppedLiveImage);

                // The parent is freed whether or not child mode is on.
                MilEnvironment.FreeImage(_ParentImage);

                // The count must match how AllocProcImages allocated.
                var bufSize = CamConfig.ChildImage.Enabled ? CamConfig.ChildImage.ChildBufRowCols.Count : CamConfig.HwTrigConfig.ProcBufSize;
                MilEnvironment.FreeProcImages(bufSize, _ProcImages);
            }
            catch (Exception err)
            {
                LOG.E(err.Message);
            }
        }

        public override bool IsConnected()
        {
            // This reports the activation state only; the hardware is not queried.
            return IsActivated;
        }

        /// <summary>
        /// Returns microseconds, while SetExposure takes milliseconds.
        /// </summary>
        public override int GetExposure()
        {
            // Before activation this returns the error code in place of a time.
            if (_Digitizer == MIL.M_NULL)
            {
                return (int)eRetCode.R_NotConnedted;
            }

            long exposureTimeMicroS = 0;
            MIL.MdigInquire(_Digitizer, MIL.M_EXPOSURE_TIME, ref exposureTimeMicroS);
            return (int)exposureTimeMicroS;
        }

        public override int SetExposure(int exposureTime_ms)
        {
            if (_Digitizer == MIL.M_NULL)
            {
                return (int)eRetCode.R_NotConnedted;
            }

            // For example, 20 ms is sent as 20000.0 µs.
            MIL.MdigControl(_Digitizer, MIL.M_EXPOSURE_TIME, exposureTime_ms * 1000.0);

            LOG.I(string.Format("Exposure Time Set : {0} ms", exposureTime_ms), "SetExposure");
            return (int)eRetCode.R_Ok;
        }

        public override int GetInitialExposure()
        {
            // This is always 0.
            return 0;
        }

        public override int ResetFlipAndRotation(FlipAndRotation flipAndRotation)
        {
            _MilImgFlipAndRotationTool?.ResetFlipAndRotation(flipAndRotation);
            return (int)eRetCode.R_Ok;
        }

        public override object CloneImageBuffer()
        {
            return MilEnvironment.CloneImage(_CroppedImage);
        }

        public override ICameraDisplay GetDisplay()
        {
            return _MilCameraDisplay;
        }

        public override void SetDisplay(ICameraDisplay cameraDisplay)
        {
            _MilCameraDisplay = cameraDisplay as IMilCameraDisplay;
            _MilCameraDisplay?.SetVisibility();
        }

        public override ImageSize GetImageSize()
        {
            return MilEnvironment.Instance.GetImageSize(CamConfig);
        }

        /// <summary>
        /// cameraDisplay must be an IMilCameraDisplay. Otherwise the cast gives null and IsSetImage
        /// throws.
        /// </summary>
        public override object GetImageFromDisplay(ICameraDisplay cameraDisplay)
        {
            var milCameraDisplay = cameraDisplay as IMilCameraDisplay;

            if (milCameraDisplay.IsSetImage())
            {
                return milCameraDisplay.GetImage();
            }

            LOG.FuncE("Image of milCameraDisplay is null.");
            // The boxed MIL.M_NULL is returned, not null.
            return MIL.M_NULL;
        }

        /// <summary>
        /// Waits for the frame of an external trigger; nothing is pulsed.
        /// </summary>
        public override int GetGrabImageFromBuffer(ICameraDisplay cameraDisplay, ref object image)
        {
            SetDisplay(cameraDisplay);

            // Both buffers are cleared first, so a failed grab leaves blank images instead of the
            // previous frame.
            MilEnvironment.ClearImage(image);
            MilEnvironment.ClearImage(_OriginalImage);

            return GrabImage(ref image, false);
        }

        public override int GrabSync(ICameraDisplay cameraDisplay, ref object image)
        {
            SetDisplay(cameraDisplay);

            MilEnvironment.ClearImage(image);
            MilEnvironment.ClearImage(_OriginalImage);

            // Software mode tries once, with no retries.
            if (CamConfig.TriggerMode.IsSoftware)
            {
                return GrabImage(ref image, false);
            }

            // GrabRetry of zero or less skips the loop and returns failure without trying.
            for (int retry = 1; retry <= CamConfig.GrabRetry; retry++)
            {
                // In hardware mode the camera pulses the trigger itself on every attempt.
                if (GrabImage(ref image, true) == (int)eRetCode.R_Ok)
                {
                    return (int)eRetCode.R_Ok;
                }

                LOG.I(string.Format("Grab Retry : {0}", retry), "GrabSync");
            }

            LOG.E("Grab Fail", "GrabSync");
            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        /// <summary>
        /// In software mode MdigGrab returns with the frame; otherwise it only arms the grab, which
        /// ends after the trigger pulse (pulseTrigger) or an external one.
        /// </summary>
        private int GrabImage(ref object image, bool pulseTrigger)
        {
            try
            {
                // LockThis serializes this with the live loop, the flying hook and StopBufLive,
                // which all use the same images.
                lock (LockThis)
                {
                    // The grab is armed before the pulse; a trigger that arrived before arming
                    // would not start it.
                    MIL.MdigGrab(_Digitizer, _OriginalImage);

                    if (pulseTrigger)
                    {
                        TriggerOn();
                        // OffDelay_Ms sets the width of the trigger pulse.
                        Thread.Sleep(CamConfig.HwTrigConfig.OffDelay_Ms);
                        TriggerOff();
                    }

                    MIL.MdigGrabWait(_Digitizer, MIL.M_GRAB_END);

                    // The order is fixed: the crop reads the filtered image, and the display shows
                    // the cropped one.
                    FlipAndRotateImage();
                    CropImage();
                    SetDisplayImage();

                    // The caller gets the camera's own buffer, not a copy, and the next grab
                    // overwrites it.
                    image = IsLiveOn() ? _CroppedLiveImage : _CroppedImage;
                }
                return (int)eRetCode.R_Ok;
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }

            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        private void TriggerOn()
        {
            try
            {
                EquipAdapter.Instance.EquipTrigger.TriggerOn(CamConfig);
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }
        }

        private void TriggerOff()
        {
            try
            {
                EquipAdapter.Instance.EquipTrigger.TriggerOff(CamConfig);
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }
        }

        public override void StartLive(ICameraDisplay cameraDisplay)
        {
            // Live is refused before activation, when the live crop buffer is not yet allocated.
            if (_CroppedLiveImage == MIL.M_NULL)
            {
                MessageBoxUtil.ShowMessageBoxError(string.Format(Resources.StrTokens.MSG_E_SomethingNotAllocated, nameof(_CroppedLiveImage)));
                return;
            }

            lock (_LiveLock)
            {
                SetDisplay(cameraDisplay);

                // A second StartLive while live is on only switches the display.
                if (!IsLiveOn())
                {
                    LiveOn();

                    // The loop runs outside _LiveLock, so StopLive can take the lock while a frame
                    // is grabbed.
                    Task.Run(() => { StartLive_Grab(); });
                }
            }
        }

        public override void StopLive()
        {
            lock (_LiveLock)
            {
                if (IsLiveOn())
                {
                    // This only clears the flag. The loop ends after its current grab and sleep.
                    LiveOff();
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread until LiveOff; LiveDelay_Ms sets the live frame rate.
        /// </summary>
        private void StartLive_Grab()
        {
            try
            {
                while (IsLiveOn())
                {
                    object image = null;
                    // Live goes through GrabSync, so in hardware mode every live frame pulses the
                    // trigger and may retry.
                    GrabSync(_MilCameraDisplay, ref image);
                    Thread.Sleep(CamConfig.LiveDelay_Ms);
                }
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }
        }

        /// <summary>
        /// A second start while flying is running is refused. The index is reset so the capture
        /// fills the ring from slot 0.
        /// </summary>
        public override int StartFlying(FovInfo fovInfo, object param = null)
        {
            if (IsFlyingRunning())
            {
                LOG.FuncW("Flying Already Running...");
                return (int)eRetCode.R_NotOkCamActivateFail;
            }

            LOG.I("Flying Start.");

            try
            {
                var cameraDisplay = CameraDisplayManager.GetDisplay(fovInfo, eDisplayType.NormalDisplay);
                SetDisplay(cameraDisplay);

                _FlyingIdx = 0;

                StartMdigProcess();
                // The flag is set only once MdigProcess has started. If the start throws, flying
                // stays off.
                _IsFlyingRunning = true;
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }

            return (int)eRetCode.R_Ok;
        }

        public override int StopFlying(object param = null)
        {
            LOG.I("Flying Stopped.");

            try
            {
                _IsFlyingRunning = false;

                // Dispose calls this even when flying never ran; StopMdigProcess then returns at
                // once because no hook is held.
                StopMdigProcess();
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }

            return (int)eRetCode.R_Ok;
        }

        /// <summary>
        /// The digitizer grabs continuously into the original image and calls HookHandler after each
        /// frame.
        /// </summary>
        private void StartMdigProcess()
        {
            _HookHandler = new MIL_DIG_HOOK_FUNCTION_PTR(HookHandler);
            // With a single buffer, every frame lands in _OriginalImage, and the hook copies it
            // out.
            MIL.MdigProcess(_Digitizer, new MIL_ID[] { _OriginalImage }, 1, MIL.M_START, MIL.M_ASYNCHRONOUS, _HookHandler, IntPtr.Zero);
        }

        private void StopMdigProcess()
        {
            if (_HookHandler == null)
            {
                return;
            }

            // The stop passes the same hook that started processing. Clearing it afterwards makes
            // a second stop do nothing.
            MIL.MdigProcess(_Digitizer, new MIL_ID[] { _OriginalImage }, 1, MIL.M_STOP, MIL.M_DEFAULT, _HookHandler, IntPtr.Zero);
            _HookHandler = null;
        }

        private long HookHandler(long hookType, MIL_ID hookId, IntPtr hookDataPtr)
        {
            try
            {
                // This is the same lock as GrabImage, so a hook frame and a direct grab never work
                // on the images at once.
                lock (LockThis)
                {
                    SetFlyingImage();
                }
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }

            // It returns 0 even when handling fails, and the exception is only logged.
            return 0;
        }

        private void SetFlyingImage()
        {
            // Frames are dropped here unless the trigger mode is flying.
            if (!CamConfig.TriggerMode.IsFlying)
            {
                return;
            }

            try
            {
                FlipAndRotateImage();
                CropImage();

                // Wraps the index into a ring over _ProcImages; with 4 buffers the fifth frame
                // overwrites slot 0.
                _FlyingIdx = _FlyingIdx < _ProcImages.Length ? _FlyingIdx : 0;

                // The index is post-incremented, so the next frame goes to the following slot.
                MilEnvironment.CopyImage(_CroppedImage, (MIL_ID)_ProcImages[_FlyingIdx++]);

                SetDisplayImage();
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }
        }

        public override int VerifyChildImage(ICameraDisplay cameraDisplay, ref object image)
        {
            try
            {
                SetDisplay(cameraDisplay);

                // One frame per child buffer at a rising exposure: 5, 10, 15 ms and so on.
                var tempImg = CloneImageBuffer();
                for (int i = 0; i < _ProcImages.Length; i++)
                {
                    // After the loop the exposure stays at the last value, for example 20 ms with
                    // 4 buffers, not at the config's value.
                    SetExposure((i + 1) * 5);

                    // GrabSync hands back the camera's own buffer, so tempImg stays the clone to free.
                    object grabbed = tempImg;
                    GrabSync(_MilCameraDisplay, ref grabbed);

                    // Each grabbed frame is copied into child buffer i before the next grab
                    // overwrites it.
                    MilEnvironment.CopyImage((MIL_ID)grabbed, (MIL_ID)_ProcImages[i]);
                }

                // The child images are views of the parent, so the parent shows every child.
                image = GetParentImage();

                MilEnvironment.FreeImage(tempImg);
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }
            return (int)eRetCode.R_Ok;
        }

        private void SetDisplayImage()
        {
            if (_MilCameraDisplay == null)
            {
                return;
            }

            // Live frames are shown from the live buffer, and everything else from the normal one.
            if (IsLiveOn())
            {
                _MilCameraDisplay.SetImage(_CroppedLiveImage);
                return;
            }

            _MilCameraDisplay.SetImage(_CroppedImage);
        }

        private void FlipAndRotateImage()
        {
            if (IsLiveOn())
            {
                _MilImgFlipAndRotationTool.FlipAndRotation(_OriginalImage, ref _FilteredLiveImage);
                return;
            }

            _MilImgFlipAndRotationTool.FlipAndRotation(_OriginalImage, ref _FilteredImage);
        }

        /// <summary>
        /// Flip and rotate must run first, because the crop reads the filtered image for the
        /// current mode.
        /// </summary>
        private void CropImage()
        {
            // The ROI is read on every frame, so a change applies from the next grab.
            var cropRoi = GetCropRoi();

            if (IsLiveOn())
            {
                _CroppedLiveImage = MilEnvironment.CropImage(_FilteredLiveImage, cropRoi);
                return;
            }

            _CroppedImage = MilEnvironment.CropImage(_FilteredImage, cropRoi);
        }
    }
}
