/*
 * Fills the base overlay with the shared percentage values as text. It parses the tapped label
 * back to an int and raises SciageValueSelected.
 */
using EvnoNex.Resources.Constant;

namespace EvnoNex.Views.Fragments;

/// <summary>Picks a stem's sawlog (sciage) percentage.</summary>
public class SciagePickerFragment : ValuePickerFragment
{
    public event EventHandler<int>? SciageValueSelected;

    public void Preload() => Fill(CommercialStemConst.PercentageValues.Select(value => value.ToString()));

    public Task ShowAsync(int? current) => Show(current?.ToString());

    protected override void OnValueSelected(string value) => SciageValueSelected?.Invoke(this, int.Parse(value));
}
