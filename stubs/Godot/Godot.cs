// Stand-in for the Godot engine's C# API: a plain node tree, controls, textures and res:// loading from files.
using System.Text;

namespace Godot;

public struct Vector2(float x, float y)
{
    public float X = x;
    public float Y = y;
    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator *(Vector2 a, float f) => new(a.X * f, a.Y * f);
    public override string ToString() => $"({X}, {Y})";
}

public struct Color(float r, float g, float b, float a = 1f)
{
    public float R = r, G = g, B = b, A = a;
}

public sealed class StringName(string name)
{
    private readonly string _name = name;
    public static implicit operator StringName(string s) => new(s);
    public static implicit operator string(StringName s) => s._name;
    public override string ToString() => _name;
}

public sealed class NodePath(string path)
{
    private readonly string _path = path;
    public static implicit operator NodePath(string s) => new(s);
    public override bool Equals(object? obj) => obj is NodePath p && p._path == _path;
    public override int GetHashCode() => _path.GetHashCode();
    public override string ToString() => _path;
}

public static class StringExtensions
{
    /// "HaveTheBallIndicator" becomes "have_the_ball_indicator".
    public static string ToSnakeCase(this string s)
    {
        var sb = new StringBuilder();
        for (var i = 0; i < s.Length; i++)
        {
            if (char.IsUpper(s[i]) && i > 0 && s[i - 1] != '_') sb.Append('_');
            sb.Append(char.ToLowerInvariant(s[i]));
        }
        return sb.ToString();
    }
}

public class Resource
{
    public string ResourcePath { get; set; } = "";
}

public class Texture2D : Resource;

public class Material : Resource;

public class ShaderMaterial : Material;

/// A scene is built by the code that registers it; the engine's .tscn parser is not rebuilt.
public class PackedScene(Func<Node> build) : Resource
{
    public PackedScene() : this(() => new Node()) { }
    public T Instantiate<T>() where T : Node => (T)build();
}

public static class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse }

    private static readonly Dictionary<string, Resource> _registered = new();

    /// res:// is the program's own folder.
    public static string Globalize(string path) =>
        Path.Combine(AppContext.BaseDirectory, path.StartsWith("res://") ? path[6..] : path);

    /// Lets the host register a resource it builds itself, such as a packed scene.
    public static void Register(string path, Resource resource) => _registered[path] = resource.With(path);

    public static bool Exists(string path) => _registered.ContainsKey(path) || File.Exists(Globalize(path));

    /// <summary>
    /// Godot parses the file into the resource, but this stub only checks that the file exists and
    /// returns a fresh empty T with its ResourcePath set.
    /// </summary>
    public static T Load<T>(string path, string? typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : Resource, new()
    {
        if (cacheMode == CacheMode.Reuse && _registered.TryGetValue(path, out var r)) return (T)r;
        if (!File.Exists(Globalize(path))) throw new FileNotFoundException($"No resource at {path}");
        var loaded = new T().With(path);
        if (cacheMode == CacheMode.Reuse) _registered[path] = loaded;
        return loaded;
    }

    private static T With<T>(this T resource, string path) where T : Resource
    {
        resource.ResourcePath = path;
        return resource;
    }
}

public static class GD
{
    public static T Load<T>(string path) where T : Resource, new() => ResourceLoader.Load<T>(path);
}

public class Node
{
    private readonly List<Node> _children = [];
    private bool _ready;

    public StringName Name { get; set; }
    public bool UniqueNameInOwner { get; set; }
    public Node? Parent { get; private set; }

    public Node() => Name = GetType().Name;

    public virtual void _Ready() { }

    /// <summary>
    /// Godot refuses to add a node that already has a parent and calls _Ready only when a node
    /// enters the scene tree. This stub instead detaches the child from its old parent and calls
    /// _Ready on the first AddChild to any parent, tree or not.
    /// </summary>
    public void AddChild(Node child)
    {
        child.Parent?.RemoveChild(child);
        child.Parent = this;
        // A name that a sibling already has gets a number, as the engine does.
        var name = child.Name.ToString();
        for (var i = 2; _children.Any(c => c.Name == child.Name.ToString()); i++) child.Name = name + i;
        _children.Add(child);
        if (child._ready) return;
        child._ready = true;
        child._Ready();
    }

    public void RemoveChild(Node child)
    {
        if (_children.Remove(child)) child.Parent = null;
    }

    public List<Node> GetChildren() => [.. _children];

    /// Freed at once: the stand-in has no frames to wait for.
    public void QueueFree()
    {
        Parent?.RemoveChild(this);
    }

    public NodePath GetPath() => Parent == null ? $"/root/{Name}" : $"{Parent.GetPath()}/{Name}";

    /// <summary>
    /// Unlike Godot, this stub gives "." and ".." no meaning: each is looked up as a child with
    /// that literal name.
    /// </summary>
    public T? GetNodeOrNull<T>(string path) where T : class
    {
        Node? node = this;
        // An absolute path starts at the tree's root, named after /root/.
        if (path.StartsWith("/root/"))
        {
            while (node.Parent != null) node = node.Parent;
            var parts = path[6..].Split('/', 2);
            if (parts[0] != node.Name) return null;
            if (parts.Length == 1) return node as T;
            path = parts[1];
        }
        foreach (var part in path.Split('/'))
            node = part.StartsWith('%') ? node?.Find(part[1..]) : node?._children.FirstOrDefault(c => c.Name == part);
        return node as T;
    }

    public T GetNode<T>(string path) where T : class =>
        GetNodeOrNull<T>(path) ?? throw new InvalidOperationException($"Node not found: {path} under {Name}");

    private Node? Find(string uniqueName)
    {
        foreach (var child in _children)
        {
            if (child.UniqueNameInOwner && child.Name == uniqueName) return child;
            if (child.Find(uniqueName) is { } found) return found;
        }
        return null;
    }
}

public class CanvasItem : Node
{
    public bool Visible { get; set; } = true;
    public Color SelfModulate { get; set; } = new(1, 1, 1);
    public void SetVisible(bool visible) => Visible = visible;
}

public class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
}

public class Sprite2D : Node2D
{
    public Texture2D? Texture { get; set; }
}

public class Control : CanvasItem
{
    public enum MouseFilterEnum { Stop, Pass, Ignore }

    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public Vector2 Size { get; set; } = new(100, 100);
    public MouseFilterEnum MouseFilter { get; set; }
    public NodePath? FocusNeighborTop { get; set; }
    public NodePath? FocusNeighborRight { get; set; }
    public NodePath? FocusNeighborBottom { get; set; }
    public NodePath? FocusNeighborLeft { get; set; }
    public event Action? FocusEntered;

    public Vector2 GlobalPosition => (Parent as Control)?.GlobalPosition + Position ?? Position;
    public void SetGlobalPosition(Vector2 position) => Position = position - ((Parent as Control)?.GlobalPosition ?? Vector2.Zero);
    public void GrabFocus() => FocusEntered?.Invoke();
}

public class TextureRect : Control
{
    public Texture2D? Texture { get; set; }
}
