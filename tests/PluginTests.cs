using NecroArti;
using NecroArtiExample;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace NecroArtiTests
{
    public class PluginTests
    {
        [Fact]
        public void StartGivesTheBundleMaterialTheGameShader()
        {
            ExampleGame.Start();

            Material material = NecroArtiPlugin.SkinDefs["WELREVAN_SKIN_NECROBUNNYSKIN_NAME"].rendererInfos[0].defaultMaterial;
            Assert.Equal("necrobun", material.name);
            Assert.Same(Addressables.LoadAssetAsync<Shader>(ExampleGame.ShaderKey).WaitForCompletion(), material.shader);
        }
    }
}
