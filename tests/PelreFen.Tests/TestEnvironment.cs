/*
 * Runs before any test code and gives each run a fresh temporary profile through XDG_CONFIG_HOME.
 * Tests run one at a time because they share static configuration and files.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelreFen.Tests
{
    public static class TestEnvironment
    {
        [ModuleInitializer]
        public static void UseTemporaryProfile()
        {
            string profile = Path.Combine(Path.GetTempPath(), "PelreFen.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(profile);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", profile);
        }
    }
}
