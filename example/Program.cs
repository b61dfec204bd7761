using UnityEngine;

// The host's part: example <assets folder> <data folder>
public static class Program
{
    public static void Main(string[] args)
    {
        Application.streamingAssetsPath = args[0];
        Application.persistentDataPath = args[1];
        new GameObject().AddComponent(typeof(MainStart));
    }
}
