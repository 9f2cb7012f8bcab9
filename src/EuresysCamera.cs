/*
 * Drives a frame-grabber camera through the eGrabber API and turns each delivered frame into MIL
 * images for single grabs, live view and flying capture. Activation loads the GenTL producer and
 * connects to a discovered camera by IP address, device user ID, or slot and port. It then copies
 * the camera's geometry into the configuration, allocates the MIL images, writes the trigger and
 * exposure features and starts continuous acquisition with an event task. Each frame arrives in
 * HookHandler on that task, which copies the pixels into _OriginalImage and raises the completion
 * flags. The grab, live and flying paths reset or poll those flags, then flip and rotate, crop and
 * display either the live or the still image set, depending on whether live is on.
 */
using Euresys.EGrabber;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Matrox.MatroxImagingLibrary;
using VisionCommon;
using MilCommon;
using System.Collections.Concurrent;
using Aurora.Api.DataType;
using VisionCommonUI;
using Aurora.Api;
using Buffer = Euresys.EGrabber.Buffer;

namespace MilCamera
{
    /// <summary>
    /// Three locks are in use: _eLastBufferLock around the held frame buffer in HookHandler,
    /// _LiveLock around starting and stopping live, and LockThis around StopLive during teardown.
    /// Grab state passes between threads through the hook-completed flags, which HookHandler sets
    /// and the grab loops clear and poll.
    /// </summary>
    public class EuresysCamera : CameraBase
    {
        private const uint GRAB_REQ_TIMEOUT_MS = 1000;  // [Unit]ms.
        /// <summary>
        /// Passed to ReallocBuffers as the stream's buffer count. HookHandler keeps one delivered
        /// buffer out of the queue until the next frame arrives, so at most one of these is held
        /// back from acquisition at a time.
        /// </summary>
        private const uint REALLOC_BUFFER_COUNT = 5;    // if 0, auto. recommended value = 5
        private const ulong SINGLE_GRAB_COUNT = 1;   // [Unit]ea. if UInt64.MaxValue, infinite.

        /// <summary>
        /// Stays null until one of the Connect methods keeps a matching grabber, and is null again
        /// after Dispose. GetExposure and SetExposure check it for null, while the feature setters
        /// rely on their own exception handling.
        /// </summary>
        EGrabber _eGrabber = null;

        /// <summary>
        /// Guards replacing _eLastBuffer and converting its pixels into _OriginalImage, so a new
        /// frame cannot swap the buffer while its bytes are being copied.
        /// </summary>
        object _eLastBufferLock = new object();

        /// <summary>
        /// Created together by StartStream and cancelled, awaited and cleared by StopStream. The
        /// task runs the event loop that calls HookHandler.
        /// </summary>
        private Task _ProcessEventsTask = null;
        private CancellationTokenSource _CancellationTokenSource = null;

        /// <summary>
        /// The most recently delivered grabber buffer. It is kept until the next frame, or until
        /// StopStream pushes it back to the grabber queue and disposes it.
        /// </summary>
        private Buffer _eLastBuffer = null;

        /// <summary>
        /// Read from the camera in InitDigitizerImpl and copied into CamConfig.ImageSize by
        /// SetImageSize. _Width * _Height is the byte count of every frame copy.
        /// </summary>
        private int _Width;
        private int _Height;
        private int _PixelSize;
        private int _PixelComponentCount;

        // EuresysCamera original gray image[M_UNSIGNED_CHAR( Mono 8bit )]]
        private byte[] _LastBufferArray = null;

        // Euresys Original Image
        private MIL_ID _OriginalImage = MIL.M_NULL;

        // Euresys Filterd Image
        private MIL_ID _FilteredImage = MIL.M_NULL;

        // Euresys Filterd Live Image
        private MIL_ID _FilteredLiveImage = MIL.M_NULL;

        /// <summary>
        /// Replaced on each frame by the MIL image that CropImage returns. GetGrabImage hands one
        /// of these two to callers, depending on whether live is on.
        /// </summary>
        private MIL_ID _CroppedImage = MIL.M_NULL;
        private MIL_ID _CroppedLiveImage = MIL.M_NULL;

        /// <summary>
        /// Set by SetDisplay. SetDisplayImage does nothing while it is null.
        /// </summary>
        private IMilCameraDisplay _MilCameraDisplay = null;

        /// <summary>
        /// Built in DoActivate from the camera id and config. It writes the flipped and rotated
        /// frame into the still or live filtered image.
        /// </summary>
        private MilImgFlipAndRotationTool _MilImgFlipAndRotationTool = null;

        /// <summary>
        /// Tags the logger and the tact-time checker with the device id, for example
        /// "EuresysCamera[cam1]", so each camera's log lines can be told apart.
        /// </summary>
        public EuresysCamera(string deviceId) : base(deviceId)
        {
            string funcModule = string.Format("EuresysCamera[{0}]", deviceId);
            LOG = new Logger(funcModule);
            TactTimeChecker = new TactTimeChecker(funcModule);
        }

        /// <summary>
        /// Returns Ok at once if already activated and leaves the existing connection untouched.
        /// Otherwise it stores the config, builds the flip and rotation tool and runs Init. The
        /// rotation check runs only after a fully successful Init.
        /// </summary>
        protected override int DoActivate(IDeviceConfig config)
        {
            if (IsActivated)
            {
                LOG.FuncI("Already Activated!");
                return (int)eRetCode.R_Ok;
            }

            CamConfig = config as CamConfig;
           
            var camId = CamRecipe.GetCamIdFromDevId(DeviceId);
            _MilImgFlipAndRotationTool = new MilImgFlipAndRotationTool(camId, CamConfig);

            var ret = Init();
            if (ret == (int)eRetCode.R_Ok)
            {
                CheckImageBufferRotationChanged();
            }
            return ret;
        }

