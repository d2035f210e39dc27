// Stand-in for BepInEx's BaseUnityPlugin: a MonoBehaviour with its plugin info, its config file and its log source.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private PluginInfo _info;
        private ConfigFile _config;
        private ManualLogSource _logger;

        public PluginInfo Info
        {
            get
            {
                // Info is built on first use, so a plugin without a BepInPlugin attribute throws
                // only when Info, Config or Logger is first read; BepInEx throws as the plugin is
                // constructed.
                if (_info == null)
                {
                    BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
                    if (metadata == null)
                    {
                        throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute.");
                    }
                    if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out _info))
                    {
                        _info = new PluginInfo { Metadata = metadata };
                    }
                    if (_info.Instance == null)
                    {
                        _info.Instance = this;
                    }
                }
                return _info;
            }
        }

        /// <summary>The plugin's settings, kept in memory as &lt;GUID&gt;.cfg would hold them.</summary>
        public ConfigFile Config
        {
            get
            {
                if (_config == null)
                {
                    _config = new ConfigFile(Path.Combine("BepInEx", "config", Info.Metadata.GUID + ".cfg"), false);
                }
                return _config;
            }
        }

        protected ManualLogSource Logger
        {
            get
            {
                if (_logger == null)
                {
                    _logger = new ManualLogSource(Info.Metadata.Name);
                }
                return _logger;
            }
        }
    }
}
