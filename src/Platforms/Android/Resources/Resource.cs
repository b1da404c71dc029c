/*
 * Exposes the generated Android resource constants under the app namespace through inheritance.
 */
namespace EvnoNex;

public class Resource : _Microsoft.Android.Resource.Designer.ResourceConstant
{
}
