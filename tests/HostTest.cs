using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SmartContainers.Example;
using Xunit;

// The plug-in's state is static: one host at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SmartContainers.Tests
{
    /// <summary>Runs the example host in a config folder of its own, and takes it down after.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "sc-tests-" + Guid.NewGuid().ToString("N"));
        Host host;

        protected Host Host => host ??= new Host(Folder);
        protected string CfgPath => Path.Combine(Folder, "ralnodex.SmartContainers.cfg");
        protected string Cfg => File.ReadAllText(CfgPath);
        protected Inventory Bag => Host.Player.GetInventory();

        /// <summary>A config file that is there before the plug-in loads.</summary>
        protected void Config(params string[] lines)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllLines(CfgPath, lines);
        }

        /// <summary>Runs the commands and returns what they printed.</summary>
        protected List<string> Run(params string[] lines)
        {
            int from = Host.Output.Count;
            foreach (string line in lines) Host.Run(line);
            return Host.Output.Skip(from).ToList();
        }

        protected string Show() => string.Join("\n", Run("show"));

        protected int Count(Inventory inventory, string prefab) =>
            inventory.m_inventory.Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        protected int InChest(string chest, string prefab) => Count(Host.Chest(chest).GetInventory(), prefab);

        protected static string Setting(string cfg, string key) =>
            cfg.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith(key + " =")).Substring(key.Length + 2).Trim();

        public void Dispose()
        {
            host?.Dispose();
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
