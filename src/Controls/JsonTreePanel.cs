using PelvoTra.Services;

namespace PelvoTra.Controls;

/// <summary>
/// The JSON Viewer panel docked right of the editor: a title row with a close
/// button over the document's tree, or over the parse error while the document
/// does not parse.
/// </summary>
internal sealed class JsonTreePanel : UserControl
{
    private const int HeaderHeight = 30;
    private const int IconSize = 14;
    private const char GlyphCancel = '\uE711';

    // Levels below the root that start expanded the first time a tree is shown.
    private const int InitialExpandDepth = 1;

    private readonly Panel header;
    private readonly Label lblTitle;
    private readonly Button btnClose;
    private readonly TreeView tree;
    private readonly Label lblError;
    private readonly ToolTip toolTip = new();

    // Set while the tree is rebuilt, so restoring the selected row doesn't move the editor.
    private bool filling;

    public event EventHandler<JsonNode>? NodeSelected;
    public event EventHandler? EditorRequested;
    public event EventHandler? CloseRequested;

    public JsonTreePanel()
    {
        Dock = DockStyle.Right;
        Width = 300;

        header = new Panel { Dock = DockStyle.Top, Height = HeaderHeight };
        lblTitle = new Label
        {
            Text = "JSON Tree",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(6, 0, 0, 0),
        };
        btnClose = new Button
        {
            Dock = DockStyle.Right,
            Width = HeaderHeight,
            FlatStyle = FlatStyle.Flat,
            TabStop = false,
        };
        btnClose.FlatAppearance.BorderSize = 0;
        toolTip.SetToolTip(btnClose, "Close (Ctrl+Shift+J)");
        // Added after the title, the button docks first and takes the right end of the row.
        header.Controls.Add(lblTitle);
        header.Controls.Add(btnClose);

        tree = new TreeView
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            HideSelection = false,
            FullRowSelect = true,
            ShowLines = false,
        };
        lblError = new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(8),
            Visible = false,
        };

        btnClose.Click += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        tree.AfterSelect += (_, e) =>
        {
            if (!filling && e.Node?.Tag is JsonNode node)
                NodeSelected?.Invoke(this, node);
        };
        tree.KeyDown += Tree_KeyDown;

        // Docking runs from the last control added to the first: the header takes the top edge,
        // then the tree or the error fills what is left.
        Controls.Add(tree);
        Controls.Add(lblError);
        Controls.Add(header);

        ApplyTheme(false);
    }

    /// <summary>
    /// Shows the tree of <paramref name="root"/>, or <paramref name="error"/> where the document
    /// does not parse. The last tree is kept behind the error, so its expanded rows come back
    /// once the document is mended.
    /// </summary>
    public void Show(JsonNode? root, string? error)
    {
        if (root is null)
        {
            lblError.Text = error ?? string.Empty;
            lblError.Visible = true;
            tree.Visible = false;
            return;
        }

        lblError.Visible = false;
        tree.Visible = true;

        // Rows are remembered by their path of member names, not their labels: a label changes
        // with every edit to a value or a count, which would fold the tree up as you type.
        bool firstFill = tree.Nodes.Count == 0;
        var expandedPaths = new HashSet<string>();
        CollectExpanded(tree.Nodes, expandedPaths);
        string? selectedPath = tree.SelectedNode?.Name;

        filling = true;
        tree.BeginUpdate();
        try
        {
            tree.Nodes.Clear();
            var toExpand = new List<TreeNode>();
            var rootRow = AddRow(tree.Nodes, root, string.Empty, 0, firstFill, expandedPaths, toExpand);
            // Expanded once every row is in place, parents first.
            foreach (var row in toExpand)
                row.Expand();

            tree.SelectedNode = selectedPath is null ? null : FindRow(rootRow, selectedPath);
        }
        finally
        {
            tree.EndUpdate();
            filling = false;
        }
    }

    public void FocusTree()
    {
        // A selected row lets the arrow keys start moving at once.
        if (tree.SelectedNode is null && tree.Nodes.Count > 0)
        {
            filling = true;
            tree.SelectedNode = tree.Nodes[0];
            filling = false;
        }
        tree.Focus();
    }

    private static TreeNode AddRow(
        TreeNodeCollection rows, JsonNode node, string parentPath, int depth,
        bool firstFill, HashSet<string> expandedPaths, List<TreeNode> toExpand)
    {
        // A control character, which member names hardly ever hold, separates the names.
        string path = parentPath + "\u0001" + (node.Name ?? string.Empty);
        var row = new TreeNode(JsonTree.Label(node)) { Name = path, Tag = node };
        rows.Add(row);

        if (node.Children.Count > 0 && (firstFill ? depth <= InitialExpandDepth : expandedPaths.Contains(path)))
            toExpand.Add(row);
        foreach (var child in node.Children)
            AddRow(row.Nodes, child, path, depth + 1, firstFill, expandedPaths, toExpand);
        return row;
    }

    private static void CollectExpanded(TreeNodeCollection rows, HashSet<string> paths)
    {
        foreach (TreeNode row in rows)
        {
            if (!row.IsExpanded) continue;
            paths.Add(row.Name);
            CollectExpanded(row.Nodes, paths);
        }
    }

    private static TreeNode? FindRow(TreeNode row, string path)
    {
        if (row.Name == path) return row;
        // Only a row whose path begins this one's can hold it.
        if (!path.StartsWith(row.Name + "\u0001", StringComparison.Ordinal)) return null;
        foreach (TreeNode child in row.Nodes)
        {
            if (FindRow(child, path) is { } found) return found;
        }
        return null;
    }

    private void Tree_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter && tree.SelectedNode?.Tag is JsonNode node)
        {
            // Enter goes to the row's text: it is selected again and the editor takes the focus.
            e.SuppressKeyPress = true;
            NodeSelected?.Invoke(this, node);
            EditorRequested?.Invoke(this, EventArgs.Empty);
        }
        else if (e.KeyCode == Keys.Escape)
        {
            e.SuppressKeyPress = true;
            EditorRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    public void ApplyTheme(bool dark)
    {
        BackColor = dark ? ThemeColors.DarkDocument : Color.White;
        ForeColor = dark ? Color.Gainsboro : SystemColors.WindowText;

        header.BackColor = dark ? ThemeColors.DarkSurface : Color.FromArgb(243, 243, 243);
        lblTitle.ForeColor = ForeColor;

        tree.BackColor = BackColor;
        tree.ForeColor = ForeColor;
        tree.LineColor = dark ? Color.FromArgb(90, 90, 90) : Color.FromArgb(171, 171, 171);

        lblError.BackColor = BackColor;
        lblError.ForeColor = Color.IndianRed;

        btnClose.BackColor = header.BackColor;
        btnClose.FlatAppearance.MouseOverBackColor = dark ? Color.FromArgb(70, 70, 74) : Color.FromArgb(222, 222, 222);
        btnClose.FlatAppearance.MouseDownBackColor = dark ? Color.FromArgb(90, 90, 94) : Color.FromArgb(200, 200, 200);
        // The button owns its image: the previous one is disposed before the new one is set.
        btnClose.Image?.Dispose();
        btnClose.Image = IconFactory.CreateGlyph(GlyphCancel, dark ? Color.White : Color.FromArgb(50, 50, 50), IconSize);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            toolTip.Dispose();
            btnClose.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
