// Stand-in for the Unity engine (UnityEngine): only the members that the game's scripts, the example and the tests call, and a plain frame loop (Engine) in place of Unity's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Num = System.Numerics;

namespace UnityEngine;

public class Object
{
    public string name;
    internal bool destroyed;
    // As in Unity, a destroyed object equals null.
    public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
    public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static void Destroy(Object obj)
    {
        obj.destroyed = true;
        Engine.Objects.Remove(obj as GameObject);
    }
    public static T FindFirstObjectByType<T>() where T : Object =>
        Engine.ActiveComponents().OfType<T>().FirstOrDefault();
}

public class GameObject : Object
{
    internal readonly List<Component> components = new();
    private readonly Transform _transform;
    public Transform transform => destroyed ? throw new InvalidOperationException($"{name} has been destroyed") : _transform;
    public int layer;
    public bool activeSelf { get; private set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public GameObject(string name)
    {
        this.name = name;
        components.Add(_transform = new Transform { gameObject = this });
        Engine.Objects.Add(this);
    }
    public T AddComponent<T>() where T : Component, new()
    {
        var component = new T { gameObject = this };
        components.Add(component);
        if (activeInHierarchy && component is MonoBehaviour behaviour) Engine.Activate(behaviour);
        return component;
    }
    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public void SetActive(bool value)
    {
        if (activeSelf == value) return;
        activeSelf = value;
        foreach (var behaviour in transform.Hierarchy().SelectMany(t => t.gameObject.components).OfType<MonoBehaviour>())
            if (!value) Engine.Deactivate(behaviour);
            else if (behaviour.gameObject.activeInHierarchy) Engine.Activate(behaviour);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>() => transform.Hierarchy().Where(t => t.gameObject.activeInHierarchy)
        .SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
    public T GetComponentInParent<T>()
    {
        for (var t = transform; t != null; t = t.parent)
            if (t.GetComponent<T>() is T found) return found;
        return default;
    }
}

public class Transform : Component
{
    private readonly List<Transform> _children = new();
    public Transform parent { get; private set; }
    public Vector3 localPosition;
    public Quaternion localRotation = Quaternion.identity;

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
        set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
    }
    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right => rotation * Vector3.right;
    public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

    public void SetParent(Transform newParent)
    {
        var (worldPosition, worldRotation) = (position, rotation);
        parent?._children.Remove(this);
        parent = newParent;
        newParent?._children.Add(this);
        (position, rotation) = (worldPosition, worldRotation);
    }
    internal IEnumerable<Transform> Hierarchy() => _children.SelectMany(c => c.Hierarchy()).Prepend(this);
}

public class Behaviour : Component { public bool enabled = true; }

public class MonoBehaviour : Behaviour
{
    internal bool awoken, live, started;
    internal virtual void EndOfFrame() { }
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        var coroutine = new Coroutine(routine);
        Engine.Coroutines.Add(coroutine);
        coroutine.Step();
        return coroutine;
    }
    public void StopCoroutine(Coroutine coroutine) => coroutine.stopped = true;
}

public class Coroutine
{
    private readonly IEnumerator _routine;
    private int _resumeFrame;
    private float _resumeTime;
    internal bool stopped;
    internal Coroutine(IEnumerator routine) => _routine = routine;
    internal bool Ready => Time.frameCount >= _resumeFrame && Time.time >= _resumeTime - 1e-4f;
    internal void Step()
    {
        if (!_routine.MoveNext()) stopped = true;
        _resumeFrame = Time.frameCount + 1;
        _resumeTime = _routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : 0;
    }
}

public class WaitForSeconds
{
    public readonly float seconds;
    public WaitForSeconds(float seconds) => this.seconds = seconds;
}

// The host's frame loop, as Unity runs it; each frame lasts Time.deltaTime.
public static class Engine
{
    internal static readonly List<GameObject> Objects = new();
    internal static readonly List<Coroutine> Coroutines = new();

