/*
 * Plain settable data classes describe a button profile: a Profile holds four ViewProfile objects,
 * each listing ButtonBinding entries that pair a button number and modifier flags with a key
 * expression and turbo settings.
 */
using System.Collections.Generic;

namespace BrivaNix;

public class ButtonBinding
{
    public int ButtonNumber { get; set; }
    public bool UseShift { get; set; }
    public bool UseCtrl { get; set; }
    public bool UseAlt { get; set; }
    public bool UseWin { get; set; }
    public BindingMode Mode { get; set; } = BindingMode.Special;
    public string KeyExpression { get; set; } = "";
    public bool TurboEnabled { get; set; }
    public int TurboSpeed { get; set; } = 5;
}

public class ViewProfile
{
    public string Name { get; set; } = "";
    public List<ButtonBinding> Buttons { get; set; } = new();
}

public class Profile
{
    /// <summary>
    /// A new Profile starts with four non-null views, each named and holding an empty button list.
    /// </summary>
    public ViewProfile TopNormal { get; set; } = new() { Name = "Top-Normal" };
    public ViewProfile TopHyper { get; set; } = new() { Name = "Top-Hyper" };
    public ViewProfile SideNormal { get; set; } = new() { Name = "Side-Normal" };
    public ViewProfile SideHyper { get; set; } = new() { Name = "Side-Hyper" };
    public int HyperButtonTop { get; set; } = 5;
}
