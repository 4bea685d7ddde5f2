/*
 * Tests run the installation analysis end to end. Each test writes uninstall-style subkeys with
 * CreateApplication, builds a fresh analysis with Report and checks its Data text. Tests that
 * write LocalMachine remove it in a finally block, because MissingPathIsReportedEmpty expects both
 * paths to be absent there. OwnLines lets the exact comparison ignore CurrentUser applications
 * that this class did not create.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace PokerClientInstallationDiagnose.Tests
{
    /// <summary>
    /// Runs the analysis against Mono's file-backed registry. LocalMachine is a new, empty folder
    /// for every run; CurrentUser is the user's own, so only keys this class creates are asserted
    /// there, and they are deleted afterwards. Mono lists subkeys in no fixed order and in lower
    /// case, so the full report has one application a path, and names are in lower case.
    /// </summary>
    public class InstallationDataAnalyseTests
    {
        /// <summary>
        /// The report quotes each path with this exact casing, so the expected lines are built from
        /// these constants.
        /// </summary>
        const string NativePath = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
        const string WowPath = @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

        static InstallationDataAnalyseTests()
        {
            // This must happen before Registry is first touched, and every test reaches Registry
            // only through this class.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
        }

        [Fact]
        public void ReportListsApplicationsOfBothRootsAndPaths()
        {
            // Values come as name/value pairs: a location without a trailing backslash, only an
            // UninstallString, a location with a trailing backslash, and no location at all.
            CreateApplication(Registry.LocalMachine, NativePath, "pcid-test-game", "InstallLocation", @"C:\Game", "DisplayName", "Game");
            CreateApplication(Registry.LocalMachine, WowPath, "pcid-test-tool", "UninstallString", @"C:\Tool\uninstall.exe", "DisplayName", "Tool");
            CreateApplication(Registry.CurrentUser, NativePath, "pcid-test-user", "InstallLocation", @"D:\Poker\", "DisplayName", "Poker");
            // With neither InstallLocation nor UninstallString, the report prints "No uninstall
            // info found."
            CreateApplication(Registry.CurrentUser, WowPath, "pcid-test-user-wow", "DisplayName", "Old Poker");
            try
            {
                // Roots come LocalMachine first. A blank line follows each application, and the
                // final "" comes from the newline after the last block. For example, @"C:\Game" is
                // reported as 'C:\Game\'.
                Assert.Equal(new[]
                {
                    "Entering Root Key 'HKEY_LOCAL_MACHINE'",
                    "  Entering path '" + NativePath + "'",
                    "    * Application 'pcid-test-game'",
                    @"      - InstallationLocation: 'C:\Game\'",
                    "      - DisplayName: 'Game'",
                    "",
                    "  Entering path '" + WowPath + "'",
                    "    * Application 'pcid-test-tool'",
                    @"      - UninstallString: 'C:\Tool\uninstall.exe'",
                    "      - DisplayName: 'Tool'",
                    "",
                    "Entering Root Key 'HKEY_CURRENT_USER'",
                    "  Entering path '" + NativePath + "'",
                    "    * Application 'pcid-test-user'",
                    @"      - InstallationLocation: 'D:\Poker\'",
                    "      - DisplayName: 'Poker'",
                    "",
                    "  Entering path '" + WowPath + "'",
                    "    * Application 'pcid-test-user-wow'",
                    "      - No uninstall info found.",
                    "      - DisplayName: 'Old Poker'",
                    "",
                    ""
                }, OwnLines(Report()));
            }
            finally
            {
                // CurrentUser is the user's own, so only the two created keys are removed, not the
                // whole Software tree.
                DeleteLocalMachine();
                Registry.CurrentUser.DeleteSubKeyTree(NativePath + @"\pcid-test-user");
                Registry.CurrentUser.DeleteSubKeyTree(WowPath + @"\pcid-test-user-wow");
            }
        }

        [Fact]
        public void InstallLocationHasOneTrailingBackslashAndHidesUninstallString()
        {
            // The verbatim @"C:\Game\\" ends in two backslashes. The report shows one, and it
            // omits UninstallString because InstallLocation is present.
            CreateApplication(Registry.LocalMachine, NativePath, "game", "InstallLocation", @"C:\Game\\", "UninstallString", @"C:\Game\uninstall.exe", "DisplayName", "Game");
            try
            {
                // Matching the joined block checks that the three lines are adjacent and in order.
                Assert.Contains(Lines(
                    "    * Application 'game'",
                    @"      - InstallationLocation: 'C:\Game\'",
                    "      - DisplayName: 'Game'"), Report());
            }
            finally
            {
                DeleteLocalMachine();
            }
        }

        [Fact]
        public void EmptyOrMissingDisplayNameIsNull()
        {
            // An empty string and an absent value both print '<null>'.
            CreateApplication(Registry.LocalMachine, NativePath, "empty", "DisplayName", "");
            CreateApplication(Registry.LocalMachine, NativePath, "missing");
            try
            {
                string report = Report();
                Assert.Contains(Lines("    * Application 'empty'", "      - No uninstall info found.", "      - DisplayName: '<null>'"), report);
                Assert.Contains(Lines("    * Application 'missing'", "      - No uninstall info found.", "      - DisplayName: '<null>'"), report);
            }
            finally
            {
                DeleteLocalMachine();
            }
        }

        [Fact]
        public void SubkeysStartingWithBraceAreSkipped()
        {
            // A subkey whose name starts with '{' is skipped, so its DisplayName never reaches the
            // report.
            CreateApplication(Registry.LocalMachine, NativePath, "{6f2a-guid}", "DisplayName", "Hidden");
            try
            {
                Assert.DoesNotContain("Hidden", Report());
            }
            finally
            {
                DeleteLocalMachine();
            }
        }

        [Fact]
        public void MissingPathIsReportedEmpty()
        {
            // No data is written here, so this depends on the other tests' cleanup. "<Path is
            // empty>" is followed directly by the next header, with no blank line.
            Assert.StartsWith(Lines(
                "Entering Root Key 'HKEY_LOCAL_MACHINE'",
                "  Entering path '" + NativePath + "'",
                "    <Path is empty>",
                "  Entering path '" + WowPath + "'",
                "    <Path is empty>",
                "Entering Root Key 'HKEY_CURRENT_USER'"), Report());
        }

        static void CreateApplication(RegistryKey root, string path, string name, params string[] values)
        {
            using (RegistryKey key = root.CreateSubKey(path + @"\" + name))
            {
                // The values must have even length, or values[i + 1] goes past the end.
                for (int i = 0; i < values.Length; i += 2)
                    key.SetValue(values[i], values[i + 1]);
            }
        }

        static void DeleteLocalMachine()
        {
            // Key names are case-insensitive, so this holds both paths.
            Registry.LocalMachine.DeleteSubKeyTree("Software");
        }

        static string Report()
        {
            var analyse = new InstallationDataAnalyse();
            // Analyse fills Data, so it must run before Data is read.
            analyse.Analyse();
            return analyse.Data;
        }

        static string Lines(params string[] lines)
        {
            // No trailing newline is added, so Contains matches whatever follows the block.
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The report's lines without the applications that the user's own CurrentUser holds.
        /// </summary>
        static List<string> OwnLines(string data)
        {
            var lines = new List<string>();
            bool own = true;
            // StringSplitOptions.None keeps the blank separator lines and the final "" for the
            // exact comparison.
            foreach (string line in data.Split(new[] { Environment.NewLine }, StringSplitOptions.None))
            {
                // The flag carries across lines: detail lines keep the last application's flag,
                // and any other line resets it to true. For example, "    * Application 'steam'"
                // sets it to false, drops its detail lines, and keeps the blank line after them.
                if (line.StartsWith("    * Application "))
                    own = line.Contains("'pcid-test-");
                else if (!line.StartsWith("      - "))
                    own = true;
                if (own)
                    lines.Add(line);
            }
            return lines;
        }
    }
}