    // Unloads every object, as loading a new scene does.
    public static void NewScene()
    {
        Objects.Clear();
        Coroutines.Clear();
        Input.keysDown.Clear();
        Input.mousePosition = Vector3.zero;
    }
    public static void RunFrames(int count)
    {
        for (var i = 0; i < count; i++)
        {
            Time.frameCount++;
            foreach (var behaviour in Live().Where(b => !b.started))
            {
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            foreach (var behaviour in Live()) Send(behaviour, "FixedUpdate");
            PhysicsStep();
            foreach (var behaviour in Live()) Send(behaviour, "Update");
            foreach (var coroutine in Coroutines.ToArray())
                if (!coroutine.stopped && coroutine.Ready) coroutine.Step();
            Coroutines.RemoveAll(c => c.stopped);
            foreach (var behaviour in Live()) behaviour.EndOfFrame();
            Input.keysDown.Clear();
        }
    }
    internal static void Activate(MonoBehaviour behaviour)
    {
        if (!behaviour.awoken)
        {
            behaviour.awoken = true;
            Send(behaviour, "Awake");
        }
        if (!behaviour.enabled || behaviour.live) return;
        behaviour.live = true;
        Send(behaviour, "OnEnable");
    }
    internal static void Deactivate(MonoBehaviour behaviour)
    {
        if (!behaviour.live) return;
        behaviour.live = false;
        Send(behaviour, "OnDisable");
    }
    internal static IEnumerable<Component> ActiveComponents() => Objects.Where(g => g.activeInHierarchy).SelectMany(g => g.components);
    private static List<MonoBehaviour> Live() => ActiveComponents().OfType<MonoBehaviour>().Where(b => b.live && b.enabled).ToList();
    private static void Send(object target, string message)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
            if (method == null) continue;
            try { method.Invoke(target, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException); }
            return;
        }
    }
    private static void PhysicsStep()
    {
        var dt = Time.deltaTime;
        foreach (var body in ActiveComponents().OfType<Rigidbody>().ToList())
        {
            if (!body.isKinematic)
            {
                body.linearVelocity = (body.linearVelocity + body.force / body.mass * dt) / (1 + dt * body.linearDamping);
                body.transform.position += body.linearVelocity * dt;
            }
            body.force = Vector3.zero;
        }
    }
}

public static class Time
{
    public static int frameCount { get; internal set; }
    public static float deltaTime => 0.02f;
    public static float time => frameCount * deltaTime;
}

public enum KeyCode { Space, F, G }

public static class Input
{
    internal static readonly HashSet<KeyCode> keysDown = new();
    public static Vector3 mousePosition;
    public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
    // The host presses a key: it is down for the next frame.
    public static void PressKey(KeyCode key) => keysDown.Add(key);
}

public struct Vector2
{
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
}

public struct Vector3
{
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new(0, 0, 0);
    public static Vector3 up => new(0, 1, 0);
    public static Vector3 forward => new(0, 0, 1);
    public static Vector3 right => new(1, 0, 0);
    public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public void Normalize() => this = normalized;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static float Angle(Vector3 from, Vector3 to)
    {
        var lengths = from.magnitude * to.magnitude;
        return lengths < 1e-15f ? 0 : MathF.Acos(Math.Clamp(Dot(from, to) / lengths, -1, 1)) * Mathf.Rad2Deg;
    }
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    internal Num.Vector3 ToNumerics() => new(x, y, z);
    internal static Vector3 From(Num.Vector3 v) => new(v.X, v.Y, v.Z);
}

public struct Quaternion
{
    private Num.Quaternion _value;
    private Quaternion(Num.Quaternion value) => _value = value;
    public static Quaternion identity => new(Num.Quaternion.Identity);
    public static Quaternion Euler(float x, float y, float z) =>
        new(Num.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));
    public static Quaternion Inverse(Quaternion rotation) => new(Num.Quaternion.Inverse(rotation._value));
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => new(Num.Quaternion.Slerp(a._value, b._value, Mathf.Clamp01(t)));
    public static Quaternion LookRotation(Vector3 forward)
    {
        var z = Num.Vector3.Normalize(forward.ToNumerics());
        var x = Num.Vector3.Normalize(Num.Vector3.Cross(Num.Vector3.UnitY, z));
        var y = Num.Vector3.Cross(z, x);
        return new(Num.Quaternion.CreateFromRotationMatrix(new Num.Matrix4x4(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1)));
    }
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(a._value * b._value);
    public static Vector3 operator *(Quaternion rotation, Vector3 point) => Vector3.From(Num.Vector3.Transform(point.ToNumerics(), rotation._value));
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180, Rad2Deg = 180 / MathF.PI;
    public static float Abs(float f) => MathF.Abs(f);
    public static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
}

