// Stand-in for the tree-sitter .NET binding (not served): Language, Parser, Tree and Node with the members the
// code graph's extractors call, over the native tree-sitter C library ("tree-sitter": libtree-sitter.so).
// The library is loaded by name at the first parse, from the usual search path or else beside the grammar.
// Text goes in as UTF-16, so the byte offsets tree-sitter gives halve into the char offsets of the string.
using System.Reflection;
using System.Runtime.InteropServices;

namespace TreeSitter;

/// A grammar: the shared library built from its parser.c and its tree_sitter_{id} function.
public sealed class Language : IDisposable
{
    private static string? _grammarFolder;
    private IntPtr _library;

    static Language() => NativeLibrary.SetDllImportResolver(typeof(Language).Assembly, Resolve);

    public Language(string libraryPath, string functionSymbol)
    {
        _library = NativeLibrary.Load(libraryPath);
        _grammarFolder ??= Path.GetDirectoryName(Path.GetFullPath(libraryPath));
        var function = Marshal.GetDelegateForFunctionPointer<LanguageFunction>(NativeLibrary.GetExport(_library, functionSymbol));
        Handle = function();
    }

    internal IntPtr Handle { get; }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate IntPtr LanguageFunction();

    private static IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path)
    {
        if (name != Native.Library) return IntPtr.Zero;
        if (NativeLibrary.TryLoad("libtree-sitter.so", assembly, path, out var handle)) return handle;
        if (NativeLibrary.TryLoad("libtree-sitter.so.0", assembly, path, out handle)) return handle;
        if (_grammarFolder != null && NativeLibrary.TryLoad(Path.Combine(_grammarFolder, "libtree-sitter.so"), out handle)) return handle;
        return IntPtr.Zero;
    }

    public void Dispose()
    {
        // The language's tables live in the grammar library: callers dispose it after the trees made with it.
        if (_library != IntPtr.Zero) NativeLibrary.Free(_library);
        _library = IntPtr.Zero;
    }
}

public sealed class Parser : IDisposable
{
    private IntPtr _handle;

    public Parser(Language language)
    {
        _handle = Native.ts_parser_new();
        if (!Native.ts_parser_set_language(_handle, language.Handle))
            throw new InvalidOperationException("tree-sitter: the grammar's ABI version does not match the library");
    }

    /// The tree of the text, or null when tree-sitter gives none.
    public Tree? Parse(string text)
    {
        var tree = Native.ts_parser_parse_string_encoding(_handle, IntPtr.Zero, text, (uint)text.Length * 2, Native.Utf16);
        return tree == IntPtr.Zero ? null : new Tree(tree, text);
    }

    public void Dispose()
    {
        if (_handle != IntPtr.Zero) Native.ts_parser_delete(_handle);
        _handle = IntPtr.Zero;
    }
}

public sealed class Tree : IDisposable
{
    private IntPtr _handle;

    internal Tree(IntPtr handle, string text)
    {
        _handle = handle;
        Text = text;
    }

    internal string Text { get; }

    public Node RootNode => new(Native.ts_tree_root_node(_handle), this);

    public void Dispose()
    {
        if (_handle != IntPtr.Zero) Native.ts_tree_delete(_handle);
        _handle = IntPtr.Zero;
    }
}

public readonly record struct Point(int Row, int Column);

public sealed class Node
{
    private readonly Native.TSNode _node;
    private readonly Tree _tree;
    private IReadOnlyList<Node>? _children, _namedChildren;

    internal Node(Native.TSNode node, Tree tree)
    {
        _node = node;
        _tree = tree;
    }

    public string Type => Marshal.PtrToStringUTF8(Native.ts_node_type(_node)) ?? string.Empty;
    public int StartIndex => (int)(Native.ts_node_start_byte(_node) / 2);
    public int EndIndex => (int)(Native.ts_node_end_byte(_node) / 2);
    public string Text => _tree.Text.Substring(StartIndex, EndIndex - StartIndex);
    public Point StartPosition => Native.ts_node_start_point(_node).ToPoint();
    public Point EndPosition => Native.ts_node_end_point(_node).ToPoint();
    public bool HasError => Native.ts_node_has_error(_node);
    public bool IsMissing => Native.ts_node_is_missing(_node);
    /// An ERROR node: its symbol is the library's built-in error symbol, (TSSymbol)-1.
    public bool IsError => Native.ts_node_symbol(_node) == ushort.MaxValue;

