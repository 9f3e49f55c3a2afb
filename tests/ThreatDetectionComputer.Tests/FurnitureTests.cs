/*
 * Exercises the purchasable console end to end by scripting a host process with terminal, frame
 * and camera commands, then checking its console output, its state lines and its log. Each fact
 * starts from a fresh directory, sometimes seeded with player settings text, so runs share no
 * config. The OBJ theory skips the host and reaches the private static model reader through
 * reflection. It feeds the reader files written to disk and checks that each malformed shape is
 * refused with its own message.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ThreatDetectionComputer.PhotoPrototype;
using Xunit;

namespace ThreatDetectionComputer.Tests
{
    public class FurnitureTests
    {
        /// <summary>
        /// A purchase must leave a console whose state line names the furniture object and whose
        /// two screens both render. The log lines show that the native unlockable spawn ran and
        /// that the displays and the E interaction were attached.
        /// </summary>
        [Fact]
        public void BuyingInTheTerminalSpawnsAndAttachesTheConsole()
        {
            using HostProcess host = HostProcess.Run(HostProcess.NewDir(), "type buy threat-computer", "type confirm", "run 1", "state", "screen main.png", "wave round.png");
            Assert.Contains("Ordered the Threat Detection Terminal!", host.Output);
            Assert.StartsWith("console=ThreatDetectionComputer_Furniture", host.LastLine("console="));
            Assert.Contains("wrote main.png", host.Output);
            // The round display renders square, at 384 by 384.
            Assert.Contains("wrote round.png 384x384", host.Output);
            Assert.Contains("[FurnitureStore] Native SpawnUnlockable completed: index=2; inDictionary=True", host.Log);
            Assert.Contains("[FurnitureStore] Attached main/circular display and main-screen E interaction.", host.Log);
        }

        [Fact]
        public void TerminalAliasBuysSameItemUnderNewNameWithNewInfo()
        {
            using HostProcess host = HostProcess.Run(HostProcess.NewDir(), "type info threat-computer", "type buy threat-detection-terminal", "type confirm", "type blorp");
            // The info text comes from the presentation type itself, so the test follows any
            // change to that text.
            string output = host.Output;
            Assert.Contains(ThreatComputerTerminalPresentation.InfoDescription, output);
            // A $270 cost leaving a $730 balance means the host starts each run with $1000.
            Assert.Contains("You have requested to order the Threat Detection Terminal. Total cost of item: $270.", output);
            Assert.Contains("Ordered the Threat Detection Terminal! Your new balance is $730.", output);
            // Only text after the ready marker is searched, so the old name may appear in startup
            // output but in no terminal reply; if the marker is missing, IndexOf gives -1 and
            // Substring throws.
            Assert.DoesNotContain("Threat Computer", output.Substring(output.IndexOf("ready:")));
            // An unknown word gets the terminal's stock reply for a word with no action.
            Assert.Contains("[There was no action supplied with the word.]", output);
            Assert.Contains("[FurnitureStore] Native SpawnUnlockable completed: index=2", host.Log);
        }

        [Fact]
        public void BuildModeMovesAndStorageKeepsThePrintTimeline()
        {
            using HostProcess host = HostProcess.Run(HostProcess.NewDir("[00 - Player Settings]\nPrintDurationSeconds = 12\nPendingPhotoLifetimeSeconds = 60\n"),
                "store", "unstore", "type buy threat-computer", "type confirm", "run 1", "land", "vent 0", "run 8",
                "build", "run 0.3", "state", "run 0.3", "state", "run 0.3", "state", "press", "place 1.5 -0.5", "run 0.3", "state", "run 0.3", "state",
                "screen moved.png", "press", "build", "run 0.1", "place 0 -0.5", "run 0.1", "press", "run 3", "store", "run 5", "unstore", "run 0.1", "state");
            string[] states = host.States;
            Assert.Contains("no console to store", host.Output);
            Assert.Contains("nothing stored", host.Output);
            // All three samples taken 0.3 s apart in build mode show the pending photo unlit.
            Assert.All(states.Take(3), s => Assert.Contains("screen=PhotoPending lamp=off", s));
            // After placing, at least one of the next two samples shows the lamp blinking again.
            Assert.Contains(states.Skip(3).Take(2), s => s.Contains("lamp=on"));
            Assert.Contains("wrote moved.png", host.Output);
            // Refused in build mode, then out of reach at 1.5 m to the side, then pressed once back in front of the player.
            Assert.Equal(2, host.Output.Split("nothing to press").Length - 1);
            Assert.Contains("pressed", host.Output);
            string log = host.Log;
            Assert.Contains("[FurnitureStore] Native furniture placement SFX ready: 'MoveShipObjectBig' copied from 'FileCabinet'", log);
            // The logged x and z match the place arguments 1.5 and -0.5, so this is the second
            // build session, after the move.
            Assert.Contains("Local ship build mode started; furnitureNetId=2 activePhotoState=1 worldPosition=(1.50, 0.50, -0.50)", log);
            // The console goes away with network id 0 and returns under a new id 4, while state 2
            // and printing photo 1 carry across.
            Assert.Contains("[i41 Lifecycle] Furniture detached/stored: networkId=0 state=2 printingPhoto=1", log);
            Assert.Contains("[i41 Lifecycle] Furniture deployed/reattached: networkId=4 state=2 printingPhoto=1", log);
            // Stored 3 s into a 12 s print and back 5 s later: the reveal is past half, not restarted.
            Assert.Contains("screen=Printing", states[5]);
            // Printing ran 3 s before storing, stayed stored 5 s and ran 0.1 s after, which gives
            // 8.1 of 12 s, about 0.68; time spent stored therefore counts toward the print.
            Assert.InRange(HostProcess.Revealed(states[5]), 0.6f, 0.9f);
        }

        /// <summary>
        /// The cases are a quad face, a face vertex without a UV index, and an empty file.
        /// </summary>
        [Theory]
        [InlineData("v 0 0 0\nv 1 0 0\nv 0 1 0\nv 1 1 0\nvt 0 0\nf 1/1 2/1 3/1 4/1\n", "Non-triangle in OBJ")]
        [InlineData("v 0 0 0\nv 1 0 0\nv 0 1 0\nvt 0 0\nf 1/1 2 3/1\n", "Missing UV on")]
        [InlineData("", "Empty OBJ mesh")]
        public void ObjReaderRefusesMalformedFiles(string text, string error)
        {
            string path = Path.Combine(HostProcess.NewDir(), "Bad.obj");
            File.WriteAllText(path, text);
            // ReadObj is private and static on a type the tests can't name, so it is found by name
            // in the presentation type's assembly.
            MethodInfo read = typeof(ThreatComputerTerminalPresentation).Assembly.GetType("ThreatDetectionComputer.PhotoPrototype.ThreatComputerProceduralModel")
                .GetMethod("ReadObj", BindingFlags.Static | BindingFlags.NonPublic);
            // Reflection wraps the reader's exception, so the type and message are checked on the
            // inner one.
            TargetInvocationException thrown = Assert.Throws<TargetInvocationException>(() => read.Invoke(null, new object[] { path, "Bad" }));
            Assert.IsType<InvalidDataException>(thrown.InnerException);
            Assert.StartsWith(error, thrown.InnerException.Message);
        }
    }
}
