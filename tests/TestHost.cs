using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Aurora;
using Aurora.Api.DataType;
using Matrox.MatroxImagingLibrary;
using MilCamera;
using MilCommon;
using Newtonsoft.Json;
using VisionCommon;
using VisionCommon.VisionEnv;
using Xunit;

// The plug-in and the host keep static state: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MilCamera.Tests
{
    /// <summary>
    /// Plays the application's part: its data folder, device configs, current recipe and the call to
    /// CameraFactory.Register.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>
        /// The steps that follow the MIL licence check in each camera's Init and DoActivate.
        /// </summary>
        private static readonly Dictionary<Type, string[]> StepsBehindLicence = new Dictionary<Type, string[]>
        {
            [typeof(MilCameraMock)] = new[] { "SetImageSize", "AllocImages", "CheckImageBufferRotationChanged" },
            [typeof(EuresysCamera)] = new[] { "AllocImages", "SetTrigger", "SetExposureTimeFromConfig", "StartStream", "CheckImageBufferRotationChanged" },
            [typeof(MilCamera)] = new[] { "AllocImages", "SetTrigger", "SetExposureTimeFromConfig", "CheckImageBufferRotationChanged" },
        };

        public static string DataPath => ApplicationExt.DataPath;

        /// <summary>
        /// A new empty data folder, also the working directory; no device registered, no simulation.
        /// </summary>
        public static void Reset(eRecipeModelType recipeModelType = eRecipeModelType.RECIPE_BASED)
        {
            var dir = Path.Combine(Path.GetTempPath(), "MilCameraTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "_config_device"));
            ApplicationExt.DataPath = dir;
            Environment.CurrentDirectory = dir;

            VisionEnv.AuroraEnv.DeviceManager.Clear();
            VisionEnv.AuroraEnv.ModelManager.Clear();
            VisionEnv.AuroraEnv.RecipeManager.Clear();
            VisionSettingManager.VisionSetting.RecipeModelType = recipeModelType;
            EquipmentInfoManager.EquipmentInfo.SimulationMode = false;
            EuresysGrabberManager.Dispose();
            EuresysGrabberManager.CtiPath = null;
        }

        public static void WriteConfig(eCamId camId, CamConfig config)
        {
            File.WriteAllText(Path.Combine(DataPath, "_config_device", $"{camId}.json"), JsonConvert.SerializeObject(config));
        }

        /// <summary>
        /// A definition with one field of view per camera id (FovId 1, 2, ...).
        /// </summary>
        public static T Def<T>(params eCamId[] camIds) where T : VisionDef, new()
        {
            var def = new T();
            for (int i = 0; i < camIds.Length; i++)
            {
                def.AddFov(Fov(i + 1), camIds[i]);
            }
            return def;
        }

        public static FovInfo Fov(int fovId) => new FovInfo { UnitId = 1, SubSysId = 1, FovId = fovId, FovName = $"FOV_{fovId}" };

        /// <summary>
        /// Makes the definition the only recipe and the current one, then calls Register as the application does.
        /// </summary>
        public static void Start(VisionRecipeDef recipe)
        {
            VisionEnv.AuroraEnv.RecipeManager.SetRecipeItem("RECIPE_1", VisionKeys.VisionRecipeKey, recipe);
            VisionRecipeManager.VisionDef = recipe;
            CameraFactory.Register(VisionEnv.AuroraEnv.DeviceManager);
        }

        /// <summary>
        /// Registers one camera on FOV 1 with the given config and returns its agent.
        /// </summary>
        public static MilCameraAgent StartCamera(CamConfig config)
        {
            WriteConfig(eCamId.CAM_1, config);
            Start(Def<VisionRecipeDef>(eCamId.CAM_1));
            return Agent(1);
        }

        public static MilCameraAgent Agent(int fovId) => (MilCameraAgent)CameraAgentManager.GetCameraAgent(Fov(fovId));

        public static T Device<T>(eCamId camId = eCamId.CAM_1) where T : CameraBase
        {
            return (T)VisionEnv.AuroraEnv.DeviceManager.GetDevice(camId.ToString());
        }

        /// <summary>
        /// Activates through the agent as the application does (it stops at the MIL licence check), then runs
        /// the steps that follow the check in the camera's Init and DoActivate and marks the device activated.
        /// </summary>
        public static void ActivateBehindLicence(MilCameraAgent agent, CameraBase camera)
        {
            Assert.NotEqual(ResultCode.OK, agent.Activate());
            Assert.False(camera.IsActivated);

            foreach (var step in StepsBehindLicence[camera.GetType()])
            {
                var ret = camera.GetType().GetMethod(step, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(camera, null);
                Assert.True(ret == null || (int)ret == 0, step);
            }
            typeof(CameraBase).GetProperty(nameof(CameraBase.IsActivated)).SetValue(camera, true);
        }

        public static T Field<T>(object obj, string name)
        {
            return (T)obj.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(obj);
        }

        /// <summary>
        /// Waits until the condition holds, for up to 5 s.
        /// </summary>
        public static bool WaitFor(Func<bool> condition)
        {
            var end = DateTime.Now.AddSeconds(5);
            while (!condition() && DateTime.Now < end)
            {
                Thread.Sleep(10);
            }
            return condition();
        }

        public static byte[] Pixels(object image, out ImageSize size)
        {
            size = MilEnvironment.GetImageSize((MIL_ID)image);
            var pixels = new byte[size.Width * size.Height];
            MIL.MbufGet((MIL_ID)image, pixels);
            return pixels;
        }
    }

    /// <summary>
    /// The application's display, as its UI would implement it.
    /// </summary>
    internal class TestDisplay : IMilCameraDisplay
    {
        public int SetImageCount;
        public object Image;

        public void FitImage(ImageSize size) { }
        public void ClearMeasureGraphics(eGraphicToClear clear) { }
        public eDisplayType GetDisplayType() => eDisplayType.NormalDisplay;
        public void SetImage(object image) { Image = image; SetImageCount++; }
        public bool IsSetImage() => Image != null;
        public object GetImage() => Image;
        public void SetVisibility() { }
    }
}
