using Aurora.Api;
using VisionCommon;
using VisionCommon.VisionEnv;
using Xunit;

namespace MilCamera.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void Register_RecipeBased_RegistersEachCameraOfTheRecipes()
        {
            TestHost.Reset();
            TestHost.Start(TestHost.Def<VisionRecipeDef>(eCamId.CAM_1, eCamId.CAM_2));

            Assert.True(VisionEnv.AuroraEnv.DeviceManager.IsRegisteredDevice("CAM_1"));
            Assert.True(VisionEnv.AuroraEnv.DeviceManager.IsRegisteredDevice("CAM_2"));
            Assert.False(VisionEnv.AuroraEnv.DeviceManager.IsRegisteredDevice("CAM_3"));
        }
    }
}
