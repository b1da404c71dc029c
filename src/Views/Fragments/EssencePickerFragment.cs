namespace EvnoNex.Views.Fragments;

/// <summary>Picks a stem's species (essence) among the question's species codes.</summary>
public class EssencePickerFragment : ValuePickerFragment
{
    public event EventHandler<string>? EssenceValueSelected;

    public void Preload(List<string> species) => Fill(species);

    public Task ShowAsync(string? current) => Show(current);

    protected override void OnValueSelected(string value) => EssenceValueSelected?.Invoke(this, value);
}
