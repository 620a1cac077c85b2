/*
 * Tests the display color profile controller against the settings store and the profile directory.
 * A JSON request carrying base64 ICC profiles is imported, and each test then reads the result
 * back through a fresh controller on the same SettingsService, so it checks what was persisted
 * rather than in-memory state. Icc builds the smallest profile whose vcgt curve the controller can
 * read, and ImportJson wraps two of them as sRGB and P3 modes. The constructor and Dispose both
 * drop any imported set, so every test starts and ends without one.
 */
using System;
using System.IO;
using System.Linq;
using ElneTix.Core;
using ElneTix.Services;
using Xunit;

namespace ElneTix.Tests
{
    public class DisplayColorProfileControllerTests : IDisposable
    {
        /// <summary>
        /// One store shared by every controller a test creates; a controller built later sees what
        /// an earlier one saved through it.
        /// </summary>
        private readonly SettingsService _settings = new SettingsService();

        public DisplayColorProfileControllerTests()
        {
            // Clears a set left by an earlier test or run, because imports persist in the settings
            // store and the profile directory.
            new DisplayColorProfileController(_settings).RemoveImportedSet();
        }

        public void Dispose()
        {
            new DisplayColorProfileController(_settings).RemoveImportedSet();
        }

        /// <summary>
        /// A minimal ICC profile: the 128-byte header with 'acsp', a tag table holding one vcgt
        /// tag in table form, 3 channels of 2 one-byte entries (0 and the given top value).
        /// </summary>
        private static string Icc(byte top)
        {
            // 168 bytes in all: a 128-byte header plus a 4-byte tag count, one 12-byte tag entry,
            // an 18-byte vcgt header (signature, reserved, type, channel count, entry count, entry
            // size) and 3 channels × 2 entries × 1 byte of curve data.
            var icc = new byte[132 + 12 + 18 + 6];
            "acsp".Select(ch => (byte)ch).ToArray().CopyTo(icc, 36);
            // ICC fields are big-endian, so setting only the last byte of the tag count at
            // 128..131 makes the count 1.
            icc[131] = 1;
            "vcgt".Select(ch => (byte)ch).ToArray().CopyTo(icc, 132);
            // The tag entry gives offset 144, where the tag data starts right after the entry, and
            // size 24, which reaches exactly the end of the array (144 + 24 = 168).
            icc[139] = 144;
            icc[143] = 24;
            "vcgt".Select(ch => (byte)ch).ToArray().CopyTo(icc, 144);
            // The gamma type at 152..155 stays 0 for table form; channels = 3, entries per channel
            // = 2 and bytes per entry = 1.
            icc[157] = 3;
            icc[159] = 2;
            icc[161] = 1;
            // Curve data starts at 162, and each channel is the pair (0, top): 162/163, 164/165
            // and 166/167.
            icc[163] = top;
            icc[165] = top;
            icc[167] = top;
            return Convert.ToBase64String(icc);
        }

        private static string ImportJson()
        {
            // The first fileName carries a directory part (the escaped JSON gives C:\x\srgb.icm),
            // which the import test expects to be dropped from the stored name; the P3 curve tops
            // out at 200 instead of 255.
            return "{\"name\":\"Panel\",\"profiles\":[{\"mode\":\"srgb\",\"label\":\"sRGB\",\"fileName\":\"C:\\\\x\\\\srgb.icm\",\"data\":\"" + Icc(255) + "\"}," +
                "{\"mode\":\"p3\",\"label\":\"Display P3\",\"fileName\":\"p3.icc\",\"data\":\"" + Icc(200) + "\"}]}";
        }

        [Fact]
        public void Import_StoresTheSet_AndTheNextControllerSeesItsModes()
        {
            // The import runs through one controller and every check through a second, so the
            // state must come from what was saved.
            var result = new DisplayColorProfileController(_settings).ImportProfiles(ImportJson());

            Assert.True(result.success, result.message);
            var state = new DisplayColorProfileController(_settings).GetState();
            Assert.True(state.imported);
            Assert.Equal("Panel", state.setName);
            Assert.Equal(new[] { "srgb", "p3" }, state.modes.Select(mode => mode.mode));
            // The stored file is named after the mode, a hyphen, then the bare file name from the
            // request.
            Assert.True(File.Exists(Path.Combine(state.profileDirectory, "srgb-srgb.icm")));
            // Importing stores the modes but enables none of them.
            Assert.False(state.enabled);
        }

