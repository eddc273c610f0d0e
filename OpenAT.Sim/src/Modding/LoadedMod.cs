/*
 * Records one discovered mod: its manifest, its status and error text, and what loading it
 * produced (data file paths, assemblies, entry-point instances and registrations). The id comes
 * from the manifest, and the mod counts as active only while its status is Loaded.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;

namespace OpenAT.Sim.Modding
{
    /// <summary>A discovered mod, its state and what it brought.</summary>
    public sealed class LoadedMod
    {
        public ModManifest Manifest;
        public ModStatus Status;
        public string Error;
        public readonly List<string> DataFiles = new List<string>();
        public readonly List<Assembly> Assemblies = new List<Assembly>();
        public readonly List<IOpenATMod> Instances = new List<IOpenATMod>();
        internal readonly ModRegistrations Reg = new ModRegistrations();

        public string Id { get { return Manifest?.Id; } }
        public bool IsActive { get { return Status == ModStatus.Loaded; } }
        /// <summary>
        /// True once any assembly was added, even if no entry point was found in it.
        /// </summary>
        public bool HasCode { get { return Assemblies.Count > 0; } }

        public override string ToString()
        {
            return string.Format("{0} {1} [{2}]{3}", Id, Manifest?.Version, Status, Error != null ? ": " + Error : "");
        }
    }
}