        private int Init()
        {
            // The MIL system is allocated for the configured board before any camera or image
            // work, because the image allocations later in Init depend on it.
            MilEnvironment.Instance.AllocSys(CamConfig.CamConnConfig.BoardType, CamConfig.CamConnConfig.BoardSlotPos);

            var ret = InitDigitizer();
            if (ret != (int)eRetCode.R_Ok)
            {
                MessageBoxUtil.ShowMessageBoxError(Resources.StrTokens.MSG_E_DigitizerInitError);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }

            // SetImageSize only copies the width, height and pixel values that InitDigitizer read,
            // so it must run after a successful connection.
            ret = SetImageSize();
            if (ret != (int)eRetCode.R_Ok)
            {
                MessageBoxUtil.ShowMessageBoxError(Resources.StrTokens.MSG_E_ImageSizeSettingError);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }

            // The license check comes after the camera is connected and sized, but before any MIL
            // image is allocated.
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
                // From AllocImages onward a failure calls Dispose, which stops the stream and
                // frees images and the grabber. The earlier steps return directly.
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

            // The code StartStream returns is not checked, so Init reports Ok once the exposure
            // step succeeds.
            StartStream();

            return (int)eRetCode.R_Ok;
        }

        /// <summary>
        /// Rejects non-Euresys board types with R_WrongBoardType before touching the grabber. Any
        /// exception from the connection work becomes R_NotOkCamActivateFail.
        /// </summary>
        private int InitDigitizer()
        {
            try
            {
                if(!EuresysEnvironment.IsEuresysBoardType(CamConfig.CamConnConfig.BoardType))
                {
                    LOG.FuncE("BoardType is not EURESYS.");
                    return (int)eRetCode.R_WrongBoardType;
                }

                return InitDigitizerImpl();
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }

            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        /// <summary>
        /// Tries the connection strategies in a fixed order and stops at the first that returns Ok.
        /// It then reads geometry and pixel format from the opened grabber, sizes the stream
        /// buffers, hooks the new-buffer callback and allocates the byte copy target.
        /// </summary>
        private int InitDigitizerImpl()
        {
            try
            {
                InitEuresysGrabber();

                // With zero discovered cameras none of the connect methods is attempted.
                if(EuresysGrabberManager.EGrabberDiscovery.CameraCount == 0)
                {
                    LOG.FuncE("No Camera Discovered.");
                    return (int)eRetCode.R_ZeroCameraDiscovered;
                }

                int ret = (int)eRetCode.R_NotOkCamActivateFail;

                // use GenICam IP ADDRESS
                if (CamConfig.CamConnConfig.BoardType == eBoardType.CXP_GL)
                {
                    LOG.FuncI("Try connecting the camera by IP address.");
                    ret = ConnectCameraByIpAddress();
                }

                if(ret != (int)eRetCode.R_Ok)
                {
                    LOG.FuncI("Try connecting the camera by geni-cam device user id.");
                    ret = ConnectCameraByDeviceUserId();
                }

                //slot and port position
                if (ret != (int)eRetCode.R_Ok)
                {
                    LOG.FuncI("Try connecting the camera by slot and board pos.");
                    ret = ConnectCameraBySlotAndPortPos();
                }

                // The _eGrabber null check also covers a method that returned Ok without keeping a
                // grabber.
                if (ret != (int)eRetCode.R_Ok || _eGrabber == null)
                {
                    LOG.FuncE("Failed to connect camera.");
                    return (int)eRetCode.R_NotOkCamActivateFail;
                }

                var interfaceId = _eGrabber.Interface.Get<string>("InterfaceID");
                var deviceId = _eGrabber.Device.Get<string>("DeviceID");

                // The remote Width and Height come back as ulong and are narrowed to int for the
                // MIL and byte-array sizes.
                _Width = (int)_eGrabber.Remote.Get<ulong>("Width");
                _Height = (int)_eGrabber.Remote.Get<ulong>("Height");

                _PixelSize = (int)_eGrabber.Stream.Get<ulong>("PixelSize");
                _PixelComponentCount = (int)_eGrabber.Stream.Get<ulong>("PixelComponentCount");

                LOG.FuncI("Interface :           " + interfaceId);
                LOG.FuncI("Device :              " + deviceId);
                LOG.FuncI(string.Format("Resolution :          {0}x{1}", _Width, _Height));
                LOG.FuncI(string.Format("PixelSize :           {0}", _PixelSize));
                LOG.FuncI(string.Format("PixelComponentCount : {0}", _PixelComponentCount));

                // Buffers are reallocated before the callback is registered and before
                // StartStream, so the stream has its queue ready when acquisition begins.
                _eGrabber.ReallocBuffers(REALLOC_BUFFER_COUNT);

                _eGrabber.RegisterEventCallback<NewBufferData>(HookHandler);

                // One byte per pixel: a 2048 x 1024 frame gives a 2,097,152-byte array, which
                // HookHandler fills with exactly that many bytes per frame.
                _LastBufferArray = new byte[_Width * _Height];

                return (int)eRetCode.R_Ok;
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }

            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        /// <summary>
        /// The grabber manager is shared, so it is created at most once and later cameras reuse it.
        /// When the CTI file is missing, SetCtiFilePath picks a path first. A failed Create is only
        /// logged, and the caller goes on to the discovery count.
        /// </summary>
        private void InitEuresysGrabber()
        {
            if (EuresysGrabberManager.IsCreated())
            {
                return;
            }

            if (!File.Exists(EuresysGrabberManager.CtiPath))
            {
                SetCtiFilePath();
            }

            if (File.Exists(EuresysGrabberManager.CtiPath))
            {
                LOG.FuncV("Set a digitizer with a cti file. [" + EuresysGrabberManager.CtiPath + "]");
                var ret = EuresysGrabberManager.Create(EuresysGrabberManager.CtiPath);
                if (ret != 0)
                {
                    LOG.FuncE("Failed to create grabber.");
                    return;
                }
            }
            else
            {
                LOG.FuncE("cti file is exists not. [" + EuresysGrabberManager.CtiPath + "]");
            }
        }

        /// <summary>
        /// A non-empty ConnFilePath in the config wins. Otherwise the file name follows the board
        /// type: Coax gives coaxlink.cti, Gig_E gives grablink.cti and every other type gives
        /// gigelink.cti, all under the fixed x86_64 cti folder.
        /// </summary>
        private void SetCtiFilePath()
        {
            if (CamConfig.CamConnConfig.ConnFilePath != string.Empty)
            {
                EuresysGrabberManager.CtiPath = CamConfig.CamConnConfig.ConnFilePath;
                return;
            }

            var fileName = "gigelink.cti";

            switch (CamConfig.CamConnConfig.BoardType)
            {
                case eBoardType.Coax: fileName = "coaxlink.cti";    break;
                case eBoardType.Gig_E: fileName = "grablink.cti";   break;
                default:fileName = "gigelink.cti"; break;
            }

            // x86_64
            EuresysGrabberManager.CtiPath = string.Format("C:\\Program Files\\Euresys\\eGrabber\\cti\\x86_64\\{0}", fileName);
        }

        /// <summary>
        /// Opens each discovered grabber in turn and reads its current IP address from the
        /// Interface module. The first grabber whose address equals the configured one is kept, and
        /// each non-matching grabber is disposed. With an empty configured address nothing is
        /// opened and the method fails, so the next strategy runs.
        /// </summary>
        private int ConnectCameraByIpAddress()
        {
            foreach (EGrabberInfo eGrabberInfo in EuresysGrabberManager.EGrabberDiscovery.EGrabbers)
            {
                if (CamConfig.CamConnConfig.IpAddress != string.Empty)
                {
                    _eGrabber = new EGrabber(eGrabberInfo);

                    var ipAddress = _eGrabber.Interface.Get<string>("DeviceCurrentIPAddress");

                    if (CamConfig.CamConnConfig.IpAddress == ipAddress)
                    {
                        return (int)eRetCode.R_Ok;
                    }
                    else
                    {
                        _eGrabber?.Dispose();
                        _eGrabber = null;
                    }
                }
            }

            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        /// <summary>
        /// Matches CamConfig.Name against each grabber's DeviceUserID without opening anything, and
        /// opens only the first match. An empty name never matches.
        /// </summary>
        private int ConnectCameraByDeviceUserId()
        {
            foreach (EGrabberInfo eGrabberInfo in EuresysGrabberManager.EGrabberDiscovery.EGrabbers)
            {
                if (CamConfig.Name != string.Empty)
                {
                    if (CamConfig.Name == eGrabberInfo.DeviceUserID)
                    {
                        _eGrabber = new EGrabber(eGrabberInfo);
                        return (int)eRetCode.R_Ok;
                    }
                }
            }

            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        /// <summary>
        /// Matches BoardSlotPos to InterfaceIndex and BoardPortPos to DeviceIndex. For example,
        /// slot 1 and port 0 select the grabber whose interface index is 1 and device index is 0.
        /// </summary>
        private int ConnectCameraBySlotAndPortPos()
        {
            foreach (EGrabberInfo eGrabberInfo in EuresysGrabberManager.EGrabberDiscovery.EGrabbers)
            {
                if ((int)CamConfig.CamConnConfig.BoardSlotPos == eGrabberInfo.InterfaceIndex &&
                    (int)CamConfig.CamConnConfig.BoardPortPos == eGrabberInfo.DeviceIndex)
                {
                    LOG.FuncI(string.Format("InterfaceIndex(SlotPos) : {0}", eGrabberInfo.InterfaceIndex));
                    LOG.FuncI(string.Format("DeviceIndex(PortPos) :    {0}", eGrabberInfo.DeviceIndex));

                    _eGrabber = new EGrabber(eGrabberInfo);
                    return (int)eRetCode.R_Ok;
                }
            }

            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        /// <summary>
        /// Publishes the camera-reported geometry into CamConfig.ImageSize, with the stream's
        /// PixelSize stored as BitDepth and PixelComponentCount as Channel. The image allocations
        /// later read these values.
        /// </summary>
        private int SetImageSize()
        {
            try
            {
                CamConfig.ImageSize.Width = _Width;
                CamConfig.ImageSize.Height = _Height;
                CamConfig.ImageSize.Channel = _PixelComponentCount;
                CamConfig.ImageSize.BitDepth = _PixelSize;
            }
            catch (Exception err)
            {
                LOG.E(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }
            return (int)eRetCode.R_Ok;
        }

        /// <summary>
        /// Applies CamConfig.ExposureTime_Ms through SetExposure. A write the camera rejects is
        /// logged inside SetFeatureDouble and does not make this return a failure.
        /// </summary>
        private int SetExposureTimeFromConfig()
        {
            try
            {
                SetExposure(CamConfig.ExposureTime_Ms);
            }
            catch (Exception err)
            {
                LOG.E(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }
            return (int)eRetCode.R_Ok;
        }

        /// <summary>
        /// Every allocation is attempted before any result is checked, so one failed image does not
        /// stop the others from being allocated. Any non-Ok result, including those from the
        /// processing images, fails the whole step.
        /// </summary>
        protected int AllocImages()
        {
            try
            {
                var results = new List<int>();

                results.Add(AllocOriginalImage(ref _OriginalImage));
                results.Add(AllocFilteredImage(ref _FilteredImage));      // Flip And Rotation
                results.Add(AllocFilteredImage(ref _FilteredLiveImage)); // Flip And Rotation
                results.Add(AllocCroppedImage(ref _CroppedImage));        // Cropped image
                results.Add(AllocCroppedImage(ref _CroppedLiveImage));   // Cropped Live image

                // AllocProcImages returns an empty list when the config is always
                // software-triggered, which adds nothing to check.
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

        private int AllocOriginalImage(ref MIL_ID image)
        {
            return MilEnvironment.Instance.AllocOriginalImage(CamConfig, ref image);
        }

        private int AllocFilteredImage(ref MIL_ID image)
        {
            return MilEnvironment.Instance.AllocFilteredImage(CamConfig, ref image);
        }

        private int AllocCroppedImage(ref MIL_ID image)
        {
            return MilEnvironment.Instance.AllocCroppedImage(CamConfig, ref image);
        }

        /// <summary>
        /// Returns a new copy of the still cropped image. The caller owns it; VerifyChildImage
        /// frees its copy when done.
        /// </summary>
        public override object CloneImageBuffer()
        {
            return MilEnvironment.CloneImage(_CroppedImage);
        }

        // Trigger Initialization
        private int SetTrigger()
        {
            try
            {
                // The common trigger features are written first, then the software or hardware
                // branch. Order matters because SetSwTrigger switches TriggerMode back to Off
                // after SetImmediateTrigger has set it On.
                SetImmediateTrigger();

                if (CamConfig.TriggerMode.IsSoftware)
                {
                    return SetSwTrigger();
                }

                return SetHwTrigger();
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }

            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        /// <summary>
        /// Writes the shared trigger setup. The Device-module camera-control features are written
        /// only on boards other than CXP_GL, and the Remote features on every board.
        /// </summary>
        private void SetImmediateTrigger()
        {
            eCamId camId = CamRecipe.GetCamIdFromDevId(DeviceId);

            if (CameraFactory.GetBoardType(camId) != eBoardType.CXP_GL)
            {
                SetFeatureString(eModule.Device, "CameraControlMethod", "RC");
                SetFeatureString(eModule.Device, "ExposureReadoutOverlap", "True");
                SetFeatureDouble(eModule.Device, "ExposureRecoveryTime", 100);
            }

            // Frame-start triggering with timed exposure is configured on the camera itself. The
            // software and hardware paths then choose the source.
            SetFeatureString(eModule.Remote, "TriggerMode", "On");
            SetFeatureString(eModule.Remote, "TriggerSelector", "FrameStart");
            SetFeatureString(eModule.Remote, "ExposureMode", "Timed");
        }

        /// <summary>
        /// Routes the input line into the line input tool, drives the cycle trigger from it on
        /// boards other than CXP_GL, and sets the camera's trigger source from CamConfig.TrigSrc.
        /// </summary>
        private int SetHwTrigger()
        {
            try
            {
                SetFeatureString(eModule.Interface, "LineInputToolSelector", "LIN1");
                SetFeatureString(eModule.Interface, "LineInputToolSource", "IIN11");

                eCamId camId = CamRecipe.GetCamIdFromDevId(DeviceId);
                if (CameraFactory.GetBoardType(camId) != eBoardType.CXP_GL)
                {
                    SetFeatureString(eModule.Device, "CycleTriggerSource", "LIN1");
                    SetFeatureDouble(eModule.Device, "CycleMinimumPeriod", 4200);
                }

                SetFeatureString(eModule.Remote, "TriggerSource", CamConfig.TrigSrc.ToString());
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }
            return (int)eRetCode.R_Ok;
        }

        /// <summary>
        /// On boards other than CXP_GL the cycle trigger runs from Immediate with its fixed minimum
        /// period. The camera trigger source is written from the config, and TriggerMode is turned
        /// Off last.
        /// </summary>
        private int SetSwTrigger()
        {
            try
            {
                eCamId camId = CamRecipe.GetCamIdFromDevId(DeviceId);
                if (CameraFactory.GetBoardType(camId) != eBoardType.CXP_GL)
                {
                    SetFeatureString(eModule.Device, "CycleTriggerSource", "Immediate");
                    SetFeatureDouble(eModule.Device, "CycleMinimumPeriod", 30000);
                }

                SetFeatureString(eModule.Remote, "TriggerSource", CamConfig.TrigSrc.ToString());
                SetFeatureString(eModule.Remote, "TriggerMode", "Off");
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }
            return (int)eRetCode.R_Ok;
        }

        /// <summary>
        /// Writes a string feature to the chosen module and reads it back. A mismatch is logged as
        /// an error and a match as info. Exceptions are caught and logged with the module, feature
        /// and value, so callers never see a failed write.
        /// </summary>
        private void SetFeatureString(eModule module, string featureName, string writeValue)
        {
            try
            {
                var readValue = string.Empty;

                switch (module)
                {
                    case eModule.Interface:
                        _eGrabber.Interface.Set<string>(featureName, writeValue);
                        readValue = _eGrabber.Interface.Get<string>(featureName);
                        break;
                    case eModule.Device:
                        _eGrabber.Device.Set<string>(featureName, writeValue);
                        readValue = _eGrabber.Device.Get<string>(featureName);
                        break;
                    case eModule.Remote:
                        _eGrabber.Remote.Set<string>(featureName, writeValue);
                        readValue = _eGrabber.Remote.Get<string>(featureName);
                        break;
                    case eModule.Stream:
                        _eGrabber.Stream.Set<string>(featureName, writeValue);
                        readValue = _eGrabber.Stream.Get<string>(featureName);
                        break;
                }

                // An eModule value outside the four cases leaves readValue empty, so it is logged
                // as a mismatch.
                if (!writeValue.Equals(readValue))
                {
                    LOG.E(string.Format("module : {0} / featureName : {1} / writeValue: {2} / readValue : {3}",
                        module, featureName, writeValue, readValue));
                }
                else
                {
                    LOG.I(string.Format("module : {0} / featureName : {1} / writeValue: {2} / readValue : {3}",
                        module, featureName, writeValue, readValue));
                }
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
                LOG.FuncE(string.Format("module : {0} / featureName : {1} / writeValue: {2}",
                    module, featureName, writeValue));
            }
        }

        /// <summary>
        /// Same write-then-read-back pattern as SetFeatureString, for floating-point features.
        /// readValue starts at -1.0, so an unhandled module is logged as a mismatch.
        /// </summary>
        private void SetFeatureDouble(eModule module, string featureName, double writeValue)
        {
            try
            {
                var readValue = -1.0;

                switch (module)
                {
                    case eModule.Interface:
                        _eGrabber.Interface.Set<double>(featureName, writeValue);
                        readValue = _eGrabber.Interface.Get<double>(featureName);
                        break;
                    case eModule.Device:
                        _eGrabber.Device.Set<double>(featureName, writeValue);
                        readValue = _eGrabber.Device.Get<double>(featureName);
                        break;
                    case eModule.Remote:
                        _eGrabber.Remote.Set<double>(featureName, writeValue);
                        readValue = _eGrabber.Remote.Get<double>(featureName);
                        break;
                    case eModule.Stream:
                        _eGrabber.Stream.Set<double>(featureName, writeValue);
                        readValue = _eGrabber.Stream.Get<double>(featureName);
                        break;
                }

                // The comparison is exact, so a device that stores a nearby value, such as 29999.5
                // for 30000, is logged as an error even though the write took effect.
                if (!writeValue.Equals(readValue))
                {
                    LOG.E(string.Format("module : {0} / featureName : {1} / writeValue: {2} / readValue : {3}",
                        module, featureName, writeValue, readValue));
                }
                else
                {
                    LOG.I(string.Format("module : {0} / featureName : {1} / writeValue: {2} / readValue : {3}",
                        module, featureName, writeValue, readValue));
                }
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
                LOG.FuncE(string.Format("module : {0} / featureName : {1} / writeValue: {2}",
                     module, featureName, writeValue));
            }
        }

        /// <summary>
        /// Enables new-buffer events, starts acquisition with ulong.MaxValue as the frame count,
        /// and launches the event-processing task that calls HookHandler. The last call has no null
        /// guard, so without a grabber it throws and the method returns the failure code.
        /// </summary>
        private int StartStream()
        {
            try
            {
                _eGrabber?.EnableEvent(EventType.NewBuffer);
                _eGrabber?.Start(ulong.MaxValue);

                _CancellationTokenSource = new CancellationTokenSource();
                _ProcessEventsTask = _eGrabber.ProcessEventsAsync(EventType.NewBuffer, _CancellationTokenSource.Token);
                return (int)eRetCode.R_Ok;
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }
        }

        /// <summary>
        /// The order of steps matters. Acquisition and events stop first, then the event task is
        /// cancelled and waited on so HookHandler is no longer running. Only after that is the held
        /// buffer pushed back to the grabber and disposed, and any queued events are flushed.
        /// </summary>
        private int StopStream()
        {
            try
            {
                _eGrabber?.Stop();
                _eGrabber?.DisableEvent(EventType.NewBuffer);

                _CancellationTokenSource?.Cancel();
                _ProcessEventsTask?.Wait();
                _ProcessEventsTask = null;
                _CancellationTokenSource?.Dispose();
                _CancellationTokenSource = null;

                if (_eLastBuffer != null)
                {
                    _eLastBuffer.Push();
                    _eLastBuffer.Dispose();
                    _eLastBuffer = null;
                }

                _eGrabber?.FlushEvent(EventType.ANY);

                return (int)eRetCode.R_Ok;
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }
        }

        /// <summary>
        /// Returns Ok when already deactivated. Otherwise it releases everything through Dispose.
        /// </summary>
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
        /// A private teardown that returns a result code rather than implementing IDisposable. The
        /// stream is stopped before images and the grabber are released, because HookHandler writes
        /// into _OriginalImage for as long as events are being processed.
        /// </summary>
        private int Dispose()
        {
            try
            {
                StopStream();
                StopBufLive();
                StopMdigProcess();

                FreeImages();

                _LastBufferArray = null;

                _eLastBuffer?.Dispose();
                _eLastBuffer = null;

                _eGrabber?.Dispose();
                _eGrabber = null;

                return (int)eRetCode.R_Ok;
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }

            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        /// <summary>
        /// Runs only while activated. It stops live under LockThis, and StopLive takes _LiveLock
        /// inside that.
        /// </summary>
        private void StopBufLive()
        {
            if (!IsActivated)
                return;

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

                MilEnvironment.FreeImage(_ParentImage);

                // The processing-image count follows the same choice as AllocProcImages: the
                // child-buffer count when child images are enabled, otherwise ProcBufSize.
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
            return IsActivated;
        }

        /// <summary>
        /// Returns the camera's ExposureTime feature narrowed to int. The value is in the camera's
        /// own unit, not the milliseconds that SetExposure takes. Without a grabber it returns the
        /// R_NotConnedted code in place of a time.
        /// </summary>
        public override int GetExposure()
        {
            if (_eGrabber == null)
            {
                return (int)eRetCode.R_NotConnedted;
            }

            var exposureTimeMicroS = (int)_eGrabber.Remote.Get<ulong>("ExposureTime");
            return exposureTimeMicroS;
        }

        public override int SetExposure(int exposureTime_ms)
        {
            if (_eGrabber == null)
            {
                return (int)eRetCode.R_NotConnedted;
            }

            // The value is converted from milliseconds to microseconds: 5 ms becomes 5000.0. A
            // rejected value is only logged by SetFeatureDouble, and the method still returns Ok.
            var value = exposureTime_ms * 1000.0;   // convert micro-sec unit
            SetFeatureDouble(eModule.Remote, "ExposureTime", value);

            LOG.I(string.Format("Exposure Time Set : {0} ms", exposureTime_ms), "SetExposure");
            return (int)eRetCode.R_Ok;
        }

        /// <summary>
        /// Passes the new flip and rotation to the tool. The next FlipAndRotateImage call uses it.
        /// </summary>
        public override int ResetFlipAndRotation(FlipAndRotation flipAndRotation)
        {
            _MilImgFlipAndRotationTool?.ResetFlipAndRotation(flipAndRotation);
            return (int)eRetCode.R_Ok;
        }

        public override ICameraDisplay GetDisplay()
        {
            return _MilCameraDisplay;
        }

        /// <summary>
        /// The display must implement IMilCameraDisplay; otherwise the cast yields null and the
        /// SetVisibility call throws.
        /// </summary>
        public override void SetDisplay(ICameraDisplay cameraDisplay)
        {
            // Cast MilCameraDisplay (MIL_ID)
            _MilCameraDisplay = cameraDisplay as IMilCameraDisplay;
            _MilCameraDisplay.SetVisibility();
        }

        public override ImageSize GetImageSize()
        {
            return MilEnvironment.Instance.GetImageSize(CamConfig);
        }

        /// <summary>
        /// Waits for a frame brought in by an external trigger rather than triggering one. Both
        /// images are cleared and the external-trigger flag is reset, so only a frame HookHandler
        /// delivers after this call completes the wait.
        /// </summary>
        public override int GetGrabImageFromBuffer(ICameraDisplay cameraDisplay, ref object image)
        {
            SetDisplay(cameraDisplay);

            MilEnvironment.ClearImage(image);
            MilEnvironment.ClearImage(_OriginalImage);
            SetHookCompletedByExtTrig(false);

            return GetGrabImage(ref image, true);
        }

        /// <summary>
        /// Clears both images, then triggers and waits for a frame in the way the config's trigger
        /// mode requires. On success, image refers to the camera's own cropped buffer, not to the
        /// object passed in.
        /// </summary>
        public override int GrabSync(ICameraDisplay cameraDisplay, ref object image)
        {
            SetDisplay(cameraDisplay);

            MilEnvironment.ClearImage(image);
            MilEnvironment.ClearImage(_OriginalImage);

            if (CamConfig.TriggerMode.IsSoftware)
            {
                return GrabSync_SwTrig(ref image);
            }
            else
            {
                return GrabSync_HwTrig(ref image);
            }
        }

        /// <summary>
        /// Up to GrabRetry attempts, each a full trigger pulse and wait. A GrabRetry of 0 or less
        /// makes no attempt and fails at once.
        /// </summary>
        private int GrabSync_HwTrig(ref object image)
        {
            for (int retry = 1; retry <= CamConfig.GrabRetry; retry++)
            {
                var ret = GrabSync_HwTrig_Internal(ref image);
                if (ret == (int)eRetCode.R_Ok)
                {
                    return (int)eRetCode.R_Ok;
                }

                LOG.I(string.Format("Grab Retry : {0}", retry), "GrabSync_HwTrig");
            }

            LOG.E("Grab Fail", "GrabSync_HwTrig");
            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        private int GrabSync_HwTrig_Internal(ref object image)
        {
            try
            {
                SetHookCompleted(false);

                // The trigger line is held on for OffDelay_Ms and then turned off. The flag is
                // reset before the pulse so that only the frame caused by this pulse completes the
                // wait.
                TriggerOn();
                Thread.Sleep(CamConfig.HwTrigConfig.OffDelay_Ms);

                TriggerOff();

                return GetGrabImage(ref image, false);
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }

            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        private int GrabSync_SwTrig(ref object image)
        {
            try
            {
                // The original image was just cleared: wait for the next frame.
                SetHookCompleted(false);
                return GetGrabImage(ref image, false);
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }

            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        private void ClearBuffers()
        {
            var bufferCount = (int)_eGrabber.Stream.GetInfo<ulong>(STREAM_INFO_CMD.STREAM_INFO_NUM_AWAIT_DELIVERY);
            while (bufferCount != 0)
            {
                using (var buffer = new ScopedBuffer(_eGrabber, 10))
                {
                    bufferCount--;
                }
            }
        }

        /// <summary>
        /// Polls the still or external-trigger flag every 10 ms until GrabTimeout_Ms has passed.
        /// For example, a 1000 ms timeout allows about 100 checks. On completion it flips and
        /// rotates, crops and shows the frame, then returns the live or still cropped image
        /// depending on live mode.
        /// </summary>
        private int GetGrabImage(ref object image, bool isExtTrig)
        {
            var sw = Stopwatch.StartNew();

            while (sw.ElapsedMilliseconds < CamConfig.GrabTimeout_Ms)
            {
                var isCompleted = isExtTrig ? IsHookCompletedByExtTrig() : IsHookCompleted();
                if (isCompleted)
                {
                    LOG.W(string.Format("Grab Completed : {0} ms", sw.ElapsedMilliseconds), "GetGrabImage");

                    FlipAndRotateImage();
                    CropImage();
                    SetDisplayImage();

                    // The caller's object is replaced by a reference to the camera's cropped
                    // buffer. The caller must not free it, and the next frame overwrites it.
                    image = IsLiveOn() ? _CroppedLiveImage : _CroppedImage;
                    return (int)eRetCode.R_Ok;
                }

                Thread.Sleep(10);
            }

            LOG.E(string.Format("HookHandler Time Out!! [{0} ms] ", CamConfig.GrabTimeout_Ms), "GetGrabImage");
            return (int)eRetCode.R_NotOkCamActivateFail;
        }

        /// <summary>
        /// Does nothing beyond an error message if the live filtered image was never allocated.
        /// Under _LiveLock the display is set, and the live loop starts on a background task only
        /// when live was off, so a second call does not start a second loop.
        /// </summary>
        public override void StartLive(ICameraDisplay cameraDisplay)
        {
            if (_FilteredLiveImage == MIL.M_NULL)
            {
                MessageBoxUtil.ShowMessageBoxError(string.Format(Resources.StrTokens.MSG_E_SomethingNotAllocated, nameof(_FilteredLiveImage)));
                return;
            }

            lock (_LiveLock)
            {
                SetDisplay(cameraDisplay);

                if (!IsLiveOn())
                {
                    LiveOn();

                    if (CamConfig.TriggerMode.IsSoftware)
                    {
                        Task.Run(() => { StartLive_SwTrig(); });
                    }
                    else
                    {
                        Task.Run(() => { StartLive_HwTrig(); });
                    }
                }
            }
        }

        /// <summary>
        /// Only clears the live flag. The background loop ends at its next check, after its current
        /// grab completes or times out.
        /// </summary>
        public override void StopLive()
        {
            lock (_LiveLock)
            {
                if (IsLiveOn())
                {
                    LiveOff();
                }
            }
        }

        /// <summary>
        /// Repeats a trigger pulse and waits for the frame until live is turned off. A frame that
        /// does not arrive within GrabTimeout_Ms is skipped without an error, and the next pulse
        /// follows at once.
        /// </summary>
        private void StartLive_HwTrig()
        {
            try
            {
                while (IsLiveOn())
                {
                    SetHookCompleted(false);

                    TriggerOn();
                    Thread.Sleep(CamConfig.HwTrigConfig.OffDelay_Ms);

                    TriggerOff();

                    var sw = Stopwatch.StartNew();
                    // While live is on, FlipAndRotateImage, CropImage and SetDisplayImage all use
                    // the live image set, so still grabs keep their own buffers.
                    while (sw.ElapsedMilliseconds < CamConfig.GrabTimeout_Ms)
                    {
                        if (IsHookCompleted())
                        {
                            FlipAndRotateImage();
                            CropImage();
                            SetDisplayImage();
                            break;
                        }

                        Thread.Sleep(10);
                    }
                }
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }
        }

        /// <summary>
        /// Each loop iteration is a full GrabSync followed by a LiveDelay_Ms pause. Because live is
        /// on, the frame lands in the live image set and is shown on the current display.
        /// </summary>
        private void StartLive_SwTrig()
        {
            try
            {
                while (IsLiveOn())
                {
                    object image = _FilteredLiveImage;
                    this.GrabSync(_MilCameraDisplay, ref image);
                    Thread.Sleep(CamConfig.LiveDelay_Ms);
                }
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }
        }

        /// <summary>
        /// Failures of the external trigger output are logged and not rethrown, so a grab whose
        /// pulse failed simply times out waiting for its frame.
        /// </summary>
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

        /// <summary>
        /// Returns the image the display currently shows, or M_NULL when it has none. The display
        /// must implement IMilCameraDisplay.
        /// </summary>
        public override object GetImageFromDisplay(ICameraDisplay cameraDisplay)
        {
            var milCameraDisplay = cameraDisplay as IMilCameraDisplay;

            if (milCameraDisplay.IsSetImage())
            {
                return milCameraDisplay.GetImage();
            }
            else
            {
                LOG.FuncE("Image of milCameraDisplay is null.");
                return MIL.M_NULL;
            }
        }

        /// <summary>
        /// Called on the event-processing task for each new frame. It swaps in the new buffer and
        /// converts its pixels into _OriginalImage under the buffer lock, then sets the completion
        /// flags that the grab loops poll. The external-trigger flag is set only in external
        /// trigger mode.
        /// </summary>
        private void HookHandler(EGrabber grabber, NewBufferData data)
        {
            try
            {
                PrintHookLog();

                lock (_eLastBufferLock)
                {
                    // The previous frame's buffer is pushed back to the grabber queue before the
                    // new one is taken, so at most one delivered buffer is held at a time.
                    if (_eLastBuffer != null)
                    {
                        _eLastBuffer.Push();
                        _eLastBuffer.Dispose();
                        _eLastBuffer = null;
                    }

                    _eLastBuffer = new Buffer(grabber, data);
                    // Copies exactly _Width * _Height bytes, one byte per pixel, into the array
                    // sized in InitDigitizerImpl, then converts it into the original MIL image.
                    Marshal.Copy(_eLastBuffer.Pixels, _LastBufferArray, 0, _Width * _Height);

                    MilEnvironment.ConvertByteArryToMil(_LastBufferArray, _Width, _Height, ref _OriginalImage);
                }

                // The flags are raised only after the conversion has finished and the lock is
                // released, so a poller that sees them reads a complete _OriginalImage.
                SetHookCompleted(true);

                if (CamConfig.TriggerMode.IsExternal)
                {
                    SetHookCompletedByExtTrig(true);
                }

                // Flying capture runs inline here, once per delivered frame, so while flying runs
                // each hardware trigger fills the next processing buffer.
                SetFlyingImage();
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }
        }

        /// <summary>
        /// Live mode skips this verbose log, which would otherwise be written for every live frame.
        /// </summary>
        private void PrintHookLog()
        {
            if (!IsLiveOn())
            {
                LOG.FuncV("[HW Trigger] HookHandler Called.");
            }
        }

        private class HookDataStruct
        {
            public MIL_ID HookDigitizer;
            public MIL_ID HookImage;
            public int HookCnt;
        }

        /// <summary>
        /// Allocates nothing when the config is always software-triggered. Otherwise it frees any
        /// earlier set, then builds either a parent image with child views or ProcBufSize separate
        /// processing images, and returns each allocation result for AllocImages to check.
        /// </summary>
        private List<int> AllocProcImages()
        {
            var results = new List<int>();

            if (!CamConfig.IsAlwaysSwTrigger())
            {
                if (_ProcImages != null && _ProcImages.Length > 0)
                {
                    MilEnvironment.FreeProcImages(_ProcImages.Length, _ProcImages);
                }

                if (CamConfig.ChildImage.Enabled)
                {
                    results.Add(MilEnvironment.Instance.AllocParentImage(CamConfig, ref _ParentImage));

                    results.Add(MilEnvironment.Instance.AllocChildImages(CamConfig, _ParentImage, ref _ProcImages));
                }
                else
                {
                    // The array is sized to ProcBufSize before the allocation fills its entries.
                    _ProcImages = new object[CamConfig.HwTrigConfig.ProcBufSize];

                    results.Add(MilEnvironment.Instance.AllocProcImages(CamConfig, CamConfig.HwTrigConfig.ProcBufSize, ref _ProcImages));
                }
            }

            return results;
        }

        private void StartMdigProcess()
        {
            try
            {
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }
        }

        private void StopMdigProcess()
        {
            try
            {
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }
        }

        /// <summary>
        /// Refuses to start while flying is already running. Otherwise it shows frames on the FOV's
        /// normal display, restarts the buffer index at 0 and sets the running flag, after which
        /// each HookHandler call stores a frame.
        /// </summary>
        public override int StartFlying(FovInfo fovInfo, object param)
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

                // The index is reset before the flag is set, so the first frame stored after the
                // start goes into the first processing image.
                _FlyingIdx = 0;
                _IsFlyingRunning = true;

                StartMdigProcess();
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
                return (int)eRetCode.R_NotOkCamActivateFail;
            }

            return (int)eRetCode.R_Ok;
        }

        /// <summary>
        /// Clearing the flag makes SetFlyingImage ignore later frames. Frames already copied stay
        /// in the processing images.
        /// </summary>
        public override int StopFlying(object param = null)
        {
            LOG.I("Flying Stopped.");

            try
            {
                _IsFlyingRunning = false;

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
        /// Runs only when the config's trigger mode is flying and flying has been started. Each
        /// frame is flipped, rotated and cropped, then copied into the next processing image in
        /// turn.
        /// </summary>
        private void SetFlyingImage()
        {
            if (!CamConfig.TriggerMode.IsFlying || !IsFlyingRunning())
            {
                return;
            }

            try
            {
                FlipAndRotateImage();
                CropImage();

                // The index wraps before it is used and is incremented after the copy. With 3
                // processing images, frames go to 0, 1, 2, then 0 again.
                _FlyingIdx = _FlyingIdx < _ProcImages.Length ? _FlyingIdx : 0;

                MilEnvironment.CopyImage(_CroppedImage, (MIL_ID)_ProcImages[_FlyingIdx++]);

                SetDisplayImage();
            }
            catch (Exception err)
            {
                LOG.FuncE(err.Message);
            }
        }

        /// <summary>
        /// Fills each processing image with one synchronous grab and returns the parent image.
        /// </summary>
        public override int VerifyChildImage(ICameraDisplay cameraDisplay, ref object image)
        {
            try
            {
                SetDisplay(cameraDisplay);

                // One frame per child buffer at a rising exposure: 5, 10, 15 ms and so on.
                var tempImg = CloneImageBuffer();
                for (int i = 0; i < _ProcImages.Length; i++)
                {
                    // Exposure is set per frame and stays at the last value afterwards. With 4
                    // child buffers, the camera is left at 20 ms.
                    SetExposure((i + 1) * 5);

                    // GrabSync hands back the camera's own buffer, so tempImg stays the clone to free.
                    object grabbed = tempImg;
                    GrabSync(_MilCameraDisplay, ref grabbed);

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

        /// <summary>
        /// Shows the live or still cropped image depending on live mode, and does nothing until a
        /// display has been set.
        /// </summary>
        private void SetDisplayImage()
        {
            if (_MilCameraDisplay == null)
            {
                return;
            }

            if (IsLiveOn())
            {
                _MilCameraDisplay.SetImage(_CroppedLiveImage);
                return;
            }

            _MilCameraDisplay.SetImage(_CroppedImage);
        }

        /// <summary>
        /// Reads the shared _OriginalImage and writes the live or still filtered image depending on
        /// live mode. This keeps live frames from overwriting a still grab's result.
        /// </summary>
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
        /// Crops the filtered image matching the current mode with the crop ROI and stores the
        /// returned image in the matching cropped field.
        /// </summary>
        private void CropImage()
        {
            var cropRoi = GetCropRoi();

            if (IsLiveOn())
            {
                _CroppedLiveImage = MilEnvironment.CropImage(_FilteredLiveImage, cropRoi);
                return;
            }

            _CroppedImage = MilEnvironment.CropImage(_FilteredImage, cropRoi);
        }

        /// <summary>
        /// Returns 0 whatever the camera's configured or current exposure is.
        /// </summary>
        public override int GetInitialExposure()
        {
            return 0;
        }
    }

}