public struct Ray
{
    public Vector3 origin, direction;
    public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; }
    public Vector3 GetPoint(float distance) => origin + direction * distance;
}

public struct Plane
{
    private readonly Vector3 _normal;
    private readonly float _distance;
    public Plane(Vector3 inNormal, Vector3 inPoint) { _normal = inNormal.normalized; _distance = -Vector3.Dot(_normal, inPoint); }
    public bool Raycast(Ray ray, out float enter)
    {
        var along = Vector3.Dot(ray.direction, _normal);
        enter = MathF.Abs(along) < 1e-6f ? 0 : (-Vector3.Dot(ray.origin, _normal) - _distance) / along;
        return enter > 0;
    }
}

public struct RaycastHit { public float distance; }

public struct LayerMask
{
    public int value;
    public static implicit operator int(LayerMask mask) => mask.value;
    public static implicit operator LayerMask(int value) => new() { value = value };
}

// No collision shapes: a collider is found by its position; a ray hits nothing.
public static class Physics
{
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        return false;
    }
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask) =>
        Engine.Objects.Where(g => g.activeInHierarchy && (layerMask & 1 << g.layer) != 0).SelectMany(g => g.components)
            .OfType<Collider>().Where(c => c.enabled && (c.transform.position - position).magnitude <= radius).ToArray();
}

public enum ForceMode { Force }

public class Rigidbody : Component
{
    internal Vector3 force;
    public Vector3 linearVelocity;
    public float mass = 1, linearDamping;
    public bool isKinematic;
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => this.force += force;
}

public class Collider : Component { public bool enabled = true; }
public class CapsuleCollider : Collider
{
    public float height;
    public Vector3 center;
}
public class SpringJoint : Component { }

public class Camera : Behaviour
{
    // The camera looks straight down: the screen point (x, y) lies over camera position + (x, 0, y).
    public Ray ScreenPointToRay(Vector3 position) => new(transform.position + new Vector3(position.x, 0, position.y), new Vector3(0, -1, 0));
}

public class LineRenderer : Component
{
    private Vector3[] _positions = Array.Empty<Vector3>();
    public bool enabled = true;
    public int positionCount;
    public void SetPositions(Vector3[] positions) => _positions = (Vector3[])positions.Clone();
    public Vector3 GetPosition(int index) => _positions[index];
}

public class AnimationClip : Object { public float length; }
public class RuntimeAnimatorController : Object { public AnimationClip[] animationClips; }

public class Animator : Behaviour
{
    private readonly Dictionary<string, float> _parameters = new();
    private readonly Dictionary<int, float> _layerWeights = new();
    public RuntimeAnimatorController runtimeAnimatorController;
    public void SetBool(string name, bool value) => _parameters[name] = value ? 1 : 0;
    public bool GetBool(string name) => GetFloat(name) != 0;
    public void SetFloat(string name, float value) => _parameters[name] = value;
    public float GetFloat(string name) => _parameters.GetValueOrDefault(name);
    public void SetLayerWeight(int layerIndex, float weight) => _layerWeights[layerIndex] = weight;
    public float GetLayerWeight(int layerIndex) => _layerWeights.GetValueOrDefault(layerIndex);
    // Nothing is rendered, so a state played has no effect here.
    public void Play(string stateName, int layer, float normalizedTime) { }
}

public struct Color
{
    public float r, g, b, a;
    public static Color green => new() { g = 1, a = 1 };
}

public static class Debug
{
    public static void Log(object message) => Console.WriteLine(message);
    public static void DrawRay(Vector3 start, Vector3 direction, Color color) { }
}

[AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
[AttributeUsage(AttributeTargets.Field)] public class SerializeFieldAttribute : Attribute { }
