// Stand-in for the plugin loader's IL2CPP plugin base class (BepInEx.Unity.IL2CPP.BasePlugin).
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Unity.IL2CPP;

public abstract class BasePlugin
{
    /// <summary>Set by the loader before Load.</summary>
    public ManualLogSource Log { get; set; }
    public ConfigFile Config { get; set; }

    public abstract void Load();
    public virtual bool Unload() => false;

    /// <summary>Adds T to a new GameObject named after T that survives scene loads.</summary>
    public T AddComponent<T>() where T : Component
    {
        var go = new GameObject(typeof(T).Name);
        Object.DontDestroyOnLoad(go);
        return go.AddComponent<T>();
    }
}
