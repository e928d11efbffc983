/*
 * Wraps a RouteHop with a selection flag for binding, and raises change notifications through
 * SetProperty when either value changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using NetProbe.Core.Models;

namespace NetProbe.App.ViewModels;

public class HopRow : ObservableObject
{
    private RouteHop _hop;
    private bool _isSelected;

    public RouteHop Hop
    {
        get => _hop;
        set => SetProperty(ref _hop, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetProperty(ref _isSelected, value);
    }

    public HopRow(RouteHop hop)
    {
        // Assigning the field directly raises no change notification during construction.
        _hop = hop;
    }
}
