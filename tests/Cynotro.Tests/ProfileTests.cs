/*
 * Checks that profiles saved through the page bridge persist and reach the hardware. One test
 * saves ports, lights and a name, then reads them back in a second window on the same project
 * path. The other applies a saved profile and inspects the FanHub curves.
 */
using System.Collections.Generic;
using System.Linq;
using LibCynotro;
using MelriVan.unit;
using Newtonsoft.Json;
using Xunit;

namespace Cynotro.Tests
{
    public class ProfileTests
    {
        /// <summary>
        /// Builds JSON for three ports with the given mode and input 1, the form SavePortData
        /// takes.
        /// </summary>
        static string Ports(int mode) => JsonConvert.SerializeObject(Enumerable.Range(0, 3).Select(i => new PhPort(i) { Mode = mode, Input = 1 }).ToList());

        [Fact]
        public void SavedProfileComesBackInANewWindow()
        {
            using (var window = new Window())
            {
                var led = new PhLed { brightness = 40 };
                led.leds.Add(new PhLedItem(4) { index = 2, text = "Hi" });
                window.Bridge.SavePortData(1, true, Ports(2));
                window.Bridge.SaveLedData(1, JsonConvert.SerializeObject(led));
                window.Bridge.SetProfileName(1, "Quiet");
                window.Bridge.SetProfile(1);
            }

            // With keepProjectPath, the second window loads what the first one saved.
            using (var window = new Window(keepProjectPath: true))
            {
                Assert.Equal("[\"Profile 1\",\"Quiet\",\"Profile 3\"], 1", window.LastScript("onProfiles"));
                Profile profile = JsonConvert.DeserializeObject<Profile>(window.LastScript("onProfile"));
                // IsSafety reflects the true passed to SavePortData.
                Assert.True(profile.IsSafety);
                Assert.All(profile.Ports, p => Assert.Equal((2, 1), (p.Mode, p.Input)));
                Assert.Equal((40, "Hi"), (profile.Led.brightness, profile.Led.leds.Single().text));
            }
        }

        [Fact]
        public void SetProfileSendsItsSavedPortsToTheFanHub()
        {
            using (var window = new Window())
            {
                window.Bridge.SavePortData(2, false, Ports(1));
                window.Bridge.SetProfile(2);

                // Ports in mode 1 are sent with the silent curve, so every hub curve must carry
                // PhPort's silent points.
                var silent = new PhPort(0).SilentPoints;
                Assert.All(window.Devices.FanHub.Curves, c => Assert.Equal((1, 1), (c.Mode, c.Input)));
                Assert.All(window.Devices.FanHub.Curves, c => Assert.Equal(silent, c.Points));
            }
        }
    }
}
