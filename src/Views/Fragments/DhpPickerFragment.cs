/*
 * Lists the DHP values as strings in the base overlay. It turns the tapped label back into an int
 * and raises DhpValueSelected with it.
 */
using EvnoNex.Resources.Constant;

namespace EvnoNex.Views.Fragments;

/// <summary>Picks a stem's DHP (diameter at breast height, cm).</summary>
public class DhpPickerFragment : ValuePickerFragment
{
    public event EventHandler<int>? DhpValueSelected;

    public void Preload() => Fill(CommercialStemConst.DhpValues.Select(value => value.ToString()));

    public Task ShowAsync(int? current) => Show(current?.ToString());

    protected override void OnValueSelected(string value) => DhpValueSelected?.Invoke(this, int.Parse(value));
}
