/*
 * Registers a deferred creation callback with the device registry for every camera used by the
 * vision definitions, then rebuilds the per-FOV camera agents. Register chooses where the
 * definitions come from by the configured recipe model type: models, one ingredient's items, or
 * recipes. It then hands each definition to RegisterInternal, which registers each camera id once.
 * When the registry later invokes a callback, Create reads the camera's JSON config and returns a
 * mock, a Euresys or MIL camera, or a matching type exported by the calling assembly. A
 * recipe-update subscription, made once and kept in a static field, reruns the agent rebuild
 * whenever recipes change.
 */
using Aurora;
using Aurora.Api;
using System;
using System.IO;
using System.Reflection;
using VisionCommon;
using VisionCommon.VisionEnv;

namespace MilCamera
{
    public static class CameraFactory
    {
        private static Logger _Logger = new Logger(nameof(CameraFactory));
        /// <summary>
        /// Holds the recipe-update subscription; a non-null value means SetObservable already
        /// subscribed, so repeated Register calls add no extra handlers.
        /// </summary>
        private static IDisposable _EventDisposable;

        public static void Register(IDeviceRegistry registry)
        {
            VersionChecker.Print(Assembly.GetExecutingAssembly().GetName());

            // Read here because, from inside a nested helper, GetCallingAssembly would return this
            // assembly; this is the assembly later searched for machine-specific camera types.
            var callingAssembly = Assembly.GetCallingAssembly();
            _Logger.I($"CallingAssembly : {callingAssembly}");

            // Subscribed before the try block, so updates are observed even if loading the
            // definitions throws below.
            SetObservable();

            // An exception here is only logged: the remaining definitions and
            // SetCameraAgentManager are skipped and Register returns normally.
            try
            {
                VersionChecker.Print(Assembly.GetExecutingAssembly().GetName());
                VisionSetting visionSetting = VisionSettingManager.VisionSetting;

                // Any value other than MODEL_BASED or INGREDIENT_BASED falls through to the recipe
                // list.
                if (visionSetting.RecipeModelType == eRecipeModelType.MODEL_BASED)
                {
                    foreach (var m in VisionEnv.AuroraEnv.ModelManager.Models())
                    {
                        VisionModelDef modelDef = VisionEnv.AuroraEnv.ModelManager.ModelItem(m, VisionKeys.VisionRecipeKey) as VisionModelDef;
                        RegisterInternal(registry, modelDef, callingAssembly);
                    }
                }
                else if (visionSetting.RecipeModelType == eRecipeModelType.INGREDIENT_BASED)
                {
                    IIngredient ingredient = VisionEnv.AuroraEnv.IngredientsManager.Ingredient(VisionKeys.VisionRecipeKey);
                    foreach (var m in ingredient.Items())
                    {
                        // Each item is a tuple whose first element is the key used to fetch the
                        // definition.
                        VisionIngredientDef visionIngredientDef = ingredient.IngredientItem(m.Item1) as VisionIngredientDef;
                        RegisterInternal(registry, visionIngredientDef, callingAssembly);
                    }
                }
                else
                {
                    foreach (var m in VisionEnv.AuroraEnv.RecipeManager.Recipes())
                    {
                        VisionRecipeDef recipeDef = VisionEnv.AuroraEnv.RecipeManager.RecipeItem(m.Id, VisionKeys.VisionRecipeKey) as VisionRecipeDef;
                        RegisterInternal(registry, recipeDef, callingAssembly);
                    }
                }

                // Rebuilds agents for the current FOVs; the same method runs on every recipe
                // update.
                SetCameraAgentManager();
            }
            catch (Exception ex)
            {
                _Logger.FuncE(ex.Message);
            }
        }

        private static void SetObservable()
        {
            if (_EventDisposable == null)
            {
                var obs = VisionEventId.GetRecipeUpdateObservable();
                _EventDisposable = obs.Subscribe(_ => SetCameraAgentManager());
            }
        }

        /// <summary>
        /// Clears every agent, then creates one MilCameraAgent per FOV info; the ContainsKey check
        /// keeps the first agent when GetFovInfos yields the same FOV twice.
        /// </summary>
        private static void SetCameraAgentManager()
        {
            CameraAgentManager.Clear();

            foreach (var m in VisionRecipeManager.GetFovInfos())
            {
                if (CameraAgentManager.ContainsKey(m) == false)
                {
                    var cameraAgent = new MilCameraAgent(m);
                    CameraAgentManager.SetCameraAgent(m, cameraAgent);
                }
            }
        }

