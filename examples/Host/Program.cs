// Example host: starts the camera plug-in the way the application does, and no more.
using System;
using System.IO;
using Aurora;
using MilCamera;
using VisionCommon;
using VisionCommon.VisionEnv;

namespace Host
{
    internal static class Program
    {
        private static void Main()
        {
            // The application runs from its own folder, with its data beside it.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            ApplicationExt.DataPath = Path.Combine(Environment.CurrentDirectory, "data");

            VisionSettingManager.VisionSetting.RecipeModelType = eRecipeModelType.RECIPE_BASED;
            var fovs = new[]
            {
                new FovInfo { UnitId = 1, SubSysId = 1, FovId = 1, FovName = "FOV_1" },
                new FovInfo { UnitId = 1, SubSysId = 1, FovId = 2, FovName = "FOV_2" },
            };
            var recipe = new VisionRecipeDef();
            recipe.AddFov(fovs[0], eCamId.CAM_1);
            recipe.AddFov(fovs[1], eCamId.CAM_2);
            VisionEnv.AuroraEnv.RecipeManager.SetRecipeItem("RECIPE_1", VisionKeys.VisionRecipeKey, recipe);
            VisionRecipeManager.VisionDef = recipe;

            // Registration must come before the loop, which looks devices up by camera id.
            CameraFactory.Register(VisionEnv.AuroraEnv.DeviceManager);

            foreach (var fov in fovs)
            {
                var camId = recipe.GetCamRecipe(fov.UnitId, fov.SubSysId, fov.FovId).CamId;
                var agent = CameraAgentManager.GetCameraAgent(fov);
                // The device id is the enum member's name, for example "CAM_1" for eCamId.CAM_1.
                Console.WriteLine($"{fov.FovName}: device {VisionEnv.AuroraEnv.DeviceManager.GetDevice(camId.ToString()).GetType().Name}");
                Console.WriteLine($"{fov.FovName}: Activate() = {agent.Activate()}");
                Console.WriteLine($"{fov.FovName}: CloneImageBuffer() = {agent.CloneImageBuffer()}");
            }
        }
    }
}
