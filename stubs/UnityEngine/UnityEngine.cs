// Stand-in for the Unity engine and its Android bridge, the host: only the members MainStart and the example call.
using System;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        public GameObject gameObject;
    }

    public class GameObject
    {
        // Creates the component and calls its Start, as the player does.
        public MonoBehaviour AddComponent(Type type)
        {
            var component = (MonoBehaviour)Activator.CreateInstance(type);
            component.gameObject = this;
            MethodInfo start = type.GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (start != null)
            {
                start.Invoke(component, null);
            }
            return component;
        }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; }
        public static string streamingAssetsPath { get; set; }
    }

    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.Error.WriteLine(message);
        }
    }

    // The activity answers readBytesFromAssets from streamingAssetsPath, where Unity packs the app's assets.
    public class AndroidJavaObject
    {
        public T Call<T>(string methodName, params object[] args)
        {
            return (T)(object)File.ReadAllBytes(Application.streamingAssetsPath + "/" + args[0]);
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className)
        {
        }

        public T GetStatic<T>(string fieldName)
        {
            return (T)(object)new AndroidJavaObject();
        }
    }
}
