using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aurora.Api;
using VisionCommon;
using VisionCommon.VisionEnv;
using Xunit;

namespace MilCamera.Tests
{
    public class MachineCamera : MilCameraMock
    {
        public MachineCamera(string deviceId) : base(deviceId) { }
    }

    public class RegistrationTests
    {
        private class RecordingRegistry : IDeviceRegistry
        {
            public readonly List<string> Ids = new List<string>();

            public void Register(string id, Func<IDevice> create, IDeviceConfig defaultConfig)
            {
                Ids.Add(id);
                VisionEnv.AuroraEnv.DeviceManager.Register(id, create, defaultConfig);
            }
        }

        [Theory]
        [InlineData(eRecipeModelType.MODEL_BASED, eCamId.CAM_1)]
        [InlineData(eRecipeModelType.INGREDIENT_BASED, eCamId.CAM_2)]
        [InlineData(eRecipeModelType.RECIPE_BASED, eCamId.CAM_3)]
        public void Register_ByRecipeModelType_RegistersEachCameraOnceAndSkipsBadDefinition(eRecipeModelType type, eCamId first)
        {
            TestHost.Reset(type);
            var env = VisionEnv.AuroraEnv;
            var ingredient = new Ingredient();
            // Per store: two good definitions sharing a camera, one of the wrong kind between them.
            foreach (var name in new[] { "A", "BAD", "C" })
            {
                var cams = name == "A" ? new[] { 0, 0 } : new[] { 1, 0 };
                env.ModelManager.SetModelItem(name, VisionKeys.VisionRecipeKey, name == "BAD" ? new VisionDef() : TestHost.Def<VisionModelDef>(cams.Select(m => eCamId.CAM_1 + m).ToArray()));
                ingredient.Add(name, name == "BAD" ? new VisionModelDef() : (object)TestHost.Def<VisionIngredientDef>(cams.Select(m => eCamId.CAM_2 + m).ToArray()));
                env.RecipeManager.SetRecipeItem(name, VisionKeys.VisionRecipeKey, name == "BAD" ? new VisionIngredientDef() : (object)TestHost.Def<VisionRecipeDef>(cams.Select(m => eCamId.CAM_3 + m).ToArray()));
            }
            env.IngredientsManager.SetIngredient(VisionKeys.VisionRecipeKey, ingredient);
            VisionRecipeManager.VisionDef = new VisionDef();
            var registry = new RecordingRegistry();

            CameraFactory.Register(registry);

            Assert.Equal(new[] { first.ToString(), (first + 1).ToString() }, registry.Ids);
            Assert.All(registry.Ids, m => Assert.True(env.DeviceManager.IsRegisteredDevice(m)));
        }

        [Fact]
        public void Register_RecipeUpdate_RebuildsOneAgentPerFov()
        {
            TestHost.Reset();
            var recipe = TestHost.Def<VisionRecipeDef>(eCamId.CAM_1, eCamId.CAM_2);
            recipe.AddFov(TestHost.Fov(1), eCamId.CAM_1);
            TestHost.Start(recipe);
            var agent = TestHost.Agent(1);

            Assert.Same(TestHost.Device<CameraBase>(eCamId.CAM_1), TestHost.Field<CameraBase>(agent, "_CamDev"));
            Assert.Same(TestHost.Device<CameraBase>(eCamId.CAM_2), TestHost.Field<CameraBase>(TestHost.Agent(2), "_CamDev"));

            VisionRecipeManager.VisionDef = TestHost.Def<VisionRecipeDef>(eCamId.CAM_2);

            Assert.NotSame(agent, TestHost.Agent(1));
            Assert.Same(TestHost.Device<CameraBase>(eCamId.CAM_2), TestHost.Field<CameraBase>(TestHost.Agent(1), "_CamDev"));
            Assert.Null(CameraAgentManager.GetCameraAgent(TestHost.Fov(2)));
        }

        [Theory]
        [InlineData(true, eBoardType.Euresys_EGrabber, eCamModel.MachineCamera, typeof(MilCameraMock))]
        [InlineData(false, eBoardType.NO_BOARD, eCamModel.MachineCamera, typeof(MilCameraMock))]
        [InlineData(false, eBoardType.Euresys_MultiCamRtx4, eCamModel.DEFAULT, typeof(EuresysCamera))]
        [InlineData(false, eBoardType.Coax, eCamModel.DEFAULT, typeof(MilCamera))]
        [InlineData(false, eBoardType.Coax, eCamModel.MachineCamera, typeof(MachineCamera))]
        [InlineData(false, eBoardType.Coax, eCamModel.MachineCamera, typeof(MilCamera), true)]
        public void Register_Factory_CreatesDeviceByBoardAndModel(bool simulation, eBoardType board, eCamModel model, Type expected, bool fromMscorlib = false)
        {
            TestHost.Reset();
            EquipmentInfoManager.EquipmentInfo.SimulationMode = simulation;
            TestHost.WriteConfig(eCamId.CAM_1, new CamConfig { CamModel = model, CamConnConfig = { BoardType = board } });
            var recipe = TestHost.Def<VisionRecipeDef>(eCamId.CAM_1);

            if (fromMscorlib)
            {
                // Register is then called from mscorlib, which has no MachineCamera.
                VisionEnv.AuroraEnv.RecipeManager.SetRecipeItem("RECIPE_1", VisionKeys.VisionRecipeKey, recipe);
                new List<IDeviceRegistry> { VisionEnv.AuroraEnv.DeviceManager }.ForEach(CameraFactory.Register);
            }
            else
            {
                TestHost.Start(recipe);
            }

            Assert.IsType(expected, TestHost.Device<CameraBase>());
        }

        [Fact]
        public void GetBoardType_ReadsDeviceFileUnderDataPath_NoBoardWithoutFile()
        {
            TestHost.Reset();
            TestHost.WriteConfig(eCamId.CAM_2, new CamConfig { CamConnConfig = { BoardType = eBoardType.Gig_E } });
            Environment.CurrentDirectory = Path.Combine(TestHost.DataPath, "_config_device");

            Assert.Equal(eBoardType.Gig_E, CameraFactory.GetBoardType(eCamId.CAM_2));
            Assert.Equal(eBoardType.NO_BOARD, CameraFactory.GetBoardType(eCamId.CAM_1));
        }

        [Fact]
        public void EuresysEnvironment_OneInstance_EuresysBoardTypesOnly()
        {
            var euresys = new[] { eBoardType.Euresys_EGrabber, eBoardType.Euresys_MultiCamMx4, eBoardType.Euresys_MultiCamRtx4 };

            Assert.Single(Enumerable.Range(0, 8).AsParallel().Select(_ => EuresysEnvironment.Instance).Distinct());
            foreach (eBoardType board in Enum.GetValues(typeof(eBoardType)))
            {
                Assert.Equal(euresys.Contains(board), EuresysEnvironment.IsEuresysBoardType(board));
            }
        }
    }
}
