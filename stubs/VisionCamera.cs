// Stand-in for the camera part of the application's shared vision library (namespace VisionCommon):
// the device and agent bases the plug-in derives from, the agent map, the flip/rotation tool base,
// the displays the host registers, the live-button state and the trigger IO board.
using System;
using System.Collections.Generic;
using Aurora.Api;
using Aurora.Api.DataType;

namespace VisionCommon
{
    public interface ICameraDisplay
    {
    }

    public abstract class CameraBase : IDevice
    {
        protected readonly object _LiveLock = new object();
        protected readonly object LockThis = new object();

        private volatile bool _IsLiveOn;
        private volatile bool _IsHookCompleted;
        private volatile bool _IsHookCompletedByExtTrig;

        protected int _FlyingIdx;
        protected volatile bool _IsFlyingRunning;
        protected object[] _ProcImages;
        protected object _ParentImage;

        protected CameraBase(string deviceId)
        {
            DeviceId = deviceId;
            LOG = new Logger(deviceId);
        }

        public string DeviceId { get; }
        public IDeviceConfig Config { get; set; }
        public bool IsActivated { get; private set; }
        public CamConfig CamConfig { get; protected set; }
        protected Logger LOG { get; set; }
        protected TactTimeChecker TactTimeChecker { get; set; }

        /// <summary>
        /// Runs DoActivate with the config the device manager handed over; IsActivated is set on success.
        /// </summary>
        public int Activate()
        {
            var ret = DoActivate(Config);
            if (ret == ResultCode.OK)
            {
                IsActivated = true;
            }
            return ret;
        }

        public int Deactivate()
        {
            var ret = DoDeactivate();
            IsActivated = false;
            return ret;
        }

        protected abstract int DoActivate(IDeviceConfig config);
        protected abstract int DoDeactivate();

        public abstract bool IsConnected();
        public abstract int GetExposure();
        public abstract int SetExposure(int exposureTime_ms);
        public abstract int GetInitialExposure();
        public abstract int ResetFlipAndRotation(FlipAndRotation flipAndRotation);
        public abstract object CloneImageBuffer();
        public abstract ICameraDisplay GetDisplay();
        public abstract void SetDisplay(ICameraDisplay cameraDisplay);
        public abstract ImageSize GetImageSize();
        public abstract int GetGrabImageFromBuffer(ICameraDisplay cameraDisplay, ref object image);
        public abstract int GrabSync(ICameraDisplay cameraDisplay, ref object image);
        public abstract void StartLive(ICameraDisplay cameraDisplay);
        public abstract void StopLive();
        public abstract int StartFlying(FovInfo fovInfo, object param = null);
        public abstract int StopFlying(object param = null);
        public abstract int VerifyChildImage(ICameraDisplay cameraDisplay, ref object image);
        public abstract object GetImageFromDisplay(ICameraDisplay cameraDisplay);

        public virtual int GetGain() => throw new NotSupportedException();
        public virtual int SetGain(int gain) => throw new NotSupportedException();
        public virtual int GetMinExposure() => throw new NotSupportedException();
        public virtual int GetMaxExposure() => throw new NotSupportedException();

        public bool IsLiveOn() => _IsLiveOn;
        protected void LiveOn() => _IsLiveOn = true;
        protected void LiveOff() => _IsLiveOn = false;

        protected void SetHookCompleted(bool completed) => _IsHookCompleted = completed;
        protected bool IsHookCompleted() => _IsHookCompleted;
        protected void SetHookCompletedByExtTrig(bool completed) => _IsHookCompletedByExtTrig = completed;
        protected bool IsHookCompletedByExtTrig() => _IsHookCompletedByExtTrig;

        public bool IsFlyingRunning() => _IsFlyingRunning;
        public int GetCurrentFlyingIdx() => _FlyingIdx;
        public object GetFlyingImage(int flyingIdx) => _ProcImages?[flyingIdx];
        public object[] GetFlyingImages() => _ProcImages;
        public object GetParentImage() => _ParentImage;

        protected CropRoi GetCropRoi() => CamConfig.CropRoi;

        /// <summary>
        /// A rotation of 90 or 270 degrees swaps the width and height of the filtered buffers against the grabbed frame.
        /// </summary>
        protected void CheckImageBufferRotationChanged()
        {
            var rotation = CamConfig.FlipAndRotation.ImageRotation;
            if (rotation == eImageRotation.Rotate_90 || rotation == eImageRotation.Rotate_270)
            {
                LOG.W($"Image buffer is rotated by {(int)rotation} degrees: width and height are swapped.");
            }
        }
    }

    /// <summary>
    /// Agent of one field of view: the device and config of the FOV's camera in the current recipe.
    /// </summary>
    public abstract class CameraAgentBase
    {
        protected FovInfo _FovInfo;
        protected CameraBase _CamDev;
        protected CamConfig _CamConfig;

