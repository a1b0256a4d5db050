using ScheduleIMinimap.Example;
using UnityEngine;
using UnityEngine.UI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ScheduleIMinimap.Tests;

/// <summary>
/// Each test starts in an empty folder of its own, so the preferences file is new, and reads
/// what the mod logs.
/// </summary>
public abstract class WorldTest : IDisposable
{
    protected const string Town = "game loaded\nmap width=1000 height=1000 scale=1\nplayer x=0 z=0\n";
    protected readonly StringWriter Log = new();
    private readonly TextWriter console = Console.Out;
    protected WorldHost Host = null!;

    protected WorldTest()
    {
        Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("minimap").FullName);
        Console.SetOut(Log);
    }

    public void Dispose() => Console.SetOut(console);

    protected WorldHost World(string lines)
    {
        Host = new WorldHost();
        Host.Run(lines.Split('\n'));
        return Host;
    }

    protected void Then(string lines) => Host.Run(lines.Split('\n'));

    protected IEnumerable<Transform> All()
    {
        var open = new Stack<Transform>();
        if (Host.Hud != null) open.Push(Host.Hud.transform);
        while (open.Count > 0)
        {
            Transform node = open.Pop();
            yield return node;
            for (int i = 0; i < node.childCount; i++) open.Push(node.GetChild(i));
        }
    }

    protected RectTransform Named(string name) => (RectTransform)All().First(t => t.name == name);

    /// <summary>The marker whose name label reads this; every marker has one, shown or not.</summary>
    protected RectTransform Marker(string name) => (RectTransform)All().First(t => t.GetComponent<Text>()?.text == name).parent!;

    protected static bool Shown(Transform? node) => node!.gameObject.activeInHierarchy;
}
