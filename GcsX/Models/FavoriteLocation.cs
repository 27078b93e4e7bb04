/*
 * Holds a named latitude/longitude pair; only Name raises change notifications, and ToString shows
 * it in lists.
 */
namespace GcsX.Models;

public partial class FavoriteLocation : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private string _name = "";

    public double Latitude { get; set; }
    public double Longitude { get; set; }

    public override string ToString() => Name;
}