        /// <summary>
        /// The board type (NO_BOARD in simulation mode, otherwise read from the camera's config
        /// file) and the calling assembly are fixed now and captured by the callback, while the
        /// camera object is built only when the registry invokes it. A failure on one FOV aborts
        /// that definition's remaining FOVs, but Register still moves on to the next definition.
        /// </summary>
        private static void RegisterInternal(IDeviceRegistry registry, VisionDef vsDef, Assembly callingAssembly)
        {
            try
            {
                foreach (var m in vsDef.GetFovInfos())
                {
                    var camRecipe = vsDef.GetCamRecipe(m.UnitId, m.SubSysId, m.FovId);

                    eCamId camId = camRecipe.CamId;

                    eBoardType boardType = EquipmentInfoManager.EquipmentInfo.SimulationMode ?
                        eBoardType.NO_BOARD : GetBoardType(camId);

                    // Skipped when the device manager already reports this id, so a camera shared
                    // by several FOVs is registered once.
                    if (VisionEnv.AuroraEnv.DeviceManager.IsRegisteredDevice(camId.ToString()) == false)
                    {
                        // boardType and camId are declared inside the loop, so each callback
                        // captures its own values.
                        registry.Register(camId.ToString(), () => Create(boardType, camId.ToString(), callingAssembly), CamConfig.GetDefaultConfig());
                    }
                }
            }
            catch (Exception ex)
            {
                _Logger.FuncE(ex.Message);
            }
        }

        // Export dll 에 대해서 기존 : Assembly.GetEntryAssembly --> Assembly.GetCallingAssembly 변경
        private static CameraBase Create(eBoardType boardType, string deviceId, Assembly callingAssembly)
        {
            // The id is parsed back to eCamId; this holds for ids registered above because they
            // come from camId.ToString(). The config file is read even when a mock is returned.
            eCamModel camModel = GetCamModel((eCamId)Enum.Parse(typeof(eCamId), deviceId));

            // NO_BOARD overrides any configured model.
            if (boardType == eBoardType.NO_BOARD)
            {
                return new MilCameraMock(deviceId);
            }

            if (camModel == eCamModel.DEFAULT)
            {
                if (EuresysEnvironment.IsEuresysBoardType(boardType))
                {
                    return new EuresysCamera(deviceId);
                }

                // Matrox Camera가 default 
                return new MilCamera(deviceId);
            }

            // A named model is looked up in the calling assembly; with no match, a MilCamera is
            // returned, even on a Euresys board.
            var machineCam = GetCameraFromMachine(camModel, deviceId, callingAssembly);

            if (machineCam != null)
            {
                _Logger.FuncI($"{deviceId} is created from {camModel}.");
                return machineCam;
            }

            _Logger.FuncW($"{deviceId} is created from DEFAULT({nameof(MilCamera)}).");
            return new MilCamera(deviceId);
        }

        /// <summary>
        /// Reads CamConnConfig.BoardType from DataPath/_config_device/X.json, where X is the camera
        /// id's name.
        /// </summary>
        public static eBoardType GetBoardType(eCamId camId)
        {
            string conPath = Path.Combine(ApplicationExt.DataPath, "_config_device", $"{camId.ToString()}.json");
            return JsonManager.GetValue<eBoardType>(conPath, $"{nameof(CamConnConfig)}.BoardType");
        }

        private static eCamModel GetCamModel(eCamId camId)
        {
            string conPath = Path.Combine(ApplicationExt.DataPath, "_config_device", $"{camId.ToString()}.json");
            // Same file as GetBoardType, but the top-level CamModel key.
            return JsonManager.GetValue<eCamModel>(conPath, "CamModel");
        }

        /// <summary>
        /// 현재 어셈블리 외의 핵심솔루션을 사용하면서 Camera 동적 생성.
        /// 각 대수별로 Camera 모델이 다를 경우 MachineCameraDll으로 생성한다.
        /// </summary>
        private static CameraBase GetCameraFromMachine(eCamModel camModel, string deviceId, Assembly callingAssembly)
        {
            // Matching uses the simple type name only and requires the type to be CameraBase or
            // derive from it; the first exported type meeting both rules wins.
            var cameraBaseType = typeof(CameraBase);

            string camClsName = camModel.ToString();
            var machineTypes = callingAssembly.GetExportedTypes();

            foreach (var m in machineTypes)
            {
                if (camClsName == m.Name &&
                    cameraBaseType.IsAssignableFrom(m))
                {
                    // The matched type must have a public constructor taking a single string.
                    // Otherwise machineConstructor is null and Invoke throws.
                    var machineConstructor = m.GetConstructor(new Type[] { typeof(string) });
                    return (CameraBase)machineConstructor.Invoke(new object[] { deviceId });
                }
            }
            // Null tells Create to fall back to MilCamera.
            return null;
        }
    }
}