    public Node? Parent
    {
        get
        {
            var parent = Native.ts_node_parent(_node);
            return Native.ts_node_is_null(parent) ? null : new Node(parent, _tree);
        }
    }

    public IReadOnlyList<Node> Children => _children ??= Collect(Native.ts_node_child_count(_node), Native.ts_node_child);
    public IReadOnlyList<Node> NamedChildren => _namedChildren ??= Collect(Native.ts_node_named_child_count(_node), Native.ts_node_named_child);

    private Node[] Collect(uint count, Func<Native.TSNode, uint, Native.TSNode> child)
    {
        var nodes = new Node[count];
        for (uint i = 0; i < count; i++) nodes[i] = new Node(child(_node, i), _tree);
        return nodes;
    }

    /// Two wrappers of one node of one tree are equal, as tree-sitter's ts_node_eq says.
    public override bool Equals(object? obj) => obj is Node other && other._node.Id == _node.Id && ReferenceEquals(other._tree, _tree);
    public override int GetHashCode() => _node.Id.GetHashCode();
    public static bool operator ==(Node? a, Node? b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(Node? a, Node? b) => !(a == b);

    public override string ToString() => Type;
}

internal static class Native
{
    internal const string Library = "tree-sitter";
    internal const int Utf16 = 1; // TSInputEncodingUTF16 (UTF16LE from 0.25 on)

    [StructLayout(LayoutKind.Sequential)]
    internal struct TSNode
    {
        public uint Context0, Context1, Context2, Context3;
        public IntPtr Id, Tree;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct TSPoint
    {
        public uint Row, Column;
        public Point ToPoint() => new((int)Row, (int)Column);
    }

    [DllImport(Library)] internal static extern IntPtr ts_parser_new();
    [DllImport(Library)] internal static extern void ts_parser_delete(IntPtr parser);
    [DllImport(Library)][return: MarshalAs(UnmanagedType.I1)] internal static extern bool ts_parser_set_language(IntPtr parser, IntPtr language);
    [DllImport(Library)] internal static extern IntPtr ts_parser_parse_string_encoding(IntPtr parser, IntPtr oldTree, [MarshalAs(UnmanagedType.LPWStr)] string text, uint length, int encoding);
    [DllImport(Library)] internal static extern void ts_tree_delete(IntPtr tree);
    [DllImport(Library)] internal static extern TSNode ts_tree_root_node(IntPtr tree);
    [DllImport(Library)] internal static extern IntPtr ts_node_type(TSNode node);
    [DllImport(Library)] internal static extern ushort ts_node_symbol(TSNode node);
    [DllImport(Library)] internal static extern uint ts_node_start_byte(TSNode node);
    [DllImport(Library)] internal static extern uint ts_node_end_byte(TSNode node);
    [DllImport(Library)] internal static extern TSPoint ts_node_start_point(TSNode node);
    [DllImport(Library)] internal static extern TSPoint ts_node_end_point(TSNode node);
    [DllImport(Library)][return: MarshalAs(UnmanagedType.I1)] internal static extern bool ts_node_is_null(TSNode node);
    [DllImport(Library)][return: MarshalAs(UnmanagedType.I1)] internal static extern bool ts_node_is_missing(TSNode node);
    [DllImport(Library)][return: MarshalAs(UnmanagedType.I1)] internal static extern bool ts_node_has_error(TSNode node);
    [DllImport(Library)] internal static extern TSNode ts_node_parent(TSNode node);
    [DllImport(Library)] internal static extern uint ts_node_child_count(TSNode node);
    [DllImport(Library)] internal static extern TSNode ts_node_child(TSNode node, uint index);
    [DllImport(Library)] internal static extern uint ts_node_named_child_count(TSNode node);
    [DllImport(Library)] internal static extern TSNode ts_node_named_child(TSNode node, uint index);
}
