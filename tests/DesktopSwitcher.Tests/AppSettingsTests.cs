/*
 * Checks that values changed through Modify and SetPendingOffset reach settings.json and come back
 * through Load, and that a corrupt file falls back to the defaults. The constructor sets
 * XDG_CONFIG_HOME to the test's own folder before calling Load, and Dispose deletes that folder.
 */
using System;
using System.IO;
using DesktopSwitcher;
using Xunit;

namespace DesktopSwitcher.Tests;

// AppSettings as App uses it: Load at start, Modify from the settings window and the tray menu,
// SetPendingOffset from WindowPanner. Each test points the application data folder (on Linux,
// XDG_CONFIG_HOME) at a folder of its own, so the real user's settings file is never touched.
public sealed class AppSettingsTests : IDisposable
{
    /// <summary>
    /// A new Guid per instance keeps each test's folder separate, since xUnit builds a fresh class
    /// instance for every test.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "DesktopSwitcherTests-" + Guid.NewGuid());

    public AppSettingsTests()
    {
        Directory.CreateDirectory(_folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
        // Reloading after the variable changes keeps values left in the static AppSettings by an
        // earlier test out of this one.
        AppSettings.Load();
    }

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// This is where the tests expect AppSettings to write, a DesktopSwitcher subfolder under the
    /// config folder.
    /// </summary>
    private string SettingsFile => Path.Combine(_folder, "DesktopSwitcher", "settings.json");

    [Fact]
    public void SettingsAndSavedPositionWrittenByModifyComeBackOnLoad()
    {
        int heard = 0;
        Action listener = () => heard++;
        AppSettings.Changed += listener;
        try
        {
            AppSettings.Modify(d =>
            {
                d.ButtonWidth = 55;
                d.PanSpeed = 2500;
                d.MonitorIndex = 1;
                d.MiniMapEnabled = true;
                d.Snaps.Add(new AppSettings.SnapPoint { Name = "位置 1", X = -1920, Y = 300 });
            });
        }
        finally
        {
            // Changed is a static event, so the listener is removed even if Modify throws.
            AppSettings.Changed -= listener;
        }

        // Five edits in one Modify call must raise Changed exactly once.
        Assert.Equal(1, heard);
        AppSettings.Load();
        Assert.Equal(55, AppSettings.ButtonWidth);
        Assert.Equal(2500, AppSettings.PanSpeed);
        Assert.Equal(1, AppSettings.MonitorIndex);
        Assert.True(AppSettings.MiniMapEnabled);
        AppSettings.SnapPoint snap = Assert.Single(AppSettings.Snaps);
        Assert.Equal(("位置 1", -1920, 300), (snap.Name, snap.X, snap.Y));
    }

    [Fact]
    public void DeletedPositionStaysDeleted()
    {
        AppSettings.Modify(d =>
        {
            d.Snaps.Add(new AppSettings.SnapPoint { Name = "A", X = 1 });
            d.Snaps.Add(new AppSettings.SnapPoint { Name = "B", X = 2 });
        });
        // The tray menu deletes by the SnapPoint it captured from the live list.
        AppSettings.SnapPoint first = AppSettings.Snaps[0];
        // Remove has to find the captured item in the list that Modify hands to the delegate.
        AppSettings.Modify(d => d.Snaps.Remove(first));

        AppSettings.Load();
        Assert.Equal("B", Assert.Single(AppSettings.Snaps).Name);
    }

    [Fact]
    public void PendingOffsetComesBackBesideTheSettings()
    {
        AppSettings.Modify(d => d.HoverOpacity = 0.5);
        AppSettings.SetPendingOffset(-640, 0);

        AppSettings.Load();
        Assert.Equal((-640, 0), (AppSettings.PendingOffsetX, AppSettings.PendingOffsetY));
        // Saving the offset must not drop the HoverOpacity written by the earlier Modify.
        Assert.Equal(0.5, AppSettings.HoverOpacity);
    }

    [Fact]
    public void UnreadableFileGivesTheDefaults()
    {
        AppSettings.Modify(d => d.ButtonWidth = 77);
        // Overwriting only after Modify has saved 77 means the file exists, so Load has to reject
        // it rather than just not find it.
        File.WriteAllText(SettingsFile, "{ not json");

        AppSettings.Load();
        // Comparing against a new Data instead of a literal keeps the test valid if the default
        // width changes.
        Assert.Equal(new AppSettings.Data().ButtonWidth, AppSettings.ButtonWidth);
        Assert.Empty(AppSettings.Snaps);
        Assert.Equal(0, AppSettings.PendingOffsetX);
    }
}
