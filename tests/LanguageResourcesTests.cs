using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace LicenseClient.Tests
{
    public class LanguageResourcesTests
    {
        /// <summary>
        /// Every key of the generated lang_de and lang_en classes answers a text from the built
        /// license client, and both tables are embedded under their own names.
        /// </summary>
        [Fact]
        public void EveryKeyHasATextInBothLanguages()
        {
            Assembly client = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license_client.exe"));
            foreach (string language in new[] { "license_client.lang_de", "license_client.lang_en" })
            {
                PropertyInfo[] keys = client.GetType(language).GetProperties(BindingFlags.NonPublic | BindingFlags.Static)
                    .Where(iKey => iKey.PropertyType == typeof(string)).ToArray();
                Assert.NotEmpty(keys);
                foreach (PropertyInfo key in keys)
                {
                    Assert.False(string.IsNullOrEmpty((string)key.GetValue(null)), language + "." + key.Name);
                }
            }
            Assert.NotEqual(Text(client, "license_client.lang_de", "exitMenu"), Text(client, "license_client.lang_en", "exitMenu"));
        }

        private static string Text(Assembly iClient, string iLanguage, string iKey)
        {
            return (string)iClient.GetType(iLanguage).GetProperty(iKey, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }
    }
}
