/*
 * Uses reflection to check that the updater's Resources class has exactly 33 public static string
 * properties and that each resolves to a non-blank value at run time.
 */
using System.Linq;
using System.Reflection;
using Xunit;

namespace Soltaria.Tests
{
    public class UpdaterResourcesTests
    {
        [Fact]
        public void EveryStringOfTheUpdaterResolvesAtRunTime()
        {
            var properties = typeof(mt1_updater.Properties.Resources)
                .GetProperties(BindingFlags.Public | BindingFlags.Static)
                .Where(p => p.PropertyType == typeof(string))
                .ToList();

            Assert.Equal(33, properties.Count);
            Assert.All(properties, p => Assert.False(string.IsNullOrWhiteSpace((string)p.GetValue(null)), p.Name));
            // The detail message must keep its {0} format placeholder.
            Assert.Contains("{0}", mt1_updater.Properties.Resources.msg_box_error_invalid_firmware_detail);
        }
    }
}
