using System;
using System.IO;

namespace Soltaria.Tests
{
    internal static class TestData
    {
        public static string File(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", name);
        }
    }
}
