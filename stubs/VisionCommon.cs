// Stand-in for the application's shared vision library (namespaces VisionCommon, VisionCommon.VisionEnv):
// enums, the camera config read from the device JSON, the recipe definitions and the current recipe.
using System;
using System.Collections.Generic;
using System.Linq;
using Aurora;
using Aurora.Api;
using Aurora.Api.DataType;

namespace VisionCommon.VisionEnv
{
    public static class VisionEnv
    {
        public static AuroraEnv AuroraEnv { get; } = new AuroraEnv();
    }
}

namespace VisionCommon
{
    public enum eCamId { CAM_1, CAM_2, CAM_3, CAM_4 }

    public enum eBoardType
    {
        NO_BOARD = 0,
        Coax,
        Gig_E,
        CXP_GL,
        Euresys_EGrabber,
        Euresys_MultiCamMx4,
        Euresys_MultiCamRtx4,
    }

    public enum eCamModel { DEFAULT = 0, MachineCamera }

    public enum eRecipeModelType { MODEL_BASED, INGREDIENT_BASED, RECIPE_BASED }

    public enum eImageFlip { None, LeftRight, Updown }

    public enum eImageRotation { Rotate_0 = 0, Rotate_90 = 90, Rotate_180 = 180, Rotate_270 = 270 }

    public enum eTriggerMode { Software, Hardware, External, Flying }

    public enum eTrigSrc { Line0, Line1, Line2, Line3 }

    public enum eDisplayType { NormalDisplay, ScrollViewer }

    public enum eGraphicToClear { ClearAll }

    public enum eRetCode
    {
        R_Ok = 0,
        R_NotOkCamActivateFail = -1,
        R_WrongBoardType = -2,
        R_ZeroCameraDiscovered = -3,
        R_NotConnedted = -4,
    }

    public static class ErrorCode
    {
        public const int CameraNotCreated = -100;
        public const int CameraNotActivated = -101;
        public const int NullBuffer = -102;
    }

    public class CamConnConfig
    {
        public eBoardType BoardType { get; set; }
        public int BoardSlotPos { get; set; }
        public int BoardPortPos { get; set; }
        public string IpAddress { get; set; } = "";
        public string ConnFilePath { get; set; } = "";
    }

    public class FlipAndRotation
    {
        public eImageFlip ImageFlip { get; set; }
        public eImageRotation ImageRotation { get; set; }
        public double ImageRotationOffset { get; set; }
    }

    /// <summary>
    /// A zero width or height means the whole image.
    /// </summary>
    public class CropRoi
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public class RowCol
    {
        public int Row { get; set; }
        public int Col { get; set; }
    }

    public class ChildImage
    {
        public bool Enabled { get; set; }

        /// <summary>
        /// The row/column cell of each child buffer in the parent grid.
        /// </summary>
        public List<RowCol> ChildBufRowCols { get; set; } = new List<RowCol>();
    }

    public class HwTrigConfig
    {
        public int ProcBufSize { get; set; } = 4;
        public int OffDelay_Ms { get; set; } = 10;
    }

    public class TriggerMode
    {
        public eTriggerMode Mode { get; set; }

        public bool IsSoftware => Mode == eTriggerMode.Software;
        public bool IsExternal => Mode == eTriggerMode.External || Mode == eTriggerMode.Flying;
        public bool IsFlying => Mode == eTriggerMode.Flying;
    }

    public class CamConfig : IDeviceConfig
    {
        public string Name { get; set; } = "";
        public eCamModel CamModel { get; set; }
        public CamConnConfig CamConnConfig { get; set; } = new CamConnConfig();
        public ImageSize ImageSize { get; set; } = new ImageSize();
        public FlipAndRotation FlipAndRotation { get; set; } = new FlipAndRotation();
        public CropRoi CropRoi { get; set; } = new CropRoi();
        public ChildImage ChildImage { get; set; } = new ChildImage();
        public HwTrigConfig HwTrigConfig { get; set; } = new HwTrigConfig();
        public TriggerMode TriggerMode { get; set; } = new TriggerMode();
        public eTrigSrc TrigSrc { get; set; }
        public int GrabTimeout_Ms { get; set; } = 1000;
        public int GrabRetry { get; set; } = 3;
        public int LiveDelay_Ms { get; set; } = 100;
        public int ExposureTime_Ms { get; set; } = 5;

