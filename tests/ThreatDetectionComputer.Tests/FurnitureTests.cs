using System;
using System.IO;
using System.Reflection;
using ThreatDetectionComputer.PhotoPrototype;
using Xunit;

namespace ThreatDetectionComputer.Tests
{
    public class FurnitureTests
    {
        [Fact]
        public void BuyingInTheTerminalSpawnsAndAttachesTheConsole()
        {
            using HostProcess host = HostProcess.Run(HostProcess.NewDir(), "type buy threat-computer", "type confirm", "run 1", "state", "screen main.png", "wave round.png");
            Assert.Contains("Ordered the Threat Detection Terminal!", host.Output);
            Assert.StartsWith("console=ThreatDetectionComputer_Furniture", host.LastLine("console="));
            Assert.Contains("wrote main.png", host.Output);
            Assert.Contains("wrote round.png 384x384", host.Output);
            Assert.Contains("[FurnitureStore] Native SpawnUnlockable completed: index=2; inDictionary=True", host.Log);
            Assert.Contains("[FurnitureStore] Attached main/circular display and main-screen E interaction.", host.Log);
        }

        [Fact]
        public void TerminalAliasBuysSameItemUnderNewNameWithNewInfo()
        {
            using HostProcess host = HostProcess.Run(HostProcess.NewDir(), "type info threat-computer", "type buy threat-detection-terminal", "type confirm", "type blorp");
            string output = host.Output;
            Assert.Contains(ThreatComputerTerminalPresentation.InfoDescription, output);
            Assert.Contains("You have requested to order the Threat Detection Terminal. Total cost of item: $270.", output);
            Assert.Contains("Ordered the Threat Detection Terminal! Your new balance is $730.", output);
            Assert.DoesNotContain("Threat Computer", output.Substring(output.IndexOf("ready:")));
            Assert.Contains("[There was no action supplied with the word.]", output);
            Assert.Contains("[FurnitureStore] Native SpawnUnlockable completed: index=2", host.Log);
        }

        [Theory]
        [InlineData("v 0 0 0\nv 1 0 0\nv 0 1 0\nv 1 1 0\nvt 0 0\nf 1/1 2/1 3/1 4/1\n", "Non-triangle in OBJ")]
        [InlineData("v 0 0 0\nv 1 0 0\nv 0 1 0\nvt 0 0\nf 1/1 2 3/1\n", "Missing UV on")]
        [InlineData("", "Empty OBJ mesh")]
        public void ObjReaderRefusesMalformedFiles(string text, string error)
        {
            string path = Path.Combine(HostProcess.NewDir(), "Bad.obj");
            File.WriteAllText(path, text);
            MethodInfo read = typeof(ThreatComputerTerminalPresentation).Assembly.GetType("ThreatDetectionComputer.PhotoPrototype.ThreatComputerProceduralModel")
                .GetMethod("ReadObj", BindingFlags.Static | BindingFlags.NonPublic);
            TargetInvocationException thrown = Assert.Throws<TargetInvocationException>(() => read.Invoke(null, new object[] { path, "Bad" }));
            Assert.IsType<InvalidDataException>(thrown.InnerException);
            Assert.StartsWith(error, thrown.InnerException.Message);
        }
    }
}
