// Example host: does the host's part and no more. It makes the stand-in world as host, points
// BepInEx's config folder at config/ beside the built example, loads the Jotunn stand-in and the
// plugin as BepInEx's chainloader does, raises OnVanillaPrefabsAvailable and runs five seconds of
// frames. Every log line is printed.
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using UnityEngine;

World.CreateHost();
Paths.ConfigPath = Path.Combine(System.AppContext.BaseDirectory, "config");
Chainloader.Start(typeof(Jotunn.Main).Assembly, typeof(BaseProtection.Plugin.BaseProtectionPlugin).Assembly);
PrefabManager.RaiseVanillaPrefabsAvailable();
Engine.RunFrames(50);
Chainloader.Stop();
