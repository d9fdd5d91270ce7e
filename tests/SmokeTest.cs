using Xunit;
public class SmokeTest { [Fact] public void Runs() { Assert.True(ILogicPlugin.PlugIn.globalComponentList != null); } }
