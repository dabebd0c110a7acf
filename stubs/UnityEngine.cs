/*
 * A plain stand-in for the Unity engine: only the members that the plug-in, the example and the
 * tests call. Components live on GameObjects, AddComponent calls Awake and Destroy calls
 * OnDestroy, as Unity does; nothing is rendered or simulated.
 */
using System;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    public string name { get; set; }

    /// <summary>
    /// Destroys a component at once (Unity waits for the end of the frame) and calls its
    /// OnDestroy, public or not.
    /// </summary>
    public static void Destroy(Object obj)
    {
        Component.Invoke(obj, "OnDestroy");
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }

    internal static void Invoke(Object target, string message)
    {
        // Unity finds its messages by name whatever their access.
        target.GetType()
            .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
            ?.Invoke(target, null);
    }
}

public class MonoBehaviour : Component
{
}

public sealed class GameObject : Object
{
    public GameObject(string name)
    {
        this.name = name;
    }

    public T AddComponent<T>() where T : Component
    {
        T component = Activator.CreateInstance<T>();
        component.name = name;
        component.gameObject = this;
        Component.Invoke(component, "Awake");
        return component;
    }
}

public static class Random
{
    /// <summary>
    /// From 0 up to but not including 1.
    /// </summary>
    public static float value => System.Random.Shared.NextSingle();

    /// <summary>
    /// The maximum is excluded; equal bounds give the minimum.
    /// </summary>
    public static int Range(int minInclusive, int maxExclusive)
    {
        return System.Random.Shared.Next(minInclusive, maxExclusive);
    }
}

public static class Mathf
{
    public static float Clamp01(float value)
    {
        return Math.Clamp(value, 0f, 1f);
    }
}

public static class Application
{
    /// <summary>
    /// True when the process was started with -batchmode, as a dedicated server is.
    /// </summary>
    public static bool isBatchMode => Array.IndexOf(Environment.GetCommandLineArgs(), "-batchmode") >= 0;
}
