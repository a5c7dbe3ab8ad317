// Stand-in for Mirror (networking), in host mode in one process: commands and RPCs are plain calls; a SyncVar's hook runs when its field has changed since the last frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Mirror;

[AttributeUsage(AttributeTargets.Method)] public class CommandAttribute : Attribute { public bool requiresAuthority = true; }
[AttributeUsage(AttributeTargets.Method)] public class ClientRpcAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Field)] public class SyncVarAttribute : Attribute { public string hook; }

public class NetworkBehaviour : MonoBehaviour
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private Dictionary<FieldInfo, object> _syncedValues;
    public bool isLocalPlayer { get; private set; }
    public virtual void OnStartClient() { }

    internal void SpawnAsLocalPlayer()
    {
        isLocalPlayer = true;
        _syncedValues = GetType().GetFields(Members).Where(f => f.IsDefined(typeof(SyncVarAttribute))).ToDictionary(f => f, f => f.GetValue(this));
    }
    internal override void EndOfFrame()
    {
        if (_syncedValues == null) return;
        foreach (var (field, oldValue) in _syncedValues.ToList())
        {
            var newValue = field.GetValue(this);
            if (Equals(oldValue, newValue)) continue;
            _syncedValues[field] = newValue;
            var hook = field.GetCustomAttribute<SyncVarAttribute>().hook;
            if (hook != null) field.DeclaringType.GetMethod(hook, Members).Invoke(this, new[] { oldValue, newValue });
        }
    }
}

public static class NetworkServer
{
    // The host spawns its own player: each of its NetworkBehaviours is the local player's, then starts as a client.
    public static void SpawnLocalPlayer(GameObject player)
    {
        var behaviours = player.transform.GetComponentsInChildren<NetworkBehaviour>();
        foreach (var behaviour in behaviours) behaviour.SpawnAsLocalPlayer();
        foreach (var behaviour in behaviours) behaviour.OnStartClient();
    }
}
