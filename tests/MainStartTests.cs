/*
 * Tests check MainStart's loading of zlib-packed logic assemblies against a fresh temp folder pair
 * that takes the place of the app's assets and its writable data. Each test compiles a Base/Exe
 * pair, packs both into x3dLogic_*.bytes files, runs MainStart through AddComponent, and reads
 * back the mark that the loaded xClientProxy.Start writes. The JSON in dll_status.txt selects
 * which pair the tests expect to run.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using Microsoft.CSharp;
using UnityEngine;
using Xunit;

public class MainStartTests
{
    private readonly string assets, data;

    public MainStartTests()
    {
        // A random root keeps the mark and status files of one test away from the others, since
        // the Application paths are static and shared.
        string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Application.streamingAssetsPath = assets = root + "/assets";
        Application.persistentDataPath = data = root + "/data";
        // Created up front so the data side exists even when a test packs only into assets.
        Directory.CreateDirectory(data + "/misc/android");
    }

    private static byte[] Zlib(byte[] bytes)
    {
        var packed = new MemoryStream();
        // 0x789C is a zlib header that passes Inflate's checks (its low nibble is 8, and 30876 =
        // 31 × 996); no Adler-32 trailer is written.
        packed.Write(new byte[] { 0x78, 0x9C }, 0, 2);
        // Disposing the deflate stream flushes its final block, and leaveOpen keeps packed usable
        // for ToArray.
        using (var deflate = new DeflateStream(packed, CompressionMode.Compress, true))
        {
            deflate.Write(bytes, 0, bytes.Length);
        }
        return packed.ToArray();
    }

    private static string Compile(string path, string code, params string[] references)
    {
        new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters(references, path), code);
        return path;
    }

    // Packs a logic pair named after name into dir; its xClientProxy.Start writes name + suffix, read from the base, to <data>/mark.
    private static void Pack(string dir, string suffix, string name)
    {
        string android = Directory.CreateDirectory(dir + "/misc/android").FullName + "/";
        // Exe references both Base and the engine assembly, so it can only run with its own Base
        // loaded.
        string base_dll = Compile(android + name + suffix + "Base.dll", "public class Base { public static string Mark() { return \"" + name + suffix + "\"; } }");
        string exe_dll = Compile(android + name + suffix + "Exe.dll", "public class xClientProxy : UnityEngine.MonoBehaviour { void Start() { "
            + "System.IO.File.WriteAllText(UnityEngine.Application.persistentDataPath + \"/mark\", Base.Mark()); } }",
            base_dll, typeof(MonoBehaviour).Assembly.Location);
        // The suffix follows .bytes, so ".new" gives x3dLogic_base.bytes.new.
        File.WriteAllBytes(android + "x3dLogic_base.bytes" + suffix, Zlib(File.ReadAllBytes(base_dll)));
        File.WriteAllBytes(android + "x3dLogic_exe.bytes" + suffix, Zlib(File.ReadAllBytes(exe_dll)));
    }

    private string Run(string status = null)
    {
        if (status != null)
        {
            File.WriteAllText(data + "/dll_status.txt", status);
        }
        new GameObject().AddComponent(typeof(MainStart));
        // Throws if no logic ran, which fails the test.
        return File.ReadAllText(data + "/mark");
    }

    [Fact]
    public void StartRunsThePackagedLogic()
    {
        Pack(assets, "", "Start");
        Assert.Equal("Start", Run());
    }

    [Fact]
    public void HotUpdateLoadsTheNewPairAndKeepsTheStatus()
    {
        Pack(data, ".new", "Update");
        Assert.Equal("Update.new", Run("{\"Replace\":false,\"Update\":true}"));
        Assert.Equal("{\"Replace\":false,\"Update\":true}", File.ReadAllText(data + "/dll_status.txt"));
    }

    [Fact]
    public void ReplaceLoadsTheNewPairOnce()
    {
        Pack(data, ".new", "Replace");
        Assert.Equal("Replace.new", Run("{\"Replace\":true,\"Update\":false}"));
        // Replace is cleared to false after one load, while Update stays set.
        Assert.Equal("{\"Replace\":false,\"Update\":false}", File.ReadAllText(data + "/dll_status.txt"));
    }

    [Fact]
    public void DownStreamPathPrefersTheWritableFile()
    {
        Assert.Equal(assets + "/a.txt", MainStart.GetDownStreamPath("a.txt"));
        File.WriteAllText(data + "/a.txt", "");
        Assert.Equal(data + "/a.txt", MainStart.GetDownStreamPath("a.txt"));
    }

    [Fact]
    public void ReplaceAndUpdateTogetherLoadThePackagedPair()
    {
        Pack(assets, "", "Both");
        Pack(data, ".new", "Both");
        // With both flags set, the packaged pair is expected.
        Assert.Equal("Both", Run("{\"Replace\":true,\"Update\":true}"));
    }

    [Fact]
    public void BrokenUpdateFallsBackToThePackagedPair()
    {
        Pack(assets, "", "Broken");
        File.WriteAllBytes(data + "/misc/android/x3dLogic_base.bytes.new", new byte[] { 1, 2, 3 });
        var log = new StringWriter();
        Console.SetError(log);
        Assert.Equal("Broken", Run("{\"Replace\":false,\"Update\":true}"));
        Assert.Contains("Load assembly failed", log.ToString());
    }

    [Fact]
    public void InflateFailsOnBadDataAndOnOutputThatDoesNotFit()
    {
        byte[] packed = Zlib(new byte[100]), bad = { 0x78, 0x9C, 0xFF, 0xFF, 0xFF }, raw = { 1, 2, 3 };
        Assert.Equal(100, DataDeflate.Inflate(packed, packed.Length, new byte[100], 100));
        // The 99-byte buffer fills, ReadByte then finds more data, and the result is -1.
        Assert.Equal(-1, DataDeflate.Inflate(packed, packed.Length, new byte[99], 99));
        Assert.Equal(-1, DataDeflate.Inflate(bad, bad.Length, new byte[100], 100));
        // raw fails the header check because 0x01 & 0x0F is 1, not 8.
        Assert.Equal(-1, DataDeflate.Inflate(raw, raw.Length, new byte[100], 100));
    }
}
