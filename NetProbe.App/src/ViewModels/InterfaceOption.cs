/*
 * Pairs an interface index with the text that a drop-down list shows through ToString.
 */
namespace NetProbe.App.ViewModels;

/// <summary>接口下拉项</summary>
public record InterfaceOption(int Index, string Display)
{
    public override string ToString() => Display;
}
