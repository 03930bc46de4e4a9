using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace CoreAudioSample.Tests
{
    /// <summary>
    /// The tests share the endpoints file's environment variable and the registry, so they stand in
    /// one class, whose tests xunit runs one at a time. Each starts with no registry key.
    /// </summary>
    public class CoreAudioTests : IDisposable
    {
        const string Key = "Software\\Quasavia";
        const string Capture = "microphone eCapture DEVICE_STATE_ACTIVE 0.6 False";
        static readonly string[] Others = {
            "headphones eRender DEVICE_STATE_ACTIVE 0.3 True",
            "spdif eRender DEVICE_STATE_UNPLUGGED 0.7 False" };

        readonly string file = Path.GetTempFileName();

        public CoreAudioTests()
        {
            Environment.SetEnvironmentVariable("COREAUDIO_ENDPOINTS", file);
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }

        public void Dispose()
        {
            File.Delete(file);
        }

        /// <summary>Starts the program's Main with one argument, as a launch does.</summary>
        static void Run(string argument)
        {
            typeof(CCoreAudio).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new[] { argument } });
        }

        /// <summary>
        /// The endpoints with a capture endpoint ahead of the default one, so that the default is the
        /// first active render endpoint of the file but not its first line.
        /// </summary>
        static string[] Endpoints(string defaultEndpoint)
        {
            return new[] { Capture, defaultEndpoint }.Concat(Others).ToArray();
        }

        static void Save(string volume, string mute)
        {
            RegistryKey key = Registry.CurrentUser.CreateSubKey(Key);
            key.SetValue("AudioCurrentVolume", volume);
            key.SetValue("AudioCurrentMute", mute);
        }

        static string Saved(string name)
        {
            RegistryKey key = Registry.CurrentUser.OpenSubKey(Key);
            return key == null ? null : (string)key.GetValue(name);
        }

        void AssertCommand(string defaultBefore, string argument, string defaultAfter)
        {
            File.WriteAllLines(file, Endpoints(defaultBefore));
            Run(argument);
            Assert.Equal(Endpoints(defaultAfter), File.ReadAllLines(file));
        }

        [Fact]
        public void VolumeSetsTheDefaultEndpointTo80Percent()
        {
            AssertCommand("speakers eRender DEVICE_STATE_ACTIVE 0.5 True", "Volume",
                          "speakers eRender DEVICE_STATE_ACTIVE 0.8 True");
        }

        [Fact]
        public void MuteMutesTheDefaultEndpoint()
        {
            AssertCommand("speakers eRender DEVICE_STATE_ACTIVE 0.5 False", "Mute",
                          "speakers eRender DEVICE_STATE_ACTIVE 0.5 True");
        }

        [Fact]
        public void UnMuteUnmutesTheDefaultEndpointThenSetsTheSavedVolume()
        {
            Save("40", "true");
            AssertCommand("speakers eRender DEVICE_STATE_ACTIVE 0.5 True", "UnMute",
                          "speakers eRender DEVICE_STATE_ACTIVE 0.4 False");
        }

        [Theory]
        [InlineData("true", "False", "True")]
        [InlineData("True", "True", "False")]
        public void RestoreSetsTheSavedVolumeAndMutesOnlyWhereTheSavedMuteIsExactlyTrue(string savedMute, string muteBefore, string muteAfter)
        {
            Save("40", savedMute);
            AssertCommand("speakers eRender DEVICE_STATE_ACTIVE 0.5 " + muteBefore, "Restore",
                          "speakers eRender DEVICE_STATE_ACTIVE 0.4 " + muteAfter);
        }

        [Fact]
        public void RestoreBeforeAnythingWasSavedChangesNothingAndReturns()
        {
            AssertCommand("speakers eRender DEVICE_STATE_ACTIVE 0.5 True", "Restore",
                          "speakers eRender DEVICE_STATE_ACTIVE 0.5 True");
        }

        [Theory]
        [InlineData("0.756 True", "75", "true")]
        [InlineData("0.5 False", "50", "false")]
        public void InitializeSavesTheTruncatedPercentAndTheMute(string level, string volume, string mute)
        {
            AssertCommand("speakers eRender DEVICE_STATE_ACTIVE " + level, "Initialize",
                          "speakers eRender DEVICE_STATE_ACTIVE " + level);
            Assert.Equal(volume, Saved("AudioCurrentVolume"));
            Assert.Equal(mute, Saved("AudioCurrentMute"));
        }

        [Fact]
        public void TheResidentFormKeepsTheOtherActiveOutputsInStepWithTheDefault()
        {
            // IDs of its own: the form's notifications go on after it closes, and find nothing in
            // the files of the tests after it.
            string[] endpoints = {
                "mic eCapture DEVICE_STATE_ACTIVE 0.6 False",
                "main eRender DEVICE_STATE_ACTIVE 0.5 False",
                "first eRender DEVICE_STATE_ACTIVE 0.25 True",
                "last eRender DEVICE_STATE_ACTIVE 0.9 False",
                "unplugged eRender DEVICE_STATE_UNPLUGGED 0.7 False" };
            File.WriteAllLines(file, endpoints);
            Save("10", "false"); // UnMute below reads the saved mute as well
            frmCoreAudio form = null;
            Thread ui = new Thread(() => { form = new frmCoreAudio(); Application.Run(form); });
            ui.Start();

            // At start the default takes the volume, not the mute, of the first other active output
            // and saves it; like any change of the default, that is then copied to the others.
            endpoints[1] = "main eRender DEVICE_STATE_ACTIVE 0.25 False";
            endpoints[2] = "first eRender DEVICE_STATE_ACTIVE 0.25 False";
            endpoints[3] = "last eRender DEVICE_STATE_ACTIVE 0.25 False";
            WaitFor(endpoints, "25");

            // A change made outside the form is copied and saved.
            endpoints[1] = "main eRender DEVICE_STATE_ACTIVE 0.42 False";
            File.WriteAllLines(file, endpoints);
            endpoints[2] = "first eRender DEVICE_STATE_ACTIVE 0.42 False";
            endpoints[3] = "last eRender DEVICE_STATE_ACTIVE 0.42 False";
            WaitFor(endpoints, "42");

            // A mute is copied, and the level saved before it is kept, so UnMute brings it back.
            endpoints[1] = "main eRender DEVICE_STATE_ACTIVE 0.42 True";
            File.WriteAllLines(file, endpoints);
            endpoints[2] = "first eRender DEVICE_STATE_ACTIVE 0.42 True";
            endpoints[3] = "last eRender DEVICE_STATE_ACTIVE 0.42 True";
            WaitFor(endpoints, "42");
            // The command form does its work as it is made; Main's Application.Run beside the
            // resident form's would keep that form's loop from ending under Mono.
            new frmCoreAudio("UnMute");
            for (int i = 1; i < 4; i++) endpoints[i] = endpoints[i].Replace("True", "False");
            WaitFor(endpoints, "42");

            form.Invoke(new MethodInvoker(form.Close));
            ui.Join();
        }

        void WaitFor(string[] endpoints, string savedVolume)
        {
            for (int i = 0; i < 100 && !(File.ReadAllLines(file).SequenceEqual(endpoints) && Saved("AudioCurrentVolume") == savedVolume); i++)
                Thread.Sleep(100);
            Assert.Equal(endpoints, File.ReadAllLines(file));
            Assert.Equal(savedVolume, Saved("AudioCurrentVolume"));
        }
    }
}
