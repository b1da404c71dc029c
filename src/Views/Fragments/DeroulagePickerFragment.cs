/*
 * Lists the shared percentage values as button labels in the base overlay. It parses the tapped
 * label back to an int for DeroulageValueSelected.
 */
using EvnoNex.Resources.Constant;

namespace EvnoNex.Views.Fragments;

/// <summary>Picks a stem's veneer (déroulage) percentage.</summary>
public class DeroulagePickerFragment : ValuePickerFragment
{
    public event EventHandler<int>? DeroulageValueSelected;

    public void Preload() => Fill(CommercialStemConst.PercentageValues.Select(value => value.ToString()));

    public Task ShowAsync(int? current) => Show(current?.ToString());

    protected override void OnValueSelected(string value) => DeroulageValueSelected?.Invoke(this, int.Parse(value));
}
