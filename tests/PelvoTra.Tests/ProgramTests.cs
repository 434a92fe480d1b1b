/*
 * Checks what startup yields. With no saved session there is one untitled tab, and the window
 * title is built from its name. A file named on the command line opens instead of the untitled
 * tab. SingleInstance passes a second instance's file arguments to the primary.
 */
using PelvoTra.Services;

namespace PelvoTra.Tests;

public class ProgramTests
{
    [Fact]
    public void StartWithoutSessionShowsOneUntitledTab()
    {
        using var folder = new TempFolder();
        using var form = folder.StartMainForm();

        var tab = Assert.Single(form.OpenTabs);
        Assert.Equal("Untitled 1", tab.DisplayName);
        Assert.Equal("Untitled 1 - PelvoTra", form.Text);
        form.Close();
    }

    [Fact]
    public void FileNamedOnTheCommandLineOpensInsteadOfUntitled()
    {
        using var folder = new TempFolder();
        string path = folder.WriteFile("notes.txt", "hello");
        using var form = folder.StartMainForm(path);

        var tab = Assert.Single(form.OpenTabs);
        Assert.Equal(path, tab.FilePath);
        Assert.Equal("hello", tab.Editor.Text);
        form.Close();
    }

    [Fact]
    public void SecondInstanceHandsItsFilesToThePrimaryAsFullPaths()
    {
        // Within one process, the first Acquire becomes primary and the second finds it taken.
        using var primary = SingleInstance.Acquire();
        using var second = SingleInstance.Acquire();
        Assert.True(primary.IsPrimary);
        Assert.False(second.IsPrimary);

        var received = new TaskCompletionSource<IReadOnlyList<string>>();
        // The callback may run on another thread. TrySetResult lets the test wait with a timeout,
        // and a repeated delivery does not throw.
        primary.StartListening(paths => received.TrySetResult(paths));

        Assert.True(second.TrySendFilesToPrimary(new[] { "notes.txt" }));
        Assert.True(received.Task.Wait(10000));
        // The relative name arrives as the full path resolved against the current directory.
        Assert.Equal(new[] { Path.GetFullPath("notes.txt") }, received.Task.Result);
    }
}
