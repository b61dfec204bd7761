/*
 * Boots the game by loading two compressed, encrypted assemblies and attaching a type from the
 * second one to this GameObject. StartLogic asks loadBuffer for each file. loadBuffer picks either
 * a downloaded .new copy under persistentDataPath or the packaged Android asset, depending on a
 * JSON status file that the dllStatus property reads once and caches. The bytes are decrypted with
 * a fixed seed and inflated before Assembly.Load. If loading or attaching throws, both files are
 * loaded again from the packaged assets only.
 */
using LitJson;
using System;
using System.IO;
using System.Text;
using System.Reflection;
using UnityEngine;


public class MainStart : MonoBehaviour
{
    private const uint ENCRYPT_SEED = 2093057u;

    /// <summary>
    /// Stored as JSON in dll_status.txt; loadBuffer uses a .new file only when exactly one of the
    /// two flags is true.
    /// </summary>
    public class DllStatus
    {
        public bool Replace;
        public bool Update;
    }


    private DllStatus _dllStatus = null;
    private DataEncrypt m_data_encrypt = new DataEncrypt();
    /// <summary>
    /// Read lazily on first access and then cached; a missing file means both flags are false.
    /// SetDllStatus writes the file but does not update this cache, so the rest of the current run
    /// keeps the values read at first access.
    /// </summary>
    private DllStatus dllStatus
    {
        get
        {
            if(_dllStatus == null)
            {
                string path = GetWritablePath("dll_status.txt");
                if(File.Exists(path))
                {
                    _dllStatus = JsonMapper.ToObject<DllStatus>(File.ReadAllText(path));
                }
                else
                {
                    _dllStatus = new DllStatus()
                    {
                        Replace = false,
                        Update = false,
                    };
                }
            }
            return _dllStatus;
        }

    }

    private void SetDllStatus(bool replace,bool update)
    {
        DllStatus dllStatus = new DllStatus()
        {
            Replace = replace,
            Update = update,
        };
        StringBuilder sb = new StringBuilder();
        JsonWriter writer = new JsonWriter(sb);
        JsonMapper.ToJson(dllStatus, writer);
        File.WriteAllText(GetWritablePath("dll_status.txt"), sb.ToString());
    }

    void Start()
    {
        StartLogic();
    }

    /// <summary>
    /// Prefers a copy under persistentDataPath and falls back to the streamingAssets path when that
    /// file does not exist.
    /// </summary>
    public static string GetDownStreamPath(string url)
    {
        string path = GetWritablePath(url);
        if (File.Exists(path))
        {
            return path;
        }
        else
        {
            return GetReadOnlyPath(url);
        }
    }

    public static string GetWritablePath(string url)
    {
        StringBuilder path = new StringBuilder();
        path.Append(Application.persistentDataPath);
        path.Append("/");
        path.Append(url);
        return path.ToString();
    }

    public static string GetReadOnlyPath(string url)
    {
        StringBuilder path = new StringBuilder();
        path.Append(Application.streamingAssetsPath);
        path.Append("/");
        path.Append(url);
        return path.ToString();
    }

    /// <summary>
    /// Calls a Java method named readBytesFromAssets on the current Android activity, so this works
    /// only on Android.
    /// </summary>
    public static byte[] readBytesFromAssets(string path)
    {
        AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
        AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity");
        return jo.Call<byte[]>("readBytesFromAssets", new object[] { path });
    }

    public void StartLogic()
    {
        Type DataProxyType = null;
        Assembly DataProxyAssembly = null;
        try
        {
			// 游戏内部资源文件
            var baseBytes = loadBuffer("x3dLogic_base.bytes");
            Assembly.Load(baseBytes);

			// 游戏热更逻辑代码资源文件
            var exeBytes = loadBuffer("x3dLogic_exe.bytes");
            DataProxyAssembly = Assembly.Load(exeBytes);
			DataProxyType = DataProxyAssembly.GetType("xClientProxy");

            // Attaching the component lets Unity run the loaded type's lifecycle methods on this
            // GameObject.
            this.gameObject.AddComponent(DataProxyType);

            baseBytes = null;
            exeBytes = null;
            DataProxyAssembly = null;
        }
        catch (Exception exc)
        {
            Debug.LogError(string.Format("Load assembly failed; error: {0}", exc));

            // The fallback passes origin as true, so both files come from the packaged assets and
            // dll_status.txt is ignored; an exception thrown here is not caught.
            var baseBytes = loadBuffer("x3dLogic_base.bytes", true);
            Assembly.Load(baseBytes);

            var exeBytes = loadBuffer("x3dLogic_exe.bytes", true);
            DataProxyAssembly = Assembly.Load(exeBytes);
            DataProxyType = DataProxyAssembly.GetType("xClientProxy");

            this.gameObject.AddComponent(DataProxyType);

            baseBytes = null;
            exeBytes = null;
            DataProxyAssembly = null;
        }
    }

    byte[] loadBuffer(string dll_name = "", bool origin = false)
    {
        var new_path = GetWritablePath(string.Format("misc/android/{0}.new", dll_name));
        byte[] bytes;

        // With Replace true and Update false, the .new file is used and the status is reset to
        // false, false, so later launches return to the packaged copy. With Replace false and
        // Update true, the .new file is used on every launch. When both flags are equal, the
        // packaged copy is used.
        if (!origin && ((dllStatus.Replace == true && dllStatus.Update == false)
            || (dllStatus.Replace == false && dllStatus.Update == true)))
        {
            if (File.Exists(new_path))
            {
                bytes = File.ReadAllBytes(new_path);
                if (dllStatus.Replace == true)
                {
                    SetDllStatus(false, false);
                }
            }
            else
            {
                bytes = loadOriginBuffer(dll_name);
            }
        }
        else
        {
            bytes = loadOriginBuffer(dll_name);
        }

        // bytes is passed by ref, so the decrypted result replaces it before inflating.
        m_data_encrypt.DecryptHashTableData(ref bytes, ENCRYPT_SEED);

        // Assumes the inflated data is at most ten times the input: for example, 50,000 decrypted
        // bytes get a 500,000-byte buffer, which is trimmed to infLen on success.
        byte[] buffer = new byte[bytes.Length * 10];
        int infLen = DataDeflate.Inflate(bytes, bytes.Length, buffer, buffer.Length);
        // On -1, only an error is logged and the untrimmed buffer is returned.
        if (infLen == -1)
        {
            Debug.LogError("Inflate dll error");
        }
        else
        {
            Array.Resize(ref buffer, infLen);
        }

        return buffer;
    }

    byte[] loadOriginBuffer(string dll_name = "")
    {
        var path = string.Format("misc/android/{0}", dll_name);
        return readBytesFromAssets(path);
    }
}
