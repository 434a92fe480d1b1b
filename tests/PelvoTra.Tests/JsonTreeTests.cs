using PelvoTra.Services;

namespace PelvoTra.Tests;

public sealed class JsonTreeTests
{
    [Fact]
    public void NodesKeepUtf8ByteOffsetsAndReadableLabels()
    {
        const string text = "{\"name\": \"Zoë\", \"tags\": [1, true, null], \"note\": \"ab\\ncd\"}";
        var root = JsonTree.Parse(text, out var error);

        Assert.Null(error);
        var tags = root.Children[1];
        // ë is two bytes in UTF-8, so every node after it starts one byte past its char index;
        // an object member starts at its name.
        Assert.Equal(text.IndexOf("\"tags\"") + 1, tags.Start);
        Assert.Equal(text.IndexOf(']') + 2, tags.End);
        Assert.Equal(
            new[] { "root {3}", "name: \"Zoë\"", "tags [3]", "[1]: true", "note: \"ab…\" (2 lines)" },
            new[] { root, root.Children[0], tags, tags.Children[1], root.Children[2] }.Select(JsonTree.Label));
    }

    [Fact]
    public void ErrorNamesItsLineAndByteColumn()
    {
        // ü is two bytes, so the x is the 8th character of its line but starts at its 9th byte.
        Assert.Null(JsonTree.Parse("{\"é\": 1,\n  \"ü\": x}", out var error));
        Assert.StartsWith("Line 2, column 9: ", error);
    }

    [Fact]
    public void TreeToggledFromTheViewMenuSelectsARowsTextAfterNonAsciiTextAndClosesAgain()
    {
        using var folder = new TempFolder();
        using var form = folder.StartMainForm();
        var tab = form.OpenTabs[0];
        const string text = "{\"name\": \"Zoë Ünal\",\n \"city\": \"Köln\"}";
        tab.Editor.Text = text;

        form.Call("ToggleJsonTree");
        var tree = tab.JsonTree!.Controls.OfType<TreeView>().Single();
        var city = tree.Nodes[0].Nodes[1];
        Assert.Equal("city: \"Köln\"", city.Text);

        tree.SelectedNode = city;
        Assert.Equal(text.IndexOf("\"city\""), tab.Editor.SelectionStart);
        Assert.Equal(text.Length - 1, tab.Editor.SelectionEnd);

        form.Call("ToggleJsonTree");
        Assert.False(tab.JsonTree.Visible);
        form.Close();
    }
}