        public bool IsAlwaysSwTrigger() => TriggerMode.IsSoftware;

        public static CamConfig GetDefaultConfig() => new CamConfig();
    }

    /// <summary>
    /// Fields of view are equal when their unit, sub-system and fov ids are equal.
    /// </summary>
    public class FovInfo
    {
        public int UnitId { get; set; }
        public int SubSysId { get; set; }
        public int FovId { get; set; }
        public string FovName { get; set; } = "";

        public override bool Equals(object obj)
        {
            return obj is FovInfo m && m.UnitId == UnitId && m.SubSysId == SubSysId && m.FovId == FovId;
        }

        public override int GetHashCode() => (UnitId * 397 ^ SubSysId) * 397 ^ FovId;
    }

    public class CamRecipe
    {
        public eCamId CamId { get; set; }

        public static eCamId GetCamIdFromDevId(string deviceId)
        {
            return (eCamId)Enum.Parse(typeof(eCamId), deviceId);
        }
    }

    public class VisionDef
    {
        private readonly List<Tuple<FovInfo, CamRecipe>> _Fovs = new List<Tuple<FovInfo, CamRecipe>>();

        public void AddFov(FovInfo fovInfo, eCamId camId)
        {
            _Fovs.Add(Tuple.Create(fovInfo, new CamRecipe { CamId = camId }));
        }

        public IEnumerable<FovInfo> GetFovInfos() => _Fovs.Select(m => m.Item1).ToList();

        /// <summary>
        /// Throws when the field of view is not in this definition.
        /// </summary>
        public CamRecipe GetCamRecipe(int unitId, int subSysId, int fovId)
        {
            return _Fovs.First(m => m.Item1.UnitId == unitId && m.Item1.SubSysId == subSysId && m.Item1.FovId == fovId).Item2;
        }
    }

    public class VisionModelDef : VisionDef { }

    public class VisionIngredientDef : VisionDef { }

    public class VisionRecipeDef : VisionDef { }

    public static class VisionKeys
    {
        public const string VisionRecipeKey = "VisionRecipe";
    }

    public class VisionSetting
    {
        public eRecipeModelType RecipeModelType { get; set; }
    }

    public static class VisionSettingManager
    {
        public static VisionSetting VisionSetting { get; } = new VisionSetting();
    }

    public class EquipmentInfo
    {
        public bool SimulationMode { get; set; }
    }

    public static class EquipmentInfoManager
    {
        public static EquipmentInfo EquipmentInfo { get; } = new EquipmentInfo();
    }

    public static class VisionEventId
    {
        public const string RecipeUpdate = "VISION_RECIPE_UPDATE";

        public static IObservable<string> GetRecipeUpdateObservable()
        {
            return VisionEnv.VisionEnv.AuroraEnv.EventObservable.AsObservable(RecipeUpdate);
        }
    }

    /// <summary>
    /// The current recipe's vision definition; the host changing it publishes the recipe-update event.
    /// </summary>
    public static class VisionRecipeManager
    {
        private static VisionDef _VisionDef = new VisionDef();

        public static VisionDef VisionDef
        {
            get => _VisionDef;
            set
            {
                _VisionDef = value;
                VisionEnv.VisionEnv.AuroraEnv.EventObservable.Publish(VisionEventId.RecipeUpdate);
            }
        }

        public static IEnumerable<FovInfo> GetFovInfos() => _VisionDef.GetFovInfos();
    }
}
