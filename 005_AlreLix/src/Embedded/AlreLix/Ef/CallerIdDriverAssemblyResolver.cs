/*
 * Keeps a process-wide set of folders and loads a requested assembly from the first folder holding
 * a DLL whose simple name matches. RegisterDriverPath grows the set, TryResolve reads it, and both
 * share it under one lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

internal static class CallerIdDriverAssemblyResolver
{
    private static readonly object SyncRoot = new object();
    /// <summary>
    /// Case-insensitive, so the same folder is stored once. Set order is not defined, so which
    /// folder is probed first is not fixed.
    /// </summary>
    private static readonly HashSet<string> ProbeDirectories = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public static void RegisterDriverPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // A path that is neither an existing file nor an existing folder leaves this empty, and
        // nothing is registered.
        var candidates = new List<string>();
        if (File.Exists(path))
        {
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                candidates.Add(directory);
            }
        }
        else if (Directory.Exists(path))
        {
            candidates.Add(path);
        }

        // Loops over a copy because the loop appends to the list. For a file X\driver.dll, the
        // candidates are X, X\Libs and the Libs folder in X's parent.
        foreach (var candidate in candidates.ToArray())
        {
            candidates.Add(Path.Combine(candidate, "Libs"));

            var parent = Directory.GetParent(candidate);
            if (parent != null)
            {
                candidates.Add(Path.Combine(parent.FullName, "Libs"));
            }
        }

        lock (SyncRoot)
        {
            foreach (var candidate in candidates.Where(Directory.Exists))
            {
                ProbeDirectories.Add(candidate);
            }
        }
    }

    public static Assembly TryResolve(AssemblyName requestedAssembly)
    {
        if (string.IsNullOrWhiteSpace(requestedAssembly?.Name))
        {
            return null;
        }

        string[] directories;
        lock (SyncRoot)
        {
            // Copies the set under the lock so the file probing below runs without holding it.
            directories = ProbeDirectories.ToArray();
        }

        foreach (var directory in directories)
        {
            var candidatePath = Path.Combine(directory, requestedAssembly.Name + ".dll");
            if (!File.Exists(candidatePath))
            {
                continue;
            }

            // Any failure reading or loading a candidate is swallowed, and the next folder is
            // tried.
            try
            {
                var candidateName = AssemblyName.GetAssemblyName(candidatePath);
                // Only simple names are compared; version and public key token are not.
                if (!string.Equals(candidateName.Name, requestedAssembly.Name, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                return Assembly.LoadFrom(candidatePath);
            }
            catch
            {
            }
        }

        return null;
    }
}
