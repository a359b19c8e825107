using System;
using System.IO;
using EnemySyncRevamped;
using UnityEngine;
using Xunit;

namespace EnemySyncRevamped.Tests;

public class PluginTests
{
    [Fact]
    public void LoadingThePluginAppliesEveryPatchAndRegistersBothAddons()
    {
        var log = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try { new GameObject("BepInEx").AddComponent<EnemySyncRevampedPlugin>(); }
        finally { Console.SetOut(console); }

        string text = log.ToString();
        Assert.Matches(@"\d+ patches applied\r?\n", text);
        Assert.DoesNotContain("failed", text);
        Assert.Contains("registered with SSMP", text);
    }
}