        protected CameraAgentBase(FovInfo fovInfo)
        {
            _FovInfo = fovInfo;
            var camId = VisionRecipeManager.VisionDef.GetCamRecipe(fovInfo.UnitId, fovInfo.SubSysId, fovInfo.FovId).CamId;
            _CamDev = VisionEnv.VisionEnv.AuroraEnv.DeviceManager.GetDevice(camId.ToString()) as CameraBase;
            _CamConfig = _CamDev?.Config as CamConfig;
        }

        public abstract ImageSize GetImageSize();
        public abstract object CloneImageBuffer();
        public abstract int GetGrabImageFromBuffer(ICameraDisplay cameraDisplay, ref object image);
        public abstract int GrabSync(ICameraDisplay cameraDisplay, ref object image);
        public abstract void StartLive(ICameraDisplay cameraDisplay);
        public abstract void StopLive();
        public abstract bool IsLiveRunning();
        public abstract int GetExposure();
        public abstract int SetExposure(int exposureTime_ms);
        public abstract int ResetFlipAndRotation(FlipAndRotation flipAndRotation);
        public abstract int Activate();
        public abstract int Deactivate();
        public abstract int StartFlying(FovInfo fovInfo, object param = null);
        public abstract int StopFlying(object param = null);
        public abstract bool IsFlyingRunning();
        public abstract int GetCurrentFlyingIdx();
        public abstract object GetFlyingImage(int flyingIdx);
        public abstract object[] GetFlyingImages();
        public abstract object GetParentImage();
        public abstract int VerifyChildImage(ICameraDisplay cameraDisplay, ref object image);
        public abstract int GetInitialExposure();
    }

    public static class CameraAgentManager
    {
        private static readonly Dictionary<FovInfo, CameraAgentBase> _Agents = new Dictionary<FovInfo, CameraAgentBase>();

        public static void Clear() => _Agents.Clear();
        public static bool ContainsKey(FovInfo fovInfo) => _Agents.ContainsKey(fovInfo);
        public static void SetCameraAgent(FovInfo fovInfo, CameraAgentBase agent) => _Agents[fovInfo] = agent;
        public static CameraAgentBase GetCameraAgent(FovInfo fovInfo) => _Agents.TryGetValue(fovInfo, out var agent) ? agent : null;
    }

    public abstract class ImgToolBase
    {
        protected ImgToolBase(eCamId camId, CamConfig camConfig)
        {
            CamConfig = camConfig;
        }

        public CamConfig CamConfig { get; }

        public bool IsFlipEnabled() => CamConfig.FlipAndRotation.ImageFlip != eImageFlip.None;

        public bool IsRotationEnabled()
        {
            return CamConfig.FlipAndRotation.ImageRotation != eImageRotation.Rotate_0 || CamConfig.FlipAndRotation.ImageRotationOffset != 0;
        }

        public void ResetFlipAndRotation(FlipAndRotation flipAndRotation)
        {
            CamConfig.FlipAndRotation = flipAndRotation;
        }
    }

    /// <summary>
    /// The displays the host's UI registered per field of view; null when none.
    /// </summary>
    public static class CameraDisplayManager
    {
        private static readonly Dictionary<Tuple<FovInfo, eDisplayType>, ICameraDisplay> _Displays = new Dictionary<Tuple<FovInfo, eDisplayType>, ICameraDisplay>();

        public static void SetDisplay(FovInfo fovInfo, eDisplayType displayType, ICameraDisplay display)
        {
            _Displays[Tuple.Create(fovInfo, displayType)] = display;
        }

        public static ICameraDisplay GetDisplay(FovInfo fovInfo, eDisplayType displayType)
        {
            return _Displays.TryGetValue(Tuple.Create(fovInfo, displayType), out var display) ? display : null;
        }
    }

    /// <summary>
    /// Records the live state per field of view (the real one switches the live buttons of the UI).
    /// </summary>
    public static class CamLiveBtnManager
    {
        private static readonly Dictionary<FovInfo, bool> _LiveStates = new Dictionary<FovInfo, bool>();

        public static void SetVisibilityAsLiveStart(eDisplayType displayType, FovInfo fovInfo) => _LiveStates[fovInfo] = true;
        public static void SetVisibilityAsLiveStop(FovInfo fovInfo) => _LiveStates[fovInfo] = false;
        public static bool IsLiveOn(FovInfo fovInfo) => _LiveStates.TryGetValue(fovInfo, out var isLive) && isLive;
    }

    public class EquipAdapter
    {
        public static EquipAdapter Instance { get; } = new EquipAdapter();

        public EquipTrigger EquipTrigger { get; } = new EquipTrigger();
    }

    /// <summary>
    /// The trigger IO board: here each edge of the pulse is logged.
    /// </summary>
    public class EquipTrigger
    {
        private readonly Logger _Logger = new Logger(nameof(EquipTrigger));

        public void TriggerOn(CamConfig camConfig) => _Logger.I($"TriggerOn {camConfig.Name} {camConfig.TrigSrc}");
        public void TriggerOff(CamConfig camConfig) => _Logger.I($"TriggerOff {camConfig.Name} {camConfig.TrigSrc}");
    }
}
