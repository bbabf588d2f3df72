using BoneLib.BoneMenu;
using Xunit;

namespace AnimatedName.Tests;

public class LoadTests
{
    [Fact]
    public void LoadingTheModBuildsItsPageUnderTheBoneMenuRoot()
    {
        ModHost.Start();

        var link = Assert.Single(Page.Root.Elements.OfType<PageLinkElement>(), e => e.Page == Mod.Page);
        Assert.Equal("Animated Name", link.ElementName);
        Assert.Contains(link.Page.Elements, e => e.ElementName == "Paste (CB)");
    }
}
