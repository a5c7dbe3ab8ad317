// Stand-in for FMOD for Unity (FMODUnity): there is no sound device here, so a one-shot prints its event and position.
using System;
using UnityEngine;

namespace FMODUnity;

[Serializable]
public struct EventReference
{
    public string Path;
}

public static class RuntimeManager
{
    public static void PlayOneShot(EventReference eventReference, Vector3 position) =>
        Console.WriteLine($"FMOD: one-shot {eventReference.Path} at {position}");
}
