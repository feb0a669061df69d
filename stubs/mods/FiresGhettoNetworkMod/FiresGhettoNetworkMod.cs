// Stand-in for the FiresGhettoNetworkMod mod: only what OblaLin reaches.
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace FiresGhettoNetworkMod
{
    [BepInPlugin("com.Fire.FiresGhettoNetworkMod", "FiresGhettoNetworkMod", "1.0.0")]
    public class FiresGhettoNetworkMod : BaseUnityPlugin
    {
        public static ConfigEntry<bool> ConfigEnablePredictiveZoneStreaming;
        public static ConfigEntry<float> ConfigPredictionLookaheadSec;
        public static ConfigEntry<float> ConfigPredictionMinVelocity;
        public static ConfigEntry<int> ConfigPredictionMaxLookaheadZones;

        private void Awake()
        {
            ConfigEnablePredictiveZoneStreaming = Config.Bind("Network", "Predictive Zone Streaming", false, "");
            ConfigPredictionLookaheadSec = Config.Bind("Network", "Prediction Lookahead Sec", 1f, "");
            ConfigPredictionMinVelocity = Config.Bind("Network", "Prediction Min Velocity", 2f, "");
            ConfigPredictionMaxLookaheadZones = Config.Bind("Network", "Prediction Max Lookahead Zones", 2, "");
        }
    }

    public static class ServerAuthorityPatches
    {
        // Each peer's last motion sample, by peer uid.
        public static readonly Dictionary<long, MotionSample> _peerMotion = new Dictionary<long, MotionSample>();

        public class MotionSample
        {
            public Vector3 Velocity;
        }
    }
}
