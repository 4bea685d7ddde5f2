/*
 * Builds a plain-text report of the programs registered for uninstall in the Windows registry,
 * covering the local machine and current user, in both the native and the 32-bit redirected
 * uninstall paths. Call Analyse first; it walks each root and path pair and fills Data with
 * indented lines, one block per application entry.
 */
using System;
using System.Text;
using Microsoft.Win32;

namespace PokerClientInstallationDiagnose
{
    public class InstallationDataAnalyse
    {
        /// <summary>
        /// The second path is the Wow6432Node view, where 32-bit installers register on 64-bit
        /// Windows.
        /// </summary>
        readonly string[] registryPaths = { @"Software\Microsoft\Windows\CurrentVersion\Uninstall", @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall" };
        /// <summary>
        /// LocalMachine is walked before CurrentUser, so the report lists four root and path blocks
        /// in that order.
        /// </summary>
        readonly RegistryKey[] registryRootKeys = { Registry.LocalMachine, Registry.CurrentUser };

        /// <summary>
        /// Stays null until Analyse first finishes without an exception, since it is assigned only
        /// once, at the end of that method.
        /// </summary>
        public String Data { get; private set; }

        public void Analyse()
        {
            var builder = new StringBuilder();

            string indent = string.Empty;

            try
            {
                foreach (RegistryKey rootKey in registryRootKeys)
                {
                    builder.AppendLine("Entering Root Key '" + rootKey + "'");

                    foreach (string path in registryPaths)
                    {
                        indent = "  ";
                        builder.AppendLine(indent + "Entering path '" + path + "'");

                        // OpenSubKey opens the key read-only and returns null when the path does
                        // not exist, which is reported as "<Path is empty>".
                        RegistryKey key = rootKey.OpenSubKey(path);
                        if (key != null)
                        {
                            indent = "    ";

                            try
                            {
                                foreach (string subKeyName in key.GetSubKeyNames())
                                {
                                    // Entries whose key name begins with a brace are skipped, so
                                    // only entries with other names are reported.
                                    if (!subKeyName.StartsWith("{"))
                                    {
                                        var subKey = key.OpenSubKey(subKeyName);
                                        if (subKey != null)
                                        {
                                            // The entry's lines are collected separately and added
                                            // to the report only after all of its values have been
                                            // read.
                                            var currentSubKeyBuilder = new StringBuilder();

                                            currentSubKeyBuilder.AppendLine(indent + "* Application '" + subKeyName + "'");

                                            try
                                            {
                                                string installationLocation = string.Empty;

                                                object installLocationValue = subKey.GetValue("InstallLocation");
                                                if (installLocationValue != null)
                                                {
                                                    // Any trailing backslashes are trimmed, then exactly
                                                    // one is added: "C:\Games\\" and "C:\Games" both
                                                    // become "C:\Games\", and an empty value becomes
                                                    // "\".
                                                    installationLocation = installLocationValue.ToString().TrimEnd('\\') + "\\";
                                                    currentSubKeyBuilder.AppendLine(indent + "  - InstallationLocation: '" + installationLocation + "'");
                                                }
                                                else
                                                {
                                                    // UninstallString is reported only when
                                                    // InstallLocation is absent.
                                                    object uninstallString = subKey.GetValue("UninstallString");
                                                    if (uninstallString != null)
                                                        currentSubKeyBuilder.AppendLine(indent + "  - UninstallString: '" + uninstallString + "'");
                                                    else
                                                        currentSubKeyBuilder.AppendLine(indent + "  - No uninstall info found.");
                                                }

                                                // The `as` cast yields null for values that are not
                                                // strings, so those values and empty names are both
                                                // shown as "<null>".
                                                string displayName = subKey.GetValue("DisplayName") as string;
                                                displayName = String.IsNullOrEmpty(displayName) ? "<null>" : displayName;
                                                currentSubKeyBuilder.AppendLine(indent + "  - DisplayName: '" + displayName + "'");

                                                builder.Append(currentSubKeyBuilder);
                                            }
                                            finally
                                            {
                                                // Closing in finally releases the registry handle
                                                // even when reading a value throws.
                                                subKey.Close();
                                            }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // Closing in finally releases the path key even if listing or
                                // reading its entries throws.
                                key.Close();
                            }

                            // A blank line ends each path block that could be opened.
                            builder.AppendLine();
                        }
                        else
                        {
                            builder.AppendLine(indent + "  <Path is empty>");
                        }
                    }
                }

                // Data is replaced only after all four root and path pairs have been walked.
                Data = builder.ToString();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
