/*
 * Builds and maintains keyed trees, mainly of directories. Each node keeps its direct children and
 * also a flat map of itself and its descendants, so a key anywhere below a node is one dictionary
 * lookup. Add and Remove update those maps up the ancestor chain and push Root links through the
 * moved subtree. FromDirectories turns an unordered list of directories into one tree, and
 * DirectoryTreeItem creates missing intermediate directories when a node is attached more than one
 * level down.
 */
using System.Collections;
using System.Diagnostics.CodeAnalysis;

namespace TelbeZo.Core;

public static class TreeItem
{
    public static DirectoryTreeItem FromDirectories(IEnumerable<MDirectory> dirs)
    {
        // Paths are deduplicated and ordered longest first, so a node is attached under its parent
        // before that parent is attached, and Add then carries the merged subtree upward.
        var sorted = dirs.Distinct(new DirectoryEqualityComparer()).OrderByDescending(x => x.Path.Length)
           .Select(x => new DirectoryTreeItem(x)).ToArray();

        foreach (var item in sorted)
        {
            var parent = FindParent(item.Item, sorted);
            parent?.Add(item);
        }

        // The longest path's root, or that item itself if it found no parent, is returned; an
        // empty input makes First throw.
        var firstItem = sorted.First();
        return (DirectoryTreeItem)(firstItem.Root ?? firstItem);
    }

    internal static DirectoryTreeItem? FindParent(MDirectory item, IReadOnlyCollection<DirectoryTreeItem> descOrderedItems) 
        => descOrderedItems.FirstOrDefault(x => ReferenceEquals(x.Item, item) is false && item.Path.StartsWith(x.Item.DepthPath + "/"));

    private class DirectoryEqualityComparer : IEqualityComparer<MDirectory>
    {
        public bool Equals(MDirectory? x, MDirectory? y) => x is not null && y is not null && x.Path == y.Path;
        public int GetHashCode(MDirectory obj) => obj.Path.GetHashCode();
    }

}

public class DirectoryTreeItem : TreeItem<MDirectory, string>
{
    public DirectoryTreeItem(MDirectory item) : base(item, item.Path) { }

    public override void Add(TreeItem<MDirectory, string> item)
    {
        // Depth is the count of "/", with the root "/" at 0, e.g. "/a" is 1 and "/a/b/c" is 3.
        var depth = Key == "/" ? 0 : Key.Count(x => x == '/');

        var newDepth = item.Key.Count(x => x == '/');

        if (newDepth == depth + 1)
        {
            base.Add(item);
        }
        else
        {
            // we need to add new dir
            var current = item;

            string? expected = item.Key;
            // For a gap, e.g. adding "/a/b/c" to "/a", each missing level ("/a/b") is found in the
            // current node's tree (its root, or itself when detached) or created. The lower node
            // is added under it and the climb continues; the top of that chain is then added here.
            for (int i = depth + 1; i < newDepth; i++)
            {
                expected = Mapping.GetRemoteDirectoryName(expected);
                if (expected is null)
                    throw new InvalidOperationException();

                if ((current.Root ?? current).TryGetChild(expected, out var newDir) is false)
                {
                    // Placeholder directory carrying only its path.
                    newDir = new DirectoryTreeItem(new MDirectory(expected, null, null, default, 0, null));
                }
                newDir.Add(current);
                current = newDir;
            }

            if (Children.ContainsKey(current.Key) is false)
            {
                base.Add(current);
            }
        }
    }
}

public class TreeItem<T> : TreeItem<T, T>
{
    public TreeItem(T item) : base(item, item) { }

    public new TreeItem<T>? Root => (TreeItem<T>?) base.Root;
    public new IEnumerable<TreeItem<T>> Values => base.Values.Cast<TreeItem<T>>();
    public new IEnumerable<TreeItem<T>> RecurseValues => base.RecurseValues.Cast<TreeItem<T>>();

    /// <summary>
    /// Copies the subtree into a new detached tree, converting each node (not just its item)
    /// through convertFunc, depth first.
    /// </summary>
    public TreeItem<T2> As<T2>(Func<TreeItem<T>, T2> convertFunc)
    {
        var item = new TreeItem<T2>(convertFunc(this));
        item.AddRange(this.Values.Select(x => x.As(convertFunc)));
        return item;
    }
}

