// Stand-in for BepInEx 5 (BepInEx): the base class of every plugin (Info, Logger, Config).
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile _config;

        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin), false);
            if (metadata == null)
                throw new InvalidOperationException(
                    "Can't create an instance of " + GetType().FullName + " because it has no BepInPlugin attribute.");

            // The chainloader registers the PluginInfo before it adds the component; reuse it.
            PluginInfo info = Chainloader.TakePending(GetType());
            if (info == null)
            {
                info = new PluginInfo
                {
                    Metadata = metadata,
                    Location = GetType().Assembly.Location,
                };
            }
            info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(metadata.Name);
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        // Made on first use, so a plugin can prepare <GUID>.cfg (e.g. migrate an old file) before it is read.
        public ConfigFile Config
        {
            get
            {
                if (_config == null)
                {
                    BepInPlugin metadata = Info.Metadata;
                    _config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
                }
                return _config;
            }
        }
    }
}
