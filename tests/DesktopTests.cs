using WinMX.Desktop;

namespace WinMX.Tests;

public class DesktopTests
{
    [Fact]
    public void PageHostShowsOnePageAndReportsChanges()
    {
        using var host = new MainPageHost();
        MainPage home = new("Network"), room = new("Room") { Tag = "Room_7F000001C350" };
        int changes = 0;
        host.PageChanged += (_, _) => changes++;
        host.Controls.Add(home);
        host.Controls.Add(room);
        Assert.Same(home, host.SelectedPage);
        host.SelectedPage = room;
        Assert.True(room.Visible);
        Assert.False(home.Visible);
        host.Controls.Remove(room);
        Assert.Null(host.SelectedPage);
        Assert.Equal(3, changes);
    }

    [Fact]
    public void GlyphIconsHaveTheirSizes()
    {
        using var image = NavigationIcons.Create('\uE715');
        using var icon = NavigationIcons.CreateWindowIcon('\uE721');
        Assert.Equal(new Size(16, 16), image.Size);
        Assert.Equal(new Size(32, 32), icon.Size);
    }
}