        /// <summary>
        /// Four bad requests: no profiles at all, a .txt file whose data is not an ICC profile, a
        /// profile without a mode, and JSON cut off mid-array.
        /// </summary>
        [Theory]
        [InlineData("{}")]
        [InlineData("{\"profiles\":[{\"mode\":\"srgb\",\"fileName\":\"srgb.txt\",\"data\":\"AAAA\"}]}")]
        [InlineData("{\"profiles\":[{\"label\":\"no mode\"}]}")]
        [InlineData("{\"profiles\":[")]
        public void Import_EmptyOrMalformedRequest_FailsAndKeepsTheSetAsItWas(string json)
        {
            var controller = new DisplayColorProfileController(_settings);
            // A good set goes in first so the check below can show that a failed import leaves it
            // as it was.
            controller.ImportProfiles(ImportJson());

            var result = controller.ImportProfiles(json);

            Assert.False(result.success);
            // Even the failure result carries the state, and that state still holds both modes of
            // the earlier set.
            Assert.Equal(2, result.state.modes.Count);
        }

        [Fact]
        public void ApplyMode_WithoutWindowsDisplayApis_FailsAndRemembersNoMode()
        {
            var controller = new DisplayColorProfileController(_settings);
            controller.ImportProfiles(ImportJson());

            // p3 is imported, so this fails only at the apply step, on a host without the display
            // APIs.
            Assert.False(controller.ApplyMode("p3").success);
            // A mode that is not in the set is refused with a message naming it.
            Assert.Equal("没有导入色彩模式：adobe", controller.ApplyMode("adobe").message);
            Assert.False(controller.GetState().enabled);
        }

        [Fact]
        public void Remove_DeletesTheFilesAndTheSettings()
        {
            var controller = new DisplayColorProfileController(_settings);
            string directory = controller.ImportProfiles(ImportJson()).state.profileDirectory;

            Assert.True(controller.RemoveImportedSet().success);
            Assert.False(Directory.Exists(directory));
            // A new controller finds no imported set, so the settings entry is gone as well as the
            // files.
            Assert.False(new DisplayColorProfileController(_settings).GetState().imported);
        }

        [Fact]
        public void Guard_EndsWithNothingConfigured_AndKeepsRunningForAConfiguredMode()
        {
            var controller = new DisplayColorProfileController(_settings);
            controller.ImportProfiles(ImportJson());
            // With a set imported but no configured mode, the guard pass reports that it has
            // nothing to keep.
            Assert.False(controller.ReapplyConfiguredModeForGuard(true));

            // The configured mode is written straight into the controller's settings entry,
            // bypassing ApplyMode, which cannot succeed on this host.
            var saved = _settings.Load<DisplayColorProfileSettings>("display-color-profile");
            saved.configuredMode = "p3";
            _settings.Save("display-color-profile", saved);

            var guard = new DisplayColorProfileController(_settings);
            // A fresh controller reads the configured mode and keeps the guard running for both
            // argument values, even though applying p3 fails here.
            Assert.True(guard.ReapplyConfiguredModeForGuard(true));
            Assert.True(guard.ReapplyConfiguredModeForGuard(false));
        }

        [Fact]
        public void BrightnessPreview_IsKeptByTheReapplyPasses_AndNotSaved()
        {
            var controller = new DisplayColorProfileController(_settings);
            controller.ImportProfiles(ImportJson());
            Assert.False(controller.ReapplyConfiguredModeForGuard(false));

            // A preview brightness of 60, with false as the second argument.
            controller.SetBrightness(60, false);

            // The preview alone is enough for both reapply passes to keep running.
            Assert.True(controller.ReapplyConfiguredModeForGuard(false));
            Assert.True(controller.ReapplyConfiguredModeForGuard(true));
            // The state still reports 100, so the preview never reached the saved settings.
            Assert.Equal(100.0, controller.GetState().brightness);
        }

        [Fact]
        public void Ramp_FollowsTheProfileVcgt_ScaledByBrightness()
        {
            var curve = DisplayColorProfileController.ReadVcgt(Convert.FromBase64String(Icc(200)));
            // Brightness 50 halves every ramp entry.
            var ramp = DisplayColorProfileController.BuildRamp(curve, 50);
            // A null curve gives the identity ramp.
            var linear = DisplayColorProfileController.BuildRamp(null, 100);

            Assert.Equal(0, ramp.Red[0]);
            // Index 255 takes the curve top: 200 is widened to 16 bits by ×257 (51400) and then
            // halved to 25700.
            Assert.Equal((ushort)Math.Round(200 * 257 * 0.5), ramp.Green[255]);
            Assert.Equal(65535, linear.Blue[255]);
            // Linear entries are i × 257: 128 gives 32896, and 255 gives 65535.
            Assert.Equal(128 * 257, linear.Red[128]);
        }
    }
}