public class TreeItem<T, TKey>
{
    private TreeItem<T, TKey>? _Root;
    /// <summary>
    /// Setting Root passes the same value down through every descendant via the children's setters.
    /// </summary>
    public TreeItem<T, TKey>?   Root { get => _Root; protected set
        {
            _Root = value;
            foreach (var child in Values)
            {
                child.Root = value;
            }
        } }
    public TreeItem<T, TKey>?   Parent { get; protected set; }
    public readonly         T   Item;
    public readonly         TKey Key;
    public event Action       OnChildrenChange = () => { };
    /// <summary>
    /// Items maps this node and its descendants by key, seeded with the node itself; Children holds
    /// only direct children.
    /// </summary>
    protected readonly Dictionary<TKey, TreeItem<T, TKey>> Items = new();
    protected readonly Dictionary<TKey, TreeItem<T, TKey>> Children = new();

    public TreeItem(T item, TKey key)
    {
        Item = item;
        Key  = key;
        Items.Add(key, this);
    }

    public void AddRange(IEnumerable<TreeItem<T, TKey>> items)
    {
        foreach (var item in items)
            Add(item);
    }

    public virtual void Add(TreeItem<T, TKey> item)
    {
        // Only direct children are checked for a duplicate key; a clash with a deeper key
        // overwrites that entry in the ancestors' maps.
        if (Children.ContainsKey(item.Key))
            return;
        item.Root   = Root ?? this;
        item.Parent = this;

        // we walk an item up the tree, copying its items into each parent
        var current = item;
        // The walk starts at the new item, so this node gets its map first and each higher
        // ancestor then gets the already merged map, raising OnChildrenChange at every level.
        while (current.Parent is not null)
        {
            var parent = current.Parent;
            foreach (var entry in current.Items)
                parent.Items[entry.Key] = entry.Value;
            parent.OnChildrenChange();
            current = parent;
        }

        Children.Add(item.Key, item);
        OnChildrenChange();
    }

    /// <summary>
    /// Throws KeyNotFoundException when the key is not a direct child.
    /// </summary>
    public void Remove(TKey item)
        => Remove(Children[item]);

    public void Remove(TreeItem<T, TKey> item)
    {
        if (Children.ContainsKey(item.Key) is false)
            return;
        var current = item.Parent;
        while (current is not null)
        {
            // Every key of the removed subtree is dropped from each ancestor's map; setting Root
            // to null below then clears the subtree's root links.
            foreach (var key in item.Items.Keys)
                current.Items.Remove(key);
            current.OnChildrenChange();
            current = current.Parent;
        }

        item.Root   = null;
        item.Parent = null;
        Children.Remove(item.Key);
        OnChildrenChange();
    }

    /// <summary>
    /// Finds the node itself or any descendant, not only direct children.
    /// </summary>
    public TreeItem<T, TKey> GetChild(TKey key) => Items[key];
    public bool TryGetChild(TKey key, [NotNullWhen(true)] out TreeItem<T, TKey>? value) => Items.TryGetValue(key, out value);
    
    public ICollection<TreeItem<T, TKey>> Values => Children.Values;
    /// <summary>
    /// Will recursively iterate through this object and all of it's children
    /// </summary>
    public IEnumerable<TreeItem<T, TKey>> RecurseValues => Items.Values;
    
    /// <summary>
    /// Preorder: this node, then each child's subtree in the children dictionary's order.
    /// </summary>
    public IEnumerable<TreeItem<T, TKey>> RecurseValuesOrdered
        => Children.Values.SelectMany(x => x.RecurseValuesOrdered)
                  .Prepend(this);


    /// <summary>
    /// Yields the nearest parent first and the root last, e.g. [b, a] for a node under b under a.
    /// </summary>
    public IEnumerable<TreeItem<T, TKey>> GetParentsRecursive()
    {
        IEnumerable<TreeItem<T, TKey>> getParentsRecursive(TreeItem<T, TKey> item)
        {
            if (item.Parent is not null)
                return getParentsRecursive(item.Parent).Prepend(item.Parent);
            return Enumerable.Empty<TreeItem<T, TKey>>();
        }

        return getParentsRecursive(this);
    }
}
