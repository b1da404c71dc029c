namespace EvnoNex.Resources.Enums
{
    /// <summary>
    /// Device permissions a question may ask for.
    /// </summary>
    public enum NeededPermissions
    {
        camera,
        read_files,
        location,
    }
}
