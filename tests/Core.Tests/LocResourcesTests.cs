/*
 * Guards the generated localization class. Every public static string property must return
 * non-empty text. The exact property count catches keys that were added or dropped. Keys used as
 * format strings must accept as many arguments as their callers pass.
 */
using System;
using System.Linq;
using System.Reflection;
using Xunit;

namespace Core.Tests
{
    public class LocResourcesTests
    {
        [Fact]
        public void EveryPropertyResolves()
        {
            var props = typeof(LocResources.Resources)
                .GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string))
                .ToList();

            // This count has to change whenever a resource key is added or removed.
            Assert.Equal(703, props.Count);
            foreach (var p in props)
            {
                // The properties are static, so GetValue takes null as its target.
                var text = (string)p.GetValue(null);
                Assert.False(string.IsNullOrEmpty(text), p.Name);
            }
        }

        // Keys that callers pass to string.Format, with the number of arguments they pass.
        [Theory]
        [InlineData("ActiveDocumentChanged", 1)]
        [InlineData("ClashOfClashes", 2)]
        [InlineData("Confirmation_UnsavedChanges", 1)]
        [InlineData("ElapsedTimeHoursMinutes", 2)]
        [InlineData("ElapsedTimeMinutesOnly", 1)]
        [InlineData("Error_NetworkPathUnavailable1", 1)]
        [InlineData("ExportRegionMismatch1", 2)]
        [InlineData("ExportRegionMismatch2", 1)]
        [InlineData("Export_Progress", 1)]
        [InlineData("FreeDiskSpace", 1)]
        [InlineData("Info_ExportNotEnoughRightsAnything", 1)]
        [InlineData("Info_NotEnoughRightsSyncClashes", 1)]
        [InlineData("InsufficientDiskSpace", 2)]
        [InlineData("IpadLink_ProjectLoaded", 2)]
        [InlineData("IpadLink_nIpadConnected", 1)]
        [InlineData("IpadLink_niPadReady", 1)]
        [InlineData("PathNotNetwork", 2)]
        [InlineData("PathToTheCadNotFound", 1)]
        [InlineData("SceneIsTooFar", 3)]
        [InlineData("UnavailableShaderLocation", 2)]
        [InlineData("Warning_UntitledProject", 1)]
        public void FormatKeyTakesCallersArguments(string key, int argCount)
        {
            var prop = typeof(LocResources.Resources).GetProperty(key, BindingFlags.Public | BindingFlags.Static);
            Assert.NotNull(prop);
            var format = (string)prop.GetValue(null);

            // Each argument is a unique marker such as "<arg0>". A format that uses {2} when given
            // two arguments throws FormatException. A format that never uses {1} drops "<arg1>"
            // and fails the Contains check.
            var args = Enumerable.Range(0, argCount).Select(i => (object)("<arg" + i + ">")).ToArray();
            var text = string.Format(format, args);

            for (int i = 0; i < argCount; i++)
                Assert.Contains("<arg" + i + ">", text);
        }
    }
}
