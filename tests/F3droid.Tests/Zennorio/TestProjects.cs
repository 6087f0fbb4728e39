/*
 * Gives each test its own temporary folder and new project, a fixed Quercus robur species node
 * with a chosen constant A, and readings built from microsecond times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Zennorio.F3DModel;
using Zennorio.SerialPort.Zennorio3D;
using Zennorio.Taxonomy;

namespace F3droid.Tests.ZennorioPart
{
    // Builds projects in temporary folders for the tests of 002.
    internal static class TestProjects
    {
        internal static string NewTempDir()
        {
            // A GUID folder under temp/zen-tests keeps runs apart. It is not deleted here.
            string dir = Path.Combine(Path.GetTempPath(), "zen-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        internal static Project NewProject()
            => Project.CreateNew(new ProjectFiles(NewTempDir(), cleanDirNow: true, androidContent: true));

        /// <summary>
        /// ID 7, with one English name "Oak" under the neutral "en" culture, and A as its only
        /// constant.
        /// </summary>
        internal static FlatTaxonomyNode Species(double a)
            => new FlatTaxonomyNode(7, "Quercus robur",
                new[] { new KeyValuePair<CultureInfo, string>(CultureInfo.GetCultureInfo("en"), "Oak") },
                new[] { new KeyValuePair<string, double>("A", a) });

        // A reading of the tapped sensor (1-based); the others get the given times in microseconds.
        internal static F3DBlock Reading(int tapped, params int[] microseconds)
        {
            var times = new List<TimeSpan?>();
            for (int i = 0; i < microseconds.Length; i++)
                times.Add(i == tapped - 1 ? TimeSpan.Zero : TimeSpan.FromTicks(microseconds[i] * 10L));
            // The sensor count is the number of times given.
            return new F3DBlock(times, microseconds.Length);
        }
    }
}
